// Stand-in for the host game's TerrainChunk (members the mods call): a 16 x 256 x 16 column of cells with per-column climate and top height.
using Engine;

namespace Game;

public class TerrainChunk
{
    public const int Size = 16;
    public const int Height = 256;

    // The mods read the arrays by these names (reflection).
    private readonly int[] Cells = new int[Size * Size * Height];
    private readonly int[] Shafts = new int[Size * Size];

    public TerrainChunk(Terrain terrain, int x, int z)
    {
        Terrain = terrain;
        Coords = new Point2(x, z);
        Origin = new Point2(x * Size, z * Size);
        BoundingBox = new BoundingBox(new Vector3(Origin.X, 0f, Origin.Y), new Vector3(Origin.X + Size, Height, Origin.Y + Size));
    }

    public Terrain Terrain { get; }
    public Point2 Coords { get; }
    public Point2 Origin { get; }
    public BoundingBox BoundingBox { get; }
    public TerrainChunkState State { get; set; }
    /// <summary>The state reached by the filling work; the stand-in fills chunks at once, so it is State.</summary>
    public TerrainChunkState ThreadState => State;
    /// <summary>The centre of the chunk in x and z.</summary>
    public Vector2 Center => new(Origin.X + Size / 2f, Origin.Y + Size / 2f);

    /// <summary>Index of a chunk-local cell: layers of 16 x 16 cells, one per y.</summary>
    public static int CalculateCellIndex(int x, int y, int z) => x + z * Size + y * Size * Size;

    /// <summary>Cell value at chunk-local coordinates.</summary>
    public int GetCellValueFast(int x, int y, int z) => Cells[CalculateCellIndex(x, y, z)];
    public void SetCellValueFast(int x, int y, int z, int value) => Cells[CalculateCellIndex(x, y, z)] = value;
    /// <summary>Cell value at a cell index (see CalculateCellIndex).</summary>
    public int GetCellValueFast(int index) => Cells[index];
    public void SetCellValueFast(int index, int value) => Cells[index] = value;
    public int GetCellContentsFast(int x, int y, int z) => Terrain.ExtractContents(GetCellValueFast(x, y, z));

    /// <summary>Column data at chunk-local coordinates: temperature (bits 0-3), humidity (4-7), top height (8-15).</summary>
    public int GetShaftValueFast(int x, int z) => Shafts[x + z * Size];
    public void SetShaftValueFast(int x, int z, int value) => Shafts[x + z * Size] = value;

    public int GetTemperatureFast(int x, int z) => GetShaftValueFast(x, z) & 15;
    public int GetHumidityFast(int x, int z) => (GetShaftValueFast(x, z) >> 4) & 15;
    public int GetTopHeightFast(int x, int z) => (GetShaftValueFast(x, z) >> 8) & 255;
    public void SetShaftFast(int x, int z, int temperature, int humidity, int topHeight) =>
        SetShaftValueFast(x, z, (temperature & 15) | ((humidity & 15) << 4) | ((topHeight & 255) << 8));

    /// <summary>Highest non-air cell of a local column (0 when the column is empty).</summary>
    public int CalculateTopmostCellHeight(int x, int z)
    {
        for (int y = Height - 1; y >= 0; y--)
            if (Terrain.ExtractContents(GetCellValueFast(x, y, z)) != 0) return y;
        return 0;
    }
}
