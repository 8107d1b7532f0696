// Stand-in for the host game's ComponentLocomotion (members the mods call; private fields written by name): the walk, turn and jump orders and creative flight;
// a creature that is not a player walks about by itself while it lives (slowly, turning as it goes).
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentLocomotion : Component, IUpdateable
{
    /// <summary>A wandering creature's speed (m/s) and turn rate (radians/s): it walks a circle of about 2 m radius.</summary>
    public const float WanderSpeed = 0.5f, WanderTurnRate = 0.25f;

    private Vector2 m_lookAngles;
    private ComponentCreature? m_componentCreature;

    public bool IsCreativeFlyEnabled { get; set; }
    public int? LadderValue { get; set; }
    public float CreativeFlySpeed { get; set; } = 10f;
    public Vector2? LastWalkOrder { get; set; }
    public Vector2 LastTurnOrder { get; set; }
    public float LastJumpOrder { get; set; }
    public Vector2 LookAngles { get => m_lookAngles; set => m_lookAngles = value; }

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>A living creature that is not a player turns a little and walks forward (its body's velocity; a dead one lies still); a player's body moves only as its input and the mods set it.</summary>
    public void Update(float dt)
    {
        if (m_componentCreature == null || m_componentCreature is ComponentPlayer) return;
        ComponentBody body = m_componentCreature.ComponentBody;
        if (m_componentCreature.ComponentHealth?.Health <= 0f)
        {
            body.Velocity = Vector3.Zero;
            return;
        }
        body.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, WanderTurnRate * dt) * body.Rotation;
        Vector3 forward = body.Matrix.Forward;
        body.Velocity = Vector3.Normalize(new Vector3(forward.X, 0f, forward.Z)) * WanderSpeed;
        LastWalkOrder = new Vector2(0f, 1f);
        LastTurnOrder = new Vector2(WanderTurnRate, 0f);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        m_componentCreature = Entity.FindComponent<ComponentCreature>();
    }
}
