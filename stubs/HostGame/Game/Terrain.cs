// Stand-in for the host game's Terrain (members the mods call): the loaded chunks and the cell-value layout
// (contents in bits 0-9, light in bits 10-13, data from bit 14).
using Engine;

namespace Game;

public class Terrain : IDisposable
{
    private readonly Dictionary<Point2, TerrainChunk> m_chunks = new();
    private readonly Dictionary<Point3, int> m_modifiedCells = new();

    public TerrainChunk[] AllocatedChunks => m_chunks.Values.ToArray();

    /// <summary>Cells written through SetCellValueFast since the world was generated (what a saved world keeps).</summary>
    public IReadOnlyDictionary<Point3, int> ModifiedCells => m_modifiedCells;

    public static int ExtractContents(int value) => value & 0x3FF;
    public static int ExtractLight(int value) => (value >> 10) & 0xF;
    public static int ExtractData(int value) => value >>> 14;
    public static int ReplaceContents(int value, int contents) => (value & ~0x3FF) | (contents & 0x3FF);
    public static int ReplaceLight(int value, int light) => (value & ~0x3C00) | ((light & 0xF) << 10);
    public static int ReplaceData(int value, int data) => (value & 0x3FFF) | (data << 14);
    public static int MakeBlockValue(int contents) => contents & 0x3FF;
    public static int MakeBlockValue(int contents, int light, int data) => (contents & 0x3FF) | ((light & 0xF) << 10) | (data << 14);
    /// <summary>The cell that contains a point (floor of each coordinate).</summary>
    public static Point3 ToCell(Vector3 p) => new((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z));
    public static Point3 ToCell(float x, float y, float z) => ToCell(new Vector3(x, y, z));
    /// <summary>The cell coordinate that contains a coordinate (its floor).</summary>
    public static int ToCell(float x) => (int)MathF.Floor(x);

    public TerrainChunk GetChunkAtCoords(int chunkX, int chunkZ) => m_chunks.TryGetValue(new Point2(chunkX, chunkZ), out TerrainChunk? c) ? c : null!;
    public TerrainChunk GetChunkAtCell(int x, int z) => GetChunkAtCoords(x >> 4, z >> 4);

    /// <summary>Allocates a chunk (NotLoaded, empty) at chunk coordinates.</summary>
    public TerrainChunk AllocateChunk(int chunkX, int chunkZ)
    {
        var coords = new Point2(chunkX, chunkZ);
        if (!m_chunks.TryGetValue(coords, out TerrainChunk? chunk)) m_chunks[coords] = chunk = new TerrainChunk(this, chunkX, chunkZ);
        return chunk;
    }

    /// <summary>True when y is within the height range and the cell's chunk is loaded.</summary>
    public bool IsCellValid(int x, int y, int z) => y >= 0 && y < TerrainChunk.Height && GetChunkAtCell(x, z) != null;

    public int GetCellValueFast(int x, int y, int z) => GetChunkAtCell(x, z).GetCellValueFast(x & 15, y, z & 15);
    public int GetCellValue(int x, int y, int z) => IsCellValid(x, y, z) ? GetCellValueFast(x, y, z) : 0;
    public int GetCellContentsFast(int x, int y, int z) => ExtractContents(GetCellValueFast(x, y, z));
    public int GetCellContents(int x, int y, int z) => ExtractContents(GetCellValue(x, y, z));
    public int GetCellLight(int x, int y, int z) => ExtractLight(GetCellValue(x, y, z));

    /// <summary>Writes a cell of a loaded chunk and remembers it as changed.</summary>
    public void SetCellValueFast(int x, int y, int z, int value)
    {
        GetChunkAtCell(x, z).SetCellValueFast(x & 15, y, z & 15, value);
        m_modifiedCells[new Point3(x, y, z)] = value;
    }

    public int GetTemperature(int x, int z) => GetChunkAtCell(x, z)?.GetTemperatureFast(x & 15, z & 15) ?? 0;
    public int GetHumidity(int x, int z) => GetChunkAtCell(x, z)?.GetHumidityFast(x & 15, z & 15) ?? 0;
    /// <summary>The generated ground height of a column (the top solid cell when generated).</summary>
    public int GetTopHeight(int x, int z) => GetChunkAtCell(x, z)?.GetTopHeightFast(x & 15, z & 15) ?? 0;
    /// <summary>Highest non-air cell of a column as it is now.</summary>
    public int CalculateTopmostCellHeight(int x, int z) => GetChunkAtCell(x, z)?.CalculateTopmostCellHeight(x & 15, z & 15) ?? 0;

    /// <summary>Re-applies remembered changes to a freshly generated chunk (used when a saved world is opened).</summary>
    internal void LoadModifiedCells(IEnumerable<KeyValuePair<Point3, int>> cells)
    {
        foreach (KeyValuePair<Point3, int> cell in cells) m_modifiedCells[cell.Key] = cell.Value;
    }

    internal void ApplyModifiedCells(TerrainChunk chunk)
    {
        foreach (KeyValuePair<Point3, int> cell in m_modifiedCells)
        {
            if ((cell.Key.X >> 4) == chunk.Coords.X && (cell.Key.Z >> 4) == chunk.Coords.Y)
                chunk.SetCellValueFast(cell.Key.X & 15, cell.Key.Y, cell.Key.Z & 15, cell.Value);
        }
    }

    public void Dispose() => m_chunks.Clear();
}
