// Stand-in for the host game's ComponentCreature (members the mods call).
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentCreature : Component
{
    public ComponentBody ComponentBody { get; private set; } = null!;
    public ComponentHealth ComponentHealth { get; private set; } = null!;
    public ComponentLocomotion ComponentLocomotion { get; private set; } = null!;
    public ComponentCreatureModel ComponentCreatureModel { get; private set; } = null!;

    /// <summary>The statistics of the player this creature is (null for other creatures).</summary>
    public PlayerStats PlayerStats => this is ComponentPlayer { PlayerData: not null } player
        ? Project.FindSubsystem<SubsystemPlayerStats>()?.GetPlayerStats(player.PlayerData.PlayerIndex)!
        : null!;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentBody = Entity.FindComponent<ComponentBody>(true);
        ComponentHealth = Entity.FindComponent<ComponentHealth>();
        ComponentLocomotion = Entity.FindComponent<ComponentLocomotion>();
        ComponentCreatureModel = Entity.FindComponent<ComponentCreatureModel>();
    }
}
