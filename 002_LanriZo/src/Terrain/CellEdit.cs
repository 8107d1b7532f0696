/*
 * Immutable change for one cell at x, y, z; Packed folds the low sixteen bits of contents and data
 * into one int, and FromPacked splits it back.
 */
namespace LanriZo.Terrain;

public readonly struct CellEdit
{
    public CellEdit(int x, int y, int z, int contents, int data)
    {
        X = x;
        Y = y;
        Z = z;
        Contents = contents;
        Data = data;
    }

    public int X { get; }

    public int Y { get; }

    public int Z { get; }

    public int Contents { get; }

    public int Data { get; }

    /// <summary>
    /// Example: contents 3 with data 5 packs to 0x00030005.
    /// </summary>
    public int Packed => ((Contents & 0xFFFF) << 16) | (Data & 0xFFFF);

    public static CellEdit FromPacked(int x, int y, int z, int packed)
    {
        // The mask undoes sign extension when the top byte of packed is 0x80 or more.
        return new CellEdit(x, y, z, (packed >> 16) & 0xFFFF, packed & 0xFFFF);
    }
}
