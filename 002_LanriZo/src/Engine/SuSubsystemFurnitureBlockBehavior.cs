/*
 * Replaces the furniture block behavior with two guards. When ClientReplicaSaveGuard is set or the
 * runtime reports a multiplayer client, and the save policy forbids writing designs, Save writes
 * empty design and set dictionaries instead of the real ones. Block added, removed, modified and
 * generated events on furniture cells whose design lookup returns null are counted and reported to
 * the runtime instead of reaching the base class. The two counters only ever increase and are
 * exposed read-only.
 */
using Game;
using GameEntitySystem;
using LanriZo.Furniture;
using LanriZo.Modules;
using TemplatesDatabase;

namespace LanriZo.Engine;

// 引入式替换 Game.SubsystemFurnitureBlockBehavior：
//   · 客户端副本世界不保存家具设计；
//   · 设计缺失的家具格不交给基类，只计数。
public class SuSubsystemFurnitureBlockBehavior : SubsystemFurnitureBlockBehavior
{
    public IFurnitureEngineEvents? Runtime { get; set; }

    // 客户端副本世界的保存守卫。原版 Save 会把 contents==227(FurnitureBlock) 的格子按
    // designIndex 写出。
    public bool ClientReplicaSaveGuard { get; set; }

    private long m_missingDesignCells;
    private long m_clientSaveSuppressions;

    public long MissingDesignCells => m_missingDesignCells;
    public long ClientSaveSuppressions => m_clientSaveSuppressions;

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        // 客户端副本世界不得保存家具设计：写出空的 FurnitureDesigns / FurnitureSets。
        if (ClientReplicaSaveGuard
            || (Runtime is { IsMultiplayerClient: true }))
        {
            // The policy is asked as a multiplayer client. If it allows writing designs, execution
            // falls through to the normal base.Save.
            if (!FurnitureSavePolicy.WritesDesigns(isMultiplayerClient: true))
            {
                // The design count is taken before the empty dictionaries replace the data, so the
                // runtime is told how many designs were withheld.
                int designCount = CountDesigns();
                m_clientSaveSuppressions++;
                Runtime?.NoteClientSaveSuppressed(designCount);
                // Both keys are still written, just empty.
                valuesDictionary.SetValue("FurnitureDesigns", new ValuesDictionary());
                valuesDictionary.SetValue("FurnitureSets", new ValuesDictionary());
                return;
            }
        }
        base.Save(valuesDictionary);
    }
    public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
    {
        if (IsFurnitureWithMissingDesign(value, out int designIndex))
        {
            NoteMissingDesign(designIndex, x, y, z, "added");
            return;
        }
        base.OnBlockAdded(value, oldValue, x, y, z);
    }
    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
    {
        if (IsFurnitureWithMissingDesign(value, out int designIndex))
        {
            NoteMissingDesign(designIndex, x, y, z, "removed");
            return;
        }
        base.OnBlockRemoved(value, newValue, x, y, z);
    }
    public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
    {
        // Tests the old value. If a furniture cell with a missing design is changed, the new value
        // is routed through this class's OnBlockAdded, which checks it again. So a missing-design
        // furniture value replacing another one is counted twice.
        if (IsFurnitureWithMissingDesign(oldValue, out int designIndex))
        {
            NoteMissingDesign(designIndex, x, y, z, "modified-old");
            OnBlockAdded(value, oldValue, x, y, z);
            return;
        }
        base.OnBlockModified(value, oldValue, x, y, z);
    }

    public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
    {
        // Only freshly generated cells are checked; cells loaded from a save reach the base class
        // even when their design is missing.
        if (!isLoaded && IsFurnitureWithMissingDesign(value, out int designIndex))
        {
            NoteMissingDesign(designIndex, x, y, z, "generated");
            return;
        }
        base.OnBlockGenerated(value, x, y, z, isLoaded);
    }

    // 通过 GetDesign 统计现有设计数。
    private int CountDesigns()
    {
        int count = 0;
        // Probes design indices 0 through 1023; any design outside that range is not counted.
        for (int i = 0; i < 1024; i++)
        {
            if (GetDesign(i) is not null)
            {
                count++;
            }
        }
        return count;
    }

    private bool IsFurnitureWithMissingDesign(int value, out int designIndex)
    {
        designIndex = -1;
        // Non-furniture values return false and leave designIndex at -1.
        if (Game.Terrain.ExtractContents(value) != FurnitureBlock.Index)
        {
            return false;
        }
        // The design index comes from the cell's data bits, not from its contents.
        designIndex = FurnitureBlock.GetDesignIndex(Game.Terrain.ExtractData(value));
        return GetDesign(designIndex) is null;
    }

    private void NoteMissingDesign(int designIndex, int x, int y, int z, string kind)
    {
        m_missingDesignCells++;
        Runtime?.NoteMissingDesignCell(designIndex);
    }
}
