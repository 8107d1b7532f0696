using Game;

namespace LanriZo.Engine;

/// <summary>Skips native spawning while the coordinator suppresses it; otherwise runs it under despawn protection.</summary>
public sealed class SuSpawnSubsystem : SubsystemSpawn, IUpdateable
{
    public CreatureWorldAdapter Coordinator { get; set; }

    void IUpdateable.Update(float dt)
    {
        // Read the property once so the suppression check and the scope use the same coordinator.
        var coordinator = Coordinator;
        if (coordinator != null && coordinator.SuppressNativeSpawning)
            return;
        // With no coordinator the using gets null, so spawning runs unprotected.
        using (coordinator?.BeginRemoteDespawnProtectionScope())
            base.Update(dt);
    }
}
