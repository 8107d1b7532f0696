/*
 * Packs a barrel's remaining fuse time into bits 8–15 of a cell data int as quarter-second ticks,
 * and reads, writes or clears those bits while leaving every other bit of the value as it was.
 */
using System;

namespace LanriZo.Engine
{
    /// <summary>
    /// 炸药桶的导火状态，打包在桶格子 data 的高位里（主机写、客户端读）：
    /// 剩余导火时间按 0.25 秒一跳存成 1..255 跳，0 表示没点燃。低 8 位留给方块自己的 data。
    /// </summary>
    public static class FuseCellState
    {
        private const int Shift = 8;
        private const int Mask = 0xFF << Shift;
        private const float SecondsPerTick = 0.25f;
        private const int MaxTicks = 0xFF;

        /// <summary>data 里有导火跳数 → 点燃中。</summary>
        public static bool IsLit(int data)
        {
            return (data & Mask) != 0;
        }

        /// <summary>剩余秒数 → 跳数；任何正的剩余时间至少 1 跳（保持点燃），上限 255。</summary>
        public static int TicksFromSeconds(float seconds)
        {
            // NaN, zero and negative inputs all fail this test and give 0, which means unlit.
            if (!(seconds > 0f)) return 0;
            // Rounds up: 3.1 s gives 12.4, so 13 ticks; 0.01 s gives 1 tick; 100 s gives 400,
            // which is clamped to 255.
            int ticks = (int)MathF.Ceiling(seconds / SecondsPerTick);
            return ticks < 1 ? 1 : ticks > MaxTicks ? MaxTicks : ticks;
        }

        /// <summary>把跳数写进 data（只换导火位，其余位不变）。</summary>
        public static int WithTicks(int data, int ticks)
        {
            ticks = ticks < 0 ? 0 : ticks > MaxTicks ? MaxTicks : ticks;
            // Out-of-range ticks are clamped first. Example: data 0x0005 with 13 ticks becomes
            // 0x0D05.
            return (data & ~Mask) | (ticks << Shift);
        }

        /// <summary>清掉导火位。</summary>
        public static int Clear(int data)
        {
            return data & ~Mask;
        }
    }
}
