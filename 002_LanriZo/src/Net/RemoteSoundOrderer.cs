namespace LanriZo.Net;

/// <summary>
/// Accepts monotonically increasing event ids; duplicates, stale frames and gaps are non-fatal.
/// </summary>
public sealed class RemoteSoundOrderer
{
    /// <summary>Highest event id accepted on the current TCP connection.</summary>
    public uint LastEventId { get; private set; }

    /// <summary>Total accepted non-repeat events.</summary>
    public long Accepted { get; private set; }

    /// <summary>Frames repeating the last accepted id.</summary>
    public long Duplicates { get; private set; }

    /// <summary>Frames whose id is lower than last accepted.</summary>
    public long Stale { get; private set; }

    /// <summary>Counted when the id jumped forward by more than one.</summary>
    public long Gaps { get; private set; }

    /// <summary>
    /// Id 0 is refused because LastEventId uses 0 to mean nothing accepted yet, so the first real
    /// id can be any value from 1.
    /// </summary>
    public bool TryAccept(in RemoteSoundEventData data, out string reason)
    {
        reason = null;
        if (data.EventId == 0)
        {
            reason = "bad-id";
            return false;
        }

        if (data.EventId == LastEventId)
        {
            Duplicates++;
            reason = "duplicate";
            return false;
        }

        // An id below the last accepted one, including after a uint wrap, is refused until Reset.
        if (data.EventId < LastEventId)
        {
            Stale++;
            reason = "stale";
            return false;
        }

        // Gaps are only counted, and the event is still accepted; the first event after Reset
        // never counts as a gap.
        if (LastEventId != 0 && data.EventId > LastEventId + 1)
        {
            Gaps++;
        }

        LastEventId = data.EventId;
        Accepted++;
        return true;
    }

    public void Reset()
    {
        LastEventId = 0;
        Accepted = 0;
        Duplicates = 0;
        Stale = 0;
        Gaps = 0;
    }
}

/// <summary>
/// Cross-connection replay guard. The per-connection sequence resets on reconnect, so
/// a compromised/replaying host could otherwise resend the same (serverTickMs, eventId)
/// pair forever and be counted as fresh each time (amplifies sound presentation cost).
/// Keep a bounded ring of recently seen pairs and reject exact repeats. Session scope.
/// </summary>
public sealed class RemoteSoundReplayGuard
{
    /// <summary>
    /// Only the last 64 accepted pairs are remembered; an older pair that has been overwritten is
    /// accepted again.
    /// </summary>
    public const int Capacity = 64;

    private readonly Entry[] m_entries = new Entry[Capacity];
    private int m_next;

    /// <summary>Exact-repeat pairs rejected this session.</summary>
    public long Rejected { get; private set; }

    /// <summary>Novel pairs accepted this session.</summary>
    public long Accepted { get; private set; }

    public bool TryAccept(in RemoteSoundEventData data)
    {
        // Linear scan of all slots; the Used flag keeps default entries from matching a pair of id
        // 0 at tick 0.
        for (int i = 0; i < Capacity; i++)
        {
            if (m_entries[i].Used && m_entries[i].EventId == data.EventId && m_entries[i].Tick == data.ServerTickMs)
            {
                Rejected++;
                return false;
            }
        }

        // Overwrites the oldest slot round-robin once the ring is full.
        m_entries[m_next].Used = true;
        m_entries[m_next].Tick = data.ServerTickMs;
        m_entries[m_next].EventId = data.EventId;
        m_next++;
        if (m_next >= Capacity)
        {
            m_next = 0;
        }

        Accepted++;
        return true;
    }

    /// <summary>
    /// Clears the per-connection accepted counter only; the session-wide anti-replay
    /// history is NOT cleared. Identical exact (eventId,tick) pairs rejected before a new
    /// connection remain rejected after it; real events that differ in tick or eventId are
    /// unaffected.
    /// </summary>
    public void NewConnection()
    {
        Accepted = 0;
    }

    public void Reset()
    {
        for (int i = 0; i < Capacity; i++)
        {
            m_entries[i] = default;
        }

        m_next = 0;
        Accepted = 0;
        Rejected = 0;
    }

    private struct Entry
    {
        public long Tick;
        public uint EventId;
        public bool Used;
    }
}

/// <summary>
/// One-second weighted window: a batch/poll frame may atomically account for many local
/// clips, so an accepted frame cannot exceed the per-second presentation budget either.
/// </summary>
public sealed class RemoteSoundRateLimiter
{
    private readonly int m_maxPerSecond;
    private long m_windowStartMs;
    private int m_count;

    public RemoteSoundRateLimiter(int maxPerSecond)
    {
        if (maxPerSecond <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(maxPerSecond));
        }

        m_maxPerSecond = maxPerSecond;
    }

    public int MaxPerSecond => m_maxPerSecond;

    /// <summary>Whole events dropped before play, for diagnostics.</summary>
    public long Skipped { get; private set; }

    /// <summary>
    /// Read-only: a window that is missing or expired reports the full budget without starting a
    /// new one.
    /// </summary>
    public int Remaining(long nowMs)
    {
        if (m_windowStartMs == 0 || nowMs - m_windowStartMs >= 1000)
        {
            return m_maxPerSecond;
        }

        int left = m_maxPerSecond - m_count;
        return left <= 0 ? 0 : left;
    }

    public bool TryAccept(long nowMs)
    {
        return TryAccept(nowMs, 1);
    }

    public bool TryAccept(long nowMs, int weight)
    {
        if (weight <= 0)
        {
            // Zero or negative weights always pass and leave the window untouched.
            return true;
        }

        // 0 means unseeded; start at least 1 so a real event at unix ms 0 cannot recur seed forever.
        if (m_windowStartMs == 0 || nowMs - m_windowStartMs >= 1000)
        {
            m_windowStartMs = nowMs == 0 ? 1 : nowMs;
            m_count = 0;
        }

        // An over-budget frame is dropped whole and uses no budget, so a frame heavier than
        // MaxPerSecond can never pass.
        if (m_count + weight > m_maxPerSecond)
        {
            // Counts dropped frames, not the weight they carried.
            Skipped++;
            return false;
        }

        m_count += weight;
        return true;
    }

    public void Reset()
    {
        m_windowStartMs = 0;
        m_count = 0;
        Skipped = 0;
    }
}
