// Stand-in for the host game's SubsystemBodies (members the mods call): the bodies of the world's entities.
using GameEntitySystem;

namespace Game;

public class SubsystemBodies : Subsystem
{
    public IEnumerable<ComponentBody> Bodies => Project.Entities.Select(e => e.FindComponent<ComponentBody>()).Where(b => b != null).ToList();
}
