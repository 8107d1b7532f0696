/*
 * Decides on the host side whether a client's proposed contents for a container are acceptable,
 * given the container's snapshot, the client's desired slots and the player inventory before and
 * after the edit. The container may be a crafting grid with trailing result and remains slots.
 * TryBuildPlan checks array shapes, slot contents and the recipe first. It then takes one of two
 * paths. Creative requests go through the creative item checks and an exact grid match. Other
 * requests simulate taking 0, 1, 2… batches until TryCheckConservation accepts one. Both paths end
 * in FinalizePlan, which marks the edit as a take, a split or a move and copies the live inventory
 * prefix. Every total is summed per item value into long dictionaries by Accumulate.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Modules;

/// <summary>
/// 容器槽位编辑的主机侧裁决（纯逻辑核心）：校验客户端上报的容器 / 玩家背包目标状态，
/// 推导本笔编辑取走的合成批数，检查容器与玩家背包之间的物品总量守恒，并识别切分 / 搬运。
/// 拒绝时 reason 形如「原因码: 详细说明」。
/// </summary>
public static class ContainerEditPolicy
{
    /// <summary>配方网格的最大格数（3×3）</summary>
    public const int MaxGridSlots = 9;

    /// <summary>
    /// 从拒绝原因里提取原因码：首个冒号之前的部分（去掉首尾空白），为空时返回 "unknown"。
    /// </summary>
    public static string ReasonCode(string reason)
    {
        // A null or empty reason has no code, so it maps to "unknown".
        if (string.IsNullOrEmpty(reason)) return "unknown";
        int colon = reason.IndexOf(':');
        // The head is taken only when the colon is past index 0. For "slot-range: ..." the head is
        // "slot-range". A reason with no colon, or one that starts with a colon, is used whole. If
        // the trimmed head is empty (an all-whitespace reason), the result is "unknown".
        string head = colon > 0 ? reason.Substring(0, colon) : reason;
        head = head.Trim();
        return head.Length > 0 ? head : "unknown";
    }

    /// <summary>
    /// 合成容器的约定布局：槽位数 = n*n + 2（n 为 1..3），最后两格依次是 result / remains。
    /// </summary>
    public static bool TryGetCraftingLayout(int slotsCount, out int gridSize, out int resultSlot, out int remainsSlot)
    {
        // The out values are reset first, so a false return always leaves gridSize 0 and both slot
        // indices at -1.
        gridSize = 0;
        resultSlot = -1;
        remainsSlot = -1;
        if (slotsCount < 3) return false;
        // The edge is the truncated square root of the slots left after result and remains. For 11
        // slots, sqrt(9) = 3, so result is 9 and remains is 10. For 7 slots, sqrt(5) truncates to
        // 2, and 2*2+2 = 6 ≠ 7, so 7 is rejected. For 18 slots, the edge is 4, which is out of
        // range.
        int edge = (int)Math.Sqrt(slotsCount - 2);
        if (edge < 1 || edge > 3 || edge * edge + 2 != slotsCount) return false;
        gridSize = edge;
        resultSlot = slotsCount - 2;
        remainsSlot = slotsCount - 1;
        return true;
    }

    /// <summary>
    /// 裁决：返回 true 时 plan 给出取走的批数、切分 / 搬运判定与活跃物品栏状态；返回 false 时 reason 写明原因。
    /// </summary>
    public static bool TryBuildPlan(
        int slotsCount,
        int[] baseValues, int[] baseCounts,
        int[] desiredValues, int[] desiredCounts,
        int resultSlot, int remainsSlot,
        CraftingRecipeRules? rules,
        int[] playerBaseValues, int[] playerBaseCounts,
        int[] playerDesiredValues, int[] playerDesiredCounts,
        int liveSlots,
        in ContainerEditRequester requester,
        out ContainerEditPlan? plan,
        out string? reason)
    {
        plan = null;
        reason = null;
        // The slot count must be between 1 and 4096. Every per-slot array below is indexed up to
        // this bound.
        if (slotsCount <= 0 || slotsCount > 4096)
        {
            reason = "slot-range: 容器槽位数非法（" + slotsCount + "）";
            return false;
        }
        // All four container arrays must exist and have exactly slotsCount entries. A missing
        // array is reported as length -1 in the message.
        if (baseValues == null || baseCounts == null || desiredValues == null || desiredCounts == null ||
            baseValues.Length != slotsCount || baseCounts.Length != slotsCount ||
            desiredValues.Length != slotsCount || desiredCounts.Length != slotsCount)
        {
            reason = "desired-shape: 请求槽位数组长度与容器不一致（base " + (baseValues?.Length ?? -1) + "/" +
                     (baseCounts?.Length ?? -1) + "，desired " + (desiredValues?.Length ?? -1) + "/" +
                     (desiredCounts?.Length ?? -1) + "，容器 " + slotsCount + "）";
            return false;
        }
        // result / remains 同时存在或同时缺失，且互不相同。
        if (resultSlot >= slotsCount || remainsSlot >= slotsCount ||
            (resultSlot >= 0 && resultSlot == remainsSlot) || (resultSlot < 0) != (remainsSlot < 0))
        {
            reason = "layout-invalid: result/remains 槽位非法（" + resultSlot + "/" + remainsSlot +
                     "，容器 " + slotsCount + " 槽）";
            return false;
        }
        // The player arrays must be non-empty and all the same length. Their length is independent
        // of slotsCount.
        if (playerBaseValues == null || playerBaseCounts == null || playerDesiredValues == null || playerDesiredCounts == null ||
            playerBaseValues.Length != playerBaseCounts.Length || playerDesiredValues.Length != playerDesiredCounts.Length ||
            playerBaseValues.Length != playerDesiredValues.Length || playerBaseValues.Length == 0)
        {
            reason = "player-snapshot-shape: 玩家背包快照长度非法（base " + (playerBaseValues?.Length ?? -1) + "/" +
                     (playerBaseCounts?.Length ?? -1) + "，desired " + (playerDesiredValues?.Length ?? -1) + "/" +
                     (playerDesiredCounts?.Length ?? -1) + "）";
            return false;
        }

        var result = new ContainerEditPlan();
        // 先校验每格内容，并记录普通格是否有变化
        for (int i = 0; i < slotsCount; i++)
        {
            int desiredCount = desiredCounts[i];
            int desiredValue = desiredValues[i];
            // A zero count is allowed with any value. Only positive counts require a non-zero
            // value.
            if (desiredCount < 0)
            {
                reason = "slot-content: 槽 " + i + " 的数量为负（" + desiredCount + "）";
                return false;
            }
            // 数量 > 0 的槽位值必须非零。
            if (desiredCount > 0 && desiredValue == 0)
            {
                reason = "slot-content: 槽 " + i + " 有数量却是空值（count=" + desiredCount + "）";
                return false;
            }
            if (i != resultSlot && i != remainsSlot)
            {
                // A value difference counts only when the desired slot holds items. An emptied
                // slot that keeps a stale value is therefore not a change, but any count
                // difference is. Result and remains are excluded here.
                if (desiredCount != baseCounts[i] || (desiredCount > 0 && desiredValue != baseValues[i]))
                    result.GridChanged = true;
            }
        }
        // 结果槽只做记录
        if (resultSlot >= 0)
        {
            // The result value and counts come from the host's base snapshot. The client's desired
            // result value is never read.
            result.BaseResultCount = baseCounts[resultSlot];
            result.DesiredResultCount = desiredCounts[resultSlot];
            result.ResultValue = baseValues[resultSlot];
        }

        // —— 配方原料槽：校验配方并取出各原料槽在主机快照里的物品值 ——
        CraftingRecipeRules? effective = null;
        int[] matchedValues = Array.Empty<int>();
        // A recipe applies only when the layout has a result slot and rules were supplied.
        // Otherwise effective stays null and matchedValues stays empty, so every later batch count
        // is 0.
        if (resultSlot >= 0 && rules.HasValue)
        {
            CraftingRecipeRules candidate = rules.Value;
            if (candidate.ResultValue == 0 || candidate.ResultCountPerBatch <= 0)
            {
                reason = "craft-recipe-invalid: 配方产物非法（value=" + candidate.ResultValue +
                         " count=" + candidate.ResultCountPerBatch + "）";
                return false;
            }
            // A null MatchedSlots is treated as an empty list, which the length check below
            // rejects.
            int[] slots = candidate.MatchedSlots ?? Array.Empty<int>();
            int[] matched = new int[slots.Length];
            var seen = new HashSet<int>();
            for (int k = 0; k < slots.Length; k++)
            {
                int slot = slots[k];
                // HashSet.Add returns false for a repeated index. Each ingredient slot must
                // therefore be unique, inside the container, and neither result nor remains.
                if (slot < 0 || slot >= slotsCount || slot == resultSlot || slot == remainsSlot || !seen.Add(slot))
                {
                    reason = "craft-recipe-invalid: 配方原料槽位非法（" + slot + "）";
                    return false;
                }
                // 原料槽在主机快照里必须非空
                if (baseCounts[slot] <= 0 || baseValues[slot] == 0)
                {
                    reason = "craft-recipe-invalid: 原料槽 " + slot + " 在主机权威快照里为空";
                    return false;
                }
                // matched is parallel to MatchedSlots. Entry k holds the host's current value in
                // the k-th ingredient slot.
                matched[k] = baseValues[slot];
            }
            if (matched.Length == 0)
            {
                reason = "craft-recipe-invalid: 配方没有原料槽";
                return false;
            }
            effective = candidate;
            matchedValues = matched;
        }

        // —— 创造仓库请求：物品改走创造物品裁决，取产物批数按网格完全一致来找 ——
        if (requester.CreativeInventory)
        {
            // The creative path replaces conservation with its own item checks. It does not
            // consult the player base or desired arrays for acceptance.
            if (!TryCheckCreativeItems(baseValues, baseCounts, desiredValues, desiredCounts,
                resultSlot, remainsSlot, requester.CreativeOfferedValues,
                requester.PlayerInventoryValues, requester.PlayerInventoryCounts, out reason,
                out int cDataVariant, out int cMove))
                return false; // reason 由创造物品裁决赋值
            result.CreativeDataVariantAllowed = cDataVariant;
            result.CreativeInventoryMoveAllowed = cMove;
            int creativeBatches = 0;
            // Batches are searched only when the host result slot actually holds items and a
            // recipe was validated.
            if (resultSlot >= 0 && effective != null && result.BaseResultCount > 0)
            {
                creativeBatches = FindCreativeTakeBatches(baseValues, baseCounts, desiredValues,
                    desiredCounts, resultSlot, remainsSlot, effective.Value, matchedValues);
            }
            // 没有取产物时 remains 槽只允许不动或取走
            if (creativeBatches == 0 && remainsSlot >= 0 && !CreativeRemainsAllowed(
                baseValues, baseCounts, desiredValues, desiredCounts, remainsSlot, out reason))
            {
                return false; // reason 由剩余料裁决赋值
            }
            result.CreativeInventory = true;
            result.TakeBatches = creativeBatches;
            // The take count is batches times per-batch output. For example, 2 batches at 4 per
            // batch gives 8.
            result.ResultTakeCount = effective != null ? creativeBatches * effective.Value.ResultCountPerBatch : 0;
            FinalizePlan(result, baseValues, baseCounts, desiredValues, desiredCounts, resultSlot, remainsSlot,
                effective, matchedValues, creativeBatches, playerBaseValues, playerBaseCounts,
                playerDesiredValues, playerDesiredCounts, liveSlots);
            plan = result;
            return true;
        }

        // 候选批数从 0 到「结果槽数量 / 每批产量」依次仿真：取走 b 批后的基线与客户端状态守恒时选定 b。
        // 只因产物未被认领而不守恒的批数记在 partialFallback 里。
        int? chosenBatches = null;
        string? partialFallback = null;
        if (resultSlot >= 0 && effective != null && result.BaseResultCount > 0)
        {
            // The maximum batch count uses integer division. A result count of 8 at 4 per batch
            // tries 0, 1 and 2. A result count of 7 tries 0 and 1.
            int maxBatches = result.BaseResultCount / effective.Value.ResultCountPerBatch;
            for (int batches = 0; batches <= maxBatches; batches++)
            {
                if (!TryBuildExpectedAfterTake(baseValues, baseCounts, slotsCount, batches, effective,
                        matchedValues, resultSlot, remainsSlot, out int[]? expVals, out int[]? expCounts, out string? buildReason))
                {
                    if (batches == 0)
                    {
                        reason = string.IsNullOrEmpty(buildReason) ? "craft-balance: 取产物基线构建失败" : buildReason;
                        return false;
                    }
                    // A failed build for a positive batch count means an ingredient slot would go
                    // negative. That count and any higher ones are skipped by the continue.
                    continue;
                }
                // The produced amount is computed in long, so a large batch count times per-batch
                // output cannot overflow int.
                long crafted = (long)batches * effective.Value.ResultCountPerBatch;
                if (TryCheckConservation(expVals!, expCounts!, desiredValues, desiredCounts, resultSlot,
                        playerBaseValues, playerBaseCounts, playerDesiredValues, playerDesiredCounts,
                        result.ResultValue, crafted, checkCraftedClaim: true, out string? batchReason))
                {
                    chosenBatches = batches;
                    break; // 第一个（最小的）守恒批数
                }
                // Only claim failures are remembered. Each new one overwrites the last, so the
                // reason kept is from the highest such batch count.
                if (batchReason != null && batchReason.StartsWith("craft-result-unclaimed", StringComparison.Ordinal))
                    partialFallback = batchReason;
            }
            if (chosenBatches == null)
            {
                // A claim failure is reported in preference to a plain imbalance. It says the
                // batch count fit the grid, but the produced items did not appear in the container
                // or inventory.
                if (partialFallback != null) { reason = partialFallback; return false; }
                // 再按不取产物的基线检查一次，用它的原因说明拒绝
                string? zeroBuildReason = null;
                string? lastZeroReason = null;
                // Without a claim failure, the reason given is the zero-batch result, meaning the
                // edit judged as if nothing was taken from the result slot.
                if (!TryBuildExpectedAfterTake(baseValues, baseCounts, slotsCount, 0, effective,
                        matchedValues, resultSlot, remainsSlot, out int[]? zeroVals, out int[]? zeroCounts, out zeroBuildReason)
                    || !TryCheckConservation(zeroVals!, zeroCounts!, desiredValues, desiredCounts, resultSlot,
                        playerBaseValues, playerBaseCounts, playerDesiredValues, playerDesiredCounts,
                        result.ResultValue, 0, checkCraftedClaim: true, out lastZeroReason))
                {
                    reason = !string.IsNullOrEmpty(lastZeroReason) ? lastZeroReason
                        : !string.IsNullOrEmpty(zeroBuildReason) ? zeroBuildReason
                        : "craft-balance: 取产物批量无法与客户端状态守恒";
                    return false;
                }
                reason = "craft-balance: 取产物批量无法与客户端状态守恒";
                return false;
            }
        }
        else
        {
            // This branch covers a missing result slot, no validated recipe, or an empty host
            // result slot. Only zero batches are possible, so the edit must conserve totals
            // exactly as is.
            if (!TryBuildExpectedAfterTake(baseValues, baseCounts, slotsCount, 0, effective,
                    matchedValues, resultSlot, remainsSlot, out int[]? expVals, out int[]? expCounts, out string? buildReason))
            {
                // reason is still null here, so this fills it from the build reason or the default
                // text.
                reason ??= buildReason ?? "craft-balance: 编辑不守恒";
                return false;
            }
            if (!TryCheckConservation(expVals!, expCounts!, desiredValues, desiredCounts, resultSlot,
                    playerBaseValues, playerBaseCounts, playerDesiredValues, playerDesiredCounts,
                    result.ResultValue, 0, checkCraftedClaim: true, out reason))
            {
                // TryCheckConservation normally sets its own reason. The fallbacks apply only if
                // it returned false without one.
                reason ??= buildReason ?? "craft-balance: 编辑不守恒";
                return false;
            }
            chosenBatches = 0;
        }
        // chosenBatches is always set at this point. The loop either broke with a value or
        // returned early, and the else branch assigns 0.
        result.TakeBatches = chosenBatches!.Value;
        result.ResultTakeCount = effective != null ? chosenBatches.Value * effective.Value.ResultCountPerBatch : 0;
        FinalizePlan(result, baseValues, baseCounts, desiredValues, desiredCounts, resultSlot, remainsSlot,
            effective, matchedValues, chosenBatches.Value, playerBaseValues, playerBaseCounts,
            playerDesiredValues, playerDesiredCounts, liveSlots);
        plan = result;
        return true;
    }

    /// <summary>
    /// 把切分 / 搬运判定与活跃物品栏状态记进 plan —— 普通路径和创造仓库路径共用。
    /// </summary>
    private static void FinalizePlan(
        ContainerEditPlan result,
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot, int remainsSlot, CraftingRecipeRules? effective, int[]? matchedValues,
        int chosenBatches,
        int[] playerBaseValues, int[] playerBaseCounts, int[] playerDesiredValues, int[] playerDesiredCounts,
        int liveSlots)
    {
        // Exactly one classification runs. With a positive batch count, TakeAndPlaceApplied is
        // true when the player also changed the container beyond the simulated take. SplitApplied
        // and MoveApplied stay at their defaults in that case.
        if (chosenBatches > 0)
        {
            result.TakeAndPlaceApplied = ContainerDiffersAfterTake(
                baseValues, baseCounts, desiredValues, desiredCounts, effective, matchedValues,
                resultSlot, remainsSlot, chosenBatches);
        }
        else if (ContainerChanged(baseValues, baseCounts, desiredValues, desiredCounts, resultSlot))
        {
            // A container edit counts as a split only if it is a same-item two-slot move inside
            // the container and the player's per-item totals are unchanged. Every other container
            // change, including exchanges with the inventory, is marked as a move.
            result.SplitApplied = TryDetectContainerSplit(baseValues, baseCounts, desiredValues, desiredCounts, resultSlot)
                                  && PlayerTotalsEqual(playerBaseValues, playerBaseCounts, playerDesiredValues, playerDesiredCounts);
            result.MoveApplied = !result.SplitApplied;
        }
        else
        {
            // With the container unchanged, a split is looked for across all player slots. For
            // example, 10xV in slot 0 becoming 6xV, with empty slot 3 becoming 4xV, is a split.
            result.SplitApplied = TryDetectArraySplit(
                playerBaseValues, playerBaseCounts, playerDesiredValues, playerDesiredCounts, skipSlot: -1);
        }

        // 活跃物品栏的目标状态
        int kept = Math.Max(0, Math.Min(liveSlots, playerDesiredValues.Length));
        if (kept > 0)
        {
            result.LivePlayerValues = new int[kept];
            result.LivePlayerCounts = new int[kept];
            Array.Copy(playerDesiredValues, result.LivePlayerValues, kept);
            Array.Copy(playerDesiredCounts, result.LivePlayerCounts, kept);
            for (int i = 0; i < kept; i++)
            {
                // Raw values are compared here without the count guard used elsewhere. A value
                // change in a slot whose count stays 0 therefore still marks the live inventory as
                // changed.
                if (playerBaseValues[i] != playerDesiredValues[i] || playerBaseCounts[i] != playerDesiredCounts[i])
                {
                    result.LivePlayerChanged = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// 取走 batches 批后的容器基线：结果槽清空，各原料槽各减 batches，配方有剩余料时 remains 槽按批数增加。
    /// batches == 0 时只清空结果槽。配方不可用或原料不足时返回 false，reason 写明原因。
    /// </summary>
    private static bool TryBuildExpectedAfterTake(
        int[] baseValues, int[] baseCounts, int slotsCount,
        int batches, CraftingRecipeRules? rules, int[] matchedValues,
        int resultSlot, int remainsSlot,
        out int[]? expectedValues, out int[]? expectedCounts, out string? reason)
    {
        // The expected arrays are clones, so simulating several batch counts never alters the
        // caller's base snapshot.
        expectedValues = (int[])baseValues.Clone();
        expectedCounts = (int[])baseCounts.Clone();
        reason = null;
        // The result slot is emptied for every batch count, including 0, because the result slot
        // is excluded from all comparisons that use this baseline.
        if (resultSlot >= 0) { expectedValues[resultSlot] = 0; expectedCounts[resultSlot] = 0; }
        if (batches <= 0) return true;
        if (!rules.HasValue || matchedValues == null || matchedValues.Length == 0)
        {
            reason = "craft-recipe-unavailable: 取产物需要主机匹配配方，但配方不可用"; return false;
        }
        for (int k = 0; k < matchedValues.Length; k++)
        {
            // matchedValues only supplies the loop length. Slot indices are read from the recipe's
            // MatchedSlots, which TryBuildPlan validated to be parallel to it.
            int slot = rules.Value.MatchedSlots[k];
            // Each ingredient slot loses one item per batch. A slot with 3 items gives 1 after 2
            // batches, while 4 batches would give -1 and fail the whole simulation.
            int nextCount = expectedCounts[slot] - batches;
            if (nextCount < 0) { reason = "craft-take-range: 第 " + k + " 个原料槽只剩 " + expectedCounts[slot] + " 个，不足以取 " + batches + " 批"; return false; }
            expectedCounts[slot] = nextCount;
            // A slot drained to zero also has its value cleared. This matches how empty slots are
            // represented elsewhere.
            if (nextCount == 0) expectedValues[slot] = 0;
        }
        if (rules.Value.GeneratesRemains && remainsSlot >= 0)
        {
            // The remains slot takes the recipe's remains value and adds to the existing count.
            // With 1 item present, 1 per batch and 2 batches, the count becomes 3. Any previous
            // value in that slot is overwritten.
            expectedValues[remainsSlot] = rules.Value.RemainsValue;
            expectedCounts[remainsSlot] = baseCounts[remainsSlot] + batches * rules.Value.RemainsCountPerBatch;
        }
        return true;
    }

    /// <summary>
    /// 物品值的 contents 部分（低 10 位）。
    /// </summary>
    public static int ContentsOf(int value) => value & 0x3FF;

    /// <summary>
    /// 创造物品裁决：容器里（结果槽 / remains 槽除外）每个非空槽的物品值必须是创造仓库提供的物品、
    /// 与其 contents 相同的变体、请求者背包里已有的物品，或容器原有的存货；
    /// 既不在仓库也不在背包的物品在容器里的总量不得超过原有存货。
    /// </summary>
    private static bool TryCheckCreativeItems(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot, int remainsSlot, int[]? offeredValues,
        int[]? playerInventoryValues, int[]? playerInventoryCounts, out string? reason,
        out int dataVariantAllowed, out int inventoryMoveAllowed)
    {
        reason = null;
        // 有变化的槽里：按 contents 放行的数据变体数 / 来自请求者背包的物品数
        dataVariantAllowed = 0;
        inventoryMoveAllowed = 0;
        // Offered values are indexed twice: exactly, and by their low-10-bit contents. Zero
        // entries are ignored. A null offer list leaves both sets empty.
        var offered = new HashSet<int>();
        var offeredByContents = new HashSet<int>();
        if (offeredValues != null)
            for (int i = 0; i < offeredValues.Length; i++)
            {
                int value = offeredValues[i];
                if (value == 0)
                    continue;
                offered.Add(value);
                offeredByContents.Add(ContentsOf(value));
            }
        var inventoryTotals = new Dictionary<int, long>();
        // These inventory totals come from the requester's own inventory arrays, not the player
        // base and desired snapshots. A null array contributes nothing.
        Accumulate(inventoryTotals, playerInventoryValues, playerInventoryCounts, -1, -1);
        var baseTotals = new Dictionary<int, long>();
        // Both container totals skip the result and remains slots, matching the per-slot loop
        // below.
        Accumulate(baseTotals, baseValues, baseCounts, resultSlot, remainsSlot);
        var desiredTotals = new Dictionary<int, long>();
        Accumulate(desiredTotals, desiredValues, desiredCounts, resultSlot, remainsSlot);
        // Each non-empty desired slot must pass one of the ordered checks below. The first failure
        // rejects the whole request.
        for (int i = 0; i < desiredCounts.Length; i++)
        {
            if (i == resultSlot || i == remainsSlot) continue;
            int dc = desiredCounts[i];
            if (dc <= 0) continue;
            int dv = desiredValues[i];
            if (dv == 0)
            {
                reason = "slot-content: 槽 " + i + " 有数量却是空值（count=" + dc + "）";
                return false;
            }
            // The checks run in this order: exact offered value, then same contents as an offered
            // value, then an item already held in the requester's inventory, then existing
            // container stock. The first check that matches decides the slot. Only the last, the
            // container stock, is bounded by totals.
            if (offered.Contains(dv))
                continue; // 创造仓库提供的物品
            // changed uses the same test as GridChanged. An unchanged slot that passes by contents
            // or inventory does not raise either counter.
            bool changed = desiredCounts[i] != baseCounts[i] || (desiredCounts[i] > 0 && desiredValues[i] != baseValues[i]);
            int contents = ContentsOf(dv);
            if (offeredByContents.Contains(contents))
            {
                if (changed) dataVariantAllowed++;
                continue; // 与仓库物品 contents 相同的变体
            }
            if (inventoryTotals.TryGetValue(dv, out long held) && held > 0)
            {
                // 请求者背包里已有的物品
                if (changed) inventoryMoveAllowed++;
                continue;
            }
            // An item known only from existing stock is accepted per slot here. Its overall amount
            // is bounded by the totals loop that follows.
            baseTotals.TryGetValue(dv, out long baseHeld);
            if (baseHeld <= 0)
            {
                reason = "creative-item-not-offered: 物品值 " + dv + "（contents=" + contents +
                         "）的 contents 既不在创造仓库里，也不在请求者背包 / 容器原有存货里（槽 " + i + "）";
                return false;
            }
        }
        // 只是容器原有存货的物品不允许增加（防复制）。
        foreach (var entry in desiredTotals)
        {
            // Items covered by an exact offer, a matching contents value or the requester's
            // inventory are exempt from the total bound.
            if (offered.Contains(entry.Key) || offeredByContents.Contains(ContentsOf(entry.Key))) continue;
            if (inventoryTotals.TryGetValue(entry.Key, out long held) && held > 0) continue;
            baseTotals.TryGetValue(entry.Key, out long basis);
            // For example, a base total of 5 for an unoffered, unheld item with a desired total of
            // 7 is rejected. Spreading the same 5 across other slots passes.
            if (entry.Value > basis)
            {
                reason = "creative-item-duplicate: 物品 " + entry.Key + "（contents=" + ContentsOf(entry.Key) +
                         "）既不在创造仓库、也不在请求者背包，只是容器原有存货，容器里从 " + basis +
                         " 增加到 " + entry.Value + "（只允许移动 / 拆出现有存货，不允许复制）";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 创造仓库请求在没有取产物时对 remains 槽的裁决：只允许不动，或在物品不变的前提下减少 / 取空。
    /// </summary>
    private static bool CreativeRemainsAllowed(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int remainsSlot, out string? reason)
    {
        reason = null;
        int baseCount = baseCounts[remainsSlot];
        // Values are normalised to 0 when the count is 0, so a stale value in an empty remains
        // slot never counts as a change.
        int baseValue = baseCount > 0 ? baseValues[remainsSlot] : 0;
        int desiredCount = desiredCounts[remainsSlot];
        int desiredValue = desiredCount > 0 ? desiredValues[remainsSlot] : 0;
        if (desiredCount == baseCount && desiredValue == baseValue)
            return true;
        // Reducing the count while keeping the item is allowed. With 4xV in the base, 2xV and 0
        // are allowed, but 5xV or 2xW are rejected.
        if (desiredCount <= baseCount && (desiredCount == 0 || desiredValue == baseValue))
            return true;
        reason = "creative-remains: 没有取产物却改动了工作台 remains 槽（base " + baseValue + "x" + baseCount +
                 " → " + desiredValue + "x" + desiredCount + "）；remains 由主机配方规则推导，只允许不动或取走";
        return false;
    }

    /// <summary>
    /// Returns the largest batch count, from result count divided by per-batch output down to 1,
    /// whose simulated grid matches the desired grid exactly outside the result slot. It returns 0
    /// if none match or the recipe is unusable. With 8 in the result slot at 4 per batch, 2 is
    /// tried first, then 1.
    /// </summary>
    private static int FindCreativeTakeBatches(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot, int remainsSlot, CraftingRecipeRules rules, int[] matchedValues)
    {
        if (rules.ResultCountPerBatch <= 0 || matchedValues == null || matchedValues.Length == 0)
            return 0;
        for (int batches = baseCounts[resultSlot] / rules.ResultCountPerBatch; batches >= 1; batches--)
        {
            if (TryBuildExpectedAfterTake(baseValues, baseCounts, baseCounts.Length, batches, rules,
                    matchedValues, resultSlot, remainsSlot,
                    out int[]? expectedValues, out int[]? expectedCounts, out _)
                && CreativeGridMatches(expectedValues!, expectedCounts!, desiredValues, desiredCounts, resultSlot))
                return batches;
        }
        return 0;
    }

    /// <summary>
    /// 期待格与 desired 除结果槽外完全一致（数量相同，非空格物品值相同）。
    /// </summary>
    private static bool CreativeGridMatches(
        int[] expectedValues, int[] expectedCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot)
    {
        // Arrays of different lengths never match. Item values are compared only where the desired
        // slot holds items, so empty slots match regardless of leftover values.
        int len = Math.Min(expectedValues.Length, desiredValues.Length);
        if (len != expectedCounts.Length || len != desiredCounts.Length) return false;
        for (int i = 0; i < len; i++)
        {
            if (i == resultSlot) continue;
            if (desiredCounts[i] != expectedCounts[i]) return false;
            if (desiredCounts[i] > 0 && desiredValues[i] != expectedValues[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// 取产物后主机容器与客户端 desired 的比对：除结果槽外每格的数量和（非空时的）物品值必须一致。
    /// </summary>
    public static bool TryCheckCreativeTakeGrid(
        int[] hostValues, int[] hostCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot, out string? reason)
    {
        reason = null;
        // The host length is the shorter of its two arrays. Null or empty host data, or desired
        // arrays of a different length, fail with the same mismatch reason.
        int len = Math.Min(hostValues?.Length ?? 0, hostCounts?.Length ?? 0);
        if (len <= 0 || desiredValues == null || desiredCounts == null)
        {
            reason = "craft-grid-mismatch: 取产物后主机容器槽位数与客户端 desired 不一致";
            return false;
        }
        if (desiredValues.Length != len || desiredCounts.Length != len)
        {
            reason = "craft-grid-mismatch: 取产物后主机容器槽位数与客户端 desired 不一致";
            return false;
        }
        for (int i = 0; i < len; i++)
        {
            if (i == resultSlot) continue;
            int hostCount = hostCounts[i];
            int desiredCount = desiredCounts[i];
            // Both sides are normalised to value 0 when empty. A slot matches only when count and
            // effective item are equal on both sides.
            int hostValue = hostCount > 0 ? hostValues[i] : 0;
            int desiredValue = desiredCount > 0 ? desiredValues[i] : 0;
            if (hostCount != desiredCount || hostValue != desiredValue)
            {
                reason = "craft-grid-mismatch: 取产物后槽 " + i + " 主机=" + hostValue + "x" + hostCount +
                         "，客户端 desired=" + desiredValue + "x" + desiredCount;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 总量守恒：容器里（结果槽除外）每种物品的增加量不得超过玩家背包的减少量，减少量不得超过玩家背包的增加量。
    /// 取走的产物计入玩家背包基线；checkCraftedClaim 时还要求容器与背包合计至少多出取走的产物数量。
    /// </summary>
    public static bool TryCheckConservation(
        int[] expectedValues, int[] expectedCounts, int[] desiredValues, int[] desiredCounts, int resultSlot,
        int[] playerBaseValues, int[] playerBaseCounts, int[] playerDesiredValues, int[] playerDesiredCounts,
        int craftedValue, long craftedCount, bool checkCraftedClaim, out string? reason)
    {
        reason = null;
        var expected = new Dictionary<int, long>();
        var desired = new Dictionary<int, long>();
        // Container totals skip only the result slot, so remains and ingredient changes take part
        // in the balance. Player totals cover every slot.
        Accumulate(expected, expectedValues, expectedCounts, resultSlot, -1);
        Accumulate(desired, desiredValues, desiredCounts, resultSlot, -1);
        var baseInventory = new Dictionary<int, long>();
        var desiredInventory = new Dictionary<int, long>();
        Accumulate(baseInventory, playerBaseValues, playerBaseCounts, -1, -1);
        Accumulate(desiredInventory, playerDesiredValues, playerDesiredCounts, -1, -1);
        // 取走的产物必须出现在容器或玩家背包里
        if (checkCraftedClaim && craftedCount > 0 && craftedValue != 0)
        {
            expected.TryGetValue(craftedValue, out long baseAtValue);
            desired.TryGetValue(craftedValue, out long desiredAtValue);
            baseInventory.TryGetValue(craftedValue, out long baseInInv);
            desiredInventory.TryGetValue(craftedValue, out long desiredInInv);
            long baseTotal = baseAtValue + baseInInv;
            long desiredTotal = desiredAtValue + desiredInInv;
            // For example, taking 4xX with no X in the container and 2xX in the inventory, then
            // ending with 6xX in the inventory, shows a rise of 4 and passes. Ending with 3xX
            // shows a rise of 1 and fails.
            if (desiredTotal - baseTotal < craftedCount)
            {
                reason = "craft-result-unclaimed: 取走产物 " + craftedCount + "x" + craftedValue +
                         "，但玩家背包/容器里只多出 " + (desiredTotal - baseTotal) + "（物品值不符或去向不明）";
                return false;
            }
        }

        // 取走的产物计入玩家背包基线
        if (craftedCount > 0 && craftedValue != 0)
        {
            // Adding the produced amount to the base inventory lets produced items placed back
            // into the container count as an inventory decrease. Taking 4, then putting all 4 into
            // the container, gives a created amount of 4 against an inventory drop of (0+4)-0 = 4,
            // which passes.
            baseInventory.TryGetValue(craftedValue, out long baseAmount);
            baseInventory[craftedValue] = baseAmount + craftedCount;
        }
        // Only values present in the container before or after the edit are checked. Changes to
        // items that appear solely in the player inventory are never bounded here.
        var all = new HashSet<int>(expected.Keys);
        foreach (int k in desired.Keys) all.Add(k);
        foreach (int value in all)
        {
            expected.TryGetValue(value, out long bases);
            desired.TryGetValue(value, out long desiredAmount);
            long containerCreated = desiredAmount - bases;  // > 0：容器里增加
            if (containerCreated > 0)
            {
                baseInventory.TryGetValue(value, out long compInv);
                desiredInventory.TryGetValue(value, out long reqInv);
                // The inventory decrease must cover the container increase. For example, the
                // container gaining 3 while the inventory loses only 2 is rejected.
                long invDelta = compInv - reqInv;
                if (invDelta < containerCreated)
                {
                    reason = "item-creation: 容器里增加 " + containerCreated + "x" + value + "（取产物后的基线），但玩家背包只减少 " + invDelta + "（不允许凭空生成）";
                    return false;
                }
            }
            long containerConsumed = bases - desiredAmount; // > 0：容器里减少
            if (containerConsumed > 0)
            {
                baseInventory.TryGetValue(value, out long compInv);
                desiredInventory.TryGetValue(value, out long reqInv);
                // The inventory increase must cover the container decrease. Items removed from the
                // container that do not appear in the inventory are rejected.
                long invDelta = reqInv - compInv;
                if (invDelta < containerConsumed)
                {
                    reason = "container-loss: 容器里减少 " + containerConsumed + "x" + value + "（取产物后的基线），但玩家背包只增加 " + invDelta + "（去向不明）";
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// 取走 batches 批后的期待容器（原料槽各减 batches，配方有剩余料时 remains 槽按批数增加）与 desired 是否不同，
    /// 即玩家在取产物之外是否还改动了容器。结果槽不比对。
    /// </summary>
    private static bool ContainerDiffersAfterTake(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        CraftingRecipeRules? rules, int[]? matchedValues, int resultSlot, int remainsSlot, int batches)
    {
        // Without a recipe or a positive batch count there is no take to compare against, so
        // nothing is reported as differing.
        if (!rules.HasValue || matchedValues == null || batches <= 0) return false;
        int len = Math.Min(baseValues.Length, baseCounts.Length);
        for (int i = 0; i < len; i++)
        {
            if (i == resultSlot) continue;
            int expValue = baseValues[i];
            int expCount = baseCounts[i];
            // The expectation is rebuilt inline with the same rules as TryBuildExpectedAfterTake:
            // each ingredient slot is reduced by the batch count and cleared at zero.
            for (int k = 0; k < matchedValues!.Length; k++)
            {
                if (rules!.Value.MatchedSlots[k] != i) continue;
                expCount = baseCounts[i] - batches;
                if (expCount <= 0) expValue = 0;
            }
            // The remains slot expects the recipe's remains item, with the base count plus batches
            // times the per-batch remains. Without remains it keeps its base contents.
            if (i == remainsSlot && rules!.Value.GeneratesRemains)
            {
                expValue = rules.Value.RemainsValue;
                expCount = baseCounts[i] + batches * rules.Value.RemainsCountPerBatch;
            }
            if (desiredCounts[i] != expCount || (desiredCounts[i] > 0 && desiredValues[i] != expValue))
                return true;
        }
        return false;
    }

    /// <summary>容器里（结果槽除外）是否有任何一格与基线不同。</summary>
    private static bool ContainerChanged(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot)
    {
        // This is the same change test as GridChanged, except the remains slot is included here.
        // Only the result slot is ignored.
        int len = Math.Min(baseValues.Length, baseCounts.Length);
        for (int i = 0; i < len; i++)
        {
            if (i == resultSlot) continue;
            if (desiredCounts[i] != baseCounts[i] || (desiredCounts[i] > 0 && desiredValues[i] != baseValues[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 容器内的切分识别：除结果槽外恰好两格有变化，且是同一物品从一格搬到另一格。
    /// </summary>
    private static bool TryDetectContainerSplit(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int resultSlot)
    {
        int len = Math.Min(baseValues.Length, baseCounts.Length);
        // The scan stops as soon as a third changed slot is found. Anything other than exactly two
        // changes cannot be a split.
        var diff = new List<int>(4);
        for (int i = 0; i < len; i++)
        {
            if (i == resultSlot) continue;
            if (desiredCounts[i] != baseCounts[i] || (desiredCounts[i] > 0 && desiredValues[i] != baseValues[i]))
            {
                diff.Add(i);
                if (diff.Count > 2) return false;
            }
        }
        if (diff.Count != 2) return false;
        return IsTwoSlotMove(baseValues, baseCounts, desiredValues, desiredCounts, diff[0], diff[1]);
    }

    /// <summary>
    /// This is the same two-changed-slot test as the container version, but skipSlot is
    /// caller-chosen. FinalizePlan passes -1 so that every player slot is compared.
    /// </summary>
    private static bool TryDetectArraySplit(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int skipSlot)
    {
        int len = Math.Min(baseValues.Length, baseCounts.Length);
        var diff = new List<int>(4);
        for (int i = 0; i < len; i++)
        {
            if (i == skipSlot) continue;
            if (desiredCounts[i] != baseCounts[i] || (desiredCounts[i] > 0 && desiredValues[i] != baseValues[i]))
            {
                diff.Add(i);
                if (diff.Count > 2) return false;
            }
        }
        if (diff.Count != 2) return false;
        return IsTwoSlotMove(baseValues, baseCounts, desiredValues, desiredCounts, diff[0], diff[1]);
    }

    /// <summary>
    /// Checks that one slot lost exactly what the other gained, of one item. For example, a source
    /// going from 10 to 6 of V and a target going from 0 to 4 of V passes. A target that already
    /// held W, or that gained 3 instead of 4, fails.
    /// </summary>
    private static bool IsTwoSlotMove(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
        int aSlot, int bSlot)
    {
        bool aDecreased = desiredCounts[aSlot] < baseCounts[aSlot];
        bool bDecreased = desiredCounts[bSlot] < baseCounts[bSlot];
        if (aDecreased == bDecreased) return false; // 两个都减 / 两个都增都不是单格搬运
        int fromSlot = aDecreased ? aSlot : bSlot;
        int toSlot = aDecreased ? bSlot : aSlot;
        int movedCount = baseCounts[fromSlot] - desiredCounts[fromSlot];
        // The moved amount is taken from the source's base count, and the item is the source's
        // base value. An empty source value cannot describe a move.
        if (movedCount <= 0) return false;
        int value = baseValues[fromSlot];
        if (value == 0) return false;
        // 转入格：增加的数量等于搬出的数量，且该格（原本非空时）物品值与被搬运的物品相同
        if (desiredCounts[toSlot] - baseCounts[toSlot] != movedCount) return false;
        // The target must either start empty or already hold the moved item, and must hold that
        // item afterwards.
        if (desiredCounts[toSlot] > 0 && desiredValues[toSlot] != value) return false;
        if (baseCounts[toSlot] > 0 && baseValues[toSlot] != value) return false;
        return true;
    }

    /// <summary>玩家背包里每种物品的总量在编辑前后是否完全一致。</summary>
    private static bool PlayerTotalsEqual(
        int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts)
    {
        var totalsBase = new Dictionary<int, long>();
        var totalsDesired = new Dictionary<int, long>();
        Accumulate(totalsBase, baseValues, baseCounts, -1, -1);
        Accumulate(totalsDesired, desiredValues, desiredCounts, -1, -1);
        // Equal key counts plus equal per-key totals means both inventories hold the same amount
        // of every item value, regardless of which slots hold it.
        if (totalsBase.Count != totalsDesired.Count) return false;
        foreach (var kvp in totalsBase)
        {
            totalsDesired.TryGetValue(kvp.Key, out long d);
            if (d != kvp.Value) return false;
        }
        return true;
    }

    /// <summary>
    /// Adds each slot's count to the total for its value, using long sums. Slots at either skip
    /// index, slots with a count of zero or less, and zero values are left out. A null array gives
    /// a length of 0, and only indices present in both arrays are read.
    /// </summary>
    private static void Accumulate(
        Dictionary<int, long> totals, int[]? values, int[]? counts,
        int skipA, int skipB)
    {
        int len = Math.Min(values?.Length ?? 0, counts?.Length ?? 0);
        for (int i = 0; i < len; i++)
        {
            if (i == skipA || i == skipB) continue;
            int c = counts![i];
            if (c <= 0) continue;
            int v = values![i];
            if (v == 0) continue; // 空值 → 跳过
            totals.TryGetValue(v, out long current);
            totals[v] = current + c;
        }
    }
}
