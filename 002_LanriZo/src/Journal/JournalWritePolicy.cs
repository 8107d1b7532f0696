/*
 * Maps a JournalWriteProfile preset to concrete sizing and flushing parameters and copies them
 * onto a JournalOptions. For builds the parameter set, ApplyTo writes it over an options object,
 * and Apply combines the two. Validate reports parameter combinations the journal cannot use. The
 * remaining methods estimate retention time, block rate and byte rate for a steady record rate, so
 * presets can be compared.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Journal
{
    /// <summary>
    /// 按写入预设给出的参数集合（块大小 / 段大小 / 刷盘间隔 / 容量 / 保留段数 / 类别策略）。
    /// </summary>
    public sealed class JournalWritePolicy
    {
        private JournalWritePolicy(JournalWriteProfile profile, int recordsPerBlock, long segmentBytes,
            int flushIntervalMs, bool flushToDisk, int capacity, int maxSegments,
            JournalCategoryPolicy categories)
        {
            Profile = profile;
            RecordsPerBlock = recordsPerBlock;
            SegmentBytes = segmentBytes;
            FlushIntervalMs = flushIntervalMs;
            FlushToDisk = flushToDisk;
            Capacity = capacity;
            MaxSegments = maxSegments;
            Categories = categories;
        }

        public JournalWriteProfile Profile { get; }

        public int RecordsPerBlock { get; }

        public long SegmentBytes { get; }

        public int FlushIntervalMs { get; }

        public bool FlushToDisk { get; }

        public int Capacity { get; }

        public int MaxSegments { get; }

        public JournalCategoryPolicy Categories { get; }

        /// <summary>按预设生成参数集合。</summary>
        public static JournalWritePolicy For(JournalWriteProfile profile)
        {
            // Any profile without its own case, including Balanced itself, gets the Balanced
            // values, and Profile is recorded as Balanced.
            switch (profile)
            {
                case JournalWriteProfile.RealTime:
                    return new JournalWritePolicy(profile,
                        recordsPerBlock: 256, segmentBytes: 4L * 1024 * 1024, flushIntervalMs: 250,
                        flushToDisk: false, capacity: 1 << 16, maxSegments: 8,
                        categories: JournalCategoryPolicy.Default());
                case JournalWriteProfile.MemoryOnly:
                    return new JournalWritePolicy(profile,
                        recordsPerBlock: 256, segmentBytes: 4L * 1024 * 1024, flushIntervalMs: 1000,
                        flushToDisk: false, capacity: 1 << 18, maxSegments: 0,
                        categories: JournalCategoryPolicy.Default());
                case JournalWriteProfile.LowFrequency:
                    return new JournalWritePolicy(profile,
                        recordsPerBlock: 1024, segmentBytes: 32L * 1024 * 1024, flushIntervalMs: 2000,
                        flushToDisk: false, capacity: 1 << 18, maxSegments: 4,
                        categories: JournalCategoryPolicy.LowFrequency());
                default:
                    return new JournalWritePolicy(JournalWriteProfile.Balanced,
                        recordsPerBlock: 512, segmentBytes: 8L * 1024 * 1024, flushIntervalMs: 1000,
                        flushToDisk: false, capacity: 1 << 17, maxSegments: 8,
                        categories: JournalCategoryPolicy.Default());
            }
        }

        /// <summary>把预设参数写入 <see cref="JournalOptions"/>（保留调用方的其余字段）。</summary>
        public JournalOptions ApplyTo(JournalOptions options)
        {
            // Mutates the given options in place and returns the same object. Fields not listed
            // below keep the caller's values.
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            options.RecordsPerBlock = RecordsPerBlock;
            options.SegmentBytes = SegmentBytes;
            options.FlushIntervalMs = FlushIntervalMs;
            options.FlushToDisk = FlushToDisk;
            options.Capacity = Capacity;
            options.MaxSegments = MaxSegments;
            options.CategoryPolicy = Categories;

            // Clearing Directory is what keeps MemoryOnly from writing segments. Validate flags
            // the opposite case.
            if (Profile == JournalWriteProfile.MemoryOnly)
            {
                options.Directory = null;
            }

            return options;
        }

        /// <summary>创建一份完整参数集合：<see cref="For"/> + <see cref="ApplyTo"/>。</summary>
        public static JournalOptions Apply(JournalWriteProfile profile, JournalOptions options = null)
        {
            // A null options gets a fresh JournalOptions, so the call never fails on null.
            return For(profile).ApplyTo(options ?? new JournalOptions());
        }

        /// <summary>
        /// 校验参数组合，返回违规描述列表。空列表表示合法。
        /// </summary>
        public IReadOnlyList<string> Validate(JournalOptions options)
        {
            var problems = new List<string>();
            // When options is null, this policy's own values are validated instead.
            JournalOptions effective = options ?? ApplyTo(new JournalOptions());

            // x & (x - 1) clears the lowest set bit, so the result is 0 only for powers of two and
            // for 0. The <= 0 test catches 0 and negatives.
            if ((effective.Capacity & (effective.Capacity - 1)) != 0 || effective.Capacity <= 0)
            {
                problems.Add("Capacity 必须是 2 的幂（当前 " + effective.Capacity + "）");
            }

            if (effective.RecordsPerBlock <= 0 || (effective.RecordsPerBlock & (effective.RecordsPerBlock - 1)) != 0)
            {
                problems.Add("RecordsPerBlock 必须是 2 的幂（当前 " + effective.RecordsPerBlock + "）");
            }

            // One full block plus 64 bytes of headroom. Example: 256 records * 48 + 64 = 12352
            // bytes, far below the 4 MiB presets.
            int minimumBytes = effective.RecordsPerBlock * JournalRecord.SizeInBytes + 64;
            if (effective.SegmentBytes < minimumBytes)
            {
                problems.Add("SegmentBytes 装不下一个块（需要 ≥ "
                    + minimumBytes + " 字节）");
            }

            if (effective.FlushIntervalMs <= 0)
            {
                problems.Add("FlushIntervalMs 必须为正");
            }

            // Checks this policy's Profile, not any profile stored on the options.
            if (Profile == JournalWriteProfile.MemoryOnly && !string.IsNullOrEmpty(effective.Directory))
            {
                problems.Add("MemoryOnly 预设不应设置 Directory");
            }

            return problems;
        }

        /// <summary>
        /// 按给定的稳定速率，一条记录在环形区中被覆盖前保留的时间（秒）。
        /// </summary>
        public double SafeIntervalSeconds(double recordsPerSecond)
        {
            // A zero or negative rate never overwrites anything, so retention is unbounded.
            if (recordsPerSecond <= 0)
            {
                return double.PositiveInfinity;
            }

            // Example: capacity 65536 at 1000 records per second keeps each record for about 65.5
            // seconds before the ring wraps over it.
            return Capacity / recordsPerSecond;
        }

        /// <summary>该预设下的期望块频率（块/秒）。</summary>
        public double BlocksPerSecond(double recordsPerSecond)
        {
            // Example: 1000 records per second with 256-record blocks is about 3.9 blocks per
            // second.
            return recordsPerSecond / RecordsPerBlock;
        }

        /// <summary>该预设下的期望磁盘写入率（字节/秒，不含段头 / 索引项）。</summary>
        public double BytesPerSecond(double recordsPerSecond)
        {
            // Example: 1000 records per second * 48 bytes = 48000 bytes per second.
            return recordsPerSecond * JournalRecord.SizeInBytes;
        }

        public string Describe()
        {
            // Sizes use integer division, so they are truncated to whole MiB. RealTime shows 65536
            // * 48 = 3145728 bytes as 3 MiB.
            return Profile + "：块 " + RecordsPerBlock + " 条 · 段 " + (SegmentBytes / 1024 / 1024) + " MiB"
                + " · 刷盘 " + FlushIntervalMs + " ms · fsync "
                + (FlushToDisk ? "开" : "关")
                + " · 容量 " + Capacity + " 条（" + (Capacity * JournalRecord.SizeInBytes / 1024 / 1024) + " MiB）"
                + "· 保留 " + MaxSegments + " 段";
        }
    }
}
