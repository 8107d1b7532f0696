/*
 * Immutable snapshot of one host-side leaf block change: the cell, its old and new block values,
 * the Classify flag bits and the client id that caused it, carried by
 * BlockEffectReplicaEngine.HostBlockDestroyed.
 */
namespace LanriZo.Engine;

/// <summary>One host-side leaf block destruction with its effect flags.</summary>
public readonly struct BlockDestroyEffectRecord
{
    public BlockDestroyEffectRecord(int x, int y, int z, int oldValue, int newValue, uint flags, int sourceClientId)
    {
        X = x;
        Y = y;
        Z = z;
        OldValue = oldValue;
        NewValue = newValue;
        Flags = flags;
        SourceClientId = sourceClientId;
    }

    public int X { get; }

    public int Y { get; }

    public int Z { get; }

    public int OldValue { get; }

    public int NewValue { get; }

    public uint Flags { get; }

    public int SourceClientId { get; }
}
