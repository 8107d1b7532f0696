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
        public ProfileSyncApplyOutcome Outcome;
        public int Applied;
        public bool IsSelfProfileReady => true;
        public string LocalIdentity => "host";
        public int LocalPlayerSlotCount => 1;
        public bool TryCaptureLocalProfile(int slot, out PlayerProfileSnapshot profile, out string reason) { profile = null!; reason = "none"; return false; }
        public bool WasLocalSlotAnnounced(int slot) => true;
        public bool TryValidateProfileForSync(PlayerProfileSnapshot profile, int slot, out string reason) { reason = null!; return true; }
        public bool TryGetKnownProfile(PlayerKey key, out PlayerProfileSnapshot profile) { profile = null!; return false; }
        public bool TryGetPeerIdentity(int clientId, out string identity) { identity = "client-1"; return true; }
        public ProfileSyncApplyOutcome ApplyProfileSyncOnHost(int sourceClientId, PlayerKey key, string identity, PlayerProfileSnapshot profile, out string reason)
        { Applied++; reason = "test"; return Outcome; }
        public ProfileSyncApplyOutcome ApplyProfileSyncBroadcast(PlayerKey key, string identity, PlayerProfileSnapshot profile, bool isHost, out string reason)
        { reason = null!; return Outcome; }
    }

    private static PlayerProfileSync Report()
    {
        var profile = new PlayerProfileSnapshot { Name = "Alice" };
        profile.Appearance.SkinName = "alice.scskin";
        profile.Appearance.SkinSha256 = new byte[32];
        profile.Appearance.SkinSha256[0] = 1;
        profile.Appearance.Clothes[0] = new[] { 5 };
        return PlayerProfileSyncCodec.ToMessage(new PlayerKey(1, 0), "client-1", profile, 1, 1, 7);
    }

    [Theory]
    [InlineData(ProfileSyncApplyOutcome.Applied, 1)]
    [InlineData(ProfileSyncApplyOutcome.Rejected, 0)]
    public void HostBroadcastsOnlyAProfileItApplied(ProfileSyncApplyOutcome outcome, int broadcasts)
    {
        var net = new FakeNet();
        var authority = new FakeAuthority { Outcome = outcome };
        var module = new PlayerProfileModule(authority, null!, () => 0.0);
        module.Attach(net);

        net.Receive(1, MessageType.PlayerProfileSync, Report());

        Assert.Equal(1, authority.Applied);
        Assert.Equal(broadcasts, net.Broadcasts.Count);
    }
}
