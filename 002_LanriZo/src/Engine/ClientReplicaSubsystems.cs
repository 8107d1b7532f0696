/*
 * Audits, by reflection, which engine subsystems in the loaded project run as this assembly's Su
 * shells and which are still the engine's own. ReplacedHostTypes is built once: every type of this
 * assembly whose name starts with "Su", that is a Subsystem and whose direct base lies in
 * namespace "Game" adds that base type. Collect walks the project's subsystems against that set;
 * DescribeAudit reports the totals and DescribeGaps the names of the ungated ones. Example: three
 * shells found and one engine subsystem still present gives "gated=3/4".
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanriZo.Engine
{
    /// <summary>
    /// 客户端闸门的覆盖度审计。闸门本身是各个 Su* 外壳（它们替换原版子系统，
    /// 在 Update/回调里经 ReplicaGates 询问 ReplicaSimulationGate）；这里只回答
    /// 当前工程里哪些被替换的原版子系统真的跑着外壳、哪些还是原版（缺口）。
    /// </summary>
    public static class ClientReplicaCoverage
    {
        /// <summary>
        /// Null until first use, then kept for the rest of the process; shells are never rescanned.
        /// </summary>
        private static HashSet<Type> s_replacedHostTypes;

        /// <summary>本 mod 里有 Su* 外壳替换的原版子系统类型（外壳的直接基类）。</summary>
        private static HashSet<Type> ReplacedHostTypes
        {
            get
            {
                if (s_replacedHostTypes != null) return s_replacedHostTypes;
                HashSet<Type> replaced = new HashSet<Type>();
                Type[] types;
                try { types = typeof(ClientReplicaCoverage).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type type in types)
                {
                    if (type == null || !type.Name.StartsWith("Su", StringComparison.Ordinal)) continue;
                    Type baseType = type.BaseType;
                    if (baseType == null || baseType.Namespace != "Game") continue;
                    if (!typeof(GameEntitySystem.Subsystem).IsAssignableFrom(type)) continue;
                    replaced.Add(baseType);
                }
                s_replacedHostTypes = replaced;
                return replaced;
            }
        }

        /// <summary>「gated=已装外壳/应装外壳 shells=外壳种数」；没有工程时说明没有工程。</summary>
        public static string DescribeAudit()
        {
            GameEntitySystem.Project project = Game.GameManager.Project;
            if (project == null) return "coverage=no-project shells=" + ReplacedHostTypes.Count;
            int gated = 0;
            int native = 0;
            Collect(project, null, ref gated, ref native);
            return "gated=" + gated + "/" + (gated + native) + " shells=" + ReplacedHostTypes.Count;
        }

        /// <summary>
        /// 工程里仍是原版、却有外壳可替换的子系统；全部已替换时返回空串。
        /// </summary>
        public static string DescribeGaps()
        {
            GameEntitySystem.Project project = Game.GameManager.Project;
            if (project == null) return string.Empty;
            List<string> gaps = new List<string>();
            int gated = 0;
            int native = 0;
            Collect(project, gaps, ref gated, ref native);
            return gaps.Count == 0 ? string.Empty : "ungated=" + gaps.Count + " [" + string.Join(", ", gaps) + "]";
        }

        private static void Collect(GameEntitySystem.Project project, List<string> gaps, ref int gated, ref int native)
        {
            HashSet<Type> replaced = ReplacedHostTypes;
            foreach (GameEntitySystem.Subsystem subsystem in project.Subsystems)
            {
                if (subsystem == null) continue;
                Type type = subsystem.GetType();
                // The exact engine type being present means its shell is not in use; it counts as
                // native and, when gaps are wanted, is listed by name.
                if (replaced.Contains(type))
                {
                    native++;
                    gaps?.Add(type.Name);
                }
                else if (type.BaseType != null && replaced.Contains(type.BaseType)
                    && type.Assembly == typeof(ClientReplicaCoverage).Assembly)
                {
                    // Only a direct subclass from this assembly counts as gated; subsystems
                    // matching neither rule are not counted at all.
                    gated++;
                }
            }
        }
    }
}
