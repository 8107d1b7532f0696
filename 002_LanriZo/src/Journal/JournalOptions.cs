/*
 * Holds configuration for the journal and its segment writer, with defaults set in the property
 * initializers. Validate checks that the sizes are powers of two and that one segment can hold a
 * full block. UseProfile overwrites fields from a write profile and returns the same instance for
 * chaining.
 */
using System;

namespace LanriZo.Journal
{
    public sealed class JournalOptions
    {
        public int Capacity { get; set; } = 65536;

        public int PayloadPoolCapacity { get; set; } = 4096;

        public int CategoryIndexCapacity { get; set; } = 1024;

        public string Directory { get; set; }

        public long SegmentBytes { get; set; } = 4 * 1024 * 1024;

        public int MaxSegments { get; set; } = 8;

        public int RecordsPerBlock { get; set; } = 256;

        public int FlushIntervalMs { get; set; } = 250;

        public int WriteBufferBytes { get; set; } = 256 * 1024;

        public bool FlushToDisk { get; set; }

        public long MaxPendingRecords { get; set; } = 262144;

        public bool ThrowOnWriteFailure { get; set; }

        /// <summary>
        /// The default clock is Environment.TickCount64, milliseconds since system start, not
        /// wall-clock time.
        /// </summary>
        public Func<long> ClockMs { get; set; } = delegate { return Environment.TickCount64; };

        public JournalCategoryPolicy CategoryPolicy { get; set; } = JournalCategoryPolicy.Default();

        /// <summary>
        /// The profile's policy is applied to this instance, and the same object is returned, so
        /// property sets made after this call still override it.
        /// </summary>
        public JournalOptions UseProfile(JournalWriteProfile profile)
        {
            JournalWritePolicy.For(profile).ApplyTo(this);
            return this;
        }

        internal void Validate()
        {
            // Power-of-two test: x & (x - 1) clears the lowest set bit, leaving 0 only when a
            // single bit is set. 65536 passes; 1000 & 999 = 992, so 1000 fails.
            if (Capacity <= 0 || (Capacity & (Capacity - 1)) != 0)
            {
                throw new ArgumentException("Capacity 必须是 2 的幂", "Capacity");
            }
            if (PayloadPoolCapacity <= 0 || (PayloadPoolCapacity & (PayloadPoolCapacity - 1)) != 0)
            {
                throw new ArgumentException("PayloadPoolCapacity 必须是 2 的幂", "PayloadPoolCapacity");
            }
            if (RecordsPerBlock <= 0 || (RecordsPerBlock & (RecordsPerBlock - 1)) != 0)
            {
                throw new ArgumentException("RecordsPerBlock 必须是 2 的幂", "RecordsPerBlock");
            }
            // A segment must fit a full block of RecordsPerBlock records plus 64 bytes, which
            // covers the 32-byte segment header and the 24-byte block header.
            if (SegmentBytes < RecordsPerBlock * StateChangeJournal.RecordBytes + 64)
            {
                throw new ArgumentException("SegmentBytes 至少要能装下一个块", "SegmentBytes");
            }
        }
    }
}
