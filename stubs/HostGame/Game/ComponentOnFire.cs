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

    public void Update(float dt) => m_fireDuration = MathF.Max(m_fireDuration - dt, 0f);

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentBody = Entity.FindComponent<ComponentBody>(true);
    }
}
