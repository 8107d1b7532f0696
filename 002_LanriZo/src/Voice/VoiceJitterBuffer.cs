/*
 * Holds decoded packets keyed by sequence number in a fixed pool of slots, found by linear search,
 * and releases them in sequence order on a clock the caller supplies. Enqueue copies each packet
 * into a free slot, rejecting invalid, late and duplicate packets and evicting the lowest sequence
 * when the pool is full. TryDequeue waits for a prefill count or a start timeout, then hands out
 * one packet per packetMs, waiting briefly for a missing sequence before skipping past it. An idle
 * stretch with no arrivals discards everything and starts a new round.
 */
using System;

namespace LanriZo.Voice
{
    /// <summary>接收侧抖动缓冲：按序播出、低水位预填、空洞跳过、延迟/重复丢弃、空闲重置。</summary>
    public sealed class VoiceJitterBuffer
    {
        private readonly int m_prefill;
        private readonly int m_maxPackets;
        private readonly int m_gapWaitMs;
        private readonly int m_startWaitMs;
        private readonly int m_idleResetMs;
        private readonly int m_packetMs;

        /// <summary>
        /// Parallel arrays indexed by slot. Each slot's sample buffer is allocated once and reused,
        /// and its sequence means something only while m_used is true.
        /// </summary>
        private readonly short[][] m_pcm;
        private readonly uint[] m_seq;
        private readonly bool[] m_used;
        private readonly long[] m_arrivalMs;

        private int m_count;
        private bool m_started;
        private bool m_hasPlaySeq;
        private uint m_playSeq;
        /// <summary>
        /// The sequence the gap timer is running for; an m_waitingSince of 0 means no gap is being
        /// waited on.
        /// </summary>
        private uint m_waitingSeq;
        private long m_waitingSince;
        private long m_nextPlayMs;
        private long m_lastArrivalMs;
        private long m_firstArrivalMs;

        public VoiceJitterBuffer(
            int prefillPackets = VoiceFormat.JitterPrefillPackets,
            int maxPackets = VoiceFormat.JitterMaxPackets,
            int gapWaitMs = VoiceFormat.JitterGapWaitMs,
            int startWaitMs = VoiceFormat.JitterStartWaitMs,
            int idleResetMs = VoiceFormat.JitterIdleResetMs,
            int packetMs = VoiceFormat.PacketMs)
        {
            if (prefillPackets < 1) throw new ArgumentOutOfRangeException(nameof(prefillPackets));
            if (maxPackets < prefillPackets) throw new ArgumentOutOfRangeException(nameof(maxPackets));
            if (gapWaitMs < 0) throw new ArgumentOutOfRangeException(nameof(gapWaitMs));
            if (startWaitMs < 0) throw new ArgumentOutOfRangeException(nameof(startWaitMs));
            if (idleResetMs < 0) throw new ArgumentOutOfRangeException(nameof(idleResetMs));
            if (packetMs <= 0) throw new ArgumentOutOfRangeException(nameof(packetMs));

            m_prefill = prefillPackets;
            m_maxPackets = maxPackets;
            m_gapWaitMs = gapWaitMs;
            m_startWaitMs = startWaitMs;
            m_idleResetMs = idleResetMs;
            m_packetMs = packetMs;

            m_pcm = new short[maxPackets][];
            for (int i = 0; i < maxPackets; i++)
                m_pcm[i] = new short[VoiceFormat.PacketSamples];
            m_seq = new uint[maxPackets];
            m_used = new bool[maxPackets];
            m_arrivalMs = new long[maxPackets];
        }

        public int Count { get { return m_count; } }
        public bool IsStarted { get { return m_started; } }
        public uint PlaySequence { get { return m_playSeq; } }

        public long LateDropped { get; private set; }
        public long GapSkipped { get; private set; }
        public long OverflowDropped { get; private set; }
        public long DuplicateDropped { get; private set; }
        public long IdleResets { get; private set; }

        public VoiceJitterResult Enqueue(uint sequence, short[] pcm, int offset, int count, long nowMs)
        {
            // Sequence 0 is refused because MinSequence returns 0 for an empty buffer. Each packet
            // must be exactly PacketSamples long.
            if (sequence == 0 || pcm == null || count != VoiceFormat.PacketSamples
                || offset < 0 || offset + count > pcm.Length)
                return VoiceJitterResult.Invalid;

            // Late drops apply only after playback has started, and the ordering check handles
            // wraparound through Before.
            if (m_started && m_hasPlaySeq && Before(sequence, m_playSeq))
            {
                LateDropped++;
                return VoiceJitterResult.Late;
            }
            if (FindSlot(sequence) >= 0)
            {
                DuplicateDropped++;
                return VoiceJitterResult.Duplicate;
            }

            int slot = FindFreeSlot();
            if (slot < 0)
            {
                // When full, the lowest queued sequence is evicted even if the new packet is
                // older; if the evicted packet was next to play, playback moves on by one.
                slot = FindLowestSequenceSlot();
                if (slot < 0)
                    return VoiceJitterResult.Overflow;

                var dropped = m_seq[slot];
                m_used[slot] = false;
                m_count--;
                OverflowDropped++;
                if (m_started && m_hasPlaySeq && dropped == m_playSeq)
                    m_playSeq++;

                slot = FindFreeSlot();
                if (slot < 0) return VoiceJitterResult.Overflow;
            }

            Array.Copy(pcm, offset, m_pcm[slot], 0, count);
            m_seq[slot] = sequence;
            m_arrivalMs[slot] = nowMs;
            m_used[slot] = true;
            m_count++;

            // The start timeout counts from the packet that made an empty buffer non-empty.
            if (m_count == 1)
                m_firstArrivalMs = nowMs;
            // Only queued packets refresh the idle clock; invalid, late and duplicate packets do
            // not.
            m_lastArrivalMs = nowMs;
            return VoiceJitterResult.Queued;
        }

