using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Protocol;
using SuAPI;
using TemplatesDatabase;
using Tests.Modules;
using Xunit;

namespace Tests.Engine;

/// <summary>Held item and inventory of a network avatar, the host's own shot captured for the clients, and a projectile's hit number on an avatar.</summary>
[Collection("Host")]
public class HeldItemAndShotTests
{
    /// <summary>An avatar the spawner builds in the opened world has the game's inventory, so a held item in a slot past 0 lands.</summary>
    [Fact]
    public void AvatarOfTheOpenWorld_TakesTheHeldItemOfItsSlot()
    {
        HostPeerWorld.Play();
        try
        {
            var diagnostics = new EngineTestWorld.Diagnostics();
            var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
            Assert.True(spawner.TryCreate(1, "bob", "bob", null, true, out string failure), failure);
            var bridge = new AvatarActionBridge(spawner, new ModParentField(), null, null, diagnostics, "test");

            Assert.True(bridge.TryApplyHeldItem(1, new PlayerHeldItemSnapshot(1, 1, 3, 3, BowBlock.Index, 1, HeldItemAimKind.None, false), out string reason), reason);

            Assert.True(spawner.TryGet(1, out PlayerData bob));
            IInventory inventory = bob.ComponentPlayer.ComponentMiner.Inventory;
            Assert.Equal(PlayerInventoryMath.NormalInventorySlots, inventory.SlotsCount);
            Assert.Equal((3, BowBlock.Index), (inventory.ActiveSlotIndex, inventory.GetSlotValue(3)));
        }
        finally
        {
            HostPeerWorld.Stop();
        }
    }

    /// <summary>A client changes its inventory on two pulses in a row, the second sent before the host's answer to the
    /// first came back: the host puts both changes into the client's avatar.</summary>
    [Fact]
    public void ClientChangesItsInventoryOnTwoPulsesInARow_TheHostAppliesBoth()
    {
        HostPeerWorld.Play();
        try
        {
            var diagnostics = new EngineTestWorld.Diagnostics();
            var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
            Assert.True(spawner.TryCreate(1, "bob", "bob", null, true, out string failure), failure);
            var net = new FakeNet();
            var module = new PlayerActionModule(new AvatarActionBridge(spawner, new ModParentField(), null, null, diagnostics, "test"), null!, () => 1.0);
            module.Attach(net);

            net.Receive(1, MessageType.PlayerInventory, LanriZo.Protocol.Action.PlayerInventory.Parser.ParseFrom(PlayerInventoryCodec.Encode(
                PlayerInventoryDelta.CreateDelta(1, 1, 1, 0, new[] { 3 }, new[] { BowBlock.Index }, new[] { 1 }))));
            net.Receive(1, MessageType.PlayerInventory, LanriZo.Protocol.Action.PlayerInventory.Parser.ParseFrom(PlayerInventoryCodec.Encode(
                PlayerInventoryDelta.CreateDelta(1, 2, 2, 0, new[] { 4 }, new[] { ArrowBlock.Index }, new[] { 5 }))));

            Assert.True(spawner.TryGet(1, out PlayerData bob));
            IInventory inventory = bob.ComponentPlayer.ComponentMiner.Inventory;
            Assert.Equal((BowBlock.Index, ArrowBlock.Index, 5), (inventory.GetSlotValue(3), inventory.GetSlotValue(4), inventory.GetSlotCount(4)));
        }
        finally
        {
            HostPeerWorld.Stop();
        }
    }

    /// <summary>A joining client gets the host's held item before it has built the host's avatar: once the avatar is
    /// built, it holds that item.</summary>
    [Fact]
    public void HeldItemArrivesBeforeTheAvatar_TheAvatarTakesItOnceBuilt()
    {
        HostPeerWorld.Play();
        try
        {
            var diagnostics = new EngineTestWorld.Diagnostics();
            var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
            var net = new FakeNet { Hosting = false, LocalClientId = 1 };
            var module = new PlayerActionModule(new AvatarActionBridge(spawner, new ModParentField(), null, null, diagnostics, "test"), null!, () => 1.0);
            module.Attach(net);

            net.Receive(0, MessageType.PlayerEquipment, LanriZo.Protocol.Action.PlayerEquipment.Parser.ParseFrom(PlayerEquipmentCodec.Encode(
                0, new PlayerHeldItemSnapshot(1, 1, 0, 0, 3, 5, HeldItemAimKind.None, false))));
            Assert.True(spawner.TryCreate(0, "alice", "alice", null, false, out string failure), failure);
            module.Tick(new ModuleTickContext(1, 1.0, 0.016f, false, true));

            Assert.True(spawner.TryGet(0, out PlayerData alice));
            IInventory inventory = alice.ComponentPlayer.ComponentMiner.Inventory;
            Assert.Equal((3, 5), (inventory.GetSlotValue(0), inventory.GetSlotCount(0)));
        }
        finally
        {
            HostPeerWorld.Stop();
        }
    }

