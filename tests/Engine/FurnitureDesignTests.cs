/*
 * Checks furniture design handling in a played host world that each case starts and Dispose stops.
 * The first case drives the game through console commands: it drops a hammer, places two blocks,
 * waits for the hammer to be active, uses a block, types a name, presses OK and then reads the
 * hammer runtime's host capture. The other two cases build a replica engine and a spawned client,
 * register a design and fill three cells with furniture of that design, so its terrain use count
 * is three before a design request or a library upload. They check that reusing the design leaves
 * the count alone and that a deletion removes only the design no cell holds.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Furniture;
using LanriZo.Net;
using LanriZo.Players;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class FurnitureDesignTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each case, so each case plays in a world of its own.
    /// </summary>
    private readonly Project m_project = HostPeerWorld.Play();

    public void Dispose() => HostPeerWorld.Stop();

    /// <summary>The host's own hammer opens the naming dialog; its OK stores the design, which the mod's host capture
    /// (what it sends to clients) lists under the typed name.</summary>
    [Fact]
    public void HostHammerMakesANamedDesignThatTheHostCaptures()
    {
        // Drops a hammer pickable at (21.5, 67, 0.5), near the blocks placed next.
        Program.Execute("pickable " + HammerBlock.Index + " 1 21.5 67 0.5");
        // Two stacked blocks at y 70 and 71 are what the hammer is used on; the captured design
        // later reports resolution 2.
        Program.Execute("place 23 70 0 3");
        Program.Execute("place 23 71 0 3");
        // Runs frames, with 60 as the frame argument, under the condition that the host's active
        // block value is the hammer.
        HostPeerWorld.Frames(60, () => GameManager.Project!.FindSubsystem<SubsystemPlayers>()!.ComponentPlayers[0].ComponentMiner.ActiveBlockValue == HammerBlock.Index);

        // Each command is followed by frames so the dialog can open, take the typed name and close
        // before the next step.
        Program.Execute("use 23 70 0");
        HostPeerWorld.Frames(1);
        Program.Execute("type HostChair");
        HostPeerWorld.Frames(1);
        Program.Execute("click BuildFurnitureDialog.OkButton");
        HostPeerWorld.Frames(2);

        var engine = ((SuSubsystemHammerBlockBehavior)m_project.FindSubsystem<SubsystemHammerBlockBehavior>()!).Runtime!;
        var records = new List<FurnitureDesignRecord>();
        engine.CaptureHostDesigns(records, 1024, out _, out string reason);
        FurnitureDesignRecord record = Assert.Single(records);
        Assert.Equal(("HostChair", 2), (record.Name, record.Resolution));
        // After OK no dialog remains open.
        Assert.Empty(DialogsManager.Dialogs);
    }

    /// <summary>A client hammering furniture of a design that three cells hold gets that design back (reused), and its
    /// use count stays three.</summary>
    [Fact]
    public void ReusedDesignKeepsTheUseCountOfTheCellsHoldingIt()
    {
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        var engine = new FurnitureReplicaEngine(spawner, new ModParentField(), diagnostics, "test", new InteractionReachGate(InteractionReachGate.DefaultServerMaxMeters));
        engine.Pump();
        // Spawns client 1 at (22.5, 67, 0.5), next to the cells at x 23 to 25 that are filled
        // below.
        Assert.True(spawner.TryCreate(1, "bob", "bob", new NetworkPlayerRecord { Name = "bob", Position = new Vector3(22.5f, 67f, 0.5f), HasReceivedInitialItems = false }, true, out string reason), reason);
        spawner.TryGet(1, out PlayerData bob);
        IInventory inventory = bob.ComponentPlayer.ComponentMiner.Inventory;
        // Puts a hammer in the active slot of the client's inventory.
        inventory.AddSlotItems(inventory.ActiveSlotIndex, HammerBlock.Index, 1);

        SubsystemTerrain terrain = m_project.FindSubsystem<SubsystemTerrain>()!;
        var design = new FurnitureDesign(terrain);
        // Resolution 2 with eight values, the first two set to 3.
        design.SetValues(2, new[] { 3, 3, 0, 0, 0, 0, 0, 0 });
        FurnitureDesign stored = m_project.FindSubsystem<SubsystemFurnitureBlockBehavior>()!.TryAddDesign(design);
        // A furniture block value whose data carries the stored design's index, so the cells below
        // count toward that design.
        int furniture = Game.Terrain.MakeBlockValue(FurnitureBlock.Index, 0, FurnitureBlock.SetDesignIndex(0, stored.Index, 0, false));
        for (int x = 23; x <= 25; x++) terrain.ChangeCell(x, 69, 1, furniture);
        // Each of the three cells at x 23, 24 and 25 holding the value makes the design's terrain
        // use count three.
        Assert.Equal(3, stored.TerrainUseCount);

        // The request lists the single cell (23, 69, 1) with its current furniture value and names
        // stored.Index with the same values.
        var request = new FurnitureDesignRequestData(1, 0, 23, 69, 1, 3, 2, stored.Name, 0, new[] { 3, 3, 0, 0, 0, 0, 0, 0 },
            new[] { 23 }, new[] { 69 }, new[] { 1 }, new[] { furniture }, stored.Index, -1);
        Assert.True(engine.TryApplyHostDesignRequest(1, in request, out FurnitureDesignResultData result, out _, out reason), reason);

        // Duplicate set to true with the same index means the stored design was returned instead
        // of a new one being added.
        Assert.Equal((stored.Index, true), (result.DesignIndex, result.Duplicate));
        // No cell changed, so the count stays at three.
        Assert.Equal(3, stored.TerrainUseCount);
    }

    /// <summary>A client's library upload that names as deleted a design three cells hold and a design it uploaded
    /// that no cell holds: the held one stays with its use count, the other is removed.</summary>
    [Fact]
    public void DeletedLibraryDesignStaysWhileCellsHoldIt()
    {
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        var engine = new FurnitureReplicaEngine(spawner, new ModParentField(), diagnostics, "test", new InteractionReachGate(InteractionReachGate.DefaultServerMaxMeters));
        engine.Pump();
        SubsystemTerrain terrain = m_project.FindSubsystem<SubsystemTerrain>()!;
        SubsystemFurnitureBlockBehavior furniture = m_project.FindSubsystem<SubsystemFurnitureBlockBehavior>()!;
        var design = new FurnitureDesign(terrain);
        design.SetValues(2, new[] { 3, 3, 0, 0, 0, 0, 0, 0 });
        FurnitureDesign held = furniture.TryAddDesign(design);
        int value = Game.Terrain.MakeBlockValue(FurnitureBlock.Index, 0, FurnitureBlock.SetDesignIndex(0, held.Index, 0, false));
        for (int x = 23; x <= 25; x++) terrain.ChangeCell(x, 69, 1, value);
        var installed = new List<FurnitureDesignRecord>();
        // Uploads one design named "Stool"; the installed list receives what the host added, and
        // its index is reused for the deletion below.
        Assert.True(engine.TryApplyClientLibrary(1, new[] { new FurnitureDesignRecord(5, 2, "Stool", 0, -1, string.Empty, new[] { 3, 0, 0, 0, 0, 0, 0, 0 }) },
            Array.Empty<FurnitureSetRecord>(), false, Array.Empty<int>(), true, installed, null, out string reason), reason);
        int uploaded = Assert.Single(installed).Index;

        var removed = new List<int>();
        // A second upload with no designs names both the held design and the uploaded one as
        // deleted.
        Assert.True(engine.TryApplyClientLibrary(1, Array.Empty<FurnitureDesignRecord>(), Array.Empty<FurnitureSetRecord>(), false,
            new[] { held.Index, uploaded }, true, null, removed, out reason), reason);

        // The held design is still registered under its index and keeps a use count of 3.
        Assert.Equal((held, 3), (furniture.GetDesign(held.Index), held.TerrainUseCount));
        // Only the uploaded design, which no cell holds, is reported as removed.
        Assert.Equal(new[] { uploaded }, removed);
    }
}
