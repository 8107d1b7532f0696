/*
 * Covers the host's handling of a client's chest use on a bare world. The constructor registers
 * the player and chest templates and builds the spawner and ContainerReplicaEngine. In the first
 * test the client's use opens a 16-slot chest state, and an edit naming the old and wanted
 * contents of chest and backpack moves 5 items of value 3 from backpack slot 0 into chest slot 0.
 * In the second test the host changes the chest and a joiner's capture reads the change, yet the
 * next poll still reports it with a raised revision.
 */
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using SuAPI;
using TemplatesDatabase;
using Xunit;

namespace Tests.Engine;

/// <summary>A client's use of a chest on the host: the chest's inventory opens, and the client's move of items into it lands.</summary>
[Collection("Host")]
public class ContainerSyncTests : IDisposable
{
    private readonly SubsystemTerrain m_terrain = new();
    private readonly SubsystemBlockEntities m_blockEntities = new();
    private readonly NetworkAvatarSpawner m_spawner;
    private readonly ContainerReplicaEngine m_engine;

    public ContainerSyncTests()
    {
        EngineTestWorld.Open(new SubsystemGameInfo(), m_terrain, new SubsystemPlayers(), m_blockEntities, new SubsystemGameWidgets(), new SubsystemUpdate());
        // The chunk holding the chest cell (4,64,4) is allocated and marked Valid before any cell
        // is written.
        m_terrain.Terrain.AllocateChunk(0, 0).State = TerrainChunkState.Valid;
        // The avatar and the chest's block entity are made from templates under these names, so
        // both must exist before TryCreate and TryExecuteUse.
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
        DatabaseManager.RegisterEntityTemplate("Chest", typeof(ComponentBlockEntity), typeof(ComponentChest));
        var diagnostics = new EngineTestWorld.Diagnostics();
        m_spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        var components = new MultiplayerComponentExtensions(m_spawner, new ModParentField(), () => true, _ => { }, _ => { });
        m_engine = new ContainerReplicaEngine(m_spawner, new ModParentField(), new ModParentMethod(), diagnostics, "test", new InteractionReachGate(InteractionReachGate.DefaultServerMaxMeters), components);
        // The engine is pumped once before the tests send requests.
        m_engine.Pump();
    }

    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void ClientOpensAChestAndPutsItemsIn()
    {
        m_terrain.Terrain.SetCellValueFast(4, 64, 4, ChestBlock.Index);
        Assert.True(m_spawner.TryCreate(1, "bob", "bob", null!, false, out string reason), reason);
        m_spawner.TryGet(1, out PlayerData bob);
        // The avatar stands at (4.5, 64, 2.5), one and a half cells from the chest's cell along z.
        bob.ComponentPlayer.ComponentBody.Position = new Vector3(4.5f, 64f, 2.5f);
        IInventory backpack = bob.ComponentPlayer.ComponentMiner.Inventory;
        // The avatar's backpack of 16 slots (the player template gives it none here).
        new ModParentField().GetParentField<List<ComponentInventoryBase.Slot>>(backpack, "m_slots", typeof(ComponentInventoryBase)).AddRange(Enumerable.Range(0, 16).Select(_ => new ComponentInventoryBase.Slot()));
        // An all-zero array as long as the backpack, used as the backpack's wanted contents and as
        // the base for its current contents.
        int[] emptyPlayer = new int[backpack.SlotsCount];
        backpack.AddSlotItems(0, 3, 5);
        // The backpack as the client sees it before the edit: slot 0 holds 5 of value 3, and every
        // other slot is empty.
        int[] playerValues = (int[])emptyPlayer.Clone(), playerCounts = (int[])emptyPlayer.Clone();
        playerValues[0] = 3; playerCounts[0] = 5;

        var use = new BlockUseRequestData(1, 4, 64, 4, 4, ChestBlock.Index, (int)LanriZo.Protocol.BlockUseAction.Interact, 4.5f, 65.6f, 2.5f, 0f, -0.5f, 1f, true, 5f);
        Assert.True(m_engine.TryExecuteUse(1, in use, out BlockUseHostOutcome opened, out reason), reason);
        ContainerStateData chest = opened.State;
        Assert.Equal(BlockUseTargetKind.Container, opened.Kind);
        // The container state sent back to the client describes 16 chest slots.
        Assert.Equal(16, chest.Values.Length);

        // The wanted chest is its current contents with slot 0 set to 5 of value 3. The backpack's
        // wanted contents are all empty, so the 5 items only change place.
        int[] desiredValues = (int[])chest.Values.Clone(), desiredCounts = (int[])chest.Counts.Clone();
        desiredValues[0] = 3; desiredCounts[0] = 5;
        // The edit carries the chest's kind and revision and its current values and counts as seen
        // at open. These come before the wanted chest contents, then the backpack's current and
        // wanted contents.
        var edit = new ContainerEditRequestData(2, 4, 64, 4, chest.ContainerKind, chest.Revision, chest.Values, chest.Counts, desiredValues, desiredCounts,
            playerValues, playerCounts, emptyPlayer, emptyPlayer, true, 5f);
        Assert.True(m_engine.TryApplyContainerEdit(1, in edit, out _, out reason), reason);

        ComponentChest host = m_blockEntities.GetBlockEntity(4, 64, 4).Entity.FindComponent<ComponentChest>(true);
        // The host's own chest component now holds 5 of value 3 in slot 0.
        Assert.Equal((3, 5), (host.GetSlotValue(0), host.GetSlotCount(0)));
        // The items left the backpack, so the move did not duplicate them.
        Assert.Equal(0, backpack.GetSlotCount(0));
    }

    [Fact]
    public void ChangeFirstSeenByAJoinerCaptureIsStillBroadcast()
    {
        m_terrain.Terrain.SetCellValueFast(4, 64, 4, ChestBlock.Index);
        Assert.True(m_spawner.TryCreate(1, "bob", "bob", null!, false, out string reason), reason);
        m_spawner.TryGet(1, out PlayerData bob);
        bob.ComponentPlayer.ComponentBody.Position = new Vector3(4.5f, 64f, 2.5f);
        var use = new BlockUseRequestData(1, 4, 64, 4, 4, ChestBlock.Index, (int)LanriZo.Protocol.BlockUseAction.Interact, 4.5f, 65.6f, 2.5f, 0f, -0.5f, 1f, true, 5f);
        Assert.True(m_engine.TryExecuteUse(1, in use, out BlockUseHostOutcome opened, out reason), reason);

        // The chest changes on the host, and a late joiner's capture reads it before the next poll.
        ComponentChest host = m_blockEntities.GetBlockEntity(4, 64, 4).Entity.FindComponent<ComponentChest>(true);
        // The chest is changed on the host after the use opened it, so its contents differ from
        // opened.State.
        host.AddSlotItems(0, 3, 5);
        // A joiner's capture reads the changed chest before the next poll runs.
        Assert.True(m_engine.TryCaptureContainerState(opened.State.Key, out _, out reason), reason);

        var states = new List<ContainerStateData>();
        // Polling the opened chest's key yields one state. Its revision is one past the opened one
        // and it carries the new slot 0, so the joiner's capture did not mark the change as
        // already sent.
        Assert.Equal(1, m_engine.PollContainerStates(new[] { opened.State.Key }, states));
        Assert.Equal(opened.State.Revision + 1, states[0].Revision);
        Assert.Equal((3, 5), (states[0].Values[0], states[0].Counts[0]));
    }
}