    /// <summary>The host aims its loaded bow: the arrow that flies is in the mod's capture of the host's projectiles (what it
    /// sends to the clients), owned by the host's client id 0.</summary>
    [Fact]
    public void HostAimsALoadedBow_TheCaptureHasTheHostsArrow()
    {
        Project project = HostPeerWorld.Play();
        try
        {
            ComponentPlayer player = project.FindSubsystem<SubsystemPlayers>().ComponentPlayers[0];
            ComponentInventoryBase.AcquireItems(player.ComponentMiner.Inventory, Game.Terrain.MakeBlockValue(BowBlock.Index, 0, BowBlock.SetArrowType(0, ArrowBlock.ArrowType.WoodenArrow)), 1);
            Vector3 p = player.ComponentBody.Position;
            Program.Execute(FormattableString.Invariant($"aim {p.X + 10f} {p.Y + 6f} {p.Z} 15"));
            for (int i = 0; i < 17; i++) Program.RunFrame();

            var captured = new List<ProjectileStateData>();
            Assert.True(((SuSubsystemProjectiles)project.FindSubsystem<SubsystemProjectiles>()).Replica!.TryCaptureHostProjectiles(captured, out string reason), reason);
            ProjectileStateData arrow = Assert.Single(captured);
            Assert.Equal((ArrowBlock.Index, 0), (Game.Terrain.ExtractContents(arrow.Value), arrow.OwnerClientId));
        }
        finally
        {
            HostPeerWorld.Stop();
        }
    }

    /// <summary>On the host, an arrow that reaches an avatar (kept out of the entity table) hurts it, and the hit capture reports the health it lost.</summary>
    [Fact]
    public void ArrowHitsAnAvatar_TheHostReportsItsHitNumber()
    {
        var projectiles = new SuSubsystemProjectiles();
        Project project = EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), new SubsystemPlayers(), new SubsystemGameWidgets(), new SubsystemBodies(), new SubsystemPickables(), projectiles, new SubsystemParticles(), new SubsystemUpdate());
        try
        {
            DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
            var diagnostics = new EngineTestWorld.Diagnostics();
            var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
            Assert.True(spawner.TryCreate(1, "bob", "bob", null, true, out string failure), failure);
            Assert.True(spawner.TryGet(1, out PlayerData bob));
            Assert.DoesNotContain(bob.ComponentPlayer.Entity, project.Entities);
            var engine = new ProjectileHitReplicaEngine(spawner, diagnostics, "test") { WantHostCapture = true };
            engine.Pump();
            var hits = new List<ProjectileHitData>();
            engine.HostProjectileHit += hits.Add;

            ComponentHealth health = bob.ComponentPlayer.ComponentHealth;
            projectiles.AddProjectile(Game.Terrain.MakeBlockValue(ArrowBlock.Index), bob.ComponentPlayer.ComponentBody.Position + new Vector3(-3f, 1.2f, 0f), new Vector3(30f, 0f, 0f), Vector3.Zero, null!);
            for (int i = 0; i < 10; i++) ((IUpdateable)projectiles).Update(1f / 60f);

            ProjectileHitData hit = Assert.Single(hits);
            Assert.True(health.Health < 1f);
            Assert.Equal((1f - health.Health) * health.AttackResilience, hit.Damage, 3);
        }
        finally
        {
            EngineTestWorld.Close();
        }
    }

    /// <summary>A player who only picks another active slot sends a delta with no slots; the receiver takes its active slot.</summary>
    [Fact]
    public void ActiveSlotChangeAlone_IsDecodedWithItsSlot()
    {
        var values = new int[PlayerInventoryMath.NormalInventorySlots];
        var counts = new int[PlayerInventoryMath.NormalInventorySlots];
        PlayerInventoryDelta delta = PlayerInventoryMath.BuildDelta(1, 2, 1, 4, values, counts, 3, values, counts);

        Assert.True(PlayerInventoryCodec.TryDecode(PlayerInventoryCodec.Encode(delta), out PlayerInventoryDelta decoded, out string error), error);
        Assert.Equal(4, decoded.ActiveSlotIndex);
    }
}
