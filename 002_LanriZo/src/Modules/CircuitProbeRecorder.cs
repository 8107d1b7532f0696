/*
 * Times named pipeline stages and turns the results into telemetry samples, one window at a time.
 * A caller takes a raw timestamp from Start, runs the stage, then passes that timestamp to Record.
 * Record adds the call to one Entry per id. AppendWindowAndReset copies every entry into the
 * target and zeroes it, so each sample covers only the calls since the previous reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Google.Protobuf.Collections;
using LanriZo.Protocol.Telemetry;

namespace LanriZo.Modules;

/// <summary>
/// Standing low-overhead probes for the host circuit-scan pipeline.
/// </summary>
public sealed class CircuitProbeRecorder
{
    public long Start() => Stopwatch.GetTimestamp();

    public void Record(string id, long started, string trigger, int scopeChunks, int dirtyChunks, int pendingSnapshots, int states, int hashChunks)
    {
        // Converts elapsed ticks to milliseconds. With a Frequency of 10,000,000, a difference of
        // 250,000 ticks gives 25 ms, which reaches the 20 ms slow threshold.
        double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        if (!m_entries.TryGetValue(id, out Entry? entry))
        {
            entry = new Entry { Id = id };
            m_entries.Add(id, entry);
            // The list keeps ids in the order they were first recorded, and samples are emitted in
            // that order.
            m_orderedEntries.Add(entry);
        }
        entry.Calls++;
        entry.TotalMs += ms;
        entry.LastMs = ms;
        bool peak = ms > entry.MaxMs;
        if (peak)
        {
            entry.MaxMs = ms;
        }
        if (ms >= SlowCallThresholdMs)
        {
            entry.SlowCalls++;
            // The context string is rebuilt only when a slow call also sets a new peak, so it
            // describes the workload of the slowest call in the window.
            if (peak)
            {
                entry.MaxContext = "trigger=" + trigger + ";scope=" + scopeChunks +
                    ";dirty=" + dirtyChunks + ";snapshots=" + pendingSnapshots +
                    ";states=" + states + ";hashChunks=" + hashChunks;
            }
        }
    }

    public void AppendWindowAndReset(RepeatedField<CircuitStageSample> target)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        // Items already in the target are removed first, so the target ends up holding exactly one
        // sample per recorded id.
        target.Clear();
        foreach (Entry entry in m_orderedEntries)
        {
            target.Add(new CircuitStageSample
            {
                Id = entry.Id,
                Calls = entry.Calls,
                TotalMs = (float)entry.TotalMs,
                MaxMs = (float)entry.MaxMs,
                LastMs = (float)entry.LastMs,
                SlowCalls = entry.SlowCalls,
                MaxContext = entry.MaxContext
            });
            // Entries are zeroed but kept, so an id with no calls in the next window still yields
            // a sample with Calls of 0.
            entry.Calls = 0;
            entry.TotalMs = 0.0;
            entry.MaxMs = 0.0;
            entry.LastMs = 0.0;
            entry.SlowCalls = 0;
            entry.MaxContext = string.Empty;
        }
    }

    private const double SlowCallThresholdMs = 20.0;
    private readonly Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
    private readonly List<Entry> m_orderedEntries = new List<Entry>(16);

    private sealed class Entry
    {
        public string Id = string.Empty;
        public ulong Calls;
        public double TotalMs;
        public double MaxMs;
        public double LastMs;
        public ulong SlowCalls;
        public string MaxContext = string.Empty;
    }
}
