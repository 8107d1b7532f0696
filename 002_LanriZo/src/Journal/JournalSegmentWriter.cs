/*
 * Copies journal records from the in-memory journal to rotating segment files on a background
 * thread, and recovers those files at startup. Start runs Recover to cut a torn tail off the
 * newest segment, registers the files already on disk, opens a fresh segment and launches
 * WriterLoop. Each pass calls Drain, which copies published sequences in block-sized batches and
 * drops records the category policy excludes. It hands the rest to WriteBlock, which rotates to a
 * new file at SegmentBytes, pruning old segments and rewriting the manifest. FlushAndWait, also
 * called by Dispose, waits on m_drainedThrough and m_drained. Segment-table changes, stream swaps
 * and manifest writes are serialized through m_gate.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace LanriZo.Journal
{
    // 分段二进制落盘：
    //  - 段文件由若干个块组成，块头带长度和 CRC32，恢复时逐块校验，
    //    崩溃导致的半截块会被检测出来并截掉
    //  - 后台线程按固定间隔把环形缓冲里已完成的序号区间拷出来写到文件，绝不阻塞发布端
    //  - 当前段写满就轮转到下一段，按上限淘汰最老的段，记录保留时间由段上限控制
    public sealed partial class JournalSegmentWriter : IDisposable
    {
        public const uint SegmentMagic = 0x314A4D53; // "SMJ1"
        public const uint BlockMagic = 0x424C4A53;   // "SJLB"
        /// <summary>
        /// Segment header length, also written into the header at offset 6; the first block begins
        /// right after it.
        /// </summary>
        public const int SegmentHeaderBytes = 32;
        /// <summary>
        /// Block header length; the readers take the record count from offset 4, the payload length
        /// from 16 and the CRC from 20.
        /// </summary>
        public const int BlockHeaderBytes = 24;
        /// <summary>
        /// Flag passed to WriteBlockTo when any record in the block belongs to a category the
        /// policy wants fsynced.
        /// </summary>
        public const int BlockFlagNeedsFsync = 0b0001;
        public const ushort FormatVersion = 1;
        public const string SegmentExtension = ".smj";
        public const string ManifestFileName = "journal.index";

        private readonly JournalOptions m_options;
        private readonly StateChangeJournal m_journal;
        private readonly string m_directory;
        private readonly int m_recordsPerBlock;
        private readonly JournalCategoryPolicy m_categoryPolicy;
        private readonly int m_blockPayloadBytes;
        /// <summary>
        /// Fixed table of finished or pre-existing segments, where a slot is empty when its
        /// FileName is null. The segment currently being written is added only by Rotate or
        /// Dispose.
        /// </summary>
        private readonly JournalSegmentInfo[] m_segments = new JournalSegmentInfo[64];
        /// <summary>
        /// Reused for every Drain batch: CopyRange fills it, and the records that are kept are
        /// compacted to its front.
        /// </summary>
        private readonly JournalRecord[] m_blockBuffer;
        private readonly byte[] m_blockBytes;
        private Thread m_thread;
        private volatile bool m_running;
        private volatile bool m_disposed;
        private readonly ManualResetEventSlim m_wake = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim m_drained = new ManualResetEventSlim(false);
        /// <summary>
        /// Next journal sequence to copy. It also advances past filtered records, so it tracks the
        /// journal rather than what reached disk.
        /// </summary>
        private long m_nextWriteSequence = 1;
        private FileStream m_stream;
        private string m_currentPath;
        private long m_currentBytes;
        private long m_segmentFirstSequence;
        private int m_segmentIndex = 1;
        private long m_persistedRecords;
        /// <summary>
        /// Value of m_persistedRecords when the current segment was opened; subtracting it gives
        /// the current segment's record count.
        /// </summary>
        private long m_segmentRecordsBase;
        /// <summary>
        /// Highest sequence covered by a completed Drain, published with Volatile.Write for
        /// FlushAndWait to read.
        /// </summary>
        private long m_drainedThrough;
        private long m_persistedBytes;
        private long m_blocksWritten;
        private long m_flushCount;
        /// <summary>
        /// Holds the JournalFilterClock.ElapsedMicros value of the last pass; GetStats divides it
        /// by 1000.0.
        /// </summary>
        private long m_lastFlushMs;
        private long m_droppedRecords;
        private long m_lostRecords;
        private long m_filteredRecords;
        private long m_fsyncCalls;
        /// <summary>
        /// Set by WriteBlock when a flagged block was written during this pass, and cleared by
        /// Drain after its closing flush.
        /// </summary>
        private bool m_drainNeedsFsync;
        /// <summary>
        /// Guards m_segments, the stream swap in Start, Rotate and Dispose, and manifest writes.
        /// </summary>
        private readonly object m_gate = new object();

        public JournalSegmentWriter(JournalOptions options, StateChangeJournal journal)
        {
            // Validate runs before the directory check, so bad sizes are reported first; a null
            // CategoryPolicy falls back to the default policy.
            m_options = options ?? throw new ArgumentNullException("options");
            m_journal = journal ?? throw new ArgumentNullException("journal");
            options.Validate();
            if (string.IsNullOrWhiteSpace(options.Directory))
            {
                throw new ArgumentException("落盘目录不能为空", "options");
            }
            m_directory = options.Directory;
            m_recordsPerBlock = options.RecordsPerBlock;
            m_categoryPolicy = options.CategoryPolicy ?? JournalCategoryPolicy.Default();
            // One block's payload is RecordsPerBlock fixed-size records; m_blockBytes adds room
            // for the block header on top of that.
            m_blockPayloadBytes = m_recordsPerBlock * StateChangeJournal.RecordBytes;
            m_blockBuffer = new JournalRecord[m_recordsPerBlock];
            m_blockBytes = new byte[BlockHeaderBytes + m_blockPayloadBytes];
        }

        public string Directory
        {
            get { return m_directory; }
        }

        public string CurrentSegmentPath
        {
            get { return m_currentPath; }
        }

        public System.Collections.Generic.IReadOnlyList<JournalSegmentInfo> Segments
        {
            get
            {
                // Returns a copy built under the lock, so the returned list does not change when
                // Rotate or PruneSegments later modify the table.
                lock (m_gate)
                {
                    System.Collections.Generic.List<JournalSegmentInfo> list = new System.Collections.Generic.List<JournalSegmentInfo>();
                    for (int i = 0; i < m_segments.Length; i++)
                    {
                        if (m_segments[i].FileName != null)
                        {
                            list.Add(m_segments[i]);
                        }
                    }
                    return list;
                }
            }
        }

        public JournalRecoveryResult Start()
        {
            if (m_running)
            {
                throw new InvalidOperationException("已经启动");
            }
            System.IO.Directory.CreateDirectory(m_directory);
            // Recover runs before LoadExistingSegments, so the newest file's torn tail is already
            // cut and any excess old files are already deleted by the time their sizes are
            // recorded.
            JournalRecoveryResult recovery = Recover(m_directory, m_options);
            // 把磁盘上已有的段登记进 manifest，再基于磁盘上最新序号继续写。
            LoadExistingSegments();
            lock (m_gate)
            {
                // Resumes one past the highest sequence found on disk, or at 1 for an empty
                // directory; for example, a last sequence of 5000 gives 5001.
                long next = recovery.LastSequence > 0 ? recovery.LastSequence + 1 : 1;
                long oldest = m_journal.OldestSequence;
                if (next < oldest)
                {
                    // 日志在阻塞期间被覆盖过，从仍然保留的最老序号开始写，历史在落盘端断开。
                    next = oldest;
                }
                m_nextWriteSequence = next;
                // Picks one above the highest numbered .smj file found, so with journal-000007.smj
                // present the new file is journal-000008.smj.
                m_segmentIndex = NextSegmentIndex();
                m_currentPath = Path.Combine(m_directory, SegmentName(m_segmentIndex));
                m_segmentFirstSequence = m_nextWriteSequence;
                m_stream = new FileStream(m_currentPath, FileMode.Create, FileAccess.Write, FileShare.Read, m_options.WriteBufferBytes, FileOptions.SequentialScan);
                WriteSegmentHeader(m_stream, m_segmentFirstSequence);
                // m_currentBytes includes the header, so the size check in WriteBlock measures the
                // whole file.
                m_currentBytes = JournalSegmentWriter.SegmentHeaderBytes;
            }
            WriteManifest();
            // m_running is set only after the stream exists, because WriterLoop runs while it is
            // true and Drain writes to m_stream.
            m_running = true;
            // Runs as a background thread, so it does not keep the process alive on its own;
            // Dispose is what drains it and stops it.
            m_thread = new Thread(WriterLoop)
            {
                IsBackground = true,
                Name = "ZalneRex-JournalWriter",
                Priority = ThreadPriority.BelowNormal
            };
            m_thread.Start();
            return recovery;
        }

        // 立即唤醒后台线程去落盘一次，主线程热路径绝不直接刷盘
        public void RequestFlush()
        {
            // Before Start or after Dispose there is no writer thread to wake, so the request is
            // ignored.
            if (!m_running)
            {
                return;
            }
            m_wake.Set();
        }

        // 等到当前已发布内容全部写入文件为止，供关服/落盘显式确认使用
        public bool FlushAndWait(int timeoutMs = 3000)
        {
            if (!m_running)
            {
                return true;
            }
            // Waits until a completed drain has covered every sequence published before this call.
            // Returns false on timeout.
            long target = m_journal.PublishedSequence;
            int start = Environment.TickCount;
            bool ok;
            while (true)
            {
                // Resetting before m_drainedThrough is checked means a drain that finishes after
                // the check sets the event again, so the Wait below cannot miss that drain.
                m_drained.Reset();
                if (Volatile.Read(ref m_drainedThrough) >= target)
                {
                    ok = true;
                    break;
                }
                // Uses unchecked TickCount subtraction so the remaining time stays correct when
                // TickCount wraps; a negative timeoutMs becomes an unlimited wait.
                int remaining = timeoutMs < 0 ? Timeout.Infinite : timeoutMs - unchecked(Environment.TickCount - start);
                if (timeoutMs >= 0 && remaining <= 0)
                {
                    ok = false;
                    break;
                }
                // Wakes WriterLoop at once instead of letting it wait out its FlushIntervalMs
                // tick.
                m_wake.Set();
                if (!m_drained.Wait(remaining))
                {
                    // After a timed-out wait, progress is checked once more, because a drain may
                    // have finished at that moment.
                    ok = Volatile.Read(ref m_drainedThrough) >= target;
                    break;
                }
            }
            if (ok)
            {
                // After a confirmed drain the manifest is rewritten from the current segment
                // table.
                WriteManifest();
            }
            return ok;
        }

        public JournalWriterStats GetStats()
        {
            lock (m_gate)
            {
                // Counts table entries only; the segment being written is reported by name and is
                // not part of this count.
                int segments = 0;
                for (int i = 0; i < m_segments.Length; i++)
                {
                    if (m_segments[i].FileName != null)
                    {
                        segments++;
                    }
                }
                return new JournalWriterStats(m_persistedRecords, m_persistedBytes, m_blocksWritten, m_flushCount, m_lastFlushMs / 1000.0, m_droppedRecords, m_lostRecords, segments, m_currentPath == null ? null : Path.GetFileName(m_currentPath), m_filteredRecords, m_fsyncCalls);
            }
        }

        private void WriterLoop()
        {
            while (m_running)
            {
                // Wakes after FlushIntervalMs, or earlier when RequestFlush, FlushAndWait or
                // Dispose sets m_wake. The reset comes before Drain, so a request made during a
                // pass leaves the event set and starts the next pass at once.
                m_wake.Wait(m_options.FlushIntervalMs);
                m_wake.Reset();
                try
                {
                    long begin = JournalFilterClock.StartTimestamp();
                    Drain();
                    m_lastFlushMs = JournalFilterClock.ElapsedMicros(begin);
                    m_flushCount++;
                    // m_drainedThrough and m_drained are updated only after Drain returns
                    // normally, so a failed pass never signals FlushAndWait.
                    Volatile.Write(ref m_drainedThrough, m_nextWriteSequence - 1);
                    m_drained.Set();
                }
                catch (Exception)
                {
                    // With ThrowOnWriteFailure set, the exception leaves WriterLoop and ends this
                    // thread.
                    if (m_options.ThrowOnWriteFailure)
                    {
                        throw;
                    }
                    // 落盘异常不能让落盘线程崩溃，错误计数继续累积方便排查
                    Interlocked.Increment(ref m_droppedRecords);
                }
            }
        }

        private void Drain()
        {
            // Published is sampled once per pass; records published during the pass are left for
            // the next pass, which keeps each pass bounded.
            long published = m_journal.PublishedSequence;
            while (m_running && m_nextWriteSequence <= published)
            {
                long oldest = m_journal.OldestSequence;
                // Example: next 100 and oldest 150 mean sequences 100-149 were overwritten before
                // being copied, so 50 is added to both loss counters and reported to the journal,
                // and copying resumes at 150.
                if (m_nextWriteSequence < oldest)
                {
                    // 落盘线程阻塞时环形缓冲被覆盖，把这部分明确算作丢失而不是静默缺失
                    long lost = oldest - m_nextWriteSequence;
                    m_lostRecords += lost;
                    m_droppedRecords += lost;
                    m_journal.ReportOverwrittenUnflushed(lost);
                    m_nextWriteSequence = oldest;
                }
                Span<JournalRecord> buffer = m_blockBuffer.AsSpan();
                // Fills at most one block's worth of records, starting at m_nextWriteSequence, and
                // returns how many it copied.
                int count = m_journal.CopyRange(m_nextWriteSequence, buffer);
                if (count <= 0)
                {
                    // 已发布的序号在边界之外（理论上不会发生），直接对齐避免空转
                    m_nextWriteSequence = oldest;
                    break;
                }
                // 落盘侧的类别过滤：不落盘的记录不会进块，相当于主动丢弃
                int kept = 0;
                bool needsFsync = false;
                // Kept records are moved to the front of the same span; kept never exceeds i, so
                // no record is overwritten before it is read.
                for (int i = 0; i < count; i++)
                {
                    JournalRecord record = buffer[i];
                    if (!m_categoryPolicy.ShouldPersist(record.Category, record.Sequence))
                    {
                        m_filteredRecords++;
                        continue;
                    }
                    // A single record in an fsync category is enough to flag the whole block.
                    if (!needsFsync && m_categoryPolicy.ShouldFsync(record.Category))
                    {
                        needsFsync = true;
                    }
                    buffer[kept++] = record;
                }
                // Advances by everything copied, filtered or not; for example, 256 copied with 56
                // filtered writes a 200-record block and adds 256. This happens before WriteBlock,
                // and Rotate relies on that order.
                m_nextWriteSequence += count;
                if (kept > 0)
                {
                    WriteBlock(buffer.Slice(0, kept), needsFsync);
                }
            }
            if (m_stream != null)
            {
                // One flush per pass: a hard flush to disk when FlushToDisk is set or a flagged
                // block was written in this pass, otherwise only the stream buffer is flushed.
                bool hardFlush = m_options.FlushToDisk || m_drainNeedsFsync;
                m_stream.Flush(hardFlush);
                if (hardFlush)
                {
                    m_fsyncCalls++;
                }
            }
            m_drainNeedsFsync = false;
        }

        private void WriteBlock(ReadOnlySpan<JournalRecord> records, bool needsFsync = false)
        {
            // WriteBlockTo encodes the records and block header into m_blockBytes and returns the
            // byte length to write.
            int totalLength = WriteBlockTo(m_blockBytes, records, needsFsync ? BlockFlagNeedsFsync : 0);
            m_stream.Write(m_blockBytes, 0, totalLength);
            m_currentBytes += totalLength;
            m_persistedRecords += records.Length;
            m_persistedBytes += totalLength;
            m_blocksWritten++;
            if (needsFsync)
            {
                m_drainNeedsFsync = true;
            }
            // Size is checked after the write, so a segment can grow up to one block past
            // SegmentBytes before it rotates.
            if (m_currentBytes >= m_options.SegmentBytes)
            {
                Rotate();
            }
        }

        private void Rotate()
        {
            // Drain has already advanced m_nextWriteSequence, so this is the last sequence of the
            // block just written, filtered records included; the next segment starts one above it.
            long lastSequence = m_nextWriteSequence - 1;
            m_stream.Flush();
            lock (m_gate)
            {
                // 把刚写满的段收进 manifest，再开下一段，保证段信息不会因为程序异常而丢失
                AddSegmentInfo(Path.GetFileName(m_currentPath), m_segmentFirstSequence, lastSequence, m_persistedRecords - m_segmentRecordsBase, m_currentBytes);
                // The next segment's record count is measured from this value.
                m_segmentRecordsBase = m_persistedRecords;
                m_stream.Dispose();
                m_segmentIndex++;
                m_currentPath = Path.Combine(m_directory, SegmentName(m_segmentIndex));
                m_segmentFirstSequence = m_nextWriteSequence;
                m_stream = new FileStream(m_currentPath, FileMode.Create, FileAccess.Write, FileShare.Read, m_options.WriteBufferBytes, FileOptions.SequentialScan);
                WriteSegmentHeader(m_stream, m_segmentFirstSequence);
                m_currentBytes = JournalSegmentWriter.SegmentHeaderBytes;
            }
            // Pruning and the manifest write run after the lock is released, and each of them
            // takes m_gate itself.
            PruneSegments();
            WriteManifest();
        }

        private void AddSegmentInfo(string name, long first, long last, long records, long bytes)
        {
            // Fills the first slot whose FileName is null, wherever that slot sits in the table.
            for (int i = 0; i < m_segments.Length; i++)
            {
                if (m_segments[i].FileName == null)
                {
                    m_segments[i] = new JournalSegmentInfo(name, first, last, records, bytes);
                    return;
                }
            }
            // 数组存满：把最老的一段挤掉（manifest 只保留最近 64 段）
            System.Array.Copy(m_segments, 1, m_segments, 0, m_segments.Length - 1);
            m_segments[m_segments.Length - 1] = new JournalSegmentInfo(name, first, last, records, bytes);
        }

        private void LoadExistingSegments()
        {
            try
            {
                // Ordinal sorting puts the zero-padded names produced by SegmentName in index
                // order.
                string[] files = System.IO.Directory.GetFiles(m_directory, "*.smj");
                System.Array.Sort(files, StringComparer.Ordinal);
                for (int i = 0; i < files.Length; i++)
                {
                    long first, last, records, valid, size;
                    JournalSegmentWriter.DescribeSegment(files[i], out first, out last, out records, out valid, out size);
                    // DescribeSegment leaves size at 0 for a file it could not open or an empty
                    // file, so such files are not registered.
                    if (size > 0)
                    {
                        AddSegmentInfo(Path.GetFileName(files[i]), first, last, records, size);
                    }
                }
            }
            catch (IOException)
            {
                // 无法枚举目录不算启动失败
            }
        }

        private int NextSegmentIndex()
        {
            int max = 0;
            try
            {
                string[] files = System.IO.Directory.GetFiles(m_directory, "*.smj");
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileNameWithoutExtension(files[i]);
                    // The index is the number after the last '-', and names without a dash or with
                    // a non-numeric suffix are skipped. Example: journal-000012 gives 12, so 13 is
                    // returned; an empty directory gives 1.
                    int dash = name.LastIndexOf('-');
                    int index;
                    if (dash >= 0 && int.TryParse(name.Substring(dash + 1), out index) && index > max)
                    {
                        max = index;
                    }
                }
            }
            catch (IOException)
            {
                // 枚举不到目录时从 1 开始，不影响启动
            }
            return max + 1;
        }

        // 独立于写出流/运行状态即可统计/描述一个段，供恢复和 manifest 重建使用
        internal static void DescribeSegment(string path, out long firstSequence, out long lastSequence, out long recordCount, out long validBytes, out long byteCount)
        {
            // The defaults describe an empty segment, and validBytes starts at the 32-byte header
            // size.
            firstSequence = 0;
            lastSequence = 0;
            recordCount = 0;
            validBytes = 32;
            byteCount = 0;
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byteCount = stream.Length;
                    byte[] sh = new byte[JournalSegmentWriter.SegmentHeaderBytes];
                    if (JournalSegmentWriter.ReadFull(stream, sh, sh.Length) < sh.Length)
                    {
                        return;
                    }
                    if (BinaryPrimitivesReadUInt32(sh, 0) != JournalSegmentWriter.SegmentMagic)
                    {
                        return;
                    }
                    // The first sequence comes from the segment header at offset 8.
                    firstSequence = BinaryPrimitivesReadInt64(sh, 8);
                    byte[] header = new byte[JournalSegmentWriter.BlockHeaderBytes];
                    byte[] data = new byte[64 * 1024];
                    while (true)
                    {
                        if (JournalSegmentWriter.ReadFull(stream, header, header.Length) < header.Length)
                        {
                            break;
                        }
                        if (BinaryPrimitivesReadUInt32(header, 0) != JournalSegmentWriter.BlockMagic)
                        {
                            break;
                        }
                        int count = BinaryPrimitivesReadUInt16(header, 4);
                        int length = BinaryPrimitivesReadInt32(header, 16);
                        // Blocks are checked here by magic and length only; the CRC is not
                        // verified.
                        if (count <= 0 || length != count * StateChangeJournal.RecordBytes)
                        {
                            break;
                        }
                        if (data.Length < length)
                        {
                            data = new byte[length];
                        }
                        if (JournalSegmentWriter.ReadFull(stream, data, length) < length)
                        {
                            break; // 尾部被截断的块，记录边界之前的部分仍然有效
                        }
                        recordCount += count;
                        // Sequence is the first field of a record, so reading 8 bytes at the last
                        // record's offset gives the block's last sequence.
                        lastSequence = BinaryPrimitivesReadInt64(data, (count - 1) * StateChangeJournal.RecordBytes);
                        // validBytes ends at the last complete block, while byteCount keeps the
                        // full file length.
                        validBytes = stream.Position;
                    }
                }
            }
            catch (IOException)
            {
                // 读不到说明文件已经消失或被锁定，不影响调用方，保持默认统计
            }
        }

        private void PruneSegments()
        {
            // A MaxSegments of zero or less turns pruning off.
            if (m_options.MaxSegments <= 0)
            {
                return;
            }
            // 当前正在写的段不在列表里，所以已完成的段只保留 MaxSegments - 1 个
            int keep = m_options.MaxSegments - 1;
            // Example: MaxSegments 8 keeps 7 finished segments plus the open one; MaxSegments 1
            // still keeps 1, so two files remain on disk.
            if (keep < 1)
            {
                keep = 1;
            }
            lock (m_gate)
            {
                int live = 0;
                for (int i = 0; i < m_segments.Length; i++)
                {
                    if (m_segments[i].FileName != null)
                    {
                        live++;
                    }
                }
                if (live <= keep)
                {
                    return;
                }
                int toDrop = live - keep;
                // Drops entries starting from the lowest slot index.
                for (int i = 0; i < m_segments.Length && toDrop > 0; i++)
                {
                    if (m_segments[i].FileName != null)
                    {
                        string path = Path.Combine(m_directory, m_segments[i].FileName);
                        try
                        {
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }
                        }
                        catch (IOException)
                        {
                            // 被占用时跳过删除
                        }
                        // The slot is cleared whether or not the delete succeeded, so a file that
                        // could not be removed leaves the manifest but stays on disk.
                        m_segments[i] = default(JournalSegmentInfo);
                        toDrop--;
                    }
                }
            }
        }

        private void WriteManifest()
        {
            lock (m_gate)
            {
                if (string.IsNullOrEmpty(m_directory))
                {
                    return;
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The first line holds a format tag and FormatVersion, the second the column
                // names, followed by one tab-separated row per occupied slot.
                sb.Append("#SMJI1\t").Append(FormatVersion).Append('\n');
                sb.Append("#segment\tfirst\tlast\trecords\tbytes\n");
                for (int i = 0; i < m_segments.Length; i++)
                {
                    JournalSegmentInfo s = m_segments[i];
                    if (s.FileName == null)
                    {
                        continue;
                    }
                    sb.Append(s.FileName).Append('\t').Append(s.FirstSequence).Append('\t').Append(s.LastSequence).Append('\t').Append(s.RecordCount).Append('\t').Append(s.ByteCount).Append('\n');
                }
                string path = Path.Combine(m_directory, ManifestFileName);
                // The full text goes to a temporary file first and then replaces the manifest by
                // delete and move, because File.Move with two arguments does not overwrite an
                // existing file.
                string temp = path + ".tmp";
                File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
            }
        }

        public void Dispose()
        {
            // A second Dispose call returns at once.
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            // Flushes while the thread is still running, because FlushAndWait returns true
            // immediately once m_running is false.
            FlushAndWait(2000);
            m_running = false;
            // Wakes the thread so it sees m_running as false without waiting out the interval; the
            // Join below waits at most 2 seconds.
            m_wake.Set();
            Thread thread = m_thread;
            if (thread != null && thread.IsAlive)
            {
                thread.Join(2000);
            }
            lock (m_gate)
            {
                if (m_stream != null)
                {
                    try
                    {
                        m_stream.Flush(m_options.FlushToDisk);
                        // The open segment is registered only here, with its record count measured
                        // from m_segmentRecordsBase.
                        AddSegmentInfo(Path.GetFileName(m_currentPath), m_segmentFirstSequence, m_nextWriteSequence - 1, m_persistedRecords - m_segmentRecordsBase, m_currentBytes);
                    }
                    catch (IOException)
                    {
                        // 关闭时的刷新失败不应该覆盖真正的关闭结果，已经写出的段仍然有效
                    }
                    m_stream.Dispose();
                    m_stream = null;
                }
            }
            WriteManifest();
            m_wake.Dispose();
            m_drained.Dispose();
        }

        internal static string SegmentName(int index)
        {
            // Pads the index to six digits, so index 8 gives journal-000008.smj; NextSegmentIndex
            // parses the number after the dash back out.
            return "journal-" + index.ToString("D6") + SegmentExtension;
        }

        internal static void WriteSegmentHeaderTo(byte[] buffer, long firstSequence)
        {
            // Little-endian layout: magic at 0, FormatVersion at 4, header size at 6, first
            // sequence at 8 and UTC ticks at 16; the rest of the buffer is not written.
            BinaryPrimitivesWriteUInt32(buffer, 0, SegmentMagic);
            BinaryPrimitivesWriteUInt16(buffer, 4, FormatVersion);
            BinaryPrimitivesWriteUInt16(buffer, 6, SegmentHeaderBytes);
            BinaryPrimitivesWriteInt64(buffer, 8, firstSequence);
            BinaryPrimitivesWriteInt64(buffer, 16, DateTime.UtcNow.Ticks);
        }

        private static void WriteSegmentHeader(Stream stream, long firstSequence)
        {
            byte[] header = new byte[SegmentHeaderBytes];
            LanriZo.Journal.JournalSegmentWriter.WriteSegmentHeaderTo(header, firstSequence);
            stream.Write(header, 0, header.Length);
        }

        private static void WriteRecord(byte[] buffer, int offset, in JournalRecord record)
        {
            // Fixed little-endian record layout filling offsets 0 through 47; Role and Severity
            // are stored as single bytes, and the last four bytes are written as zero.
            BinaryPrimitivesWriteInt64(buffer, offset, record.Sequence);
            BinaryPrimitivesWriteInt64(buffer, offset + 8, record.TimestampMs);
            BinaryPrimitivesWriteUInt32(buffer, offset + 16, record.Category);
            BinaryPrimitivesWriteUInt16(buffer, offset + 20, record.Code);
            buffer[offset + 22] = (byte)record.Role;
            buffer[offset + 23] = (byte)record.Severity;
            BinaryPrimitivesWriteInt32(buffer, offset + 24, record.ActorId);
            BinaryPrimitivesWriteInt32(buffer, offset + 28, record.ValueA);
            BinaryPrimitivesWriteInt32(buffer, offset + 32, record.ValueB);
            BinaryPrimitivesWriteInt32(buffer, offset + 36, record.ValueC);
            BinaryPrimitivesWriteInt32(buffer, offset + 40, record.PayloadRef);
            BinaryPrimitivesWriteUInt32(buffer, offset + 44, 0);
        }

        internal static JournalRecord ReadRecord(byte[] buffer, int offset)
        {
            // Mirrors WriteRecord field for field and ignores the last four bytes.
            return new JournalRecord(
                BinaryPrimitivesReadInt64(buffer, offset),
                BinaryPrimitivesReadInt64(buffer, offset + 8),
                BinaryPrimitivesReadUInt32(buffer, offset + 16),
                BinaryPrimitivesReadUInt16(buffer, offset + 20),
                (JournalRole)buffer[offset + 22],
                (JournalSeverity)buffer[offset + 23],
                BinaryPrimitivesReadInt32(buffer, offset + 24),
                BinaryPrimitivesReadInt32(buffer, offset + 28),
                BinaryPrimitivesReadInt32(buffer, offset + 32),
                BinaryPrimitivesReadInt32(buffer, offset + 36),
                BinaryPrimitivesReadInt32(buffer, offset + 40));
        }

        // 启动恢复：检测并剥离最新段的尾部断块、按上限淘汰旧段。
        public static JournalRecoveryResult Recover(string directory, JournalOptions options)
        {
            // A missing directory gives an all-zero result.
            if (!System.IO.Directory.Exists(directory))
            {
                return new JournalRecoveryResult(0, 0, 0, 0, 0, 0);
            }
            string[] segments = System.IO.Directory.GetFiles(directory, "*" + SegmentExtension);
            // Ordinal name order makes the last entry the highest-numbered, newest segment, which
            // is the only one checked for a torn tail.
            System.Array.Sort(segments, StringComparer.Ordinal);
            int recovered = 0;
            int deleted = 0;
            long records = 0;
            long lastSequence = 0;
            long truncated = 0;
            long tornBlocks = 0;
            if (segments.Length > 0)
            {
                // recovered is 1 whenever any segment exists; it is not the number of segments.
                recovered = 1;
                truncated = TruncateTornTail(segments[segments.Length - 1], out tornBlocks);
            }
            for (int i = 0; i < segments.Length; i++)
            {
                long firstSeq, lastSeq, recordCount, validBytes, byteCount;
                // The totals cover every segment, including those deleted below, and lastSequence
                // is the highest block-end sequence found.
                DescribeSegment(segments[i], out firstSeq, out lastSeq, out recordCount, out validBytes, out byteCount);
                records += recordCount;
                if (lastSeq > lastSequence)
                {
                    lastSequence = lastSeq;
                }
            }
            // Deletes the oldest names first; for example, 10 segments with MaxSegments 8 delete
            // the first two.
            if (options != null && options.MaxSegments > 0 && segments.Length > options.MaxSegments)
            {
                int excess = segments.Length - options.MaxSegments;
                for (int i = 0; i < excess; i++)
                {
                    try
                    {
                        System.IO.File.Delete(segments[i]);
                        deleted++;
                    }
                    catch (IOException)
                    {
                        // 删除失败就保留，下一轮启动再试
                    }
                }
            }
            return new JournalRecoveryResult(recovered, deleted, records, lastSequence, truncated, tornBlocks);
        }

        private static long TruncateTornTail(string path, out long tornBlocks)
        {
            tornBlocks = 0;
            long truncated = 0;
            // validEnd starts just after the 32-byte header, so a file whose first block is
            // damaged is cut back to its header.
            long validEnd = 32;
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] sh = new byte[SegmentHeaderBytes];
                    if (ReadFull(stream, sh, sh.Length) < sh.Length)
                    {
                        return 0; // 连头部都没写完：这个残件不去动
                    }
                    if (BinaryPrimitivesReadUInt32(sh, 0) != SegmentMagic)
                    {
                        return 0; // 不是本格式的文件，不能越俎代庖删用户数据
                    }
                    byte[] header = new byte[BlockHeaderBytes];
                    byte[] data = new byte[64 * 1024];
                    while (true)
                    {
                        if (ReadFull(stream, header, header.Length) < header.Length)
                        {
                            break;
                        }
                        if (BinaryPrimitivesReadUInt32(header, 0) != BlockMagic)
                        {
                            break;
                        }
                        int count = BinaryPrimitivesReadUInt16(header, 4);
                        int length = BinaryPrimitivesReadInt32(header, 16);
                        uint crc = BinaryPrimitivesReadUInt32(header, 20);
                        if (count <= 0 || length != count * StateChangeJournal.RecordBytes)
                        {
                            break;
                        }
                        if (data.Length < length)
                        {
                            data = new byte[length];
                        }
                        if (ReadFull(stream, data, length) < length)
                        {
                            break;
                        }
                        // Unlike DescribeSegment, this scan verifies each block's CRC, so a fully
                        // sized but corrupt block also ends the valid range.
                        if (Crc32.Compute(data, 0, length) != crc)
                        {
                            break;
                        }
                        validEnd = stream.Position;
                    }
                    // Everything after the last good block is cut; for example, length 10000 with
                    // good blocks ending at 9800 gives truncated 200 and SetLength(9800).
                    truncated = stream.Length - validEnd;
                    if (truncated > 0)
                    {
                        // tornBlocks is 1 whenever any bytes are cut, however many blocks those
                        // bytes span.
                        tornBlocks = 1;
                    }
                }
                if (truncated > 0)
                {
                    // Reopens the file exclusively for the truncation and flushes to disk so the
                    // shortened length persists.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        stream.SetLength(validEnd);
                        stream.Flush(true);
                    }
                }
            }
            catch (IOException)
            {
                // 读写异常时不动文件，也不让启动失败
                return 0;
            }
            return truncated;
        }

        /// <summary>
        /// Same retry loop as the exporter's: the result falls short of count only at the end of
        /// the stream.
        /// </summary>
        private static int ReadFull(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Hand-rolled little-endian helpers, so the on-disk byte order does not depend on the
        /// platform; for example, UInt32 0x11223344 is written as the bytes 44 33 22 11.
        /// </summary>
        private static void BinaryPrimitivesWriteUInt16(byte[] b, int o, ushort v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        private static void BinaryPrimitivesWriteUInt32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
        private static void BinaryPrimitivesWriteInt32(byte[] b, int o, int v) { BinaryPrimitivesWriteUInt32(b, o, (uint)v); }
        /// <summary>
        /// An Int64 is written as two 32-bit halves, low half first.
        /// </summary>
        private static void BinaryPrimitivesWriteInt64(byte[] b, int o, long v) { BinaryPrimitivesWriteUInt32(b, o, (uint)v); BinaryPrimitivesWriteUInt32(b, o + 4, (uint)(v >> 32)); }
        private static ushort BinaryPrimitivesReadUInt16(byte[] b, int o) { return (ushort)(b[o] | (b[o + 1] << 8)); }
        private static uint BinaryPrimitivesReadUInt32(byte[] b, int o) { return (uint)b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24); }
        private static int BinaryPrimitivesReadInt32(byte[] b, int o) { return (int)BinaryPrimitivesReadUInt32(b, o); }
        /// <summary>
        /// The low half is widened from uint, so it is not sign-extended before being ORed with the
        /// shifted high half.
        /// </summary>
        private static long BinaryPrimitivesReadInt64(byte[] b, int o) { return (long)BinaryPrimitivesReadUInt32(b, o) | ((long)BinaryPrimitivesReadUInt32(b, o + 4) << 32); }
    }
}
