/*
 * Sorts client-side block behavior notifications into a change kind and a pass-or-deny decision,
 * and supplies a log reason for denied behaviors, without touching any subsystem; the same file
 * holds the immutable snapshot carried by a campfire-extinguish event. Classify compares only the
 * two contents integers, IsPresentationBehavior matches a type name against three fixed names, and
 * ExplainDenied maps known type names to fixed explanation text with a generic fallback.
 */
using Engine;

namespace LanriZo.Net;

/// <summary>
/// 客户端"方块行为通知"的纯策略。<b>本文件只做分类判定，绝不 AddBehavior。</b>
///
/// 客户端里许多方块行为会按现有方块形状做二次写格（栅栏/墙/楼梯/门自动变体），或生成实体；
/// 这些行为在客户端保持 mutation-denied，只有纯表现行为放行。
/// </summary>
public static class BlockBehaviorNotifyPolicy
{
    /// <summary>本护栏注册的替代"只做粒子"的行为；其它纯表现类（照明/催熟/引擎声）走 mutation-denied 就够，暂不透传。</summary>
    public const string CampfireShellType = "SuSubsystemCampfireBlockBehavior";
    /// <summary>
    /// With the torch name below, these three strings are the full set IsPresentationBehavior lets
    /// through; a name added here has no effect unless it is also added to that comparison.
    /// </summary>
    public const string FurnaceShellType = "SuSubsystemFurnaceBlockBehavior";
    public const string TorchType = "SubsystemTorchBlockBehavior";

    /// <summary>
    /// 判定 OldValue/NewValue 的关系。contents 不变返回 <see cref="BlockBehaviorNotifyKind.Modified"/>，
    /// 可用于只触达纯表现钩子；contents 改变返回 <see cref="BlockBehaviorNotifyKind.Replaced"/>，
    /// 由具体替代逻辑判定后 No-Op。
    /// </summary>
    public static BlockBehaviorNotifyKind Classify(int oldContents, int newContents)
    {
        // Example: old 209 and new 209 give Modified, old 209 and new 0 give Replaced; any
        // difference counts, so a caller passing whole cell values would see a data-only change as
        // Replaced.
        if (oldContents != newContents)
        {
            return BlockBehaviorNotifyKind.Replaced;
        }
        return BlockBehaviorNotifyKind.Modified;
    }

    /// <summary>判定是否是本护栏的替代"只做粒子"的表现行为。</summary>
    public static bool IsPresentationBehavior(string typeName)
    {
        // Ordinal, case-sensitive equality on the exact type name; null or any other name returns
        // false, including the plain furnace behavior name.
        return typeName == CampfireShellType
            || typeName == FurnaceShellType
            || typeName == TorchType;
    }

    /// <summary>写进 Harmony 拒绝日志，方便后续基于具体行为再评估。</summary>
    public static string ExplainDenied(string typeName)
    {
        // Only produces text; the pass decision comes from IsPresentationBehavior, so the three
        // presentation names fall to the default branch here as well.
        switch (typeName)
        {
            case "SubsystemChestBlockBehavior":
                return "创建箱子方块实体（客户端由容器副本维护，行为通知会重复建实体）";
            case "SubsystemCraftingTableBlockBehavior":
                return "创建工作台方块实体（客户端由容器副本维护）";
            case "SubsystemFurnaceBlockBehavior":
                return "创建熔炉方块实体 / DropAllItems / RemoveEntity（火焰由 SuSubsystemFurnaceBlockBehavior 外壳单独表现）";
            case "SubsystemDispenserBlockBehavior":
                return "创建分配器方块实体（客户端由容器副本维护）";
            case "SubsystemDoorBlockBehavior":
                return "OnBlockAdded/Removed 会 ChangeCell 门的上/下半格";
            case "SubsystemFenceBlockBehavior":
                return "OnBlockAdded 会 ChangeCell 改写栅栏变体";
            case "SubsystemStairsBlockBehavior":
                return "OnBlockAdded 会 ChangeCell 改写楼梯转角";
            case "SubsystemFurnitureBlockBehavior":
                return "依赖设计表 m_furnitureDesigns，客户端缺表时 AddTerrainFurniture 会 NullReference";
            case "SubsystemExplosivesBlockBehavior":
                return "引信表现由 FuseReplicaPresentation 单独维护（避免双份粒子）";
            case "SubsystemPistonBlockBehavior":
                return "活塞由 PistonReplicaEngine 维护（行为通知会写格）";
            case "SubsystemFireBlockBehavior":
                return "火由主机权威 / 烧尽表现模块维护（客户端不跑 base 回调）";
            default:
                return "非纯表现行为（可能写格 / 生成实体），客户端保持 mutation-denied";
        }
    }
}

/// <summary>篝火熄灭事件的数据快照。</summary>
public readonly struct CampfireExtinguishData
{
    /// <summary>
    /// Stores the values unchecked; the range rules (non-zero id, non-negative tick and client,
    /// bounded cell) are enforced by CampfireExtinguishCodec.
    /// </summary>
    public CampfireExtinguishData(int clientId, long serverTick, uint eventId, int x, int y, int z)
    {
        ClientId = clientId;
        ServerTick = serverTick;
        EventId = eventId;
        X = x;
        Y = y;
        Z = z;
    }

    public int ClientId { get; }
    public long ServerTick { get; }
    public uint EventId { get; }
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    /// <summary>
    /// Built fresh from X, Y and Z on every read.
    /// </summary>
    public Point3 Cell { get { return new Point3(X, Y, Z); } }

    public string Describe()
    {
        return "id=" + EventId + " tick=" + ServerTick + " client=" + ClientId
            + " cell=(" + X + "," + Y + "," + Z + ")";
    }
}
