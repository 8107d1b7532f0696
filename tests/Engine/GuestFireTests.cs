using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using SuAPI;
using Tests.Modules;
using Xunit;

namespace Tests.Engine;

/// <summary>The stand-in started as the README's start command does (no mod), the default world open; the mod's vitals
/// port and action bridge run on it as the start joins them.</summary>
[Collection("Host")]
public sealed class GuestFireTests : IDisposable
{
    private readonly string m_data = Path.Combine(Path.GetTempPath(), "guest-fire-tests-" + Guid.NewGuid().ToString("N"));

    public GuestFireTests()
    {
        Program.Start(Array.Empty<string>(), m_data, "bob");
        Program.Execute("play");
    }

    public void Dispose()
    {
        Program.Stop();
        Directory.Delete(m_data, true);
    }

    /// <summary>A guest's fire is the host's snapshot written into its player; its signals must not send it back as its
    /// own, or the host lights the avatar again and the fire never ends. The host's own fire is still reported.</summary>
    [Fact]
    public void AGuestBurningFromTheHostsSnapshot_DoesNotReportItBack()
    {
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), null, "test");
        var vitals = new PlayerVitalsReplica(spawner, new ModParentField(), null, "test");
        var net = new FakeNet { Hosting = false };
        var bridge = new AvatarActionBridge(spawner, new ModParentField(), net, net, null, "test");
        var captured = new List<PlayerVitalsSnapshot>();
        Program.Execute("place 30 67 3 92");
        Program.Execute("walk 30.5 67 3.5");
        Program.RunFrame();
        vitals.CaptureAuthorityVitals(captured, out string reason);
        Assert.True(captured[0].FireDuration > 0f, reason);

        vitals.DisableLocalSimulation(out _, out reason);
        Assert.Equal(PlayerVitalsApplyStatus.Applied, vitals.ApplyLocalVitals(new PlayerKey(0, 0), captured[0], out reason));
        Assert.True(bridge.TryCaptureLocalSignals(out LocalPlayerSignals signals, out reason), reason);
        Assert.False(signals.OnFire);
        net.Hosting = true;
        Assert.True(bridge.TryCaptureLocalSignals(out signals, out reason), reason);
        Assert.True(signals.OnFire);
    }
}
