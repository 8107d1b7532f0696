// Stand-in for the host game's Subsystem (members the mods call): a world-wide part of a project.
using TemplatesDatabase;

namespace GameEntitySystem;

public class Subsystem : IDisposable
{
    public Project Project { get; internal set; } = null!;
    public ValuesDictionary ValuesDictionary { get; internal set; } = new();

    protected virtual void Load(ValuesDictionary valuesDictionary) { }
    protected virtual void Save(ValuesDictionary valuesDictionary) { }
    protected virtual void OnEntityAdded(Entity entity) { }
    protected virtual void OnEntityRemoved(Entity entity) { }
    public virtual void Dispose() { }

    // The project calls the protected hooks through these.
    internal void CallLoad(ValuesDictionary valuesDictionary) => Load(valuesDictionary);
    internal void CallSave(ValuesDictionary valuesDictionary) => Save(valuesDictionary);
    internal void CallOnEntityAdded(Entity entity) => OnEntityAdded(entity);
    internal void CallOnEntityRemoved(Entity entity) => OnEntityRemoved(entity);
}
