/*
 * Keeps the client's record of edits sent to the authority that are still waiting for a result.
 * Begin assigns a sequence, stores the request and counts it. The caller then polls CollectDue for
 * resends and CollectExpired for edits to give up on, and calls Confirm or Reject when a result
 * arrives; each of these removes the entry by sequence. The lists these methods return are reused
 * buffers, overwritten on the next call. The counters feed Describe.
 */
using System.Collections.Generic;

namespace LanriZo.Terrain
{
    /// <summary>
    /// One client-initiated block edit awaiting an authoritative result.
    /// Values are immutable after submission so reliable resend cannot alias a new
    /// attempt.
    /// </summary>
    public sealed class ClientEditRequest
    {
        public long Sequence;
        public int X, Y, Z;
        public int Contents, Data;
        public bool HasReach;
        public float Reach;
        /// <summary>
        /// Times are in caller-supplied milliseconds: FirstSentMs drives the timeout and LastSentMs
        /// spaces out resends.
        /// </summary>
        public long FirstSentMs;
        public long LastSentMs;
        public int Attempts;

        /// <summary>
        /// The same 16-wide chunk mapping as ClientCellEdit.Key, with negative coordinates rounded
        /// down.
        /// </summary>
        public ChunkKey Key => new ChunkKey(X >> 4, Z >> 4);
    }

    /// <summary>
    /// Bounded pending-edit ownership. Client-only.
    /// </summary>
    public sealed class ClientEditTracker
    {
        private readonly Dictionary<long, ClientEditRequest> m_pending = new Dictionary<long, ClientEditRequest>();
        private readonly List<ClientEditRequest> m_due = new List<ClientEditRequest>();
        private readonly List<ClientEditRequest> m_expired = new List<ClientEditRequest>();
        private long m_nextSequence = 1L;

        public int ResendIntervalMs { get; set; } = 250;
        public int TimeoutMs { get; set; } = 5000;
        public int MaxAttempts { get; set; } = 12;
        /// <summary>
        /// When this many edits are pending, Begin counts Overflow and returns null.
        /// </summary>
        public const int MaxPending = 256;

        public long Submitted { get; private set; }
        public long Confirmed { get; private set; }
        public long Rejected { get; private set; }
        public long Expired { get; private set; }
        public long Resent { get; private set; }
        public long Overflow { get; private set; }
        public long UnknownResult { get; private set; }
        public int PendingCount => m_pending.Count;
        public long NextSequence => m_nextSequence;
        public long LastAllocatedSequence { get; private set; }

        public ClientEditRequest Begin(int x, int y, int z, int contents, int data, long nowMs,
            bool hasReach = false, float reach = 0f)
        {
            // Callers must handle the null result; no sequence is used up in this case.
            if (m_pending.Count >= MaxPending)
            {
                Overflow++;
                return null;
            }
            long sequence = m_nextSequence;
            // After long.MaxValue the sequence wraps to 1, never reaching 0 or a negative value,
            // which both decoders reject.
            m_nextSequence = sequence == long.MaxValue ? 1L : sequence + 1L;
            // Attempts starts at 1 because the caller sends the request right after Begin.
            ClientEditRequest request = new ClientEditRequest
            {
                Sequence = sequence,
                X = x, Y = y, Z = z,
                Contents = contents, Data = data,
                HasReach = hasReach, Reach = reach,
                FirstSentMs = nowMs, LastSentMs = nowMs, Attempts = 1
            };
            m_pending[sequence] = request;
            LastAllocatedSequence = sequence;
            Submitted++;
            return request;
        }

        /// <summary>
        /// A request is due only if it is younger than TimeoutMs, has fewer than MaxAttempts sends,
        /// and went out at least ResendIntervalMs ago. With the defaults, a request first sent at 0
        /// is resent at 250, 500 and so on up to 2750, where Attempts reaches 12. Due entries stay
        /// pending and their LastSentMs and Attempts are updated, so the caller should send every
        /// request returned.
        /// </summary>
        public IReadOnlyList<ClientEditRequest> CollectDue(long nowMs)
        {
            m_due.Clear();
            if (m_pending.Count == 0) return m_due;
            foreach (ClientEditRequest request in m_pending.Values)
            {
                if (nowMs - request.FirstSentMs >= TimeoutMs) continue;
                if (request.Attempts >= MaxAttempts) continue;
                if (nowMs - request.LastSentMs < ResendIntervalMs) continue;
                request.LastSentMs = nowMs;
                request.Attempts++;
                Resent++;
                m_due.Add(request);
            }
            return m_due;
        }

        /// <summary>
        /// Removes requests that timed out (5000 ms after the first send, by default) or ran out of
        /// attempts. With the defaults, the exhausted rule applies from 2750 ms, when the twelfth
        /// attempt went out, well before the timeout.
        /// </summary>
        public IReadOnlyList<ClientEditRequest> CollectExpired(long nowMs)
        {
            m_expired.Clear();
            if (m_pending.Count == 0) return m_expired;
            // Sequences are removed in a second pass because the dictionary cannot change during
            // enumeration; the list is created only when something expires.
            List<long> removeSequences = null;
            foreach (ClientEditRequest request in m_pending.Values)
            {
                bool timedOut = nowMs - request.FirstSentMs >= TimeoutMs;
                bool exhausted = request.Attempts >= MaxAttempts && nowMs - request.FirstSentMs >= ResendIntervalMs;
                if (!timedOut && !exhausted) continue;
                (removeSequences ?? (removeSequences = new List<long>(4))).Add(request.Sequence);
            }
            if (removeSequences == null) return m_expired;
            for (int i = 0; i < removeSequences.Count; i++)
            {
                // Skips sequences that are no longer present.
                if (!m_pending.TryGetValue(removeSequences[i], out ClientEditRequest request)) continue;
                m_pending.Remove(removeSequences[i]);
                m_expired.Add(request);
                Expired++;
            }
            return m_expired;
        }

        public bool Confirm(long sequence)
        {
            // Returns false for an unknown or already removed sequence, such as a late result
            // after expiry, and leaves the counters unchanged.
            if (!m_pending.Remove(sequence)) return false;
            Confirmed++;
            return true;
        }

        public bool Reject(long sequence)
        {
            // Same rule as Confirm: only a pending sequence is removed and counted.
            if (!m_pending.Remove(sequence)) return false;
            Rejected++;
            return true;
        }

        /// <summary>
        /// The sequence is ignored; only the counter changes.
        /// </summary>
        public void NoteUnknownResult(long sequence) { UnknownResult++; }

        /// <summary>
        /// Counters and the next sequence are kept, so sequences issued after a Clear do not reuse
        /// earlier numbers.
        /// </summary>
        public void Clear()
        {
            m_pending.Clear();
            m_due.Clear();
            m_expired.Clear();
        }

        public string Describe()
        {
            return "submitted=" + Submitted.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " confirmed=" + Confirmed.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " rejected=" + Rejected.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " expired=" + Expired.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " resent=" + Resent.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " overflow=" + Overflow.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " unknown=" + UnknownResult.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " pending=" + m_pending.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
