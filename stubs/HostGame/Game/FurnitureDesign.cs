// Stand-in for the host game's FurnitureDesign (members the mods call; private fields written by name): a small cube of block values, indexed x + y*r + z*r*r.
using Engine;

namespace Game;

public class FurnitureDesign
{
    private int[] m_values = Array.Empty<int>();
    private int m_terrainUseCount;

    public FurnitureDesign(SubsystemTerrain subsystemTerrain)
    {
        SubsystemTerrain = subsystemTerrain;
    }

    public SubsystemTerrain SubsystemTerrain { get; }
    public int Index { get; set; } = -1;
    public string Name { get; set; } = string.Empty;
    public int Resolution { get; private set; }
    public FurnitureInteractionMode InteractionMode { get; set; }
    public FurnitureDesign LinkedDesign { get; set; } = null!;
    public FurnitureSet FurnitureSet { get; set; } = null!;
    public int ShadowStrengthFactor { get; set; }
    public bool IsLightEmitter { get; set; }
    public int TerrainUseCount => m_terrainUseCount;

    internal void AddTerrainUse(int delta) => m_terrainUseCount += delta;

    /// <summary>A hash of the resolution and the values.</summary>
    public int Hash
    {
        get
        {
            int hash = Resolution;
            foreach (int value in m_values) hash = unchecked(hash * 31 + value);
            return hash;
        }
    }

    /// <summary>The smallest box around the non-empty cells.</summary>
    public Box Box
    {
        get
        {
            Point3 min = new Point3(int.MaxValue), max = new Point3(int.MinValue);
            for (int i = 0; i < m_values.Length; i++)
            {
                if (m_values[i] == 0) continue;
                var p = new Point3(i % Resolution, i / Resolution % Resolution, i / (Resolution * Resolution));
                min = Point3.Min(min, p);
                max = Point3.Max(max, p);
            }
            return min.X == int.MaxValue ? default : new Box(min, max - min + new Point3(1));
        }
    }

    public int GetValue(int index) => m_values[index];

    public void SetValues(int resolution, int[] values)
    {
        if (values.Length != resolution * resolution * resolution) throw new ArgumentException("Values do not match the resolution.");
        Resolution = resolution;
        m_values = (int[])values.Clone();
    }

    public FurnitureDesign Clone()
    {
        var design = new FurnitureDesign(SubsystemTerrain)
        {
            Name = Name,
            InteractionMode = InteractionMode,
            LinkedDesign = LinkedDesign,
            FurnitureSet = FurnitureSet,
            ShadowStrengthFactor = ShadowStrengthFactor,
            IsLightEmitter = IsLightEmitter
        };
        design.SetValues(Resolution, m_values);
        return design;
    }

    /// <summary>Clones this design and the designs linked after it, keeping their links within the copy.</summary>
    public List<FurnitureDesign> CloneChain()
    {
        var originals = new List<FurnitureDesign>();
        for (FurnitureDesign? d = this; d != null && !originals.Contains(d); d = d.LinkedDesign) originals.Add(d);
        List<FurnitureDesign> clones = originals.Select(d => d.Clone()).ToList();
        for (int i = 0; i < clones.Count; i++)
        {
            int next = originals.IndexOf(originals[i].LinkedDesign);
            clones[i].LinkedDesign = next >= 0 ? clones[next] : null!;
        }
        return clones;
    }

    /// <summary>Paints every block (data bits 5-8 hold colour + 1; null removes the paint).</summary>
    public void Paint(int? color)
    {
        for (int i = 0; i < m_values.Length; i++)
        {
            int value = m_values[i];
            if (value == 0) continue;
            int data = (Terrain.ExtractData(value) & ~0x1E0) | ((color.HasValue ? (color.Value & 15) + 1 : 0) << 5);
            m_values[i] = Terrain.ReplaceData(value, data);
        }
    }

    /// <summary>Turns the design a quarter turn <paramref name="steps"/> times around the axis (0 X, 1 Y, 2 Z).</summary>
    public void Rotate(int axis, int steps)
    {
        int r = Resolution;
        for (int step = 0; step < (steps % 4 + 4) % 4; step++)
        {
            var rotated = new int[m_values.Length];
            for (int i = 0; i < m_values.Length; i++)
            {
                int x = i % r, y = i / r % r, z = i / (r * r);
                (int nx, int ny, int nz) = axis switch
                {
                    0 => (x, r - 1 - z, y),
                    1 => (r - 1 - z, y, x),
                    _ => (r - 1 - y, x, z)
                };
                rotated[nx + ny * r + nz * r * r] = m_values[i];
            }
            m_values = rotated;
        }
    }

    /// <summary>Moves the blocks by the offset; blocks moved outside the cube are lost.</summary>
    public void Shift(Point3 delta)
    {
        int r = Resolution;
        var shifted = new int[m_values.Length];
        for (int i = 0; i < m_values.Length; i++)
        {
            int x = i % r + delta.X, y = i / r % r + delta.Y, z = i / (r * r) + delta.Z;
            if (x < 0 || y < 0 || z < 0 || x >= r || y >= r || z >= r) continue;
            shifted[x + y * r + z * r * r] = m_values[i];
        }
        m_values = shifted;
    }

    /// <summary>Same shape and interaction as another design (names do not count).</summary>
    public bool Compare(FurnitureDesign other) =>
        other != null && Resolution == other.Resolution && InteractionMode == other.InteractionMode && m_values.SequenceEqual(other.m_values);
}
