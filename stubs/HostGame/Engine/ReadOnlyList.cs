// Stand-in for the host game's ReadOnlyList<T> (members the mods call): a read-only view of a list.
using System.Collections;

namespace Engine;

public class ReadOnlyList<T> : IReadOnlyList<T>
{
    private readonly IList<T> m_list;

    public ReadOnlyList(IList<T> list) { m_list = list; }

    public int Count => m_list?.Count ?? 0;
    public T this[int index] => m_list[index];

    public IEnumerator<T> GetEnumerator() => (m_list ?? Array.Empty<T>()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
