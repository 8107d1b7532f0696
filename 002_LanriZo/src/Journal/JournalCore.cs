/*
 * Defines the value types shared across the journal. JournalRecord is the fixed-size event stored
 * in the ring. JournalFilterSpec describes a query and tests single records against it. The other
 * structs are read-only snapshots: in-memory ring statistics, writer statistics, one segment's
 * index summary and the outcome of a restart recovery scan. All of them are immutable after
 * construction, so they can be copied between threads freely.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LanriZo.Journal
{
    /// <summary>
    /// 不可变的 48 字节结构状态事件。
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    public readonly struct JournalRecord
    {
        /// <summary>
        /// The record size used by the journal and the write policy for byte arithmetic such as
        /// segment sizing.
        /// </summary>
        public const int SizeInBytes = 48;

        public readonly long Sequence;      // 单调递增的全局序号
        public readonly long TimestampMs;   // 事件发生时间
        public readonly uint Category;      // JournalCategory 位掩码（多类别可并存）
        public readonly ushort Code;        // JournalEventCode
        /// <summary>
        /// Role and Severity sit between the ushort and the ints. Their enum sizes determine
        /// whether the sequential Pack = 8 layout stays at the stated 48 bytes.
        /// </summary>
        public readonly JournalRole Role;
        public readonly JournalSeverity Severity;
        public readonly int ActorId;
        public readonly int ValueA;
        public readonly int ValueB;
        public readonly int ValueC;
        /// <summary>
        /// PayloadRef is only a pool slot index. The text is fetched through
        /// StateChangeJournal.TryGetPayload, which also checks that the slot still belongs to this
        /// record.
        /// </summary>
        public readonly int PayloadRef;     // 载荷文本的池槽位（-1 为无）

        public JournalRecord(long sequence, long timestampMs, uint category, ushort code,
            JournalRole role, JournalSeverity severity, int actorId,
            int valueA, int valueB, int valueC, int payloadRef)
        {
            Sequence = sequence;
            TimestampMs = timestampMs;
            Category = category;
            Code = code;
            Role = role;
            Severity = severity;
            ActorId = actorId;
            ValueA = valueA;
            ValueB = valueB;
            ValueC = valueC;
            PayloadRef = payloadRef;
        }

        /// <summary>
        /// Copies every field except sequence and timestamp, including PayloadRef. A renumbered
        /// record therefore no longer matches its payload slot's stored sequence.
        /// </summary>
        public JournalRecord WithSequence(long sequence, long timestampMs)
        {
            return new JournalRecord(sequence, timestampMs, Category, Code, Role, Severity,
                ActorId, ValueA, ValueB, ValueC, PayloadRef);
        }

        public bool HasCategory(JournalCategory category) => (Category & (uint)category) != 0;

        /// <summary>
        /// Compares the underlying byte values, so severity order follows the enum's numeric order.
        /// </summary>
        public bool HasSeverity(JournalSeverity minimum) => (byte)Severity >= (byte)minimum;
    }

    /// <summary>
    /// 过滤条件的不可变描述。
    /// </summary>
    public readonly struct JournalFilterSpec
    {
        /// <summary>
        /// The defaults make an unrestricted query. ActorId int.MinValue means "any actor".
        /// default(JournalFilterSpec) skips these defaults: its Categories is 0, so Matches rejects
        /// every record.
        /// </summary>
        public JournalFilterSpec(
            JournalCategory categories = JournalCategory.All,
            long fromSequenceExclusive = 0L,
            long toSequenceInclusive = long.MaxValue,
            long fromTimestampMs = long.MinValue,
            long toTimestampMs = long.MaxValue,
            int actorId = int.MinValue,
            JournalSeverity minimumSeverity = JournalSeverity.Trace,
            int skip = 0,
            int take = int.MaxValue)
        {
            Categories = categories;
            FromSequenceExclusive = fromSequenceExclusive;
            ToSequenceInclusive = toSequenceInclusive;
            FromTimestampMs = fromTimestampMs;
            ToTimestampMs = toTimestampMs;
            ActorId = actorId;
            MinimumSeverity = minimumSeverity;
            Skip = skip;
            Take = take;
        }

        public JournalCategory Categories { get; }
        public long FromSequenceExclusive { get; }
        public long ToSequenceInclusive { get; }
        public long FromTimestampMs { get; }
        public long ToTimestampMs { get; }
        public int ActorId { get; }
        public JournalSeverity MinimumSeverity { get; }
        public int Skip { get; }
        public int Take { get; }

        /// <summary>
        /// Matches every record that has at least one category bit in JournalCategory.All.
        /// </summary>
        public static JournalFilterSpec All => new JournalFilterSpec(JournalCategory.All);

        /// <summary>单条记录是否命中本过滤条件。</summary>
        public bool Matches(in JournalRecord record)
        {
            // Checks run cheapest first. A record passes if any of its category bits overlaps the
            // requested set.
            if ((record.Category & (uint)Categories) == 0)
            {
                return false;
            }

            // Sequence range is half-open, (FromSequenceExclusive, ToSequenceInclusive]. With the
            // default 0, every real sequence passes, since sequences start at 1.
            if (record.Sequence <= FromSequenceExclusive)
            {
                return false;
            }

            if (record.Sequence > ToSequenceInclusive)
            {
                return false;
            }

            // The timestamp range is inclusive at both ends.
            if (record.TimestampMs < FromTimestampMs || record.TimestampMs > ToTimestampMs)
            {
                return false;
            }

            if (ActorId != int.MinValue && record.ActorId != ActorId)
            {
                return false;
            }

            if ((byte)record.Severity < (byte)MinimumSeverity)
            {
                return false;
            }

            // Skip and Take are not used here. Only JournalFilter.CopyTo applies them.
            return true;
        }
    }

    /// <summary>
    /// Snapshot built by StateChangeJournal.GetStats. The values are read one by one, not
    /// atomically together.
    /// </summary>
    public readonly struct JournalStats
    {
        public JournalStats(long capacity, long inMemoryCount, long totalAppended,
            long oldestSequence, long nextSequence, long overwrittenUnflushed,
            long filterScans, long lastFilterCount, double lastFilterMicroseconds)
        {
            Capacity = capacity;
            InMemoryCount = inMemoryCount;
            TotalAppended = totalAppended;
            OldestSequence = oldestSequence;
            NextSequence = nextSequence;
            OverwrittenUnflushed = overwrittenUnflushed;
            FilterScans = filterScans;
            LastFilterCount = lastFilterCount;
            LastFilterMicroseconds = lastFilterMicroseconds;
        }

        public long Capacity { get; }
        public long InMemoryCount { get; }
        public long TotalAppended { get; }
        public long OldestSequence { get; }
        public long NextSequence { get; }
        public long OverwrittenUnflushed { get; }
        public long FilterScans { get; }
        public long LastFilterCount { get; }
        public double LastFilterMicroseconds { get; }
    }

    /// <summary>
    /// Counters reported by the journal writer. The last two parameters are optional so callers can
    /// omit them.
    /// </summary>
    public readonly struct JournalWriterStats
    {
        public JournalWriterStats(long persistedRecords, long persistedBytes, long blocksWritten,
            long flushCount, double lastFlushMilliseconds, long droppedRecords, long lostRecords,
            int segmentCount, string currentSegment, long filteredRecords = 0, long fsyncCalls = 0)
        {
            PersistedRecords = persistedRecords;
            PersistedBytes = persistedBytes;
            BlocksWritten = blocksWritten;
            FlushCount = flushCount;
            LastFlushMilliseconds = lastFlushMilliseconds;
            DroppedRecords = droppedRecords;
            LostRecords = lostRecords;
            SegmentCount = segmentCount;
            CurrentSegment = currentSegment;
            FilteredRecords = filteredRecords;
            FsyncCalls = fsyncCalls;
        }

        public long PersistedRecords { get; }
        public long PersistedBytes { get; }
        public long BlocksWritten { get; }
        public long FlushCount { get; }
        public double LastFlushMilliseconds { get; }
        public long DroppedRecords { get; }
        public long LostRecords { get; }
        public int SegmentCount { get; }
        public string CurrentSegment { get; }
        /// <summary>按类别采样 / 禁用而被跳过的记录数。</summary>
        public long FilteredRecords { get; }
        public long FsyncCalls { get; }
    }

    /// <summary>一个段文件的索引摘要。</summary>
    public readonly struct JournalSegmentInfo
    {
        /// <summary>
        /// Index entry for one segment file. The sequence bounds let a reader skip segments outside
        /// a requested range.
        /// </summary>
        public JournalSegmentInfo(string fileName, long firstSequence, long lastSequence, long recordCount, long byteCount)
        {
            FileName = fileName;
            FirstSequence = firstSequence;
            LastSequence = lastSequence;
            RecordCount = recordCount;
            ByteCount = byteCount;
        }

        public string FileName { get; }
        public long FirstSequence { get; }
        public long LastSequence { get; }
        public long RecordCount { get; }
        public long ByteCount { get; }
    }

    /// <summary>重启恢复统计：扫描哪些段 / 截断哪些损坏尾部 / 丢弃哪些残缺块。</summary>
    public readonly struct JournalRecoveryResult
    {
        /// <summary>
        /// Summary of a recovery pass, counting segments, surviving records and the damage
        /// discarded.
        /// </summary>
        public JournalRecoveryResult(int segmentsScanned, int segmentsDeleted, long validRecords,
            long lastSequence, long truncatedBytes, long tornBlocksDropped)
        {
            SegmentsScanned = segmentsScanned;
            SegmentsDeleted = segmentsDeleted;
            ValidRecords = validRecords;
            LastSequence = lastSequence;
            TruncatedBytes = truncatedBytes;
            TornBlocksDropped = tornBlocksDropped;
        }

        public int SegmentsScanned { get; }
        public int SegmentsDeleted { get; }
        public long ValidRecords { get; }
        public long LastSequence { get; }
        public long TruncatedBytes { get; }
        public long TornBlocksDropped { get; }
    }
}
