/*
 * Holds one planned host drop: cell coordinates, the values before and after, two integer fields,
 * and a Survivalcraft BlockDropValue list. The list is created empty with the plan, and only the
 * reference is readonly.
 */
using System.Collections.Generic;

namespace LanriZo.Engine
{
    /// <summary>主机上一次方块改动将产生的掉落计划。</summary>
    public sealed class HostBlockDropPlan
    {
        /// <summary>改动所在格子。</summary>
        public int X;
        public int Y;
        public int Z;

        /// <summary>改动前的 value。</summary>
        public int OldValue;

        /// <summary>改动后的 value。</summary>
        public int NewValue;

        public int ClientId;

        public int PickableCountBefore;

        /// <summary>该计划关联的原版 BlockDropValue。</summary>
        internal readonly List<Game.BlockDropValue> Drops = new List<Game.BlockDropValue>();
    }
}
