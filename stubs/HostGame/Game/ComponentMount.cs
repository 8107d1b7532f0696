// Stand-in for the host game's ComponentMount (members the mods call): a creature or boat that can carry a rider.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentMount : Component
{
    public ComponentBody ComponentBody { get; private set; } = null!;
    public ComponentCreature ComponentCreature { get; private set; } = null!;

    /// <summary>The rider on this mount, or null.</summary>
    public ComponentRider Rider
    {
        get
        {
            foreach (Entity entity in Project.Entities)
            {
                ComponentRider? rider = entity.FindComponent<ComponentRider>();
                if (rider != null && rider.Mount == this) return rider;
            }
            return null!;
        }
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentBody = Entity.FindComponent<ComponentBody>(true);
        ComponentCreature = Entity.FindComponent<ComponentCreature>();
    }
}
