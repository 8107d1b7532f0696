/*
 * Pure rules for dragging an item out of the UI to drop it: how many to drop, whether the
 * resulting drop intent is valid, and whether a position coincides with the view point.
 * TryResolveDropCount produces the count that TryBuildIntent then checks against the slot. Each
 * Try method reports a short reason string on failure instead of throwing.
 */
using System;
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 把物品拖到 UI 之外丢出去时的规则：该丢几个、这条意图合不合法、
    /// 落点是否就在视点上。这里只做规则，不碰网络。
    /// </summary>
    public static class UiDropPolicy
    {
        /// <summary>
        /// A squared-length floor of 1e-6, so a direction shorter than 0.001 is treated as no
        /// direction.
        /// </summary>
        private const float MinDirectionLengthSquared = 0.000001f;

        /// <summary>
        /// 数量：分堆拖只丢 1，拖动模式单丢只丢 1，否则把整格丢出去。
        /// </summary>
        public static bool TryResolveDropCount(int slotCount, bool dragModeSingleItem,
            bool splitSource, out int count, out string reason)
        {
            count = 0;
            reason = null;
            if (slotCount <= 0)
            {
                reason = "empty-slot";
                return false;
            }
            // Because slotCount is already positive, both single-item paths yield 1. For example,
            // slotCount 7 gives 1 for a split drag or single mode and 7 otherwise.
            if (splitSource)
                count = Math.Min(slotCount, 1);
            else if (dragModeSingleItem)
                count = Math.Min(slotCount, 1);
            else
                count = slotCount;
            if (count <= 0)
            {
                reason = "drop-count-" + count;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 把一次丢出 UI 的拖动翻译成 <see cref="PickableDropIntent"/>。
        /// 这里只做规则，不做取格、不做扣件、也不碰网络。
        /// </summary>
        public static bool TryBuildIntent(int sourceSlot, int itemValue, int dropCount,
            int slotCount, Vector3 viewPosition, Vector3 dropDirection,
            out PickableDropIntent intent, out string reason)
        {
            intent = default(PickableDropIntent);
            reason = null;
            // Slots 0 through 1024 inclusive are accepted.
            if (sourceSlot < 0 || sourceSlot > 1024)
            {
                reason = "slot-" + sourceSlot;
                return false;
            }
            if (itemValue <= 0)
            {
                reason = "item-" + itemValue;
                return false;
            }
            if (dropCount <= 0)
            {
                reason = "count-" + dropCount;
                return false;
            }
            // 丢出的数量不能多于格子里实有的数量。
            if (slotCount < dropCount)
            {
                reason = "count-exceeds-slot-" + dropCount + "/" + slotCount;
                return false;
            }
            if (!IsFinite(viewPosition))
            {
                reason = "position-nonfinite";
                return false;
            }
            // Near-zero directions are rejected before normalising, since normalising such a
            // vector cannot give a usable unit direction.
            if (!IsFinite(dropDirection) || dropDirection.LengthSquared() <= MinDirectionLengthSquared)
            {
                reason = "direction-invalid";
                return false;
            }
            Vector3 normal = Vector3.Normalize(dropDirection);
            // Checked again after normalising so the intent only ever carries a finite, non-zero
            // direction.
            if (!IsFinite(normal) || normal.LengthSquared() <= MinDirectionLengthSquared)
            {
                reason = "direction-invalid";
                return false;
            }
            // The intent stores the normalised direction, not the raw drag vector.
            intent = new PickableDropIntent(sourceSlot, itemValue, dropCount, viewPosition, normal, 1);
            return true;
        }

        /// <summary>
        /// 位置是否与视点位置重合（两者都必须是有限值）。
        /// </summary>
        public static bool IsDropAtViewPosition(Vector3 position, Vector3 viewPosition)
        {
            if (!IsFinite(position) || !IsFinite(viewPosition))
                return false;
            // Uses the phantom policy's threshold so both classes agree on what counts as the same
            // point.
            return Vector3.DistanceSquared(position, viewPosition) <= UiDropPhantomPolicy.ViewPositionEpsilonSquared;
        }

        /// <summary>
        /// True only when no component is NaN or infinite; shared within the assembly.
        /// </summary>
        internal static bool IsFinite(Vector3 value)
        {
            return
                !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
                !float.IsNaN(value.Y) && !float.IsInfinity(value.Y) &&
                !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);
        }
    }
}
