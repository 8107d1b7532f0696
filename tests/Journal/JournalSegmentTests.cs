/*
 * Exercises JournalSegmentWriter and JournalExporter against a temporary directory. Records
 * appended to a StateChangeJournal are drained by a started writer into segment files in
 * fixed-size blocks, then read back, recovered after truncation or a corrupted byte, or counted
 * per segment. With four records per block, 10 records make blocks of 4, 4 and 2, which the
 * recovery numbers below depend on. Dispose deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanriZo.Journal;
using Xunit;

namespace Tests.Journal;

public sealed class JournalSegmentTests : IDisposable
{
    /// <summary>
    /// A GUID-named directory per test instance keeps each test's segment files apart from every
    /// other test's.
    /// </summary>
    private readonly string m_dir = Path.Combine(Path.GetTempPath(), "journal-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
    }

    /// <summary>
    /// RecordsPerBlock = 4 sets the block layout every assertion relies on; a 10 ms flush interval
    /// drains quickly.
    /// </summary>
    private JournalOptions Options() => new JournalOptions
    {
        Capacity = 256,
        PayloadPoolCapacity = 16,
        CategoryIndexCapacity = 16,
        Directory = m_dir,
        RecordsPerBlock = 4,
        FlushIntervalMs = 10,
    };

    /// <summary>Appends count records through a started writer and closes it.</summary>
    private void WriteRecords(int count)
    {
        JournalOptions options = Options();
        var journal = new StateChangeJournal(options);
        // The writer is disposed when the method returns, after FlushAndWait has written
        // everything.
        using var writer = new JournalSegmentWriter(options, journal);
        writer.Start();
        for (int i = 0; i < count; i++)
            journal.Append(JournalCategory.Session, JournalEventCode.SessionJoined, JournalRole.Host, actorId: i, valueA: i * 10);
        // Waits up to 5000 ms for the writer to flush all appended records; a timeout fails the
        // test.
        Assert.True(writer.FlushAndWait(5000));
    }

    private List<JournalRecord> ReadAll()
    {
        var records = new List<JournalRecord>();
        // Files are read in the sorted order from SegmentFiles, so records from several segments
        // come back in sequence.
        foreach (string file in SegmentFiles())
            JournalExporter.ReadFile(file, records.Add);
        return records;
    }

    private string[] SegmentFiles()
    {
        string[] files = Directory.GetFiles(m_dir, "*" + JournalSegmentWriter.SegmentExtension);
        // An ordinal sort makes the file order independent of culture settings.
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }

    [Fact]
    public void WrittenSegmentsReadBackEveryRecordInOrder()
    {
        WriteRecords(10);

        List<JournalRecord> records = ReadAll();
        Assert.Equal(10, records.Count);
        for (int i = 0; i < records.Count; i++)
        {
            // Sequence numbers start at 1, so record i has sequence i + 1.
            Assert.Equal(i + 1, records[i].Sequence);
            Assert.Equal(i, records[i].ActorId);
            Assert.Equal(i * 10, records[i].ValueA);
        }
        // Writing segments also produces the manifest file in the journal directory.
        Assert.True(File.Exists(Path.Combine(m_dir, JournalSegmentWriter.ManifestFileName)));
    }

    [Fact]
    public void RecoveryCutsTornTailOfTheNewestSegment()
    {
        WriteRecords(10); // blocks of 4, 4 and 2 records
        string segment = SegmentFiles()[^1];
        using (var stream = new FileStream(segment, FileMode.Open, FileAccess.Write))
            stream.SetLength(stream.Length - 10); // a crash mid-way through the last block

        JournalRecoveryResult recovery = JournalSegmentWriter.Recover(m_dir, Options());

        Assert.Equal(1, recovery.TornBlocksDropped);
        // Recovery removes what is left of the torn block: its header plus 2 records, less the 10
        // bytes already cut.
        Assert.Equal(JournalSegmentWriter.BlockHeaderBytes + 2 * StateChangeJournal.RecordBytes - 10, recovery.TruncatedBytes);
        // Only the first two complete blocks remain, 4 + 4 = 8 records, ending at sequence 8.
        Assert.Equal(8, recovery.ValidRecords);
        Assert.Equal(8, recovery.LastSequence);
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6, 7, 8 }, ReadAll().ConvertAll(r => r.Sequence));
    }

    [Fact]
    public void CorruptedBlockStopsReadingAtTheCrcCheck()
    {
        WriteRecords(8); // two blocks of 4
        string segment = SegmentFiles()[^1];
        byte[] bytes = File.ReadAllBytes(segment);
        bytes[^1] ^= 0xFF; // flip a byte in the last record of the second block
        File.WriteAllBytes(segment, bytes);

        // With no callback, ReadFile still returns the count: the 4 records of the first block,
        // since reading stops at the second block's failed check.
        Assert.Equal(4, JournalExporter.ReadFile(segment, null));
        JournalRecoveryResult recovery = JournalSegmentWriter.Recover(m_dir, Options());
        Assert.Equal(1, recovery.TornBlocksDropped);
        // Recovery drops the corrupted second block, so the last valid sequence is the first
        // block's last, 4.
        Assert.Equal(4, recovery.LastSequence);
    }

    [Fact]
    public void EachSegmentInfoCountsOnlyItsOwnRecords()
    {
        JournalOptions options = Options();
        options.SegmentBytes = 256; // two blocks of 4 records fill a segment
        options.FlushIntervalMs = 60000; // one drain, at FlushAndWait, writes whole blocks
        var journal = new StateChangeJournal(options);
        using var writer = new JournalSegmentWriter(options, journal);
        writer.Start();
        for (int i = 0; i < 16; i++)
            journal.Append(JournalCategory.Session, JournalEventCode.SessionJoined, JournalRole.Host, actorId: i, valueA: i * 10);
        Assert.True(writer.FlushAndWait(5000));

        // 16 records make 4 blocks, two per 256-byte segment, so each of the two segments reports
        // its own 8 records, not a running total.
        Assert.Equal(new long[] { 8, 8 }, writer.Segments.Select(s => s.RecordCount));
    }
}