        /// <summary>发言边界：清空并准备下一轮 Start（可重新预填）。</summary>
        public void Restart()
        {
            Clear();
            m_started = false;
            m_hasPlaySeq = false;
            m_playSeq = 0;
            m_waitingSince = 0;
        }

        public void Reset() { Restart(); }

        public bool TryDequeue(long nowMs, out short[] pcm, out int samples)
        {
            pcm = null;
            samples = 0;

            if (m_count == 0)
            {
                MaybeIdleReset(nowMs);
                return false;
            }

            // If nothing arrives for idleResetMs during playback, all queued packets are discarded
            // and the buffer returns to prefill.
            if (m_started && nowMs - m_lastArrivalMs >= m_idleResetMs)
            {
                IdleResets++;
                Reset();
                return false;
            }

            if (!m_started)
            {
                // With the defaults (prefill 4, start wait 80 ms), two packets that first arrived
                // at t=0 stay queued until t=80, while a fourth arrival starts playback at once.
                if (m_count < m_prefill && nowMs - m_firstArrivalMs < m_startWaitMs)
                    return false;

                m_started = true;
                m_hasPlaySeq = true;
                m_playSeq = MinSequence();
                m_waitingSince = 0;
                m_nextPlayMs = nowMs;
            }

            if (nowMs < m_nextPlayMs)
                return false;

            int slot = FindSlot(m_playSeq);
            if (slot < 0)
            {
                // 缓冲中有早于 PlaySeq 的包时，回退到最小序号播出。
                uint minSeq = MinSequence();
                // Rewinds to the lowest queued sequence when it precedes playSeq, so that packet
                // is played rather than left behind.
                if (Before(minSeq, m_playSeq))
                {
                    m_playSeq = minSeq;
                    slot = FindSlot(m_playSeq);
                }

                if (slot < 0)
                {
                    // The gap timer restarts whenever the awaited sequence changes, so each
                    // missing sequence gets its own full gapWaitMs.
                    if (m_waitingSince == 0 || m_waitingSeq != m_playSeq)
                    {
                        m_waitingSeq = m_playSeq;
                        m_waitingSince = nowMs;
                    }

                    if (nowMs - m_waitingSince < m_gapWaitMs)
                        return false;

                    // Once the wait expires, playback jumps to the lowest queued sequence and
                    // counts every number skipped: awaiting 10 with 13 lowest adds 13 - 10 = 3 to
                    // GapSkipped.
                    uint delta = minSeq - m_playSeq;
                    GapSkipped += delta;
                    m_playSeq = minSeq;
                    m_waitingSince = 0;
                    slot = FindSlot(m_playSeq);
                    if (slot < 0) return false;
                }
            }

            m_waitingSince = 0;
            // The returned array is the slot's own buffer and the slot is now free, so a later
            // Enqueue can overwrite it; the caller must use or copy it before enqueuing again.
            pcm = m_pcm[slot];
            samples = VoiceFormat.PacketSamples;
            m_used[slot] = false;
            m_count--;
            m_playSeq++;
            // Releases are paced one packetMs apart. If playback falls more than one packet
            // behind, it resyncs: with 40 ms packets, a next time of 140 and now at 300, 140 <
            // 260, so the next release moves to 340. A smaller lag lets the following calls
            // release packets back to back to catch up.
            m_nextPlayMs += m_packetMs;
            if (m_nextPlayMs < nowMs - m_packetMs)
                m_nextPlayMs = nowMs + m_packetMs;
            return true;
        }

        private void MaybeIdleReset(long nowMs)
        {
            if (!m_started) return;
            if (nowMs - m_lastArrivalMs < m_idleResetMs) return;
            IdleResets++;
            Reset();
        }

        private void Clear()
        {
            for (int i = 0; i < m_used.Length; i++)
                m_used[i] = false;
            m_count = 0;
            m_waitingSince = 0;
        }

        private int FindFreeSlot()
        {
            for (int i = 0; i < m_used.Length; i++)
                if (!m_used[i]) return i;
            return -1;
        }

        private int FindSlot(uint sequence)
        {
            for (int i = 0; i < m_used.Length; i++)
                if (m_used[i] && m_seq[i] == sequence) return i;
            return -1;
        }

        private int FindLowestSequenceSlot()
        {
            int best = -1;
            for (int i = 0; i < m_used.Length; i++)
            {
                if (!m_used[i]) continue;
                if (best < 0 || Before(m_seq[i], m_seq[best]))
                    best = i;
            }
            return best;
        }

        private uint MinSequence()
        {
            int slot = FindLowestSequenceSlot();
            return slot >= 0 ? m_seq[slot] : 0;
        }

        private static bool Before(uint a, uint b)
        {
            // Reads the difference as signed so the order survives wraparound: 0xFFFFFFFF comes
            // before 1 because their difference reinterprets as -2.
            return unchecked((int)(a - b)) < 0;
        }
    }
}
