/*
 * Exports journal records that match a filter spec to a file, and reads such files back.
 * ExportBinary pages through the journal RecordsPerBlock records at a time. It encodes each page
 * with JournalSegmentWriter's header and block routines, so its output has the same layout as a
 * segment file. ExportText writes one tab-separated line per record, with the category and code
 * resolved to names. ReadFile walks a binary file block by block, checks magic, length and CRC,
 * and hands each decoded record to a visitor, using ReadFull to retry short stream reads.
 */
using System;
using System.IO;
using System.Text;

namespace LanriZo.Journal
{
    public static class JournalExporter
    {
        /// <summary>
        /// Page size for ExportBinary: each journal query fills at most this many records, and each
        /// filled page becomes one block in the file.
        /// </summary>
        public const int RecordsPerBlock = 256;

        public static int ExportBinary(StateChangeJournal journal, string path, in JournalFilterSpec spec)
        {
            if (journal == null)
            {
                throw new ArgumentNullException("journal");
            }

            // Creates the parent folder of the resolved path before the file is opened;
            // GetFullPath lets a bare file name resolve against the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The probe filter is built from the caller's unchanged spec only to read its
            // FromSequence, which seeds both the header and the first page's cursor.
            JournalFilter probe = journal.CreateFilter(in spec);
            JournalRecord[] buffer = new JournalRecord[RecordsPerBlock];
            // One reusable byte buffer, big enough for a block header plus a full page of encoded
            // records, shared by every WriteBlock call.
            byte[] block = new byte[JournalSegmentWriter.BlockHeaderBytes + RecordsPerBlock * StateChangeJournal.RecordBytes];
            int total = 0;
            // FileMode.Create replaces any existing file, and FileShare.Read lets other readers
            // open it while the export is still running.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65536))
            {
                // The header stores FromSequence + 1 as the file's first sequence.
                WriteHeader(stream, probe.FromSequence + 1);
                long cursor = probe.FromSequence;
                while (true)
                {
                    // Each page copies every filter field from the caller's spec but swaps in the
                    // cursor as the start, and passes 0 and RecordsPerBlock as the final two
                    // arguments; the buffer holds one block.
                    JournalFilterSpec pageSpec = new JournalFilterSpec(spec.Categories, cursor, spec.ToSequenceInclusive, spec.FromTimestampMs, spec.ToTimestampMs, spec.ActorId, spec.MinimumSeverity, 0, RecordsPerBlock);
                    int count = journal.CreateFilter(in pageSpec).CopyTo(buffer);
                    if (count <= 0)
                    {
                        break;
                    }
                    WriteBlock(stream, buffer, count, block);
                    total += count;
                    // The cursor becomes the sequence of the last record copied, and that value is
                    // the start given to the next page's spec.
                    cursor = buffer[count - 1].Sequence;
                    // A short page ends the loop without another query, while a full page needs
                    // one more query, which may return zero. Example: 600 matches give pages of
                    // 256, 256 and 88, total 600; exactly 512 give 256, 256, then a zero-count
                    // query.
                    if (count < RecordsPerBlock)
                    {
                        break;
                    }
                }
                // Flush(true) pushes both the stream buffer and the operating system's file cache
                // to disk before the count is returned.
                stream.Flush(true);
            }
            return total;
        }

        /// <summary>
        /// Writes a header row, then one line per record enumerated from the filter, with category
        /// and code rendered by JournalNames and the remaining fields printed as numbers.
        /// </summary>
        public static int ExportText(StateChangeJournal journal, string path, in JournalFilterSpec spec)
        {
            JournalFilter filter = journal.CreateFilter(in spec);
            StringBuilder line = new StringBuilder(512);
            int total = 0;
            // Overwrites any existing file (append is false) and writes UTF-8 without a byte order
            // mark.
            using (StreamWriter sw = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                sw.WriteLine("#seq\ttimeMs\tcategory\tcode\trole\tseverity\tactor\ta\tb\tc\tpayload");
                foreach (JournalRecord r in filter)
                {
                    // One builder is reused across records and cleared for each line, so no new
                    // buffer is allocated per record.
                    line.Clear();
                    line.Append(r.Sequence).Append('\t').Append(r.TimestampMs).Append('\t').Append(JournalNames.CategoryName(r.Category)).Append('\t').Append(JournalNames.CodeName(r.Code)).Append('\t').Append(r.Role).Append('\t').Append(r.Severity).Append('\t').Append(r.ActorId).Append('\t').Append(r.ValueA).Append('\t').Append(r.ValueB).Append('\t').Append(r.ValueC).Append('\t');
                    string payload;
                    // The payload column is always present; when TryGetPayload fails, the line
                    // ends with the trailing tab and an empty payload field.
                    if (journal.TryGetPayload(in r, out payload))
                    {
                        line.Append(payload);
                    }
                    sw.WriteLine(line.ToString());
                    total++;
                }
            }
            return total;
        }

