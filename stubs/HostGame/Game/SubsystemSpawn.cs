// Stand-in for the host game's SubsystemSpawn (members the mods call): spawns and despawns creatures around players (in the stand-in: a dead creature's body goes a while after its death).
using GameEntitySystem;

namespace Game;

public class SubsystemSpawn : Subsystem, IUpdateable
{
    /// <summary>How long a dead creature's body stays in the world (game seconds).</summary>
    public const double CorpseDuration = 3.0;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>A creature that died is due to despawn a while later; one whose despawn time has come is removed from the world.</summary>
    public virtual void Update(float dt)
    {
        double now = Project.FindSubsystem<SubsystemGameInfo>()?.TotalElapsedGameTime ?? 0.0;
        foreach (Entity entity in Project.Entities.ToList())
        {
            ComponentSpawn? spawn = entity.FindComponent<ComponentSpawn>();
            if (spawn == null) continue;
            if (spawn.DespawnTime == null && entity.FindComponent<ComponentHealth>()?.DeathTime is double deathTime) spawn.DespawnTime = deathTime + CorpseDuration;
            if (spawn.DespawnTime <= now) Project.RemoveEntity(entity, true);
        }
    }
}
