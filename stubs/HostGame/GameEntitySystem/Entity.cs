// Stand-in for the host game's Entity (members the mods call): a set of components made from a template.
using TemplatesDatabase;

namespace GameEntitySystem;

public class Entity : IDisposable
{
    private readonly List<Component> m_components = new();

    public Entity(Project project, ValuesDictionary valuesDictionary)
    {
        Project = project;
        ValuesDictionary = valuesDictionary;
    }

    public Project Project { get; }
    public ValuesDictionary ValuesDictionary { get; }
    public bool IsAddedToProject { get; internal set; }
    public IReadOnlyList<Component> Components => m_components;

    internal void AddComponent(Component component)
    {
        component.Entity = this;
        m_components.Add(component);
    }

    public T FindComponent<T>(bool throwOnError = false) where T : class
    {
        foreach (Component component in m_components)
            if (component is T t) return t;
        if (throwOnError) throw new InvalidOperationException("Component of type " + typeof(T).FullName + " not found in entity.");
        return null!;
    }

    public IEnumerable<T> FindComponents<T>() where T : class => m_components.OfType<T>().ToList();

    public void Dispose()
    {
        foreach (Component component in m_components) component.Dispose();
    }
}
