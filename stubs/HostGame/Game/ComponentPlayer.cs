// Stand-in for the host game's ComponentPlayer (members the mods call): the local player's creature, tied to its PlayerData and GUI.
using TemplatesDatabase;

namespace Game;

public class ComponentPlayer : ComponentCreature
{
    /// <summary>The current aim ray (private in the host; the mods read it by name); the stand-in never aims.</summary>
    private Engine.Ray3? m_aim;
    /// <summary>Digging is blocked until the dig input is released (private in the host; the mods reach it by name).</summary>
    private bool m_isDigBlocked;

    public ComponentGui ComponentGui { get; private set; } = null!;
    public ComponentMiner ComponentMiner { get; private set; } = null!;
    public ComponentInput ComponentInput { get; private set; } = null!;
    public ComponentRider ComponentRider { get; private set; } = null!;
    public ComponentSleep ComponentSleep { get; private set; } = null!;
    public ComponentVitalStats ComponentVitalStats { get; private set; } = null!;
    public ComponentClothing ComponentClothing { get; private set; } = null!;
    public ComponentLevel ComponentLevel { get; private set; } = null!;
    public ComponentScreenOverlays ComponentScreenOverlays { get; private set; } = null!;
    /// <summary>Set by SubsystemPlayers when the entity is added (from the "Player" value PlayerIndex).</summary>
    public PlayerData PlayerData { get; internal set; } = null!;
    public GameWidget GameWidget => PlayerData?.GameWidget!;
    public ContainerWidget GuiWidget => GameWidget?.GuiWidget!;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        ComponentGui = Entity.FindComponent<ComponentGui>(true);
        ComponentMiner = Entity.FindComponent<ComponentMiner>();
        ComponentInput = Entity.FindComponent<ComponentInput>();
        ComponentRider = Entity.FindComponent<ComponentRider>();
        ComponentSleep = Entity.FindComponent<ComponentSleep>();
        ComponentVitalStats = Entity.FindComponent<ComponentVitalStats>();
        ComponentClothing = Entity.FindComponent<ComponentClothing>();
        ComponentLevel = Entity.FindComponent<ComponentLevel>();
        ComponentScreenOverlays = Entity.FindComponent<ComponentScreenOverlays>();
    }
}
