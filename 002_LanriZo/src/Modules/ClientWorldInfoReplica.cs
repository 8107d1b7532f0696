/*
 * Keeps the newest authoritative world-info snapshot the client has accepted, and gates each
 * incoming one by WorldTimeRevision so that only a strictly higher revision replaces it. Reset
 * clears the gate, and Describe renders the held snapshot as a one-line diagnostic.
 */
using System;
using System.Globalization;
using LanriZo.Net;

namespace LanriZo.Modules
{
    /// <summary>
    /// 客户端收到的最后一份权威世界信息：只接受比已应用的更新的修订号（重复 / 乱序的丢弃）。
    /// 连接更换或断开时 Reset，下一份任意修订号重新被接受。
    /// </summary>
    public sealed class ClientWorldInfoReplica
    {
        /// <summary>
        /// Null until the first snapshot is accepted, and null again after Reset; while it is null,
        /// Apply accepts any revision.
        /// </summary>
        private WorldInfoSnapshot m_last;

        public bool HasAuthoritative => m_last != null;

        public void Reset()
        {
            m_last = null;
        }

        /// <summary>返回 false = 空 / 不比已应用的新 → 调用方不应用。</summary>
        public bool Apply(WorldInfoSnapshot snapshot)
        {
            if (snapshot == null)
                return false;
            // Strictly greater wins: with revision 7 held, an incoming 7 (a duplicate) or 6 (a
            // late one) is dropped, and 8 is taken.
            if (m_last != null && snapshot.WorldTimeRevision <= m_last.WorldTimeRevision)
                return false;
            m_last = snapshot;
            return true;
        }

        public string Describe()
        {
            if (m_last == null)
                return "worldinfo=none";
            return "worldinfo rev=" + m_last.WorldTimeRevision.ToString(CultureInfo.InvariantCulture)
                + " tick=" + m_last.ServerTick.ToString(CultureInfo.InvariantCulture)
                + " time=" + m_last.TotalElapsedGameTime.ToString("0.0", CultureInfo.InvariantCulture)
                + " rain=" + (m_last.PrecipitationStarted ? m_last.PrecipitationIntensity.ToString("0.00", CultureInfo.InvariantCulture) : "off")
                + " fog=" + (m_last.FogStarted ? m_last.FogIntensity.ToString("0.00", CultureInfo.InvariantCulture) : "off");
        }
    }
}
