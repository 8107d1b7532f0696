// Stand-in for the host game's ComponentPlayer (members the mods call): the local player's creature, tied to its PlayerData and GUI; it acts on the frame's aim, hit and drop input.
using Engine;
using TemplatesDatabase;

namespace Game;

public class ComponentPlayer : ComponentCreature, IUpdateable
{
    /// <summary>The current aim ray (private in the host; the mods read it by name); null when not aiming.</summary>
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

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>After the input: an aim held this frame is in progress for the miner (the active item's behaviours), the first frame
    /// without it completes it; a hit on a body along the hit ray is the miner's hit; a drop throws the active slot's items
    /// forward from two thirds of the body's height.</summary>
    public void Update(float dt)
    {
        if (ComponentInput == null || ComponentMiner == null) return;
        PlayerInput input = ComponentInput.PlayerInput;
        if (input.Aim is Ray3 aim)
        {
            m_aim = aim;
            ComponentMiner.Aim(aim, AimState.InProgress);
        }
        else if (m_aim is Ray3 last)
        {
            m_aim = null;
            ComponentMiner.Aim(last, AimState.Completed);
        }
        if (input.Hit is Ray3 hit && ComponentMiner.Raycast<BodyRaycastResult>(hit, RaycastMode.Digging, true, true, true) is BodyRaycastResult body)
            ComponentMiner.Hit(body.ComponentBody, body.HitPoint(), Vector3.Normalize(hit.Direction));
        IInventory inventory = ComponentMiner.Inventory;
        if (input.Drop && inventory != null && inventory.GetSlotCount(inventory.ActiveSlotIndex) > 0)
        {
            int value = inventory.GetSlotValue(inventory.ActiveSlotIndex);
            int count = inventory.RemoveSlotItems(inventory.ActiveSlotIndex, inventory.GetSlotCount(inventory.ActiveSlotIndex));
            Vector3 forward = ComponentBody.Matrix.Forward;
            Project.FindSubsystem<SubsystemPickables>()?.AddPickable(value, count, ComponentBody.Position + new Vector3(0f, ComponentBody.StanceBoxSize.Y * 0.66f, 0f) + 0.25f * forward, 8f * forward, null);
        }
    }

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
