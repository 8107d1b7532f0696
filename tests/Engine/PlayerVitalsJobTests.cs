using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using SuAPI;
using Tests.Modules;
using Xunit;

namespace Tests.Engine;

/// <summary>The start with part 002 on one host peer, the default world open; the mod's vitals port runs on it as the
/// start joins it.</summary>
[Collection("Host")]
public sealed class PlayerVitalsJobTests : IDisposable
{
    private readonly PlayerVitalsReplica m_vitals;

    public PlayerVitalsJobTests()
    {
        HostPeerWorld.Play();
        m_vitals = new PlayerVitalsReplica(new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), null, "test"), new ModParentField(), null, "test");
    }

    public void Dispose() => HostPeerWorld.Stop();

    private static ComponentPlayer Player() => GameManager.Project.FindSubsystem<SubsystemPlayers>(true).PlayersData[0].ComponentPlayer;

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Program.RunFrame();
    }

    /// <summary>The self-damage choke and the death screen: the choke button of the vital stats panel opened from the GUI
    /// is what the mod's poll reads; choked to death, the game's death screen stamps the death time, so the respawn the
    /// host approves removes the entity and the game spawns it again, alive.</summary>
    [Fact]
    public void ChokedToDeath_TheApprovedRespawnRemovesTheEntityAndTheGameSpawnsItAgain()
    {
        var key = new PlayerKey(0, 0);
        Program.Execute("click VitalStatsButton");
        Frames(1);
        Program.Execute("click ChokeButton");
        Frames(1);
        Assert.True(m_vitals.TryPollLocalSelfDamageClick(key, out PlayerSelfDamagePressState press, out string reason), reason);
        Assert.True(press.Pressed);
        for (int i = 0; i < 12; i++)
        {
            Program.Execute("click ChokeButton");
            Frames(1);
        }
        ComponentPlayer dead = Player();
        Assert.Equal(0f, dead.ComponentHealth.Health);
        Assert.Equal("Choked", dead.ComponentHealth.CauseOfDeath);
        Frames(1);

        Assert.True(m_vitals.TryExecuteLocalRespawn(key, out reason), reason);
        Frames(2);
        Assert.NotSame(dead, Player());
        Assert.Equal(1f, Player().ComponentHealth.Health);
        Assert.IsType<FppCamera>(Player().GameWidget.ActiveCamera);
    }

    /// <summary>A client's food drops by less than the host's change step between two reports: once the drops add up past
    /// that step, the reports the host sends the client carry a new revision, so the client applies the lower food.</summary>
    [Fact]
    public void FoodDroppingInStepsBelowTheChangeStep_ReachesTheClientWithANewRevision()
    {
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), null, "test");
        Assert.True(spawner.TryCreate(1, "bob", "bob", null, true, out string failure), failure);
        Assert.True(spawner.TryGet(1, out PlayerData bob));
        var vitals = new PlayerVitalsReplica(spawner, new ModParentField(), null, "test");
        var net = new FakeNet();
        net.Ports[typeof(IPlayerVitalsPort)] = vitals;
        net.Ports[typeof(IPlayerSleepPort)] = vitals;
        double now = 10.0;
        var module = new PlayerVitalsModule(() => now);
        module.Attach(net);
        module.Tick(new ModuleTickContext(0, now, 0.25f, true, true));   // starts hosting
        net.RaiseJoined(1, "bob", "bob-id");

        for (int i = 1; i <= 12; i++)
        {
            bob.ComponentPlayer.ComponentVitalStats.Food -= 0.0004f;
            now += 0.25;
            module.Tick(new ModuleTickContext(i, now, 0.25f, true, true));
        }

        var revisions = new List<uint>();
        foreach ((int clientId, MessageType type, byte[] payload) in net.Sent)
        {
            if (clientId != 1 || type != MessageType.PlayerVitalsReport) continue;
            Assert.True(PlayerVitalsCodec.TryDecodeReport(payload, out _, out List<PlayerVitalsSnapshot> entries, out string error), error);
            revisions.AddRange(entries.Where(e => e.Key == new PlayerKey(1, 0)).Select(e => e.Revision));
        }
        Assert.True(revisions.Count > 1);
        Assert.True(revisions[^1] > revisions[0], string.Join(",", revisions));
    }

    /// <summary>Sleep in the vitals: the GUI's sleep button puts the player to sleep, which the host's capture reports.</summary>
    [Fact]
    public void SleepButton_TheCaptureReportsSleeping()
    {
        var captured = new List<PlayerVitalsSnapshot>();
        Program.Execute("click SleepButton");
        Frames(2);
        Assert.Equal(1, m_vitals.CaptureAuthorityVitals(captured, out string reason));
        Assert.True(captured[0].Sleeping, reason);
    }

    /// <summary>A burning player who walks into the sea has the fire put out by the host, which its capture reports.</summary>
    [Fact]
    public void TheSeaPutsOutABurningPlayer()
    {
        var captured = new List<PlayerVitalsSnapshot>();
        Player().Entity.FindComponent<ComponentOnFire>(true).SetOnFire(null!, 10f);
        Program.Execute("walk 5.5 64 0.5");
        m_vitals.CaptureAuthorityVitals(captured, out _);
        Assert.True(captured[0].FireDuration > 0f);
        Program.Execute("walk -30.5 60 0.5");
        m_vitals.CaptureAuthorityVitals(captured, out _);
        Assert.Equal(0f, captured[0].FireDuration);
    }
}
