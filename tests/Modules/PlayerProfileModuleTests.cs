/*
 * Tests how PlayerProfileModule handles PlayerProfileSync reports on the host and the host's
 * broadcasts on a client. A fake authority port returns a fixed apply outcome and counts host-side
 * applies. Report builds a sync message for slot 0 of a given client with a chosen sequence and
 * revision. One test checks that only an applied report is rebroadcast. The other replays a run of
 * reports in which client 1 leaves twice, then feeds every broadcast to a module acting as client
 * 2, which must apply all six and count none stale.
 */
using System;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using Xunit;

namespace Tests.Modules;

public class PlayerProfileModuleTests
{
    private sealed class FakeAuthority : IPlayerProfileAuthorityPort
    {
        /// <summary>
        /// Returned by both apply methods.
        /// </summary>
        public ProfileSyncApplyOutcome Outcome;
        /// <summary>
        /// Counts ApplyProfileSyncOnHost calls only.
        /// </summary>
        public int Applied;
        public bool IsSelfProfileReady => true;
        public string LocalIdentity => "host";
        public int LocalPlayerSlotCount => 1;
        public bool TryCaptureLocalProfile(int slot, out PlayerProfileSnapshot profile, out string reason) { profile = null!; reason = "none"; return false; }
        public bool WasLocalSlotAnnounced(int slot) => true;
        public bool TryValidateProfileForSync(PlayerProfileSnapshot profile, int slot, out string reason) { reason = null!; return true; }
        public bool TryGetKnownProfile(PlayerKey key, out PlayerProfileSnapshot profile) { profile = null!; return false; }
        /// <summary>
        /// Any client id maps to identity client-1.
        /// </summary>
        public bool TryGetPeerIdentity(int clientId, out string identity) { identity = "client-1"; return true; }
        public ProfileSyncApplyOutcome ApplyProfileSyncOnHost(int sourceClientId, PlayerKey key, string identity, PlayerProfileSnapshot profile, out string reason)
        { Applied++; reason = "test"; return Outcome; }
        public ProfileSyncApplyOutcome ApplyProfileSyncBroadcast(PlayerKey key, string identity, PlayerProfileSnapshot profile, bool isHost, out string reason)
        { reason = null!; return Outcome; }
    }

    /// <summary>
    /// Profile Alice with a custom skin, a 32-byte hash whose first byte is 1 and item 5 in the
    /// first clothes slot; the last ToMessage argument is fixed at 7.
    /// </summary>
    private static PlayerProfileSync Report(int clientId = 1, uint sequence = 1, uint revision = 1)
    {
        var profile = new PlayerProfileSnapshot { Name = "Alice" };
        profile.Appearance.SkinName = "alice.scskin";
        profile.Appearance.SkinSha256 = new byte[32];
        profile.Appearance.SkinSha256[0] = 1;
        profile.Appearance.Clothes[0] = new[] { 5 };
        return PlayerProfileSyncCodec.ToMessage(new PlayerKey(clientId, 0), "client-1", profile, sequence, revision, 7);
    }

    [Theory]
    [InlineData(ProfileSyncApplyOutcome.Applied, 1)]
    [InlineData(ProfileSyncApplyOutcome.Rejected, 0)]
    public void HostBroadcastsOnlyAProfileItApplied(ProfileSyncApplyOutcome outcome, int broadcasts)
    {
        var net = new FakeNet();
        var authority = new FakeAuthority { Outcome = outcome };
        // The module's clock always reads 0.
        var module = new PlayerProfileModule(authority, null!, () => 0.0);
        module.Attach(net);

        net.Receive(1, MessageType.PlayerProfileSync, Report());

        // The authority is asked once either way; a broadcast follows only an Applied outcome.
        Assert.Equal(1, authority.Applied);
        Assert.Equal(broadcasts, net.Broadcasts.Count);
    }

    /// <summary>A client leaves and a new one gets its id while another stays: the one that stays accepts every
    /// profile the host broadcasts after that, the new client's and its own.</summary>
    [Fact]
    public void ClientThatStaysAcceptsTheProfilesBroadcastAfterAnotherLeaves()
    {
        var hostNet = new FakeNet();
        var host = new PlayerProfileModule(new FakeAuthority { Outcome = ProfileSyncApplyOutcome.Applied }, null!, () => 0.0);
        host.Attach(hostNet);
        var clientNet = new FakeNet { Hosting = false, LocalClientId = 2 };
        var client = new PlayerProfileModule(new FakeAuthority { Outcome = ProfileSyncApplyOutcome.Applied }, null!, () => 0.0);
        client.Attach(clientNet);

        // Client 2 sends sequences 1, 2 and 3; client 1 sends 1 and 2 and leaves, then the new
        // client 1 starts again at 1 and leaves too.
        hostNet.Receive(2, MessageType.PlayerProfileSync, Report(2));
        hostNet.Receive(1, MessageType.PlayerProfileSync, Report(1));
        hostNet.Receive(1, MessageType.PlayerProfileSync, Report(1, 2, 2));
        hostNet.RaiseLeft(1, "timeout");
        hostNet.Receive(1, MessageType.PlayerProfileSync, Report(1));   // the new client with id 1
        hostNet.Receive(2, MessageType.PlayerProfileSync, Report(2, 2, 2));
        hostNet.RaiseLeft(1, "timeout");
        hostNet.Receive(2, MessageType.PlayerProfileSync, Report(2, 3, 3));
        // Every host broadcast is replayed into the client in order, as if from client 0.
        foreach ((MessageType type, byte[] payload) in hostNet.Broadcasts)
        {
            clientNet.Receive(0, type, PlayerProfileSync.Parser.ParseFrom(payload));
        }

        // All six reports were applied and rebroadcast, including the one from the new client 1 at
        // sequence 1.
        Assert.Equal(6, hostNet.Broadcasts.Count);
        // No broadcast may be dropped as stale, although id 1 goes from sequence 2 back to 1.
        Assert.Equal(0, client.Counters.Stale);
        Assert.Equal(6, client.Counters.Applied);
    }
}
