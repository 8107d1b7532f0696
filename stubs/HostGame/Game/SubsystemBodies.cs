// Stand-in for the host game's SubsystemBodies (members the mods call): the bodies of the world's entities.
using GameEntitySystem;

namespace Game;

public class SubsystemBodies : Subsystem
{
    /// <summary>The bodies of the project's entities and of the players a mod keeps out of the entity table (its network avatars are in the world too).</summary>
    public IEnumerable<ComponentBody> Bodies => Project.Entities
        .Concat(Project.FindSubsystem<SubsystemPlayers>()?.ComponentPlayers.Select(p => p.Entity) ?? Enumerable.Empty<Entity>())
        .Distinct().Select(e => e.FindComponent<ComponentBody>()).Where(b => b != null).ToList();
}
