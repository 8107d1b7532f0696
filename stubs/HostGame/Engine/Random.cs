// Stand-in for the host game's Random (members the mods call).
namespace Engine;

/// <summary>A 64-bit state word (splitmix64), so a generator's state can be read and written by reflection.</summary>
public class Random
{
    private ulong m_state;

    public Random() : this(System.Environment.TickCount ^ System.Guid.NewGuid().GetHashCode()) { }
    public Random(int seed) { m_state = unchecked((ulong)seed * 0x9E3779B97F4A7C15UL + 0x2545F4914F6CDD1DUL); }

    private ulong Next()
    {
        ulong z = m_state = unchecked(m_state + 0x9E3779B97F4A7C15UL);
        z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        return z ^ (z >> 31);
    }

    public int Int() => (int)(Next() >> 33);
    /// <summary>Both bounds included.</summary>
    public int Int(int min, int max) => min + (int)(Next() % (ulong)((long)max - min + 1));
    public float Float() => (Next() >> 40) / (float)(1UL << 24);
    public float Float(float min, float max) => min + (max - min) * Float();
    public bool Bool() => (Next() & 1) == 0;
    /// <summary>A random direction scaled to a length between the two bounds.</summary>
    public global::Engine.Vector3 Vector3(float minLength, float maxLength) => global::Engine.Vector3.Normalize(new global::Engine.Vector3(Float(-1f, 1f), Float(-1f, 1f), Float(-1f, 1f))) * Float(minLength, maxLength);
}
