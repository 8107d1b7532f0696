/*
 * Replays a client rejoin for PlayerStatsModule: a first session, a disconnect, then a reconnect
 * with no client id while the world downloads. The host's restore snapshot arrives before the id
 * and the world do. StatsPort refuses to apply anything until WorldLoaded is set, and it keeps the
 * last stats it applied. The local Tick helper advances the clock by one second and passes the
 * transport's connection state into each tick. Once the id becomes 7 and the world loads, the
 * snapshot's BlocksDug value of 100 must have been applied.
 */
using LanriZo.Modules;
using LanriZo.Players;
using LanriZo.Protocol;
using Xunit;
using StatsSnapshot = LanriZo.Protocol.PlayerStatsSnapshot;

namespace Tests.Modules;

/// <summary>A client's stats after a rejoin: the host's restore snapshot is applied and reporting goes on.</summary>
public sealed class PlayerStatsRejoinTests
{
    /// <summary>The local player's statistics; none can be written until the world is loaded.</summary>
    private sealed class StatsPort : IPlayerStatsPort
    {
        /// <summary>
        /// Until true, ownership reports NotReady and TryApplyLocal fails with no world.
        /// </summary>
        public bool WorldLoaded;
        /// <summary>
        /// The stats from the last successful TryApplyLocal.
        /// </summary>
        public PlayerStatSet Applied;
        public string LocalIdentity => "bob-id";
        public bool TryCaptureLocal(out PlayerStatsWorldView view, out string reason) { view = null!; reason = "no world"; return false; }
        public LocalStatsOwnership EnsureLocalStatsOwnership(out string reason) { reason = null!; return WorldLoaded ? LocalStatsOwnership.Owned : LocalStatsOwnership.NotReady; }
        public bool TryApplyLocal(PlayerStatSet stats, out PlayerStatSet applied, out string reason)
        {
            applied = WorldLoaded ? stats.Clone() : null!;
            reason = WorldLoaded ? null! : "no world";
            if (WorldLoaded) Applied = applied;
            return WorldLoaded;
        }
        public bool TryCaptureHost(out PlayerStatsWorldView view, out string reason) { view = null!; reason = "client"; return false; }
        /// <summary>
        /// Host-side record calls fail or return default on this client port.
        /// </summary>
        public PlayerStatsRecordLoad TryLoadRecord(string recordKey, out PlayerStatSet stats, out AchievementLedger achievements, out int rejectedAchievements, out string reason)
        { stats = null!; achievements = null!; rejectedAchievements = 0; reason = "client"; return default; }
        public bool StoreRecord(string recordKey, PlayerStatSet stats, AchievementLedger achievements, out string reason) { reason = "client"; return false; }
        public bool FlushRecords(out string reason) { reason = null!; return true; }
        /// <summary>
        /// Record keys are the identity alone.
        /// </summary>
        public string BuildRecordKey(string identity, string name) => identity;
    }

    [Fact]
    public void RestoreSnapshotOfARejoinSurvivesTheClientIdArrivingAfterIt()
    {
        var net = new FakeNet { Hosting = false, LocalClientId = 1 };
        var port = new StatsPort();
        net.Ports[typeof(IPlayerStatsPort)] = port;
        // The module's clock reads 0, while the tick contexts carry the helper's time.
        var module = new PlayerStatsModule(port, () => 0.0);
        module.Attach(net);
        double now = 1.0;
        // Each call adds one second, so the first tick runs at 2, and reports the current
        // IsConnected.
        void Tick() { now += 1.0; module.Tick(new ModuleTickContext(1, now, 0.016f, false, net.IsConnected)); }

        Tick();                                   // first session
        net.IsConnected = false; Tick();          // the player leaves
        net.IsConnected = true; net.LocalClientId = -1; Tick();   // rejoins; the world is still downloading
        // ClientId 0, generation 1, one chunk, for identity bob-id, which matches the port's
        // LocalIdentity.
        var snapshot = new StatsSnapshot { ClientId = 0, Identity = "bob-id", PlayerName = "Bob", Generation = 1, ChunkIndex = 0, ChunkCount = 1 };
        snapshot.Stats.Add(new PlayerStatEntry { Name = "BlocksDug", Value = "100" });
        net.Receive(0, MessageType.PlayerStatsSnapshot, snapshot);   // the host's restore snapshot
        // The snapshot is pending, but with no world loaded nothing can be applied yet.
        Tick();

        net.LocalClientId = 7;                    // the new connection's id becomes known with the world
        port.WorldLoaded = true;
        // The first tick in which TryApplyLocal can succeed.
        Tick();

        Assert.NotNull(port.Applied);
        // The snapshot's entry must have come through under its own name, as the string 100.
        Assert.True(port.Applied.TryGet("BlocksDug", out string dug));
        Assert.Equal("100", dug);
    }
}
