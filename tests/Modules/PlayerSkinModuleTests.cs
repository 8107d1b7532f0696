/*
 * Checks that a host's PlayerSkinModule refuses a skin change it can't back and answers for the
 * slot that asked. The NoRecords port holds no stored skins, captures no local profile and knows
 * no built-in skin. Both a custom .scskin name and an unknown built-in name are therefore expected
 * to fail. After client 1 joins and asks to change slot 2, exactly one PlayerSkinChanged must go
 * back, with status Rejected and slot 2.
 */
using LanriZo.Modules;
using LanriZo.Players;
using LanriZo.Protocol;
using Xunit;

namespace Tests.Modules;

public class PlayerSkinModuleTests
{
    private sealed class NoRecords : IPlayerSkinRecordPort
    {
        public bool IsHosting => true;
        public bool TryGetRecordSkin(string identity, string name, out PlayerSkinAssetRecord record, out string reason) { record = null!; reason = "none"; return false; }
        /// <summary>
        /// Stores always succeed, though no lookup ever finds a record.
        /// </summary>
        public bool StoreRecordSkin(string identity, string name, int clientId, PlayerSkinAssetRecord record, out string reason) { reason = null!; return true; }
        public bool TryCaptureLocalProfile(out PlayerProfileSnapshot profile, out string reason) { profile = null!; reason = "none"; return false; }
        public bool TryGetLocalIdentity(out string identity, out string reason) { identity = "host"; reason = null!; return true; }
        /// <summary>
        /// Every built-in skin name is unknown here.
        /// </summary>
        public bool IsKnownBuiltInSkin(string skinName, out string reason) { reason = "unknown"; return false; }
        public void UpdateSkinAppearance(int clientId, string identity, string name, PlayerSkinAssetRecord record) { }
    }

    [Theory]
    [InlineData("custom.scskin")]
    [InlineData("NoSuchBuiltIn")]
    public void RejectedSkinChangeIsAnsweredForItsOwnSlot(string skinName)
    {
        var net = new FakeNet();
        // Registered before Attach.
        net.Ports[typeof(IPlayerSkinRecordPort)] = new NoRecords();
        var module = new PlayerSkinModule(new SkinAssetCounters());
        module.Attach(net);
        net.RaiseJoined(1, "Alice", "client-1");

        // Slot 2 rather than 0, so an answer addressed to the wrong slot would show.
        net.Receive(1, MessageType.PlayerSkinChanged, new PlayerSkinChanged { ClientId = 1, Slot = 2, SkinName = skinName, Status = 0 });

        // Assert.Single fails if the module sends no PlayerSkinChanged answer or more than one.
        var ack = PlayerSkinChanged.Parser.ParseFrom(Assert.Single(net.Sent, s => s.Type == MessageType.PlayerSkinChanged).Payload);
        Assert.Equal(SkinChangeStatus.Rejected, (SkinChangeStatus)ack.Status);
        // 2u because Slot is unsigned on the wire message.
        Assert.Equal(2u, ack.Slot);
    }
}
