// Stand-in for the host game's TerrainContentsGenerator23 (members the mods call): a deterministic generator of plain formulas of x and z.
// Ocean west of a wavy shore (x below about 0), land east of it with hill and mountain ranges; climate bands along z (temperature) and x (humidity).
// Rock: basalt (67) below a wavy level near y 28, granite (3) above it, sandstone (4) as the top rock of coasts and deserts.
using Engine;

namespace Game;

public class TerrainContentsGenerator23 : ITerrainContentsGenerator
{
    // Cell contents of the stand-in's own terrain; the rock values are the ones the HUD names.
    public const int AirValue = 0;
    public const int GraniteValue = 3;
    public const int SandstoneValue = 4;
    public const int BasaltValue = 67;
    public const int SoilValue = 90;
    public const int GrassValue = 91;
    public const int SandValue = 7;
    public const int WaterValue = WaterBlock.Index;
    public const int FloorValue = 94;

    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    /// <summary>The seed shifts the formulas along x and z (seed 0 leaves them in place).</summary>
    public TerrainContentsGenerator23(int seed)
    {
        Seed = seed;
        m_offsetX = seed == 0 ? 0f : (Math.Abs(seed % 2000) - 1000);
        m_offsetZ = seed == 0 ? 0f : (Math.Abs(seed / 2000 % 2000) - 1000);
    }

    public int Seed { get; }
    public int OceanLevel => 63;
    /// <summary>Share of the mountain-range factor's top that counts as mountains.</summary>
    public float TGMountainsPercentage = 0.15f;
    /// <summary>Share of the mountain-range factor's top that counts as hills.</summary>
    public float TGHillsPercentage = 0.3f;

    /// <summary>Signed distance to the shore: negative on the sea side, positive inland. D = x - 20 sin(z / 64).</summary>
    public float CalculateOceanShoreDistance(float x, float z)
    {
        x += m_offsetX; z += m_offsetZ;
        return x - 20f * MathF.Sin(z / 64f);
    }

    /// <summary>Mountain-range factor in [0, 1]: 0.5 + 0.5 sin(x / 97) sin(z / 89).</summary>
    public float CalculateMountainRangeFactor(float x, float z)
    {
        x += m_offsetX; z += m_offsetZ;
        return 0.5f + 0.5f * MathF.Sin(x / 97f) * MathF.Sin(z / 89f);
    }

    /// <summary>Ground height: the sea floor sinks from 63 by half the shore distance (not below 24); land rises
    /// from 64 by a tenth of the shore distance (at most 4) plus up to 70 where the range factor passes 0.55.</summary>
    public int CalculateHeight(float x, float z)
    {
        float shore = CalculateOceanShoreDistance(x, z);
        if (shore < 0f) return (int)MathF.Max(24f, 63f + shore * 0.5f);
        float hill = MathF.Max(0f, CalculateMountainRangeFactor(x, z) - 0.55f) / 0.45f;
        return (int)(64f + MathF.Min(shore, 40f) * 0.1f + 70f * MathF.Pow(hill, 1.5f));
    }

    /// <summary>Temperature 0-15: 8 + 8 sin(z / 300), one colder per 8 cells of ground above 80.</summary>
    public int CalculateTemperature(float x, float z)
    {
        float t = 8f + 8f * MathF.Sin((z + m_offsetZ) / 300f) - MathF.Max(0f, CalculateHeight(x, z) - 80f) / 8f;
        return Math.Clamp((int)MathF.Round(t), 0, 15);
    }

    /// <summary>Humidity 0-15: 8 + 8 cos(x / 250 + 1).</summary>
    public int CalculateHumidity(float x, float z) => Math.Clamp((int)MathF.Round(8f + 8f * MathF.Cos((x + m_offsetX) / 250f + 1f)), 0, 15);

    /// <summary>Top of the basalt layer: 28 + 6 sin(x / 41) cos(z / 37).</summary>
    public int CalculateBasaltLevel(float x, float z) => 28 + (int)MathF.Round(6f * MathF.Sin((x + m_offsetX) / 41f) * MathF.Cos((z + m_offsetZ) / 37f));

    /// <summary>The cell a fresh world has at a point.</summary>
    public int GenerateCellValue(int x, int y, int z)
    {
        int height = CalculateHeight(x, z);
        float shore = CalculateOceanShoreDistance(x, z);
        bool sandy = shore < 16f || (CalculateTemperature(x, z) >= 11 && CalculateHumidity(x, z) <= 5);
        if (y == 0) return FloorValue;
        if (y > height) return y <= OceanLevel ? WaterValue : AirValue;
        if (y <= CalculateBasaltLevel(x, z)) return BasaltValue;
        if (y <= height - 4) return sandy && y > height - 10 ? SandstoneValue : GraniteValue;
        if (sandy) return SandValue;
        return y == height ? GrassValue : SoilValue;
    }

    public void GenerateChunkContents(TerrainChunk chunk)
    {
        for (int lx = 0; lx < TerrainChunk.Size; lx++)
        {
            for (int lz = 0; lz < TerrainChunk.Size; lz++)
            {
                int x = chunk.Origin.X + lx, z = chunk.Origin.Y + lz;
                int height = CalculateHeight(x, z);
                chunk.SetShaftFast(lx, lz, CalculateTemperature(x, z), CalculateHumidity(x, z), height);
                int top = Math.Max(height, OceanLevel);
                for (int y = 0; y <= top; y++) chunk.SetCellValueFast(lx, y, lz, GenerateCellValue(x, y, z));
                for (int y = top + 1; y < TerrainChunk.Height; y++) chunk.SetCellValueFast(lx, y, lz, AirValue);
            }
        }
    }

    /// <summary>The first land column east of the shore along z = 0, one cell above the ground.</summary>
    public Vector3 FindCoarseSpawnPosition()
    {
        for (int x = 0; x < 4096; x++)
        {
            if (CalculateOceanShoreDistance(x, 0f) > 20f) return new Vector3(x + 0.5f, CalculateHeight(x, 0f) + 1, 0.5f);
        }
        return new Vector3(0.5f, 100f, 0.5f);
    }
}
