/*
 * Emits a short-lived rising particle trail that follows a projectile's fuse point. Each Simulate
 * call moves the emitter to the projectile position plus its rotated trail offset, ages live
 * particles, and fills free slots in a fixed pool of 24 at about 22 particles per second. Simulate
 * returns true once the trail is stopped or the target is gone or marked for removal, and the
 * particle system is then dropped. Position and IsStopped are exposed for ITrailParticleSystem.
 */
using Engine;
using Engine.Graphics;
using Game;

namespace LanriZo.Engine;

/// <summary>Client-local fuse trail for a host bomb projectile.</summary>
public sealed class BombFuseTrailParticleSystem : ParticleSystem<BombFuseTrailParticleSystem.Particle>, ITrailParticleSystem
{
    public sealed class Particle : Game.Particle
    {
        /// <summary>
        /// Time is the particle age, TimeToLive the remaining life, Speed the current upward speed
        /// and TargetSpeed the floor that speed decays toward.
        /// </summary>
        public float Time;
        public float TimeToLive;
        public float Speed;
        public float TargetSpeed;
    }

    private readonly global::Engine.Random m_random = new();

    private Projectile? m_target;

    private Vector3 m_position;

    /// <summary>
    /// Fractional count of particles still owed; it grows by 22 per second of simulated time.
    /// </summary>
    private float m_toGenerate;

    private bool m_isStopped;

    public Vector3 Position
    {
        get => m_position;
        set => m_position = value;
    }

    public bool IsStopped
    {
        get => m_isStopped;
        set => m_isStopped = value;
    }

    public BombFuseTrailParticleSystem(Projectile target)
        : base(24)
    {
        m_target = target;
        Texture = ContentManager.Get<Texture2D>("Textures/FireParticle");
        // The slot index computed in Simulate is capped at 8.
        TextureSlotsCount = 3;
    }

    /// <summary>
    /// Returns false while the target is live, and true once the trail is stopped, cleared or
    /// removed, so the system is then dropped.
    /// </summary>
    public override bool Simulate(float dt)
    {
        if (m_isStopped || m_target is null || m_target.ToRemove)
        {
            return true;
        }

        Vector3 trailOffset = m_target.TrailOffset;
        if (trailOffset != Vector3.Zero)
        {
            // Rotation is treated as an axis scaled by its angle. A near-zero length skips the
            // rotation, which avoids dividing by a tiny value.
            float rotationLength = m_target.Rotation.Length();
            if (rotationLength > 1E-05f)
            {
                trailOffset = Vector3.TransformNormal(
                    trailOffset,
                    Matrix.CreateFromAxisAngle(m_target.Rotation / rotationLength, rotationLength));
            }
        }

        m_position = m_target.Position + trailOffset;
        m_toGenerate += 22f * dt;

        for (int index = 0; index < Particles.Length; index++)
        {
            Particle particle = Particles[index];
            if (particle.IsActive)
            {
                particle.Time += dt;
                particle.TimeToLive -= dt;
                if (particle.TimeToLive > 0f)
                {
                    particle.Position.Y += particle.Speed * dt;
                    // Speed falls by 1.5 per second but never below TargetSpeed; for example, a
                    // start of 1.25 with a floor of 0.2 reaches the floor after 0.7 s.
                    particle.Speed = MathUtils.Max(
                        particle.Speed - 1.5f * dt,
                        particle.TargetSpeed);
                    // Advances 12 slots per second of age and stops at 8, for example slot 4 at
                    // 0.375 s. The size grows from 0.07 to 0.21 at 1 s.
                    particle.TextureSlot = (int)MathUtils.Min(9f * particle.Time / 0.75f, 8f);
                    particle.Size = new Vector2(0.07f * (1f + 2f * particle.Time));
                }
                else
                {
                    particle.IsActive = false;
                }

                // A slot that was active at the start of this pass is not reused in the same pass,
                // even if it just expired.
                continue;
            }

            // One new particle per free slot for each whole unit owed.
            if (m_toGenerate >= 1f)
            {
                particle.IsActive = true;
                particle.Position = m_position + 0.03f * new Vector3(
                    m_random.Float(-1f, 1f),
                    m_random.Float(-1f, 1f),
                    m_random.Float(-1f, 1f));
                particle.Color = Color.White;
                particle.TargetSpeed = m_random.Float(0.45f, 0.55f) * 0.4f;
                particle.Speed = m_random.Float(0.45f, 0.55f) * 2.5f;
                particle.Time = 0f;
                particle.Size = Vector2.Zero;
                // Each particle lives between 0.3 and 1 second.
                particle.TimeToLive = m_random.Float(0.3f, 1f);
                particle.FlipX = m_random.Int(0, 1) == 0;
                particle.FlipY = m_random.Int(0, 1) == 0;
                m_toGenerate -= 1f;
            }
        }

        // Drops whole units that found no free slot, so no backlog builds; for example, 2.3 owed
        // with a full pool becomes 0.3.
        m_toGenerate = MathUtils.Remainder(m_toGenerate, 1f);
        return false;
    }
}
