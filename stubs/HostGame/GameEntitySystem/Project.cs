// Stand-in for the host game's Project (members the mods call): the subsystems and entities of one open world.
using TemplatesDatabase;

namespace GameEntitySystem;

public class Project : IDisposable
{
    private readonly List<Subsystem> m_subsystems = new();
    // The mods take entities out of this table by name (reflection) to keep them out of saves.
    private readonly Dictionary<Entity, bool> m_entities = new();

    public IReadOnlyList<Subsystem> Subsystems => m_subsystems;
    public IEnumerable<Entity> Entities => m_entities.Keys;

    public event EventHandler<EntityAddRemoveEventArgs>? EntityAdded;
    public event EventHandler<EntityAddRemoveEventArgs>? EntityRemoved;

    /// <summary>Adds the subsystems (already created by the world's factory) and loads each with its values, in order.</summary>
    public void LoadSubsystems(IEnumerable<(Subsystem Subsystem, ValuesDictionary Values)> subsystems)
    {
        var list = subsystems.ToList();
        foreach (var (subsystem, values) in list)
        {
            subsystem.Project = this;
            subsystem.ValuesDictionary = values;
            m_subsystems.Add(subsystem);
        }
        foreach (var (subsystem, values) in list) subsystem.CallLoad(values);
    }

    /// <summary>Asks every subsystem to save into its own values; returns them in subsystem order.</summary>
    public List<(Subsystem Subsystem, ValuesDictionary Values)> SaveSubsystems()
    {
        var result = new List<(Subsystem, ValuesDictionary)>();
        foreach (Subsystem subsystem in m_subsystems)
        {
            var values = new ValuesDictionary();
            subsystem.CallSave(values);
            result.Add((subsystem, values));
        }
        return result;
    }

    public T FindSubsystem<T>(bool throwOnError = false) where T : class
    {
        foreach (Subsystem subsystem in m_subsystems)
            if (subsystem is T t) return t;
        if (throwOnError) throw new InvalidOperationException("Subsystem of type " + typeof(T).FullName + " not found in project.");
        return null!;
    }

    public IEnumerable<T> FindSubsystems<T>() where T : class => m_subsystems.OfType<T>().ToList();

    /// <summary>Creates an entity with one component per type; each component loads the values named after it ("ComponentPlayer" reads "Player").</summary>
    public Entity CreateEntity(ValuesDictionary values, IEnumerable<Type> componentTypes)
    {
        var entity = new Entity(this, values);
        var created = new List<Component>();
        foreach (Type type in componentTypes)
        {
            var component = (Component)Activator.CreateInstance(type)!;
            component.ValuesDictionary = values.GetValue<ValuesDictionary>(ComponentName(type), new ValuesDictionary());
            entity.AddComponent(component);
            created.Add(component);
        }
        foreach (Component component in created) component.CallLoad(component.ValuesDictionary);
        return entity;
    }

    /// <summary>Asks each component of the entity to save into its own values, named as CreateEntity reads them (a component that saves nothing is left out).</summary>
    public ValuesDictionary SaveEntity(Entity entity)
    {
        var values = new ValuesDictionary();
        foreach (Component component in entity.Components)
        {
            var componentValues = new ValuesDictionary();
            component.CallSave(componentValues);
            if (componentValues.Count > 0) values.SetValue(ComponentName(component.GetType()), componentValues);
        }
        return values;
    }

    private static string ComponentName(Type type) => type.Name.StartsWith("Component", StringComparison.Ordinal) ? type.Name.Substring(9) : type.Name;

    public void AddEntity(Entity entity)
    {
        if (entity.IsAddedToProject) return;
        m_entities.Add(entity, true);
        entity.IsAddedToProject = true;
        foreach (Component component in entity.Components) component.CallOnEntityAdded();
        foreach (Subsystem subsystem in m_subsystems.ToList()) subsystem.CallOnEntityAdded(entity);
        EntityAdded?.Invoke(this, new EntityAddRemoveEventArgs(entity));
    }

    public void RemoveEntity(Entity entity, bool disposeEntity)
    {
        if (!m_entities.Remove(entity)) return;
        foreach (Subsystem subsystem in m_subsystems.ToList()) subsystem.CallOnEntityRemoved(entity);
        foreach (Component component in entity.Components) component.CallOnEntityRemoved();
        entity.IsAddedToProject = false;
        EntityRemoved?.Invoke(this, new EntityAddRemoveEventArgs(entity));
        if (disposeEntity) entity.Dispose();
    }

    public void Dispose()
    {
        foreach (Entity entity in m_entities.Keys.ToList()) RemoveEntity(entity, true);
        foreach (Subsystem subsystem in m_subsystems) subsystem.Dispose();
    }
}
