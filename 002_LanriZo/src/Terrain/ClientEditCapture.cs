/*
 * Tracks which cell positions the client has changed and not yet delivered, keeping counters for
 * what happened to each one. Stage adds positions per frame; staging a known cell again only
 * refreshes its LastFrame. CopyPending gives the caller a snapshot of keys to work through, and
 * Complete removes each delivered cell. Expire drops cells staged too long ago, Reset empties the
 * set under a given reason, and eviction on overflow removes the earliest-staged cell. The queue
 * stores positions only; contents and data are read elsewhere. ClientCellEdit is a separate
 * immutable edit value with the same chunk mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using System.Text;

namespace LanriZo.Terrain
{
    public readonly struct ClientCellEdit
    {
        public ClientCellEdit(int x, int y, int z, int contents, int data)
        {
            X = x; Y = y; Z = z; Contents = contents; Data = data;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Contents { get; }
        public int Data { get; }
        /// <summary>
        /// The arithmetic shift picks the 16-wide chunk and rounds negative coordinates down: X=17
        /// gives 1, X=-1 gives -1.
        /// </summary>
        public ChunkKey Key => new ChunkKey(X >> 4, Z >> 4);
    }

    /// <summary>
    /// The byte values are array indices for the names and drop counters, so they must stay 0 to 5
    /// with no gaps, in s_names order.
    /// </summary>
    public enum ClientCaptureDropReason : byte
    {
        WorldUnloaded = 0,
        RoleChanged = 1,
        Overflow = 2,
        Stale = 3,
        Detached = 4,
        BadCoord = 5
    }

    public static class ClientCaptureDropReasonNames
    {
        private static readonly string[] s_names =
        {
            "worldUnloaded", "roleChanged", "overflow", "stale", "detached", "badCoord"
        };

        public static string Of(ClientCaptureDropReason reason)
        {
            int index = (byte)reason;
            // Values outside the table are reported as "unknown".
            return index >= 0 && index < s_names.Length ? s_names[index] : "unknown";
        }
        public static int Count => s_names.Length;
    }

    /// <summary>
    /// Client-local map of edited cells that SubsystemTerrain reports before
    /// AI's terrain broadcast subsystem sees and clears the same modified set.
    /// Client-only. Bounded and latest-cell wins per cell.
    /// </summary>
    public sealed class ClientEditCaptureQueue
    {
        /// <summary>
        /// Caps the number of distinct pending cells; a new cell beyond this evicts the
        /// earliest-staged one.
        /// </summary>
        public const int MaxPending = 4096;
        /// <summary>
        /// Age is measured from FirstFrame, which restaging never changes, so a cell expires 120
        /// frames after it was first staged.
        /// </summary>
        public const int MaxRetryFrames = 120;
        private struct PendingCell
        {
            public long FirstFrame;
            public long LastFrame;
        }

        private readonly Dictionary<Point3, PendingCell> m_pending = new Dictionary<Point3, PendingCell>();
        private readonly long[] m_dropped = new long[6];
        private readonly List<Point3> m_expired = new List<Point3>(8);

        public long Staged { get; private set; }
        public long Delivered { get; private set; }
        public long DeferredFrames { get; private set; }
        public int PendingCount => m_pending.Count;
        public long Dropped(ClientCaptureDropReason reason)
        {
            int index = (byte)reason;
            return index >= 0 && index < m_dropped.Length ? m_dropped[index] : 0;
        }

        public int Stage(IEnumerable<Point3> cells, long frame)
        {
            if (cells == null) return 0;
            int added = 0;
            foreach (Point3 cell in cells)
            {
                // Cells outside Y 0 to 255 are counted as BadCoord and are not counted in Staged.
                if (cell.Y < 0 || cell.Y > 255)
                {
                    m_dropped[(int)ClientCaptureDropReason.BadCoord]++;
                    continue;
                }
                // Staged counts every accepted report, repeats included, so it can exceed the
                // number of distinct cells.
                Staged++;
                // A cell already pending keeps its FirstFrame and does not add to the return
                // value.
                if (m_pending.TryGetValue(cell, out PendingCell existing))
                {
                    existing.LastFrame = frame;
                    m_pending[cell] = existing;
                    continue;
                }
                // Evicting before inserting keeps the count at or below MaxPending.
                if (m_pending.Count >= MaxPending) DropOldest();
                m_pending[cell] = new PendingCell { FirstFrame = frame, LastFrame = frame };
                added++;
            }
            return added;
        }

        /// <summary>
        /// Output is cleared first and filled in dictionary enumeration order, so callers can reuse
        /// one list each frame.
        /// </summary>
        public void CopyPending(List<Point3> output)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            output.Clear();
            foreach (Point3 cell in m_pending.Keys) output.Add(cell);
        }

        public bool Complete(Point3 cell)
        {
            // Returns false for a cell that was already expired, evicted or reset; Delivered then
            // stays unchanged.
            if (!m_pending.Remove(cell)) return false;
            Delivered++;
            return true;
        }

        /// <summary>
        /// Only counts the frame; pending cells are not touched.
        /// </summary>
        public void NoteDeferredFrame() { DeferredFrames++; }

        /// <summary>Remove captures that stayed deferred too long without an
        /// intervening change. Their final canonical cell value remains visible;
        /// this only stops an unbounded retry set in a never-sending mock/offline
        /// client.</summary>
        public int Expire(long frame)
        {
            // Keys are gathered into m_expired first, because a dictionary cannot be changed while
            // it is being enumerated. With FirstFrame 10, the cell expires at frame 130 (130 - 10
            // = 120) but not at 129.
            if (m_pending.Count == 0) return 0;
            m_expired.Clear();
            foreach (KeyValuePair<Point3, PendingCell> pair in m_pending)
                if (frame - pair.Value.FirstFrame >= MaxRetryFrames)
                    m_expired.Add(pair.Key);
            for (int i = 0; i < m_expired.Count; i++) m_pending.Remove(m_expired[i]);
            int count = m_expired.Count;
            if (count > 0) m_dropped[(int)ClientCaptureDropReason.Stale] += count;
            return count;
        }

        /// <summary>
        /// All pending cells are charged to the given reason; a reason outside the counter array
        /// still clears the set but records nothing.
        /// </summary>
        public int Reset(ClientCaptureDropReason reason)
        {
            int count = m_pending.Count;
            m_pending.Clear();
            if (count > 0)
            {
                int index = (byte)reason;
                if (index >= 0 && index < m_dropped.Length) m_dropped[index] += count;
            }
            return count;
        }

        /// <summary>
        /// A linear scan over all entries; on a tie the first entry enumerated is evicted.
        /// </summary>
        private void DropOldest()
        {
            if (m_pending.Count == 0) return;
            Point3 oldest = default;
            long oldestFrame = long.MaxValue;
            foreach (KeyValuePair<Point3, PendingCell> pair in m_pending)
                if (pair.Value.FirstFrame < oldestFrame) { oldestFrame = pair.Value.FirstFrame; oldest = pair.Key; }
            m_pending.Remove(oldest);
            m_dropped[(int)ClientCaptureDropReason.Overflow]++;
        }

        /// <summary>
        /// Only non-zero drop counters are listed, for example
        /// "captureDropped[overflow=3,stale=1]", or "none" when all are zero.
        /// </summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder(192);
            sb.Append("captureStaged=").Append(Staged.ToString(CultureInfo.InvariantCulture))
              .Append(" captureDelivered=").Append(Delivered.ToString(CultureInfo.InvariantCulture))
              .Append(" captureDeferredFrames=").Append(DeferredFrames.ToString(CultureInfo.InvariantCulture))
              .Append(" capturePending=").Append(m_pending.Count.ToString(CultureInfo.InvariantCulture))
              .Append(" captureDropped[");
            bool wrote = false;
            for (int i = 0; i < m_dropped.Length; i++)
            {
                if (m_dropped[i] == 0) continue;
                if (wrote) sb.Append(',');
                wrote = true;
                sb.Append(ClientCaptureDropReasonNames.Of((ClientCaptureDropReason)(byte)i)).Append('=')
                  .Append(m_dropped[i].ToString(CultureInfo.InvariantCulture));
            }
            if (!wrote) sb.Append("none");
            sb.Append(']');
            return sb.ToString();
        }
    }
}
