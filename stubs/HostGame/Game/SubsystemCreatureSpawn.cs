// Stand-in for the host game's SubsystemCreatureSpawn (members the mods call): picks where new creatures appear (none in the stand-in world).
using GameEntitySystem;

namespace Game;

public class SubsystemCreatureSpawn : Subsystem, IUpdateable
{
    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt) { }
}
