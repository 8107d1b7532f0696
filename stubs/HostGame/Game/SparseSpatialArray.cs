// Stand-in for the host game's sparse 3-D map around an origin (members the mods call: the (x, y, z, outside value) constructor).
using Engine;

namespace Game;

public class SparseSpatialArray<T>
{
    private readonly Dictionary<Point3, T> m_values = new Dictionary<Point3, T>();
    private readonly T m_outside;

    public SparseSpatialArray(int centerX, int centerY, int centerZ, T outside)
    {
        Center = new Point3(centerX, centerY, centerZ);
        m_outside = outside;
    }

    public Point3 Center { get; }

    public T Get(int x, int y, int z) => m_values.TryGetValue(new Point3(x, y, z), out T? value) ? value : m_outside;

    public void Set(int x, int y, int z, T value) => m_values[new Point3(x, y, z)] = value;

    public IEnumerable<KeyValuePair<Point3, T>> Entries => m_values;
}
