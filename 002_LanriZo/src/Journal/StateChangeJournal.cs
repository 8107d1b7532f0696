/*
 * Keeps recent state-change events in a fixed, power-of-two ring indexed by the low bits of a
 * monotonically increasing sequence. One writer calls Append or AppendRaw, which stores any
 * payload text in a separate ring pool, writes the record, publishes its sequence and updates
 * per-category "recent sequences" rings. Readers use TryGet, CopyRange, CopyRecent or a
 * JournalFilter. Every read checks each record's own sequence, so a slot the writer has already
 * overwritten is skipped instead of returned as the wrong event. JournalFilter snapshots the
 * readable window when created, then scans it lazily, reporting scan counts and timing back
 * through NoteFilter.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanriZo.Journal
{
    /// <summary>
    /// 固定大小的环形事件缓冲区。
    ///
    /// 设计要点：
    ///   · 写入端只有一个写入者，因此序号分配与写入不需要 CAS；
    ///   · 环形索引取序号的低位，读取时按记录自带的序号校验是否已被覆盖；
    ///   · 载荷文本放在单独的池中，按槽位序号校验归属。
    /// </summary>
    public sealed class StateChangeJournal
    {
        /// <summary>落盘时每条记录占用的字节数。</summary>
        public const int RecordBytes = JournalRecord.SizeInBytes;

        private readonly JournalOptions m_options;
        /// <summary>
        /// Slot for sequence s is s &amp; m_mask. Example: with capacity 8, sequence 11 lands in
        /// slot 3 and replaces sequence 3.
        /// </summary>
        private readonly JournalRecord[] m_records;
        private readonly int m_mask;

        // 载荷文本池：槽位与其所属记录的序号成对保存。
        private readonly string[] m_payloadText;
        /// <summary>
        /// Stamp of the record that owns each payload slot. TryGetPayload compares it so a record
        /// never reads text that a later record has since written into the slot.
        /// </summary>
        private readonly long[] m_payloadSequence;
        private readonly int m_payloadMask;

        // 按类别的索引：每个类别一个"最近 N 条"序号环，免得扫描整个环形区来找某一个类别的事件。
        private readonly long[][] m_categorySequences;
        /// <summary>
        /// Masks the per-category head counters, so CategoryIndexCapacity works as a power-of-two
        /// ring size.
        /// </summary>
        private readonly int m_categoryMask;

        /// <summary>下一条可用序号（不是环索引）。</summary>
        private long m_nextSequence = 1;

        private long m_totalAppended;
        /// <summary>
        /// Highest sequence whose record is fully written. Readers treat it as the upper bound of
        /// the readable window.
        /// </summary>
        private long m_publishedSequence;
        private long m_overwrittenUnflushed;
        private long m_filterScans;
        private long m_lastFilterCount;
        private long m_lastFilterMicros;
        private int m_payloadHead;
        private long m_payloadCount;
        /// <summary>
        /// Sized for 32 bits, but appends and CopyRecent only touch bits 0 to 15.
        /// </summary>
        private readonly int[] m_categoryHead = new int[32];
        private readonly long[] m_categoryCount = new long[32];

        public StateChangeJournal(JournalOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Validation runs before any array is sized from the options.
            options.Validate();
            m_options = options;
            m_records = new JournalRecord[options.Capacity];
            m_mask = options.Capacity - 1;

            m_payloadText = new string[options.PayloadPoolCapacity];
            m_payloadSequence = new long[options.PayloadPoolCapacity];
            m_payloadMask = options.PayloadPoolCapacity - 1;

            m_categorySequences = new long[32][];

            m_categoryMask = options.CategoryIndexCapacity - 1;
        }

        public JournalOptions Options => m_options;

        /// <summary>下一条将被分配的序号（不是环索引）。</summary>
        public long NextSequence => Volatile.Read(ref m_nextSequence);

        /// <summary>最后一条已发布记录的序号。</summary>
        public long PublishedSequence => Volatile.Read(ref m_publishedSequence);

        public long TotalAppended => Volatile.Read(ref m_totalAppended);

        /// <summary>当前环形区中还保留的最旧序号（1 起算）。</summary>
        public long OldestSequence
        {
            get
            {
                long published = Volatile.Read(ref m_publishedSequence);
                long capacity = m_options.Capacity;
                // Example: published 100 with capacity 64 gives 100 - 64 + 1 = 37. Before the ring
                // first fills, the value is clamped to 1.
                long oldest = published - capacity + 1;
                return oldest < 1 ? 1 : oldest;
            }
        }

        public int Capacity => m_options.Capacity;

        /// <summary>
        /// 追加一条记录并返回其序号。带载荷时占用载荷池中的一个槽位。
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long AppendRaw(uint category, ushort code, JournalRole role,
            JournalSeverity severity = JournalSeverity.Info,
            int actorId = -1,
            int valueA = 0, int valueB = 0, int valueC = 0,
            string payload = null)
        {
            // Reads and writes m_nextSequence without synchronisation, so appends must come from a
            // single thread.
            long sequence = m_nextSequence;
            int slot = (int)(sequence & m_mask);

            // The payload is stored before the record, so the slot's stamp is already in place
            // when the record becomes visible.
            int payloadRef = payload == null ? -1 : StorePayload(sequence, payload);

            m_records[slot] = new JournalRecord(
                sequence, m_options.ClockMs(), category, code, role, severity, actorId,
                valueA, valueB, valueC, payloadRef);

            m_totalAppended++;
            m_nextSequence = sequence + 1;

            // 发布：读者据此判断哪些序号已可读取。
            Volatile.Write(ref m_publishedSequence, sequence);

            // The category index is updated after publishing, so CopyRecent can briefly miss the
            // newest record, which TryGet can already return.
            RecordCategoryIndex(sequence, category);
            return sequence;
        }

        /// <summary>
        /// 类别 / 事件码枚举版本的追加，与 <see cref="AppendRaw"/> 等价。
        /// </summary>
        public long Append(JournalCategory category, JournalEventCode code,
            JournalRole role, JournalSeverity severity = JournalSeverity.Info,
            int actorId = -1,
            int valueA = 0, int valueB = 0, int valueC = 0,
            string payload = null)
        {
            return AppendRaw((uint)category, (ushort)code, role, severity, actorId,
                valueA, valueB, valueC, payload);
        }

        private int StorePayload(long sequence, string payload)
        {
            // Payload slots are handed out round-robin, independent of the record slot. A payload
            // survives only until PayloadPoolCapacity more payloads are stored.
            int slot = m_payloadHead & m_payloadMask;
            m_payloadHead++;
            m_payloadText[slot] = payload;
            Volatile.Write(ref m_payloadSequence[slot], sequence);
            m_payloadCount++;
            return slot;
        }

        /// <summary>
        /// 按槽位序号校验，取得仍归属该记录的载荷文本。
        /// 槽位已转交给别的记录时返回 false，不抛异常。
        /// </summary>
        public bool TryGetPayload(in JournalRecord record, out string payload)
        {
            payload = null;
            int slot = record.PayloadRef;
            // -1, the "no payload" value, and any other out-of-range ref fail here.
            if (slot < 0 || slot > m_payloadMask)
            {
                return false;
            }

            if (Volatile.Read(ref m_payloadSequence[slot]) != record.Sequence)
            {
                return false;
            }

            payload = m_payloadText[slot];
            return payload != null;
        }

        private void RecordCategoryIndex(long sequence, uint category)
        {
            if (category == 0)
            {
                return;
            }

            for (int bit = 0; bit < 16; bit++)
            {
                if ((category & (1U << bit)) == 0)
                {
                    continue;
                }

                // One index ring per category bit. A record with several bits is written into each
                // of those rings.
                long[] buffer = m_categorySequences[bit];
                if (buffer == null)
                {
                    // 惰性分配：未使用的类别位零成本。仅在首次为该类别追加时支付。
                    buffer = new long[m_options.CategoryIndexCapacity];
                    m_categorySequences[bit] = buffer;
                }
                // The head counter grows forever. The mask turns it into a ring position, and
                // m_categoryCount caps how much of the ring is read back.
                buffer[m_categoryHead[bit] & m_categoryMask] = sequence;
                m_categoryHead[bit]++;
                m_categoryCount[bit]++;
            }
        }

        internal void ReportOverwrittenUnflushed(long count)
        {
            // Interlocked because this can be called from a thread other than the writer.
            Interlocked.Add(ref m_overwrittenUnflushed, count);
        }

        /// <summary>按序号取一条记录，仍保留在环形区中才返回 true。</summary>
        public bool TryGet(long sequence, out JournalRecord record)
        {
            record = default;
            long published = Volatile.Read(ref m_publishedSequence);
            long oldest = published - m_options.Capacity + 1;
            if (oldest < 1)
            {
                oldest = 1;
            }

            // Sequences outside the published window fail fast. One inside it can still fail below
            // if its slot was overwritten after published was read.
            if (sequence < oldest || sequence > published)
            {
                return false;
            }

            JournalRecord candidate = m_records[(int)(sequence & m_mask)];
            if (candidate.Sequence != sequence)
            {
                return false;
            }

            record = candidate;
            return true;
        }

        /// <summary>
        /// 复制不早于 <paramref name="fromSequence"/> 的记录到调用方提供的缓冲区，不分配。
        /// </summary>
        public int CopyRange(long fromSequence, Span<JournalRecord> destination)
        {
            int count = 0;
            long published = Volatile.Read(ref m_publishedSequence);
            long oldest = published - m_options.Capacity + 1;
            if (oldest < 1)
            {
                oldest = 1;
            }

            // Requests older than the window start at the oldest retained record. A start beyond
            // published copies nothing.
            if (fromSequence < oldest)
            {
                fromSequence = oldest;
            }

            for (long seq = fromSequence; seq <= published && count < destination.Length; seq++)
            {
                JournalRecord candidate = m_records[(int)(seq & m_mask)];
                // Slots that no longer hold the expected sequence are skipped, so the output may
                // have gaps but never contains a wrong record.
                if (candidate.Sequence == seq)
                {
                    destination[count++] = candidate;
                }
            }

            return count;
        }

        /// <summary>创建一个惰性过滤器（零分配）。</summary>
        public JournalFilter CreateFilter(in JournalFilterSpec spec)
        {
            return new JournalFilter(this, in spec);
        }

        /// <summary>
        /// 从类别索引按由新到旧拷贝某个类别最近的至多 <paramref name="destination"/>.Length 条事件
        /// （索引本身有上限，不会无限增长）。
        /// </summary>
        public int CopyRecent(JournalCategory category, Span<JournalRecord> destination)
        {
            if (destination.Length == 0)
            {
                return 0;
            }

            int count = 0;
            long oldest = OldestSequence;
            // Bits are walked from low to high. A record that carries two requested bits can be
            // copied once for each bit.
            for (int bit = 0; bit < 16 && count < destination.Length; bit++)
            {
                if (((uint)category & (1U << bit)) == 0)
                {
                    continue;
                }

                long[] sequences = m_categorySequences[bit];
                if (sequences == null)
                {
                    continue;
                }

                int head = m_categoryHead[bit];
                int depth = (int)Math.Min(m_categoryCount[bit], m_options.CategoryIndexCapacity);
                // i = 1 is the newest entry, just before head. Walking back at most depth entries
                // avoids reading unwritten index slots.
                for (int i = 1; i <= depth && count < destination.Length; i++)
                {
                    int slot = (head - i) & m_categoryMask;
                    long seq = sequences[slot];
                    if (seq < oldest)
                    {
                        // 这条记录已经滑出环形区窗口，更旧的也一样，停止。
                        break;
                    }

                    // TryGet drops entries whose ring slot has already been reused, even if they
                    // are still inside the window.
                    if (TryGet(seq, out JournalRecord candidate))
                    {
                        destination[count++] = candidate;
                    }
                }
            }

            return count;
        }

        internal void NoteFilter(int count, long elapsedMicros)
        {
            Interlocked.Increment(ref m_filterScans);
            Volatile.Write(ref m_lastFilterCount, count);
            Volatile.Write(ref m_lastFilterMicros, elapsedMicros);
        }

        public JournalStats GetStats()
        {
            long published = Volatile.Read(ref m_publishedSequence);
            long oldest = OldestSequence;
            // Example: published 100, oldest 37 gives 64 in memory. With nothing appended,
            // published 0 and oldest 1 give 0.
            long inMemory = published >= oldest ? published - oldest + 1 : 0;
            return new JournalStats(
                m_options.Capacity,
                inMemory,
                TotalAppended,
                oldest,
                Volatile.Read(ref m_nextSequence),
                Volatile.Read(ref m_overwrittenUnflushed),
                Volatile.Read(ref m_filterScans),
                Volatile.Read(ref m_lastFilterCount),
                Volatile.Read(ref m_lastFilterMicros) / 1000.0);
        }

        /// <summary>清空环形区、载荷池与类别索引；序号不回退。</summary>
        public void Reset()
        {
            // Cleared slots carry sequence 0, which no real sequence matches, so every TryGet
            // fails until new appends arrive.
            for (int i = 0; i < m_records.Length; i++)
            {
                m_records[i] = default;
            }

            // 清空后载荷字符串可被回收。
            Array.Clear(m_payloadText, 0, m_payloadText.Length);
            Array.Clear(m_payloadSequence, 0, m_payloadSequence.Length);

            // m_payloadHead, m_payloadCount and m_totalAppended are not reset and keep counting
            // across a Reset.
            for (int bit = 0; bit < 32; bit++)
            {
                long[] buffer = m_categorySequences[bit];
                if (buffer != null)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
                m_categoryHead[bit] = 0;
                m_categoryCount[bit] = 0;
            }

            // m_nextSequence 不回退，序号永不复用。
            Volatile.Write(ref m_publishedSequence, m_nextSequence - 1);
        }
    }

    /// <summary>
    /// 惰性过滤器：在环形区的序号区间内由旧到新扫描。
    /// </summary>
    public readonly struct JournalFilter
    {
        private readonly StateChangeJournal m_journal;
        private readonly JournalFilterSpec m_spec;
        private readonly long m_from;
        private readonly long m_to;

        internal JournalFilter(StateChangeJournal journal, in JournalFilterSpec spec)
        {
            m_journal = journal;
            m_spec = spec;

            // The window is fixed here. Records appended after the filter is created are not
            // visited, and records that fall out of the ring later are simply skipped.
            long oldest = journal.OldestSequence;
            long published = journal.PublishedSequence;

            // 开区间下界钳到 (最旧 - 1)，上界钳到已发布序号。
            long from = spec.FromSequenceExclusive;
            // Example: oldest 37 gives a lower bound of 36, so scanning starts at 37.
            if (from < oldest - 1)
            {
                from = oldest - 1;
            }

            long to = spec.ToSequenceInclusive;
            if (to > published)
            {
                to = published;
            }

            m_from = from;
            m_to = to;
        }

        public long FromSequence => m_from;

        public long ToSequence => m_to;

        /// <summary>有界计数（扫描上限可调）。</summary>
        public int Count(int maxScan = int.MaxValue)
        {
            long start = JournalFilterClock.StartTimestamp();
            int matched = 0;
            long scanned = 0;
            // maxScan limits the number of sequences examined, not the number of matches. Skip and
            // Take are ignored when counting.
            for (long seq = m_from + 1; seq <= m_to; seq++)
            {
                if (scanned++ >= maxScan)
                {
                    break;
                }

                if (m_journal.TryGet(seq, out JournalRecord record) && m_spec.Matches(record))
                {
                    matched++;
                }
            }

            // Each Count and CopyTo overwrites the journal's last-filter statistics.
            m_journal.NoteFilter(matched, JournalFilterClock.ElapsedMicros(start));
            return matched;
        }

        /// <summary>调用方提供缓冲区，把匹配记录拷贝出来（零分配）。返回写入的条数。</summary>
        public int CopyTo(Span<JournalRecord> destination)
        {
            long start = JournalFilterClock.StartTimestamp();
            int count = 0;
            int skipped = 0;
            for (long seq = m_from + 1; seq <= m_to && count < destination.Length; seq++)
            {
                if (!m_journal.TryGet(seq, out JournalRecord record))
                {
                    continue;
                }

                if (!m_spec.Matches(record))
                {
                    continue;
                }

                // Skip counts only records that match, so paging advances over results rather than
                // raw sequences.
                if (skipped < m_spec.Skip)
                {
                    skipped++;
                    continue;
                }

                // With Take 0, the first match past Skip ends the scan, so nothing is copied.
                if (count >= m_spec.Take)
                {
                    break;
                }

                destination[count++] = record;
            }

            m_journal.NoteFilter(count, JournalFilterClock.ElapsedMicros(start));
            return count;
        }

        /// <summary>惰性枚举；枚举器不分配堆对象。</summary>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(m_journal, in m_spec, m_from, m_to);
        }

        /// <summary>
        /// Mutable struct enumerator used by foreach without boxing. It applies the spec's match
        /// test but not Skip or Take.
        /// </summary>
        public struct Enumerator
        {
            private readonly StateChangeJournal m_journal;
            private readonly JournalFilterSpec m_spec;
            private readonly long m_to;
            private long m_next;
            private JournalRecord m_current;

            internal Enumerator(StateChangeJournal journal, in JournalFilterSpec spec,
                long from, long to)
            {
                m_journal = journal;
                m_spec = spec;
                m_to = to;
                m_next = from + 1;
                m_current = default;
            }

            public JournalRecord Current => m_current;

            public bool MoveNext()
            {
                while (m_next <= m_to)
                {
                    // m_next advances before the check, so a record that fails TryGet or Matches
                    // is never revisited.
                    long seq = m_next++;
                    if (m_journal.TryGet(seq, out JournalRecord record) && m_spec.Matches(record))
                    {
                        m_current = record;
                        return true;
                    }
                }

                return false;
            }
        }
    }

    internal static class JournalFilterClock
    {
        public static long StartTimestamp()
        {
            return Stopwatch.GetTimestamp();
        }

        public static long ElapsedMicros(long start)
        {
            long end = Stopwatch.GetTimestamp();
            // Converts Stopwatch ticks to microseconds and truncates. Example: at a frequency of
            // 10,000,000 ticks per second, 25 ticks becomes 2 microseconds.
            return (long)((end - start) * (1_000_000.0 / Stopwatch.Frequency));
        }
    }
}
