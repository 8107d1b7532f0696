/*
 * Holds two result structs of counters, each with a Stale flag and a Revision, for furniture
 * content reconciliation and design application. Also declares a read-only view of world cells
 * used to test contents and read design indices.
 */
using System.Collections.Generic;

namespace LanriZo.Furniture;

public struct FurnitureContentReconcileResult
{
    public int Matched;

    public int Missing;

    public int Extra;

    public bool Stale;

    public bool Malformed;

    public int Revision;

    /// <summary>
    /// A default instance of this struct leaves this list null.
    /// </summary>
    public IReadOnlyList<int> RolledBack;
}

public struct FurnitureDesignApplyResult
{
    public int Added;

    public int Updated;

    public int Duplicate;

    public int Conflict;

    public int Removed;

    public int RemoveMissed;

    public bool Stale;

    public int Revision;
}

public interface IFurnitureSourceWorld
{
    bool IsCellInRange(int x, int y, int z);

    bool TryReadCell(int x, int y, int z, out int value);

    bool IsFurnitureContents(int contents);

    bool IsAllowedContents(int contents);

    bool IsDisallowedCell(int contents, int data);

    int GetFurnitureDesignIndex(int data);
}
