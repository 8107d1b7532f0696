// Stand-in for the host game's EntityAddRemoveEventArgs (members the mods call).
namespace GameEntitySystem;

public class EntityAddRemoveEventArgs : EventArgs
{
    public EntityAddRemoveEventArgs(Entity entity) { Entity = entity; }

    public Entity Entity { get; }
}
