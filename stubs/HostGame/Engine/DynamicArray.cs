// Stand-in for the host game's DynamicArray<T> (members the mods call): a growable array exposing its backing Array.
using System.Collections;

namespace Engine;

public class DynamicArray<T> : IList<T>, IReadOnlyList<T>
{
    private T[] m_array = System.Array.Empty<T>();
    private int m_count;

    public DynamicArray() { }
    public DynamicArray(IEnumerable<T> items) { foreach (T item in items) Add(item); }

    public T[] Array => m_array;
    public int Count
    {
        get => m_count;
        set { EnsureCapacity(value); m_count = value; }
    }
    public bool IsReadOnly => false;

    public T this[int index]
    {
        get { if ((uint)index >= (uint)m_count) throw new ArgumentOutOfRangeException(nameof(index)); return m_array[index]; }
        set { if ((uint)index >= (uint)m_count) throw new ArgumentOutOfRangeException(nameof(index)); m_array[index] = value; }
    }

    public void Add(T item) { EnsureCapacity(m_count + 1); m_array[m_count++] = item; }
    public void AddRange(IEnumerable<T> items) { foreach (T item in items) Add(item); }
    public void Clear() { System.Array.Clear(m_array, 0, m_count); m_count = 0; }
    public bool Contains(T item) => IndexOf(item) >= 0;
    public int IndexOf(T item) => System.Array.IndexOf(m_array, item, 0, m_count);
    public void Insert(int index, T item)
    {
        EnsureCapacity(m_count + 1);
        System.Array.Copy(m_array, index, m_array, index + 1, m_count - index);
        m_array[index] = item;
        m_count++;
    }
    public bool Remove(T item)
    {
        int index = IndexOf(item);
        if (index < 0) return false;
        RemoveAt(index);
        return true;
    }
    public void RemoveAt(int index)
    {
        m_count--;
        System.Array.Copy(m_array, index + 1, m_array, index, m_count - index);
        m_array[m_count] = default!;
    }
    public void CopyTo(T[] array, int arrayIndex) => System.Array.Copy(m_array, 0, array, arrayIndex, m_count);

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < m_count; i++) yield return m_array[i];
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private void EnsureCapacity(int capacity)
    {
        if (capacity > m_array.Length) System.Array.Resize(ref m_array, Math.Max(capacity, Math.Max(4, m_array.Length * 2)));
    }
}
