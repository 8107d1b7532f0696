// Stand-in for the host game's SubsystemProjectiles (members the mods call; private fields read by name): flying items; they move by their velocity and spin,
// hit the first body (other than the owner's) or solid cell on their way and stop there, and go when removed.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemProjectiles : Subsystem, IUpdateable
{
    private List<Projectile> m_projectiles = new();

    public ReadOnlyList<Projectile> Projectiles => new(m_projectiles);

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public event Action<Projectile>? ProjectileAdded;
    public event Action<Projectile>? ProjectileRemoved;

    public Projectile AddProjectile(int value, Vector3 position, Vector3 velocity, Vector3 angularVelocity, ComponentCreature owner)
    {
        var projectile = new Projectile
        {
            Value = value,
            Position = position,
            Velocity = velocity,
            AngularVelocity = angularVelocity,
            Owner = owner,
            CreationTime = Project.FindSubsystem<SubsystemGameInfo>()?.TotalElapsedGameTime ?? 0.0,
        };
        m_projectiles.Add(projectile);
        ProjectileAdded?.Invoke(projectile);
        return projectile;
    }

    /// <summary>Fires the item: a projectile is added and the item's behaviours hear OnFiredAsProjectile.</summary>
    public Projectile FireProjectile(int value, Vector3 position, Vector3 velocity, Vector3 angularVelocity, ComponentCreature owner)
    {
        Projectile projectile = AddProjectile(value, position, velocity, angularVelocity, owner);
        SubsystemBlockBehaviors? behaviors = Project.FindSubsystem<SubsystemBlockBehaviors>();
        if (behaviors != null)
            foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(Terrain.ExtractContents(value)))
                behavior.OnFiredAsProjectile(projectile);
        return projectile;
    }

    public void AddTrail(Projectile projectile, Vector3 offset, ITrailParticleSystem particleSystem)
    {
        projectile.TrailParticleSystem = particleSystem;
        projectile.TrailOffset = offset;
        if (particleSystem is ParticleSystemBase system) Project.FindSubsystem<SubsystemParticles>()?.AddParticleSystem(system);
    }

    internal static bool IsInWater(Project project, Vector3 position)
    {
        Terrain? terrain = project.FindSubsystem<SubsystemTerrain>()?.Terrain;
        return terrain != null && BlocksManager.Blocks[Terrain.ExtractContents(terrain.GetCellValue(Terrain.ToCell(position.X), Terrain.ToCell(position.Y), Terrain.ToCell(position.Z)))] is WaterBlock;
    }

    /// <summary>In a solid (not air, not fluid) cell: what stops a projectile or a flying pickable.</summary>
    internal static bool IsSolid(Project project, Vector3 position)
    {
        Terrain? terrain = project.FindSubsystem<SubsystemTerrain>()?.Terrain;
        return terrain != null && Terrain.ExtractContents(terrain.GetCellValue(Terrain.ToCell(position.X), Terrain.ToCell(position.Y), Terrain.ToCell(position.Z))) is int contents && contents != 0 && BlocksManager.Blocks[contents] is not FluidBlock;
    }

    /// <summary>In a water cell: a splash (particles and a sound) at that point; false elsewhere.</summary>
    internal static bool Splash(Project project, Vector3 position)
    {
        if (!IsInWater(project, position)) return false;
        project.FindSubsystem<SubsystemParticles>()?.AddParticleSystem(new WaterSplashParticleSystem(project.FindSubsystem<SubsystemTerrain>(), position, false));
        project.FindSubsystem<SubsystemAudio>()?.PlayRandomSound("Audio/Splashes", 1f, 0f, position, 6f, true);
        return true;
    }

    /// <summary>A projectile's attack power on a body is its speed times this (the stand-in's own number).</summary>
    public const float HitPowerPerSpeed = 0.25f;

    /// <summary>Moves and spins each projectile, keeps its trail on it, splashes one that gets from out of water into it, and drops the removed ones. A projectile whose path this frame
    /// enters a body (SubsystemBodies, not its owner's) attacks it (ComponentMiner.AttackBody) and stops there; one that reaches a
    /// solid (not fluid) cell stops before it. A stopped projectile does its ProjectileStoppedAction.</summary>
    public virtual void Update(float dt)
    {
        List<ComponentBody> bodies = Project.FindSubsystem<SubsystemBodies>()?.Bodies.ToList() ?? new();
        foreach (Projectile projectile in m_projectiles.ToList())
        {
            if (projectile.ToRemove)
            {
                m_projectiles.Remove(projectile);
                if (projectile.TrailParticleSystem != null) projectile.TrailParticleSystem.IsStopped = true;
                ProjectileRemoved?.Invoke(projectile);
                continue;
            }
            bool wasInWater = IsInWater(Project, projectile.Position);
            if (projectile.Velocity != Vector3.Zero && HitsBody(projectile, bodies, dt) is (ComponentBody body, float t))
            {
                projectile.Position += projectile.Velocity * dt * t;
                ComponentMiner.AttackBody(body, projectile.Owner, projectile.Position, Vector3.Normalize(projectile.Velocity), projectile.Velocity.Length() * HitPowerPerSpeed, false);
                Stop(projectile);
                continue;
            }
            Vector3 next = projectile.Position + projectile.Velocity * dt;
            if (IsSolid(Project, next))
            {
                Stop(projectile);
                continue;
            }
            projectile.Position = next;
            if (!wasInWater) Splash(Project, projectile.Position);
            projectile.Rotation += projectile.AngularVelocity * dt;
            if (projectile.TrailParticleSystem != null) projectile.TrailParticleSystem.Position = projectile.Position + projectile.TrailOffset;
        }
    }

    /// <summary>The nearest body whose box the projectile's path this frame enters, and how far along the path (0 to 1).</summary>
    private static (ComponentBody, float)? HitsBody(Projectile projectile, List<ComponentBody> bodies, float dt)
    {
        (ComponentBody, float)? best = null;
        Vector3 step = projectile.Velocity * dt;
        foreach (ComponentBody body in bodies)
        {
            if (body == projectile.Owner?.ComponentBody) continue;
            BoundingBox box = body.BoundingBox;
            float enter = 0f, exit = 1f;
            for (int axis = 0; axis < 3 && enter <= exit; axis++)
            {
                float s = axis == 0 ? projectile.Position.X : axis == 1 ? projectile.Position.Y : projectile.Position.Z;
                float d = axis == 0 ? step.X : axis == 1 ? step.Y : step.Z;
                float min = axis == 0 ? box.Min.X : axis == 1 ? box.Min.Y : box.Min.Z;
                float max = axis == 0 ? box.Max.X : axis == 1 ? box.Max.Y : box.Max.Z;
                if (MathF.Abs(d) < 1e-9f) { if (s < min || s > max) exit = -1f; continue; }
                float t0 = (min - s) / d, t1 = (max - s) / d;
                enter = MathF.Max(enter, MathF.Min(t0, t1));
                exit = MathF.Min(exit, MathF.Max(t0, t1));
            }
            if (enter <= exit && (!best.HasValue || enter < best.Value.Item2)) best = (body, enter);
        }
        return best;
    }

    /// <summary>A stopped projectile becomes a lying item (TurnIntoPickable), goes (Disappear) or stays where it is (DoNothing).</summary>
    private void Stop(Projectile projectile)
    {
        if (projectile.ProjectileStoppedAction == ProjectileStoppedAction.TurnIntoPickable) Project.FindSubsystem<SubsystemPickables>()?.AddPickable(projectile.Value, 1, projectile.Position, null, null);
        if (projectile.ProjectileStoppedAction != ProjectileStoppedAction.DoNothing) projectile.ToRemove = true;
        projectile.Velocity = Vector3.Zero;
    }
}
