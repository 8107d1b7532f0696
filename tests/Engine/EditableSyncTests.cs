/*
 * Exercises the host side of truth-table editing for placed blocks and for held items. The
 * constructor opens an engine test world with terrain, players, the truth-table and memory-bank
 * behaviours and others, marks chunk (0,0) valid, registers the player template and builds the
 * avatar spawner that the bridges use to find player 1. Block edits go through
 * EditableBlockBridge, where a second edit built on the same empty base is refused once the table
 * has changed. Item edits use EditableItemBridge with a two-slot inventory and check stack counts
 * and cached data across a world change.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using TemplatesDatabase;
using Xunit;

namespace Tests.Engine;

/// <summary>Truth-table and memory-bank data of blocks and items, on the host side of the editable bridges.</summary>
[Collection("Host")]
public class EditableSyncTests : IDisposable
{
    private readonly SubsystemTerrain m_terrain = new();
    private readonly SuSubsystemTruthTableCircuitBlockBehavior m_truth = new();
    private readonly NetworkAvatarSpawner m_spawner;

    public EditableSyncTests()
    {
        EngineTestWorld.Open(new SubsystemGameInfo(), m_terrain, new SubsystemPlayers(), m_truth, new SuSubsystemMemoryBankBlockBehavior(), new SubsystemGameWidgets(), new SubsystemUpdate());
        // Marking chunk (0,0) valid lets the cell at (4,64,4) inside it be set and read back.
        m_terrain.Terrain.AllocateChunk(0, 0).State = TerrainChunkState.Valid;
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
        m_spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test");
    }

    public void Dispose() => EngineTestWorld.Close();

    /// <summary>
    /// Loads a string of outputs into a truth table and encodes it to the byte form the bridges
    /// take; "8888" reads back later as "8888000000000000", so the entries not given come back as
    /// zeros.
    /// </summary>
    private static byte[] Table(string outputs)
    {
        var table = new TruthTableData();
        table.LoadString(outputs);
        return EditableEngineContent.EncodeTruthTable(table);
    }

    [Fact]
    public void HostTakesAClientTableEditAndRefusesOneMadeOnStaleData()
    {
        m_terrain.Terrain.SetCellValueFast(4, 64, 4, TruthTableCircuitBlock.Index);
        Assert.True(m_spawner.TryCreate(1, "bob", "bob", null!, false, out string reason), reason);
        m_spawner.TryGet(1, out PlayerData bob);
        // Puts bob about 2.1 m from the centre (4.5, 64.5, 4.5) of the edited cell: 2 along z and
        // 0.5 along y.
        bob.ComponentPlayer.ComponentBody.Position = new Vector3(4.5f, 64f, 2.5f);
        var bridge = new EditableBlockBridge(m_spawner, null!, "test", new InteractionReachGate(InteractionReachGate.DefaultServerMaxMeters));
        byte[] empty = Table("");

        // The edit names the empty table as its base and the full sixteen-entry table as its new
        // content.
        var edit = new EditableEditRequestData(1, 4, 64, 4, TruthTableCircuitBlock.Index, 1, 0, empty, Table("0123456789ABCDEF"), true, 5f);
        Assert.True(bridge.TryApplyEditableEdit(1, in edit, out var outcome, out reason), reason);
        Assert.Equal("0123456789ABCDEF", m_truth.GetBlockData(new Point3(4, 64, 4)).SaveString());
        Assert.True(bridge.TryCaptureEditableState(4, 64, 4, 1, out EditableStateData state, out reason), reason);
        // The captured state must carry the same revision that the accepted edit reported.
        Assert.Equal(outcome.Revision, state.Revision);

        // Built on the same empty base even though the block now holds the sixteen-entry table, so
        // it is refused with a "stale-content" reason and the stored table stays unchanged.
        var stale = new EditableEditRequestData(2, 4, 64, 4, TruthTableCircuitBlock.Index, 1, 0, empty, Table("1111"), true, 5f);
        Assert.False(bridge.TryApplyEditableEdit(1, in stale, out _, out reason));
        Assert.StartsWith("stale-content", reason);
        Assert.Equal("0123456789ABCDEF", m_truth.GetBlockData(new Point3(4, 64, 4)).SaveString());
    }

    /// <summary>Two slots of (value, count).</summary>
    private sealed class Slots : IInventory
    {
        /// <summary>
        /// Parallel arrays: index 0 and 1 hold each slot's block value and item count.
        /// </summary>
        private readonly int[] m_values = new int[2], m_counts = new int[2];
        public int SlotsCount => 2;
        public int VisibleSlotsCount { get; set; } = 2;
        public int ActiveSlotIndex { get; set; }
        public int GetSlotValue(int slotIndex) => m_values[slotIndex];
        public int GetSlotCount(int slotIndex) => m_counts[slotIndex];
        public int GetSlotCapacity(int slotIndex, int value) => 40;
        /// <summary>
        /// Replaces the slot's value but adds to its count, so a stack keeps its count when an edit
        /// gives it a new value.
        /// </summary>
        public void AddSlotItems(int slotIndex, int value, int count) { m_values[slotIndex] = value; m_counts[slotIndex] += count; }
        /// <summary>
        /// Removes at most what the slot holds and returns the amount taken, e.g. asking 5 of a
        /// slot of 2 removes and returns 2.
        /// </summary>
        public int RemoveSlotItems(int slotIndex, int count) { int removed = Math.Min(count, m_counts[slotIndex]); m_counts[slotIndex] -= removed; return removed; }
    }

    [Fact]
    public void EditingAHeldStackOfTwoKeepsBothItems()
    {
        var bridge = new EditableItemBridge(m_spawner);
        var held = new Slots();
        held.AddSlotItems(0, TruthTableCircuitBlock.Index, 2);

        // The host edits its own held stack of two and receives the new data id and the slot value
        // that refers to it.
        Assert.True(bridge.TryApplyHostLocalItemEdit(1, held, 0, TruthTableCircuitBlock.Index, Table("8888"), out int dataId, out int value, out string? reason), reason);
        // Both items keep the edit: the slot shows the new value with its count still 2.
        Assert.Equal((value, 2), (held.GetSlotValue(0), held.GetSlotCount(0)));
        Assert.Equal("8888000000000000", m_truth.GetItemData(dataId).SaveString());

        // A client writes the host's answer into its own stack of two.
        var mine = new Slots();
        mine.AddSlotItems(0, TruthTableCircuitBlock.Index, 2);
        // The client writes the host's data id and value into its own stack, and that stack must
        // also keep its count of 2.
        Assert.True(bridge.TryApplyAuthoritativeItem(1, dataId, value, mine, 0, out reason), reason);
        Assert.Equal((value, 2), (mine.GetSlotValue(0), mine.GetSlotCount(0)));
    }

    [Fact]
    public void ReapplyAfterAWorldChangeDoesNotBringTheOldWorldsTable()
    {
        var bridge = new EditableItemBridge(m_spawner);
        // Caches an entry for item data 5 holding the table "7777" while the first world is open.
        Assert.True(bridge.TryApply(new[] { new EditableItemBridge.ItemEntry(1, 5, Table("7777")) }, out string? reason), reason);

        // Another world opens; the first call into the bridge asks to put item 5 back.
        var truth = new SuSubsystemTruthTableCircuitBlockBehavior();
        // A fresh truth-table behaviour in a newly opened world starts with no item data.
        EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), new SubsystemPlayers(), truth, new SuSubsystemMemoryBankBlockBehavior(), new SubsystemGameWidgets(), new SubsystemUpdate());

        // Reapplying item 5 is refused, and the new world's behaviour still has nothing stored
        // under 5.
        Assert.False(bridge.TryReapplyCachedItem(1, 5));
        Assert.Null(truth.GetItemData(5));
    }
}
