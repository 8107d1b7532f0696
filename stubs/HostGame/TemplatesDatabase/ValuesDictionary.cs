// Stand-in for the host game's ValuesDictionary (members the mods call): named values, nested dictionaries allowed.
using System.Collections;

namespace TemplatesDatabase;

public class ValuesDictionary : IEnumerable<KeyValuePair<string, object>>
{
    private readonly Dictionary<string, object> m_values = new();

    /// <summary>The template these values were made from, when any.</summary>
    public DatabaseObject? DatabaseObject { get; set; }

    public int Count => m_values.Count;
    public IEnumerable<string> Keys => m_values.Keys;

    public object this[string name]
    {
        get => m_values[name];
        set => m_values[name] = value;
    }

    public void Add(string name, object value) => m_values.Add(name, value);
    public bool ContainsKey(string name) => m_values.ContainsKey(name);
    public bool Remove(string name) => m_values.Remove(name);
    public void SetValue<T>(string name, T value) => m_values[name] = value!;
    public T GetValue<T>(string name) => (T)m_values[name];
    public T GetValue<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object? v) && v is T t ? t : defaultValue;
    public bool TryGetValue<T>(string name, out T value)
    {
        if (m_values.TryGetValue(name, out object? v) && v is T t) { value = t; return true; }
        value = default!;
        return false;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
