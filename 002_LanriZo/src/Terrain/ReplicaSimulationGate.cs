/*
 * Decides whether a local world mutation from a given source may run, and counts each decision.
 * Electricity is refused while CircuitPaused, whatever the role. Otherwise every source is allowed
 * on an authority and refused on a client replica. Refusals are counted per source in an array
 * indexed by the enum's byte value, and ReplicaMutationSourceNames supplies the labels Describe
 * prints.
 */
using System.Text;
using System.Globalization;
using System;

namespace LanriZo.Terrain
{
    public static class ReplicaMutationSourceNames
    {
        /// <summary>
        /// The name at index i labels the source whose byte value is i, and the array length sets
        /// the size of the per-source counter array.
        /// </summary>
        private static readonly string[] s_names =
        {
            "fluid", "magma", "fire", "weather", "grass", "plant",
            "deciduous-leaves", "cactus", "rot", "carpet", "fallen-leaves",
            "soil", "ivy", "sapling", "explosion", "creature-spawn", "spawn",
            "electricity", "unknown", "fuse", "collapsing", "campfire",
            "grass-trap", "wood-decay", "treasure", "cell-change-queue",
            "blocks-scanner", "piston"
        };

        public static string Of(ReplicaMutationSource source)
        {
            int index = (byte)source;
            return index >= 0 && index < s_names.Length ? s_names[index] : "unknown";
        }

        public static int Count => s_names.Length;
    }

    public sealed class ReplicaSimulationGate
    {
        /// <summary>
        /// A source whose byte value falls outside this array is still denied, but it is not
        /// counted per source.
        /// </summary>
        private readonly long[] m_suppressed = new long[ReplicaMutationSourceNames.Count];
        private long m_allowed;
        private long m_denied;

        public bool ClientReplica { get; set; }

        /// <summary>
        /// True only while the completed synchronized world clock is paused.
        /// This is intentionally independent from client replica state: local
        /// standalone circuits must stop electricity during a paused dialogue,
        /// while network delivery, piston completion, cells and actors remain
        /// free to progress. Fuses and decay are excluded by their source tags.
        /// </summary>
        public bool CircuitPaused { get; set; }
        public long Allowed => m_allowed;
        public long Denied => m_denied;
        public bool AnythingDenied => m_denied > 0L;

        public bool Allow(ReplicaMutationSource source)
        {
            // This check runs first, so electricity is denied while paused even on an authority.
            if (CircuitPaused && source == ReplicaMutationSource.Electricity)
            {
                int pausedIndex = (byte)source;
                if (pausedIndex >= 0 && pausedIndex < m_suppressed.Length)
                    m_suppressed[pausedIndex]++;
                m_denied++;
                return false;
            }
            // With no replica role, every source other than paused electricity is allowed.
            if (!ClientReplica)
            {
                m_allowed++;
                return true;
            }
            // On a client replica, every source is denied and counted.
            int index = (byte)source;
            if (index >= 0 && index < m_suppressed.Length)
                m_suppressed[index]++;
            m_denied++;
            return false;
        }

        public long Suppressed(ReplicaMutationSource source)
        {
            int index = (byte)source;
            return index >= 0 && index < m_suppressed.Length ? m_suppressed[index] : 0;
        }

        /// <summary>
        /// Only the counters are cleared; ClientReplica and CircuitPaused keep their values.
        /// </summary>
        public void Reset()
        {
            Array.Clear(m_suppressed, 0, m_suppressed.Length);
            m_allowed = m_denied = 0L;
        }

        /// <summary>
        /// The output looks like "replica=client allowed=0 denied=3 [fire=2,piston=1]", and shows
        /// "[none]" when no source has been suppressed.
        /// </summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder(96);
            sb.Append("replica=").Append(ClientReplica ? "client" : "authority")
              .Append(" allowed=").Append(m_allowed.ToString(CultureInfo.InvariantCulture))
              .Append(" denied=").Append(m_denied.ToString(CultureInfo.InvariantCulture)).Append(" [");
            bool first = true;
            for (int i = 0; i < m_suppressed.Length; i++)
            {
                if (m_suppressed[i] == 0) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(ReplicaMutationSourceNames.Of((ReplicaMutationSource)(byte)i)).Append('=')
                  .Append(m_suppressed[i].ToString(CultureInfo.InvariantCulture));
            }
            if (first) sb.Append("none");
            sb.Append(']');
            return sb.ToString();
        }
    }
}
