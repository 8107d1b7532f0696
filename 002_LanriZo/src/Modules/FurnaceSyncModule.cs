/*
 * Defines plain data carriers for container and furnace synchronisation. They cover an inventory
 * snapshot kept as parallel slot arrays, the host's verdict on using a block, the host's
 * settlement of a container edit, and a furnace poll target that merges client interest per
 * ContainerKey. Properties are get-only and set in constructors. The exception is the ClientIds
 * list, which grows through AddClient. Logic is limited to copying, diagnostic text, de-duplicated
 * client adds, and lookup by key.
 */
using System;
using System.Collections.Generic;
using Game;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 玩家背包库存快照。
    /// </summary>
    /// <remarks>
    /// `values[i]` 是第 `i` 格的原版 `ComponentInventoryBase.GetSlotValue(slot)`，`counts[i]` 是
    /// `GetSlotCount(slot)`。空格保持 `0`，不能压缩索引。
    /// </remarks>
    public sealed class PlayerInventorySnapshot
    {
        /// <param name="values">原版槽值数组。</param>
        /// <param name="counts">原版槽数量数组。</param>
        public PlayerInventorySnapshot(int[] values, int[] counts)
        {
            // Null arrays become empty ones, so Values and Counts are never null and SlotsCount is
            // 0 for null input.
            Values = values ?? Array.Empty<int>();
            Counts = counts ?? Array.Empty<int>();
        }

        /// <summary>槽值数组，按槽位索引。</summary>
        public int[] Values { get; }

        /// <summary>与 <see cref="Values"/> 等长的数量数组。</summary>
        public int[] Counts { get; }

        /// <summary>公共槽数量；两组数组理应等长，取较小值是为了在漂移时不越界。</summary>
        public int SlotsCount => Math.Min(Values.Length, Counts.Length);

        /// <summary>
        /// 复制快照。
        /// </summary>
        public PlayerInventorySnapshot Clone()
        {
            // Array.Clone on an int array copies every element, so edits to the clone never reach
            // this snapshot.
            return new PlayerInventorySnapshot((int[])Values.Clone(), (int[])Counts.Clone());
        }

        /// <summary>
        /// 生成诊断文本。
        /// </summary>
        public string Describe()
        {
            // Reports Values.Length, which can exceed SlotsCount when Counts is shorter.
            return Values.Length.ToString() + " slots";
        }
    }

    /// <summary>
    /// 主机端右键方块裁决结果。
    /// </summary>
    public sealed class BlockUseHostOutcome
    {
        /// <param name="kind">原版目标画面分类。</param>
        /// <param name="containerKind">被接纳时的仓库画面分类。</param>
        /// <param name="state">完整容器状态。</param>
        public BlockUseHostOutcome(BlockUseTargetKind kind, int containerKind, ContainerStateData state)
        {
            // No validation is done; a null state is accepted, as the Native instance uses.
            Kind = kind;
            ContainerKind = containerKind;
            State = state;
        }

        /// <summary>原版在主机侧对当前方块的分类。</summary>
        public BlockUseTargetKind Kind { get; }

        /// <summary>被接纳仓库的画面分类。</summary>
        public int ContainerKind { get; }

        /// <summary>允许同步的仓库快照；没有时为空。</summary>
        public ContainerStateData State { get; }

        /// <summary>
        /// 原版已处理且无需镜像容器内容的本端结果。
        /// </summary>
        public static BlockUseHostOutcome Native { get; } =
            new BlockUseHostOutcome(BlockUseTargetKind.Native, 0, null);
    }

    /// <summary>
    /// 主机端容器生命周期结算结果。
    /// </summary>
    public sealed class ContainerEditOutcome
    {
        /// <param name="state">结算后的完整容器状态。</param>
        /// <param name="craftGridApplied">清格是否被主机玩家框架接纳。</param>
        /// <param name="resultTakenCount">客户端请求的结果槽移除量（0 表示无此请求）。</param>
        /// <param name="resultValue">本次结果移除的方块值。</param>
        /// <param name="resultPredictionMismatch">主机语义结果与请求元数据不一致，需要客户端随后校正。</param>
        /// <param name="playerRemoved">主机背包扣除总量。</param>
        /// <param name="playerAdded">主机背包接纳总量。</param>
        /// <param name="playerLeftover">被阻塞且已退回容器的数量。</param>
        public ContainerEditOutcome(ContainerStateData state, bool craftGridApplied,
            int resultTakenCount, int resultValue, bool resultPredictionMismatch,
            int playerRemoved, int playerAdded, int playerLeftover, bool splitApplied = false,
            bool moveApplied = false, bool takeAndPlaceApplied = false, bool creativeInventory = false,
            int creativeDataVariantAllowed = 0, int creativeInventoryMoveAllowed = 0)
        {
            // Only the first eight arguments are required; the split, move, take-and-place and
            // creative fields default to false or 0 for callers that omit them.
            State = state;
            CraftGridApplied = craftGridApplied;
            ResultTakenCount = resultTakenCount;
            ResultValue = resultValue;
            ResultPredictionMismatch = resultPredictionMismatch;
            PlayerRemoved = playerRemoved;
            PlayerAdded = playerAdded;
            PlayerLeftover = playerLeftover;
            SplitApplied = splitApplied;
            MoveApplied = moveApplied;
            TakeAndPlaceApplied = takeAndPlaceApplied;
            CreativeInventory = creativeInventory;
            CreativeDataVariantAllowed = creativeDataVariantAllowed;
            CreativeInventoryMoveAllowed = creativeInventoryMoveAllowed;
        }

        /// <summary>结算后的完整容器状态。</summary>
        public ContainerStateData State { get; }

        /// <summary>输入格覆盖是否被主机玩家框架接纳。</summary>
        public bool CraftGridApplied { get; }

        /// <summary>结果槽移除量。</summary>
        public int ResultTakenCount { get; }

        /// <summary>结果槽移除的方块值（量=0 时无意义）。</summary>
        public int ResultValue { get; }

        /// <summary>主机端的语义结果与客户端请求的结果元数据不一致，需要客户端随后重同步。</summary>
        public bool ResultPredictionMismatch { get; }

        /// <summary>主机端背包扣除总量。</summary>
        public int PlayerRemoved { get; }

        /// <summary>主机端背包接纳总量。</summary>
        public int PlayerAdded { get; }

        /// <summary>背包拒收后退回容器的数量；大于 0 代表发生了可见的容量阻塞。</summary>
        public int PlayerLeftover { get; }

        /// <summary>普通仓库格分半动作是否被主机接纳。</summary>
        public bool SplitApplied { get; }

        /// <summary>框内换位/填充空格是否被主机接纳。</summary>
        public bool MoveApplied { get; }

        /// <summary>「取 + 放」是否被主机接纳。</summary>
        public bool TakeAndPlaceApplied { get; }

        /// <summary>主机是否按创造背包保留框内仓库的结算。</summary>
        public bool CreativeInventory { get; }

        /// <summary>创造数据变体的放行数；默认 0。</summary>
        public int CreativeDataVariantAllowed { get; }

        /// <summary>创造玩家背包移动的放行数。</summary>
        public int CreativeInventoryMoveAllowed { get; }

        /// <summary>
        /// 生成诊断文本。
        /// </summary>
        public string Describe()
        {
            // The kind label takes the first accepted action in the order take+place, split, move,
            // so an outcome with both SplitApplied and MoveApplied prints split. The value is
            // appended only when ResultTakenCount is positive, e.g. 3 taken of value 46 prints
            // resultTaken=3x46.
            return "craftGrid=" + (CraftGridApplied ? "applied" : "same") +
                   " resultTaken=" + ResultTakenCount.ToString() +
                   (ResultTakenCount > 0 ? "x" + ResultValue.ToString() : string.Empty) +
                   " predMismatch=" + (ResultPredictionMismatch ? "yes" : "no") +
                   " player-" + PlayerRemoved.ToString() + "+" + PlayerAdded.ToString() +
                   " leftover=" + PlayerLeftover.ToString() +
                   " kind=" + (TakeAndPlaceApplied ? "take+place" : SplitApplied ? "split" : MoveApplied ? "move" : "none") +
                   " requester=" + (CreativeInventory ? "creative" : "survival") +
                   " creativeDataVariant=" + CreativeDataVariantAllowed.ToString() +
                   " creativeInventoryMove=" + CreativeInventoryMoveAllowed.ToString();
        }
    }

    /// <summary>
    /// 按 <see cref="ContainerKey"/> 合并客户端兴趣后的燃炉轮询目标。
    /// </summary>
    public sealed class FurnacePollTarget
    {
        /// <param name="key">共享炉身份。</param>
        public FurnacePollTarget(ContainerKey key) { Key = key; }

        /// <summary>共享炉身份。</summary>
        public ContainerKey Key { get; }

        /// <summary>当前正在查看该炉的客户端 id。</summary>
        public List<int> ClientIds { get; } = new List<int>(4);

        /// <summary>
        /// 添加一个客户端，自动去重。
        /// </summary>
        /// <param name="clientId">客户端 id。</param>
        public bool AddClient(int clientId)
        {
            // A linear Contains keeps each id at most once; false for a duplicate tells the caller
            // that this client was already polling the furnace.
            if (ClientIds.Contains(clientId)) return false;
            ClientIds.Add(clientId);
            return true;
        }

        /// <summary>
        /// 在集合中按 <see cref="ContainerKey"/> 查找已有目标。
        /// </summary>
        /// <param name="targets">目标集合。</param>
        /// <param name="key">要查找的 key。</param>
        public static FurnacePollTarget Find(List<FurnacePollTarget> targets, ContainerKey key)
        {
            // A null list and no match both give null. Null entries are skipped, and the scan
            // returns the first target whose Key equals the given key, so any later target with
            // the same key is never found.
            if (targets == null) return null;
            for (int i = 0; i < targets.Count; i++)
                if (targets[i] != null && targets[i].Key.Equals(key)) return targets[i];
            return null;
        }
    }
}
