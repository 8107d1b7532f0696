using Game;

namespace LanriZo.Engine;

/// <summary>Skips native creature spawning while the coordinator suppresses it; otherwise runs it under the remote simulation view.</summary>
public sealed class SuCreatureSpawnSubsystem : SubsystemCreatureSpawn, IUpdateable
{
    public CreatureWorldAdapter Coordinator { get; set; }

    void IUpdateable.Update(float dt)
    {
        var coordinator = Coordinator;
        // Suppression only applies when a coordinator is set; otherwise native creature spawning
        // always runs.
        if (coordinator != null && coordinator.SuppressNativeSpawning)
            return;
        // A null coordinator gives a null scope; using skips disposal and base spawning still
        // runs.
        using (coordinator?.BeginRemoteSimulationViewScope())
            base.Update(dt);
    }
}
