/*
 * Decides whether a dropped item came from a UI drag in two ways: it checks the drop position
 * against the view position, and it looks for the one inventory slot whose count fell by exactly
 * the dropped amount between two slot snapshots. Slot matching works in two tiers, first the exact
 * item value and then only its low 10 bits. A tier with more than one hit is reported as ambiguous
 * rather than guessed.
 */
using System;
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 识别 UI 拖丢产生的掉落物，并找出那次丢出在格表上扣掉的格子。
    /// </summary>
    public static class UiDropPhantomPolicy
    {
        /// <summary>
        /// 「同一个落点」的平方距离阈值。
        /// </summary>
        public const float ViewPositionEpsilonSquared = 0.0001f;

        /// <summary>
        /// 落点是否就在视点位置上。单靠坐标不足以定案，还要配上
        /// <see cref="TryFindDroppedSlot"/> 的数量比对。
        /// </summary>
        public static bool IsViewPositionDrop(Vector3 position, Vector3 viewPosition)
        {
            // Delegates to UiDropPolicy, which rejects non-finite coordinates and compares the
            // squared distance against ViewPositionEpsilonSquared, i.e. positions within 0.01 of
            // each other.
            return UiDropPolicy.IsDropAtViewPosition(position, viewPosition);
        }

        /// <summary>
        /// 逐格比较 before 与 current 的计数下降量，找出下降量恰好等于
        /// count、且物品对得上的那一格。先找物品值完全一致的格，再找只有
        /// 内容部分（低 10 位）一致的格；任一层有多个命中就判为歧义。
        /// </summary>
        public static bool TryFindDroppedSlot(int[] beforeValues, int[] beforeCounts,
            int[] currentValues, int[] currentCounts, int itemValue, int count,
            out int slot, out string reason)
        {
            slot = -1;
            reason = null;
            if (count <= 0)
            {
                reason = "count-" + count;
                return false;
            }
            if (beforeValues == null || beforeCounts == null || currentValues == null || currentCounts == null)
            {
                reason = "no-snapshot";
                return false;
            }
            // Only indices present in all four arrays are compared; extra entries in a longer
            // array are ignored.
            int length = Math.Min(beforeValues.Length, Math.Min(beforeCounts.Length, Math.Min(currentValues.Length, currentCounts.Length)));
            if (length <= 0)
            {
                reason = "no-slots";
                return false;
            }
            // 完全匹配优先于内容匹配；两层都要先扫完，才能判断是否唯一。
            int exactMatch = -1;
            int exactCount = 0;
            int fuzzyMatch = -1;
            int fuzzyCount = 0;
            int wantedContent = itemValue & 1023;
            for (int i = 0; i < length; i++)
            {
                int before = beforeCounts[i];
                // A slot that was empty in the before snapshot cannot have been the source.
                if (before <= 0)
                    continue;
                // The count must fall by exactly count. Before 5, current 2 and count 3 passes,
                // while a fall of 2 or 4 does not.
                if (before - currentCounts[i] != count)
                    continue;
                // After the drop the slot must either be empty or still hold the same item, so a
                // slot refilled with something else is not taken.
                bool contentDropToZero = currentCounts[i] == 0 || currentValues[i] == itemValue;
                if (beforeValues[i] == itemValue && contentDropToZero)
                {
                    exactCount++;
                    if (exactMatch < 0) exactMatch = i;
                    // The continue keeps an exact hit from also being counted as a content match.
                    continue;
                }
                int beforeContent = beforeValues[i] & 1023;
                bool contentDropToZeroFuzzy = currentCounts[i] == 0 || (currentValues[i] & 1023) == wantedContent;
                if (beforeContent == wantedContent && contentDropToZeroFuzzy)
                {
                    fuzzyCount++;
                    if (fuzzyMatch < 0) fuzzyMatch = i;
                }
            }
            // Whenever there is at least one exact hit, the exact tier decides alone; content
            // matches are used only when no exact hit exists. For example, two exact hits give
            // ambiguous-exact-2 even if a single content match was also found.
            if (exactCount == 1)
            {
                slot = exactMatch;
                return true;
            }
            if (exactCount > 1)
            {
                reason = "ambiguous-exact-" + exactCount;
                return false;
            }
            if (fuzzyCount == 1)
            {
                slot = fuzzyMatch;
                return true;
            }
            if (fuzzyCount > 1)
            {
                reason = "ambiguous-contents-" + fuzzyCount;
                return false;
            }
            reason = "no-slot-delta";
            return false;
        }
    }
}
