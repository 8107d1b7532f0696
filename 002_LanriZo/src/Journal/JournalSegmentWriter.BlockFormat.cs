using System;

namespace LanriZo.Journal
{
    public sealed partial class JournalSegmentWriter
    {
        /// <summary>
        /// Writes one block into buffer and returns its total length. Block header, little-endian:
        /// magic at 0, record count (UInt16) at 4, flags (UInt16) at 6, first sequence at 8, data
        /// length at 16, CRC32 of the data at 20; the records follow at 24, 48 bytes each.
        /// </summary>
        internal static int WriteBlockTo(byte[] buffer, ReadOnlySpan<JournalRecord> records, int flags)
        {
            int length = records.Length * StateChangeJournal.RecordBytes;
            for (int i = 0; i < records.Length; i++)
            {
                WriteRecord(buffer, BlockHeaderBytes + i * StateChangeJournal.RecordBytes, in records[i]);
            }
            BinaryPrimitivesWriteUInt32(buffer, 0, BlockMagic);
            BinaryPrimitivesWriteUInt16(buffer, 4, (ushort)records.Length);
            BinaryPrimitivesWriteUInt16(buffer, 6, (ushort)flags);
            BinaryPrimitivesWriteInt64(buffer, 8, records.Length > 0 ? records[0].Sequence : 0);
            BinaryPrimitivesWriteInt32(buffer, 16, length);
            BinaryPrimitivesWriteUInt32(buffer, 20, Crc32.Compute(buffer, BlockHeaderBytes, length));
            return BlockHeaderBytes + length;
        }
    }
}