        // 读取校验：访客只看到 CRC 通过并且结构合法的部分，尾部断块被静默忽略。
        public static long ReadFile(string path, Action<JournalRecord> visitor)
        {
            // The returned count covers every record in the valid blocks and still grows when
            // visitor is null, so passing null simply counts records.
            long count = 0;
            // FileShare.ReadWrite allows reading a file that another stream still has open for
            // writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] header = new byte[JournalSegmentWriter.SegmentHeaderBytes];
                // A file shorter than the segment header, or one with the wrong magic, yields 0
                // without any call to the visitor.
                if (ReadFull(stream, header, header.Length) < header.Length)
                {
                    return 0;
                }
                if (BitConverter.ToUInt32(header, 0) != JournalSegmentWriter.SegmentMagic)
                {
                    return 0;
                }
                byte[] block = new byte[JournalSegmentWriter.BlockHeaderBytes];
                byte[] data = new byte[64 * 1024];
                while (true)
                {
                    if (ReadFull(stream, block, block.Length) < block.Length)
                    {
                        break;
                    }
                    if (BitConverter.ToUInt32(block, 0) != JournalSegmentWriter.BlockMagic)
                    {
                        break;
                    }
                    // Block header fields read here are the record count as a UInt16 at offset 4,
                    // the payload length at 16 and the CRC at 20.
                    int recordCount = BitConverter.ToUInt16(block, 4);
                    int dataLength = BitConverter.ToInt32(block, 16);
                    uint crc = BitConverter.ToUInt32(block, 20);
                    if (recordCount <= 0)
                    {
                        break;
                    }
                    // The stated length must equal exactly recordCount fixed-size records; any
                    // mismatch ends the scan, and so does a zero count.
                    if (dataLength != recordCount * StateChangeJournal.RecordBytes)
                    {
                        break;
                    }
                    // The data buffer starts at 64 KiB and grows only when a block's payload is
                    // larger than that.
                    if (data.Length < dataLength)
                    {
                        data = new byte[dataLength];
                    }
                    if (ReadFull(stream, data, dataLength) < dataLength)
                    {
                        break;
                    }
                    // The CRC32 covers only the record bytes, not the block header; a mismatch
                    // stops reading, so no record from a damaged block or from any block after it
                    // reaches the visitor.
                    if (Crc32.Compute(data, 0, dataLength) != crc)
                    {
                        break;
                    }
                    for (int i = 0; i < recordCount; i++)
                    {
                        if (visitor != null)
                        {
                            visitor(ReadRecord(data, i * StateChangeJournal.RecordBytes));
                        }
                        count++;
                    }
                }
            }
            return count;
        }

        private static void WriteHeader(Stream stream, long firstSequence)
        {
            // 32 bytes, the same as JournalSegmentWriter.SegmentHeaderBytes; any bytes that
            // WriteSegmentHeaderTo does not write stay zero.
            byte[] header = new byte[32];
            JournalSegmentWriter.WriteSegmentHeaderTo(header, firstSequence);
            stream.Write(header, 0, header.Length);
        }

        private static void WriteBlock(Stream stream, JournalRecord[] records, int count, byte[] block)
        {
            // Encodes the first count records into the shared block buffer with flag 0, then
            // writes only the length that WriteBlockTo returns.
            int length = JournalSegmentWriter.WriteBlockTo(block, new System.ReadOnlySpan<JournalRecord>(records, 0, count), 0);
            stream.Write(block, 0, length);
        }

        private static JournalRecord ReadRecord(byte[] buffer, int offset)
        {
            return JournalSegmentWriter.ReadRecord(buffer, offset);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes
        /// arrive or Read returns 0; a result below count therefore means the stream ended.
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
    }
}
