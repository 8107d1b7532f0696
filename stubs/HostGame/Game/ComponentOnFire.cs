// Stand-in for the host game's ComponentOnFire (members the mods call; private fields written by name): a creature burning for a while.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentOnFire : Component, IUpdateable
{
    private float m_fireDuration;

    public ComponentBody ComponentBody { get; private set; } = null!;
    public ComponentCreature Attacker { get; private set; } = null!;
    public bool IsOnFire => m_fireDuration > 0f;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public void SetOnFire(ComponentCreature attacker, float duration)
    {
        Attacker = attacker;
        m_fireDuration = MathF.Max(m_fireDuration, duration);
    }

    public void Extinguish() => m_fireDuration = 0f;

    /// <summary>A body whose feet are in magma catches fire (the stand-in has no collisions: the cell at the feet); the fire burns down.</summary>
    public void Update(float dt)
    {
        Terrain? terrain = Project.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
        Engine.Vector3 feet = ComponentBody.Position;
        if (terrain != null && terrain.GetCellContents(Terrain.ToCell(feet.X), Terrain.ToCell(feet.Y + 0.5f), Terrain.ToCell(feet.Z)) == MagmaBlock.Index) SetOnFire(null!, 5f);
        m_fireDuration = MathF.Max(m_fireDuration - dt, 0f);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentBody = Entity.FindComponent<ComponentBody>(true);
    }
}
