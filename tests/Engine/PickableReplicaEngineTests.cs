/*
 * Opens a world with pickables and projectiles and checks PickableReplicaEngine's host captures. A
 * lying pickable is published with its value, count and position until it is marked for removal.
 * Live projectiles are captured under ids that stay stable as they move. A projectile with zero
 * velocity is flagged as stuck.
 */
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class PickableReplicaEngineTests : IDisposable
{
    private readonly SubsystemProjectiles m_projectiles = new();
    private readonly SubsystemPickables m_pickables = new();
    private readonly PickableReplicaEngine m_engine;

    public PickableReplicaEngineTests()
    {
        EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), m_pickables, m_projectiles);
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        var components = new MultiplayerComponentExtensions(spawner, new ModParentField(), () => true, _ => { }, _ => { });
        // The reach gate uses the server's default maximum distance.
        m_engine = new PickableReplicaEngine(spawner, new ModParentField(), diagnostics, "test", new InteractionReachGate(InteractionReachGate.DefaultServerMaxMeters), components);
        // Pump runs once before any capture in the tests.
        m_engine.Pump();
    }

    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void HostPublishesALyingPickableUntilItIsPickedUp()
    {
        // The pickable is added with value 3 and count 5 at x = 30.5.
        Pickable pickable = m_pickables.AddPickable(3, 5, new Vector3(30.5f, 67, 4.5f), null, null);
        var states = new List<PickableStateData>();

        Assert.True(m_engine.TryCaptureHostPickables(states, out string reason), reason);
        PickableStateData published = Assert.Single(states);
        Assert.Equal((3, 5, 30.5f), (published.Value, published.Count, published.Position.X));

        // Once the pickable is marked ToRemove, the next capture refills the same list without it,
        // so the list is empty.
        pickable.ToRemove = true;
        Assert.True(m_engine.TryCaptureHostPickables(states, out reason), reason);
        Assert.Empty(states);
    }

    [Fact]
    public void HostCapturesEveryLiveProjectileUnderAStableId()
    {
        Projectile flying = m_projectiles.AddProjectile(7, new Vector3(1, 70, 1), new Vector3(0, 0, 20), Vector3.Zero, null!);
        // This projectile has zero velocity and is expected to be captured as stuck, while the one
        // moving along +Z is not.
        m_projectiles.AddProjectile(8, new Vector3(2, 70, 2), Vector3.Zero, Vector3.Zero, null!);
        var states = new List<ProjectileStateData>();

        Assert.True(m_engine.TryCaptureHostProjectiles(states, out string reason), reason);
        Assert.Equal(2, states.Count);
        Assert.False(states.Single(s => s.Value == 7).Stuck);
        Assert.True(states.Single(s => s.Value == 8).Stuck);
        // The moving projectile's id is kept so it can be compared after it moves.
        int flyingId = states.Single(s => s.Value == 7).Id;

        // After the move, the capture keeps the same id and reports the new Z of 5.
        flying.Position = new Vector3(1, 70, 5);
        Assert.True(m_engine.TryCaptureHostProjectiles(states, out reason), reason);
        Assert.Equal(flyingId, states.Single(s => s.Value == 7).Id);
        Assert.Equal(5f, states.Single(s => s.Value == 7).Position.Z);

        // Removing the moving projectile leaves only the stuck one, with value 8.
        flying.ToRemove = true;
        Assert.True(m_engine.TryCaptureHostProjectiles(states, out reason), reason);
        Assert.Single(states);
        Assert.Equal(8, states[0].Value);
    }
}
