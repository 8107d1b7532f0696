// Stand-in for the host game's ComponentBody (members the mods call): a box-shaped body at the frame's position that its velocity moves (no gravity or collisions).
using Engine;

namespace Game;

public class ComponentBody : ComponentFrame, IUpdateable
{
    /// <summary>Impulses applied since the last update (the mods read it by name).</summary>
    private Vector3 m_totalImpulse;

    public Vector3 Velocity { get; set; }
    /// <summary>Width, height and depth of the body's box when standing.</summary>
    public Vector3 StanceBoxSize { get; set; } = new(0.5f, 1.8f, 0.5f);
    public float TargetCrouchFactor { get; set; }
    public bool IsGravityEnabled { get; set; } = true;
    public bool IsGroundDragEnabled { get; set; } = true;
    /// <summary>Velocity change from collisions in the last update; the stand-in runs no collisions, so it stays zero.</summary>
    public Vector3 CollisionVelocityChange { get; set; }
    /// <summary>How deep the body is in a fluid (0 to 1); the stand-in has no fluids around bodies.</summary>
    public float ImmersionFactor { get; set; }
    public FluidBlock ImmersionFluidBlock { get; set; } = null!;
    /// <summary>The cell value the body stands on, null in the air; the stand-in runs no collisions, so it stays null.</summary>
    public int? StandingOnValue { get; set; }
    public ComponentBody? StandingOnBody { get; set; }

    /// <summary>Raised when the body collides with another body (the stand-in runs no collisions).</summary>
    public event Action<ComponentBody>? CollidedWithBody;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The box around the body: centred on Position in X and Z, standing on it in Y.</summary>
    public BoundingBox BoundingBox => new(Position - new Vector3(StanceBoxSize.X / 2f, 0f, StanceBoxSize.Z / 2f), Position + new Vector3(StanceBoxSize.X / 2f, StanceBoxSize.Y, StanceBoxSize.Z / 2f));

    public void ApplyImpulse(Vector3 impulse) => m_totalImpulse += impulse;

    /// <summary>Shakes the view; nothing is drawn in the stand-in.</summary>
    public void ApplyShaking(float strength) { }

    /// <summary>How much of its velocity a body loses per second to ground drag.</summary>
    public const float GroundDrag = 10f;

    /// <summary>The impulses of the frame become velocity, the velocity moves the body, and ground drag slows it.</summary>
    public void Update(float dt)
    {
        Velocity += m_totalImpulse;
        m_totalImpulse = Vector3.Zero;
        if (IsGroundDragEnabled) Velocity *= MathF.Max(0f, 1f - GroundDrag * dt);
        Position += Velocity * dt;
    }
}
