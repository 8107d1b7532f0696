/*
 * Checks that a host's PlayerAvatarModule keeps a slot's earlier profile when the same slot is
 * announced again with a skin that has no hash. It makes a temporary world directory for the
 * LanriZoPlayersXml records and attaches the module to a hosting FakeNet. It then feeds the module
 * two LocalPlayerSlots messages from client 1, the first with a 32-byte hash and the second with
 * an empty one. The known profile for player key (1, 0) must still name the first skin. The
 * finally block detaches the module and deletes the directory even when an assertion fails.
 */
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using SuAPI;
using Tests.Engine;
using Xunit;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;

namespace Tests.Modules;

/// <summary>The host's view of a client's custom skin: a skin that fails the check is refused on every path.</summary>
[Collection("Host")]
public sealed class CustomSkinRefusalTests
{
    /// <summary>
    /// Builds a one-slot announcement for slot 0, encoded for player key (1, 0) with identity
    /// bob-id; only the skin name and hash differ between calls.
    /// </summary>
    private static LocalPlayerSlots Slots(string skin, byte[] sha256)
    {
        var profile = new PlayerProfileSnapshot
        {
            Name = "Bob",
            Appearance = new PlayerAppearance { Sex = PlayerSex.Male, SkinName = skin, SkinSha256 = sha256, Clothes = PlayerAppearance.CreateEmptyClothes() }
        };
        var slots = new LocalPlayerSlots { Count = 1 };
        slots.Slots.Add(new LocalPlayerSlot { Slot = 0, Profile = PlayerProfileCodec.ToMessage(new PlayerKey(1, 0), "bob-id", profile, false, true) });
        return slots;
    }

    [Fact]
    public void SlotAnnouncementWithARefusedSkinKeepsTheSlotsProfile()
    {
        var diagnostics = new EngineTestWorld.Diagnostics();
        var net = new FakeNet { Hosting = true };
        // A fresh directory under the temp path, named with a GUID, so runs don't share records.
        string world = Path.Combine(Path.GetTempPath(), "skin-refusal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(world);
        var records = new LanriZoPlayersXml("test", diagnostics);
        // Loads the records for the temporary world in host mode before the module is built on
        // them.
        records.EnsureLoaded(world, isHost: true);
        var module = new PlayerAvatarModule(new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test"), records);
        module.Attach(net);
        try
        {
            // The hash is the bytes 1 to 32, the full length of a SHA-256 value.
            net.Receive(1, MessageType.LocalPlayerSlots, Slots("Knight.scskin", System.Linq.Enumerable.Range(1, 32).Select(i => (byte)i).ToArray()));   // the created character
            // Sent second, so it would replace the first profile if the module accepted it.
            net.Receive(1, MessageType.LocalPlayerSlots, Slots("Bad.scskin", new byte[0]));        // a skin whose asset failed the check: no hash

            Assert.True(module.TryGetKnownProfile(new PlayerKey(1, 0), out PlayerProfileSnapshot profile));
            Assert.Equal("Knight.scskin", profile.Appearance.SkinName);
        }
        finally
        {
            module.Detach(ModuleDetachReason.HostShutdown);
            // The recursive delete also removes whatever the records wrote into the world.
            Directory.Delete(world, true);
        }
    }
}
