// Stand-in for the host game's Component (members the mods call): a part of an entity.
using TemplatesDatabase;

namespace GameEntitySystem;

public class Component : IDisposable
{
    public Entity Entity { get; internal set; } = null!;
    public Project Project => Entity.Project;
    public ValuesDictionary ValuesDictionary { get; internal set; } = new();

    /// <summary>Receives the values of this component's part of the entity template.</summary>
    protected virtual void Load(ValuesDictionary valuesDictionary) { }
    protected virtual void Save(ValuesDictionary valuesDictionary) { }
    protected virtual void OnEntityAdded() { }
    protected virtual void OnEntityRemoved() { }
    public virtual void Dispose() { }

    // The project calls the protected hooks through these.
    internal void CallLoad(ValuesDictionary valuesDictionary) => Load(valuesDictionary);
    internal void CallSave(ValuesDictionary valuesDictionary) => Save(valuesDictionary);
    internal void CallOnEntityAdded() => OnEntityAdded();
    internal void CallOnEntityRemoved() => OnEntityRemoved();
}
