/*
 * Turns one chunk's cells into ChunkResync protobuf shards and back. Encode reads each 16×16
 * column bottom to top through the world's cell source. It merges equal neighbouring cells into
 * 8-byte run records and splits the records into shards of at most 5000, each carrying its index,
 * the shard count and an optional watermark. Decode parses one shard and expands its runs back
 * into per-cell CellEdits, while the TryRead helpers and IsEmptySnapshotPart look at a shard's
 * header without throwing. A record is x, z, start y, run length minus one, then the packed
 * contents/data int with its low byte first.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Protocol.Terrain;

namespace LanriZo.Terrain;

public static class ChunkPayloadCodec
{
    /// <summary>
    /// Byte size of one run record; Decode rejects a shard whose records length is not Entries
    /// times this.
    /// </summary>
    public const int RecordBytes = 8;

    /// <summary>
    /// Cap on records per shard; Encode derives the shard count from it.
    /// </summary>
    public const int RecordsPerFrame = 5000;

    public const int RunRaw = 0;

    public const int RunRle = 1;

    /// <summary>
    /// Overload that gathers run and cell counts and encodes the full column range.
    /// </summary>
    public static List<List<byte[]>> Encode(ChunkKey key, ITerrainWorld world, out bool useRle, out int runCount, out int expandedCells, long watermark = -1L)
    {
        return Encode(key, world, out useRle, out runCount, out expandedCells, captureDiagnostics: true, watermark);
    }

    /// <summary>
    /// Overload without counters; runCount and expandedCells are discarded and come back as zero.
    /// </summary>
    public static List<List<byte[]>> Encode(ChunkKey key, ITerrainWorld world, out bool useRle, long watermark = -1L)
    {
        return Encode(key, world, out useRle, out _, out _, captureDiagnostics: false, watermark);
    }

    /// <summary>
    /// Full-chunk encode; leavesOnly is forced false here.
    /// </summary>
    public static List<List<byte[]>> Encode(ChunkKey key, ITerrainWorld world, out bool useRle, out int runCount, out int expandedCells, bool captureDiagnostics, long watermark = -1L)
    {
        return Encode(key, world, out useRle, out runCount, out expandedCells, captureDiagnostics, watermark, leavesOnly: false);
    }

    /// <summary>
    /// Builds the record bytes by one of three paths, then slices them into shards. The outer list
    /// always holds exactly one inner list of serialized shards, and useRle is set true on every
    /// path.
    /// </summary>
    public static List<List<byte[]>> Encode(
        ChunkKey key, ITerrainWorld world, out bool useRle, out int runCount, out int expandedCells, bool captureDiagnostics,
        long watermark, bool leavesOnly, uint digestPurpose = 0u, bool requireTopLayerConfirmation = false)
    {
        useRle = true;
        List<byte> records;
        if (leavesOnly)
        {
            // Leaves-only runs carry no expanded-cell count, so expandedCells stays zero and
            // runCount is simply the record total.
            records = BuildLeavesColumnRuns(key, world);
            runCount = records.Count / RecordBytes;
            expandedCells = 0;
        }
        else if (captureDiagnostics)
        {
            records = BuildColumnRunsWithDiagnostics(key, world, out runCount, out expandedCells);
        }
        else
        {
            // Fast path skips the counters, so both outputs read zero.
            records = BuildColumnRuns(key, world);
            runCount = 0;
            expandedCells = 0;
        }
        var parts = new List<byte[]>();
        int total = records.Count / RecordBytes;
        // Ceiling division with a floor of one: 12000 records give 3 shards of 5000, 5000 and
        // 2000, and 0 records still give one shard with Entries 0, the form IsEmptySnapshotPart
        // recognises.
        int part = Math.Max(1, (total + RecordsPerFrame - 1) / RecordsPerFrame);
        for (int i = 0; i < part; i++)
        {
            int start = i * RecordsPerFrame;
            // Only the last shard can be short, since every earlier start is a full multiple of
            // RecordsPerFrame.
            int take = Math.Min(RecordsPerFrame, total - start);
            var shard = new ChunkResync
            {
                Key = new Protocol.Terrain.ChunkKey { X = key.X, Z = key.Z },
                Index = i,
                Count = part,
                Entries = take,
                Records = ByteString.CopyFrom(records.GetRange(start * RecordBytes, take * RecordBytes).ToArray()),
                LeavesOnly = leavesOnly,
                DigestPurpose = digestPurpose,
                RequireTopLayerConfirmation = requireTopLayerConfirmation
            };
            // The watermark is left unset when negative, so readers see no watermark and report
            // -1.
            if (watermark >= 0L) shard.Watermark = watermark;
            parts.Add(shard.ToByteArray());
        }
        return new List<List<byte[]>> { parts };
    }

    // 只编码每列中树叶 patch 格所在的 y 区间，行程编码形状同整块重同步。
    private static List<byte> BuildLeavesColumnRuns(ChunkKey key, ITerrainWorld world)
    {
        var records = new List<byte>(256);
        // A chunk without contents yields no records, which Encode still wraps in one empty shard.
        if (!world.HasContents(key)) return records;
        var source = world.GetCellSource(key);
        var packed = new int[256];
        for (int x = 0; x < 16; x++)
        {
            for (int z = 0; z < 16; z++)
            {
                int minY = -1;
                int maxY = -1;
                // The whole column is packed first so the run pass below can start at minY with
                // its values ready.
                for (int y = 0; y < 256; y++)
                {
                    source(x, y, z, out int contents, out int data);
                    packed[y] = ((contents & 0xFFFF) << 16) | (data & 0xFFFF);
                    // minY and maxY bracket the leaves patches; the cells between them are emitted
                    // too, even when they are not leaves.
                    if (LeavesPatchContents.IsLeavesPatch(contents))
                    {
                        if (minY < 0) minY = y;
                        maxY = y;
                    }
                }

                // A column with no patch adds no record.
                if (minY < 0) continue;
                int start = minY;
                int runPacked = packed[minY];
                for (int y = minY + 1; y <= maxY; y++)
                {
                    int p = packed[y];
                    if (p == runPacked) continue;
                    AppendRun(records, x, z, start, y - 1, runPacked);
                    start = y;
                    runPacked = p;
                }

                // Closes the last run, which the loop never writes because it stops at maxY.
                AppendRun(records, x, z, start, maxY, runPacked);
            }
        }

        return records;
    }

    /// <summary>
    /// Writes one 8-byte record: the fourth byte is endY - startY, so a single cell stores 0 and y
    /// 10..12 stores 2, and the packed int goes low byte first.
    /// </summary>
    private static void AppendRun(List<byte> records, int x, int z, int startY, int endY, int packed)
    {
        records.Add((byte)x);
        records.Add((byte)z);
        records.Add((byte)startY);
        records.Add((byte)(endY - startY));
        records.Add((byte)packed);
        records.Add((byte)(packed >> 8));
        records.Add((byte)(packed >> 16));
        records.Add((byte)(packed >> 24));
    }

    /// <summary>
    /// Same record layout as AppendRun, written inline, over all 256 heights of every column in the
    /// chunk.
    /// </summary>
    private static List<byte> BuildColumnRuns(ChunkKey key, ITerrainWorld world)
    {
        var records = new List<byte>(2048);
        if (!world.HasContents(key)) return records;
        var source = world.GetCellSource(key);
        var packed = new int[256];
        for (int x = 0; x < 16; x++)
        {
            for (int z = 0; z < 16; z++)
            {
                for (int y = 0; y < 256; y++)
                {
                    source(x, y, z, out int contents, out int data);
                    // Matches CellEdit.Packed, with contents in the high sixteen bits and data in
                    // the low.
                    packed[y] = ((contents & 0xFFFF) << 16) | (data & 0xFFFF);
                }

                int start = 0, runPacked = packed[0];
                for (int y = 1; y <= 256; y++)
                {
                    int p = y < 256 ? packed[y] : int.MinValue;
                    if (p == runPacked) continue;
                    records.Add((byte)x); records.Add((byte)z);
                    // The length byte is run size minus one, so one run spanning all 256 heights
                    // is stored as start 0 with length 255.
                    records.Add((byte)start); records.Add((byte)(y - start - 1));
                    records.Add((byte)runPacked); records.Add((byte)(runPacked >> 8)); records.Add((byte)(runPacked >> 16)); records.Add((byte)(runPacked >> 24));
                    start = y; runPacked = p;
                }
            }
        }
        return records;
    }

    /// <summary>
    /// Builds the same runs as BuildColumnRuns, while also counting the records and the cells they
    /// cover.
    /// </summary>
    private static List<byte> BuildColumnRunsWithDiagnostics(ChunkKey key, ITerrainWorld world, out int runCount, out int expandedCells)
    {
        runCount = 0;
        expandedCells = 0;
        var records = new List<byte>(2048);
        if (!world.HasContents(key)) return records;
        var source = world.GetCellSource(key);
        var packed = new int[256];
        for (int x = 0; x < 16; x++)
        {
            for (int z = 0; z < 16; z++)
            {
                for (int y = 0; y < 256; y++)
                {
                    source(x, y, z, out int contents, out int data);
                    packed[y] = ((contents & 0xFFFF) << 16) | (data & 0xFFFF);
                }
                int start = 0, runPacked = packed[0];
                for (int y = 1; y <= 256; y++)
                {
                    int p = y < 256 ? packed[y] : int.MinValue;
                    if (p == runPacked) continue;
                    records.Add((byte)x); records.Add((byte)z);
                    records.Add((byte)start); records.Add((byte)(y - start - 1));
                    records.Add((byte)runPacked); records.Add((byte)(runPacked >> 8)); records.Add((byte)(runPacked >> 16)); records.Add((byte)(runPacked >> 24));
                    runCount++;
                    // y - start is the run's cell count, one more than its stored length byte.
                    expandedCells += y - start;
                    start = y; runPacked = p;
                }
            }
        }
        return records;
    }

    /// <summary>
    /// Returns false for null, empty, unparsable or watermark-less payloads, leaving watermark at
    /// -1.
    /// </summary>
    public static bool TryReadWatermark(byte[] payload, out long watermark)
    {
        watermark = -1L;
        if (payload == null || payload.Length == 0) return false;
        try
        {
            var resync = ChunkResync.Parser.ParseFrom(payload);
            if (!resync.HasWatermark) return false;
            watermark = resync.Watermark;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads only the chunk key and watermark. Failures return false with a readable error instead
    /// of throwing, and a payload without a watermark still succeeds with -1.
    /// </summary>
    public static bool TryReadHeader(byte[] payload, out ChunkKey key, out long watermark, out string error)
    {
        key = default;
        watermark = -1L;
        error = null;
        if (payload == null || payload.Length == 0) { error = "载荷为空"; return false; }
        try
        {
            var resync = ChunkResync.Parser.ParseFrom(payload);
            if (resync.Key == null) { error = "载荷缺少 key"; return false; }
            key = new ChunkKey(resync.Key.X, resync.Key.Z);
            watermark = resync.HasWatermark ? resync.Watermark : -1L;
            return true;
        }
        catch (Exception e)
        {
            // The error text is the exception type name followed by its message.
            error = e.GetType().Name + " " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// True only for a parsable shard with no records that is the sole shard (Count 0 or 1), such
    /// as Encode produces for a chunk without contents.
    /// </summary>
    public static bool IsEmptySnapshotPart(byte[] payload)
    {
        if (payload == null || payload.Length == 0) return false;
        try
        {
            var resync = ChunkResync.Parser.ParseFrom(payload);
            return resync.Entries == 0 && resync.Count <= 1;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the Try methods this throws: the protobuf parser throws on malformed bytes, and the
    /// checks below throw on a missing key or a records length that is not Entries × 8.
    /// </summary>
    public static Part Decode(byte[] payload)
    {
        var resync = ChunkResync.Parser.ParseFrom(payload);
        if (resync.Key == null) throw new InvalidOperationException("回传载荷缺少 key");
        int index = resync.Index;
        int count = resync.Count;
        int entries = resync.Entries;
        byte[] records = resync.Records != null ? resync.Records.ToByteArray() : Array.Empty<byte>();
        // Example: Entries 3 needs exactly 24 record bytes.
        if (entries < 0 || records.Length != entries * RecordBytes) throw new InvalidOperationException("回传载荷的 records 长度 " + records.Length + " ≠ entries(" + entries + ") × " + RecordBytes);
        var key = new ChunkKey(resync.Key.X, resync.Key.Z);
        var edits = new List<CellEdit>(entries * 4);
        for (int i = 0; i < entries; i++)
        {
            int offset = i * RecordBytes;
            int x = records[offset];
            int z = records[offset + 1];
            int y = records[offset + 2];
            // Kept as a byte, so a run length is 0..255 and expands to 1..256 cells.
            byte length = records[offset + 3];
            // Reassembles the little-endian int; a top byte of 0x80 or more makes it negative, the
            // same signed value the encoder wrote.
            int packed = records[offset + 4] | (records[offset + 5] << 8) | (records[offset + 6] << 16) | (records[offset + 7] << 24);
            // Each run becomes length + 1 edits at consecutive heights from its start y.
            for (int j = 0; j <= length; j++) edits.Add(CellEdit.FromPacked(x, y + j, z, packed));
        }
        // RunCount receives the record count and ExpandedCellCount the number of edits produced.
        return new Part(key, index, count, edits, entries, edits.Count);
    }

    /// <summary>
    /// One decoded shard: its chunk, its position in the shard sequence and the cell edits it
    /// carries.
    /// </summary>
    public readonly struct Part
    {
        /// <summary>
        /// Without explicit counts, RunCount takes the edit count (0 for null) and
        /// ExpandedCellCount stays 0.
        /// </summary>
        public Part(ChunkKey key, int index, int count, List<CellEdit> edits)
        {
            Key = key; Index = index; Count = count; Edits = edits;
            RunCount = edits == null ? 0 : edits.Count;
        }

        public Part(ChunkKey key, int index, int count, List<CellEdit> edits, int runCount, int expandedCellCount)
        {
            Key = key; Index = index; Count = count; Edits = edits;
            RunCount = runCount; ExpandedCellCount = expandedCellCount;
        }

        public ChunkKey Key { get; }

        public int Index { get; }

        public int Count { get; }

        public List<CellEdit> Edits { get; }

        public int RunCount { get; }

        public int ExpandedCellCount { get; }

        /// <summary>
        /// A single-shard chunk has Index 0 and Count 1, so its only part is also the last.
        /// </summary>
        public bool IsLast => Index == Count - 1;
    }
}
