// Stand-in for the host game's SubsystemProjectiles (members the mods call; private fields read by name): flying items; they move by their velocity and spin, and go when removed.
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

    /// <summary>In a water cell: a splash (particles and a sound) at that point; false elsewhere.</summary>
    internal static bool Splash(Project project, Vector3 position)
    {
        if (!IsInWater(project, position)) return false;
        project.FindSubsystem<SubsystemParticles>()?.AddParticleSystem(new WaterSplashParticleSystem(project.FindSubsystem<SubsystemTerrain>(), position, false));
        project.FindSubsystem<SubsystemAudio>()?.PlayRandomSound("Audio/Splashes", 1f, 0f, position, 6f, true);
        return true;
    }

    /// <summary>Moves and spins each projectile, keeps its trail on it, splashes one that gets from out of water into it, and drops the removed ones.</summary>
    public virtual void Update(float dt)
    {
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
            projectile.Position += projectile.Velocity * dt;
            if (!wasInWater) Splash(Project, projectile.Position);
            projectile.Rotation += projectile.AngularVelocity * dt;
            if (projectile.TrailParticleSystem != null) projectile.TrailParticleSystem.Position = projectile.Position + projectile.TrailOffset;
        }
    }
}
