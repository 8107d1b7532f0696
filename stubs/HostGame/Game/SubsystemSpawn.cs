// Stand-in for the host game's SubsystemSpawn (members the mods call): spawns and despawns creatures around players (none in the stand-in world).
using GameEntitySystem;

namespace Game;

public class SubsystemSpawn : Subsystem, IUpdateable
{
    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt) { }
}
