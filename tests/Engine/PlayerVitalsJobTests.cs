using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using SuAPI;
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
