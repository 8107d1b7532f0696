using System;
using System.Collections.Generic;

namespace LanriZo.Requests;

/// <summary>
/// Queue of pending requests on the host. Each request waits until it is approved or rejected.
/// <list type="bullet">
///   <item>One request per kind and player: a repeated request from the same player replaces the earlier one.
///         The replaced request is dropped without calling its decision callback.</item>
///   <item>A full queue (<see cref="Capacity"/>) drops nobody. The new request is refused instead.</item>
///   <item>Approve and Reject call the decision callback once, outside the lock.</item>
/// </list>
/// </summary>
public sealed class HostRequestQueue
{
    /// <summary>
    /// Capacity of the pending window. A requesting player is never dropped from the queue when it is full.
    /// The new request is refused by capacity instead.
    /// </summary>
    public const int Capacity = 8;

    /// <summary>
    /// Enqueued counts accepted requests only; a replacing request is counted in both Enqueued and
    /// DuplicatedReplaced.
    /// </summary>
    public long Enqueued { get; private set; }
    public long DuplicatedReplaced { get; private set; }
    public long OverflowIgnored { get; private set; }
    public long Approved { get; private set; }
    public long Rejected { get; private set; }
    public long Held { get; private set; }
    public int Count { get { lock (m_gate) { return m_entries.Count; } } }

    /// <summary>Is there already a pending request for this kind + player?</summary>
    public bool HasPending(int kind, int clientId)
    {
        lock (m_gate)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (m_entries[i].Kind == kind && m_entries[i].ClientId == clientId) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Enqueues the request. If the same player already has a pending one of the SAME kind, the old one
    /// is dropped and the new one takes its place.
    /// <c>False</c> means the queue is at capacity: the request is ignored, the decision callback is NOT called.
    /// </summary>
    public bool TryEnqueue(int kind, int clientId, string name, string identity, double nowSeconds,
        Action<bool, string> decided, out HostRequestEntry entry)
    {
        entry = null;
        lock (m_gate)
        {
            // Walks backwards so RemoveAt does not skip the element that shifts into the freed
            // index.
            for (int i = m_entries.Count - 1; i >= 0; i--)
            {
                if (m_entries[i].Kind == kind && m_entries[i].ClientId == clientId)
                {
                    m_entries.RemoveAt(i);
                    DuplicatedReplaced++;
                }
            }
            // Capacity is checked after duplicates are removed, so a replacing request still fits
            // in a full queue.
            if (m_entries.Count >= Capacity)
            {
                OverflowIgnored++;
                return false;
            }
            // Ids come from m_nextId under the lock, so every entry gets a distinct id starting at
            // 1.
            entry = new HostRequestEntry(m_nextId++, kind, clientId, name, identity, nowSeconds, decided);
            m_entries.Add(entry);
            Enqueued++;
            return true;
        }
    }

    /// <summary>Copy of the pending requests, newest first.</summary>
    public List<HostRequestEntry> Snapshot()
    {
        lock (m_gate)
        {
            var list = new List<HostRequestEntry>(m_entries);
            // Newest first by CreatedSeconds; entries with equal times have no guaranteed relative
            // order.
            list.Sort((a, b) => b.CreatedSeconds.CompareTo(a.CreatedSeconds));
            return list;
        }
    }

    /// <summary>The newest pending request, or <c>null</c> if there are none.</summary>
    public HostRequestEntry PeekLatest()
    {
        lock (m_gate)
        {
            if (m_entries.Count == 0) return null;
            // Strict greater-than keeps the earliest-listed entry when CreatedSeconds ties.
            var best = m_entries[0];
            for (int i = 1; i < m_entries.Count; i++)
            {
                if (m_entries[i].CreatedSeconds > best.CreatedSeconds) best = m_entries[i];
            }
            return best;
        }
    }

    public bool Approve(long id, string note) => Resolve(id, true, note);
    public bool Reject(long id, string reason) => Resolve(id, false, reason);

    /// <summary>Keeps the request pending and counts the hold; false if the request is not in the queue.</summary>
    public bool Hold(long id)
    {
        lock (m_gate)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                // A hold changes nothing in the queue; it only counts, and the same id can be held
                // any number of times.
                if (m_entries[i].Id == id) { Held++; return true; }
            }
            return false;
        }
    }

    /// <summary>Drops all pending requests of this client (e.g. it disconnected) without calling their callbacks.</summary>
    public int RemoveAllFor(int clientId)
    {
        lock (m_gate)
        {
            int removed = 0;
            for (int i = m_entries.Count - 1; i >= 0; i--)
            {
                if (m_entries[i].ClientId == clientId) { m_entries.RemoveAt(i); removed++; }
            }
            return removed;
        }
    }

    /// <summary>Drops everything without calling the decision callbacks (session end).</summary>
    public void Clear()
    {
        // Pending decision callbacks are never called for cleared entries.
        lock (m_gate) m_entries.Clear();
    }

    // Remove THEN resolve: if the callback re-enters Approve/Reject for the same id,
    // the entry is already out of the queue and cannot be resolved twice.
    private bool Resolve(long id, bool approved, string note)
    {
        // The callback is copied out so it can run after the lock is released; a callback that
        // re-enters the queue therefore cannot deadlock on m_gate.
        Action<bool, string> decided = null;
        lock (m_gate)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (m_entries[i].Id == id)
                {
                    decided = m_entries[i].Decided;
                    m_entries.RemoveAt(i);
                    break;
                }
            }
        }
        if (decided == null) return false;
        // These counters are updated outside the lock, so concurrent resolves may race on them.
        if (approved) Approved++; else Rejected++;
        // An exception from the callback is swallowed: the entry is already removed and the call
        // still reports success. A null note reaches the callback as an empty string.
        try { decided(approved, note ?? string.Empty); } catch { }
        return true;
    }

    /// <summary>
    /// Count takes the lock while the other counters are read without it, so the line may mix
    /// values from different moments.
    /// </summary>
    public string Describe() =>
        "count=" + Count + " enqueued=" + Enqueued + " replaced=" + DuplicatedReplaced + " overflow=" + OverflowIgnored +
        " approved=" + Approved + " rejected=" + Rejected + " held=" + Held;

    private readonly object m_gate = new object();
    private readonly List<HostRequestEntry> m_entries = new List<HostRequestEntry>();
    private long m_nextId = 1;
}
