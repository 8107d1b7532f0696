/*
 * Holds bounded, counter-instrumented buffers that relay sounds from host to remote clients and
 * suppress duplicate playback. HostSlotSuppressionLedger pairs each handed-off player-scoped entry
 * with a later capture by index and clip. HostSoundRelayScheduler keeps one journal of sounds and
 * a sequence cursor per client. SyncPeers creates and removes cursors, and Plan trims the journal
 * and then builds distance- and rate-limited batches per client. HostSoundCoveredLedger and
 * ClientLocalSoundLedger suppress sounds by name within a time window, and HostSoundCaptureRing
 * buffers captured clips in FIFO order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Engine;
namespace LanriZo.Net
{
/// <summary>
/// Host side suppression evidence for player-scoped sounds.
///
/// <para>Every player-scoped command that is handed off puts one entry here. The capture
/// router later consults this FIFO only for the exact sequence and clip-shaped handoff. An
/// entry with an older index or a mismatching clip is not consumption: it is dropped and
/// counted as stale.</para>
/// </summary>
public sealed class HostSlotSuppressionLedger
{
/// <summary>
/// One handoff record: the entry to match, the caller's index used for ordering, and the slot that
/// a successful consume hands back.
/// </summary>
struct Item
{
public RemoteSoundQueueEntry Entry;
public int Index;
public int Slot;
}

/// <summary>
/// Circular buffer: live items sit at m_head through m_head+m_count-1, wrapping modulo the array
/// length.
/// </summary>
readonly Item[] m_items;
int m_head;
int m_count;

public HostSlotSuppressionLedger(int capacity = 512)
{
if (capacity <= 0) throw new ArgumentOutOfRangeException("capacity");
m_items = new Item[capacity];
}

public long Added { get; private set; }
public long Consumed { get; private set; }
public long Overflow { get; private set; }
public long Cleared { get; private set; }
public long Stale { get; private set; }
public int Count { get { return m_count; } }

/// <summary>
/// When the ring is full, the oldest item is dropped by advancing the head and is counted in
/// Overflow. The new item then lands in the freed position, so Add always succeeds; e.g. capacity
/// 4, head 3, count 4 becomes head 0, count 3, tail 3.
/// </summary>
public bool Add(in RemoteSoundQueueEntry entry, int index, int slot)
{
if (m_count >= m_items.Length)
{
m_head = m_head + 1;
if (m_head >= m_items.Length) m_head = 0;
m_count--;
Overflow = Overflow + 1L;
}

// Wraps the tail without a modulo: head 3, count 2, capacity 4 gives 5, then 1.
int tail = m_head + m_count;
if (tail >= m_items.Length) tail -= m_items.Length;
m_items[tail] = new Item
{
Entry = entry,
Index = index,
Slot = slot,
};
m_count++;
Added = Added + 1L;
return true;
}

/// <summary>
/// Head items with a smaller index are popped as stale. A head item with a larger index stops the
/// search without being popped, so a later query can still find it. For example, with queued
/// indices 3 and 5, a query for 4 drops 3 and returns false, leaving 5 in place.
/// </summary>
public bool TryConsume(in RemoteSoundQueueEntry entry, int index, out int slot)
{
slot = 0;
while (m_count > 0)
{
Item candidate = m_items[m_head];
if (candidate.Index > index) return false;
if (candidate.Index < index)
{
Pop();
Stale = Stale + 1L;
continue;
}

// A same-index item whose clip differs is dropped and the loop continues, so a matching item
// queued behind it can still be consumed.
if (!candidate.Entry.SameAs(in entry))
{
Pop();
Stale = Stale + 1L;
continue;
}

// The slot is only set on a match; every false return leaves it at 0.
slot = candidate.Slot;
Pop();
Consumed = Consumed + 1L;
return true;
}
return false;
}

/// <summary>
/// Only head and count are reset, leaving old items in the array. The removed count goes into
/// Cleared, and the other counters are untouched.
/// </summary>
public int Clear()
{
int removed = m_count;
m_head = 0;
m_count = 0;
Cleared = Cleared + removed;
return removed;
}

/// <summary>
/// Advances past the head item without clearing its storage; callers only invoke it while m_count
/// &gt; 0.
/// </summary>
void Pop()
{
m_head = m_head + 1;
if (m_head >= m_items.Length) m_head = 0;
m_count--;
}
}

/// <summary>A disposable plan for one peer. It is never the dequeue cursor.</summary>
public readonly struct HostSoundPeerBatch
{
/// <summary>
/// The four-argument form leaves both slot counts at zero.
/// </summary>
public HostSoundPeerBatch(int clientId, RemoteSoundClipData[] sounds,
    int skippedDistance, int skippedRate)
    : this(clientId, sounds, skippedDistance, skippedRate, 0, 0)
{
}

public HostSoundPeerBatch(int clientId, RemoteSoundClipData[] sounds,
    int skippedDistance, int skippedRate, int slotSkippedDistance, int slotSounds)
{
ClientId = clientId;
// A null array becomes an empty array, so Sounds is never null.
Sounds = sounds ?? Array.Empty<RemoteSoundClipData>();
SkippedDistance = skippedDistance;
SkippedRate = skippedRate;
SlotSkippedDistance = slotSkippedDistance;
SlotSounds = slotSounds;
}

public int ClientId { get; }
public RemoteSoundClipData[] Sounds { get; }
public int SkippedDistance { get; }
public int SkippedRate { get; }
public int SlotSkippedDistance { get; }
public int SlotSounds { get; }
}

/// <summary>
/// Host source sequence journal with an independent cursor per remote client.
///
/// <para>This type keeps one source entry until every connected recipient has had a distance
/// and rate decision, while still bounding memory against a stuck client. A distant peer gets
/// a distance skip, not a source loss.</para>
/// </summary>
public sealed class HostSoundRelayScheduler
{
/// <summary>
/// PendingLimit bounds live journal entries, and LifetimeMs is the age at which Trim expires an
/// entry that some client has not yet passed.
/// </summary>
const int PendingLimit = 256;
const long LifetimeMs = 2000L;
const int MaxSoundsPerMessage = 16;
const int MaxSoundsPerSecond = 30;

/// <summary>
/// NextSequence is the first sequence not yet decided for this client. RateBlockedCountedThrough is
/// the highest sequence already counted as rate-skipped, which keeps repeated calls from counting a
/// sound twice.
/// </summary>
sealed class PeerState
{
public long NextSequence;
public long RateBlockedCountedThrough;
public readonly RemoteSoundRateLimiter Rate = new RemoteSoundRateLimiter(MaxSoundsPerSecond);
}

struct PendingSound
{
public long Sequence;
public long EnqueuedMs;
public RemoteSoundClipData Clip;
}

/// <summary>
/// Entries before m_head are finished but stay until compaction; sequences rise by one per Enqueue,
/// starting at 1.
/// </summary>
readonly List<PendingSound> m_pending = new List<PendingSound>(PendingLimit + 16);
readonly Dictionary<int, PeerState> m_peers = new Dictionary<int, PeerState>();
/// <summary>
/// Scratch set reused by SyncPeers to drop duplicate ids in one snapshot.
/// </summary>
readonly HashSet<int> m_seenPeers = new HashSet<int>();
int m_head;
long m_nextSequence = 1L;

public long Enqueued { get; private set; }
public long CapDropped { get; private set; }
public long Expired { get; private set; }
public long DroppedNoPeers { get; private set; }
public long SkippedDistance { get; private set; }
public long SkippedRate { get; private set; }
public long SentMessages { get; private set; }
public long SentSounds { get; private set; }
public long Reconnects { get; private set; }
public int PendingCount { get { return m_pending.Count - m_head; } }
public int PendingCapacity { get { return PendingLimit; } }
public long NextSequence { get { return m_nextSequence; } }

/// <summary>
/// At the limit, the oldest entry is dropped first and counted in CapDropped, so Enqueue always
/// returns true.
/// </summary>
public bool Enqueue(in RemoteSoundClipData clip, long nowMs)
{
if (m_pending.Count - m_head >= PendingLimit)
{
DropOldest();
CapDropped = CapDropped + 1L;
}

var item = new PendingSound
{
Sequence = m_nextSequence,
EnqueuedMs = nowMs,
Clip = clip,
};
m_nextSequence = m_nextSequence + 1L;
m_pending.Add(item);
Enqueued = Enqueued + 1L;
return true;
}

/// <summary>
/// Any client whose cursor still points at or before the dropped sequence is moved past it.
/// </summary>
void DropOldest()
{
if (m_head >= m_pending.Count) return;
long dropped = m_pending[m_head].Sequence;
m_head = m_head + 1;
AdvanceAllPeersPast(dropped);
CompactIfNeeded();
}

/// <summary>
/// Only moves cursors forward: cursor 7 with sequence 9 becomes 10, while cursor 12 is unchanged.
/// </summary>
void AdvanceAllPeersPast(long sequence)
{
foreach (KeyValuePair<int, PeerState> item in m_peers)
{
if (item.Value.NextSequence <= sequence) item.Value.NextSequence = sequence + 1L;
}
}

/// <summary>
/// Compacts only when the dead prefix reaches PendingLimit and is at least half the list. Head 256
/// with 400 entries compacts (512 &gt;= 400), but head 256 with 600 entries does not.
/// </summary>
void CompactIfNeeded()
{
if (m_head < PendingLimit || (m_head * 2) < m_pending.Count) return;
m_pending.RemoveRange(0, m_head);
m_head = 0;
}

/// <summary>
/// Synchronise the live remote snapshot. A new client starts at the next unseen source;
/// clients missing from the snapshot are forgotten.
/// </summary>
public void SyncPeers(IReadOnlyList<RemoteSoundPeer> peers)
{
// Ids of zero or less and repeated ids are ignored. Known clients keep their cursors, and each
// newly added id starts at m_nextSequence, so it never gets sounds queued before it appeared.
m_seenPeers.Clear();
int count = peers != null ? peers.Count : 0;
for (int i = 0; i < count; i++)
{
int id = peers[i].ClientId;
if (id <= 0 || !m_seenPeers.Add(id)) continue;
if (m_peers.ContainsKey(id)) continue;
m_peers.Add(id, new PeerState { NextSequence = m_nextSequence });
Reconnects = Reconnects + 1L;
}

// Removal is deferred to a second list because changing the dictionary while enumerating it
// throws.
List<int> gone = new List<int>();
foreach (KeyValuePair<int, PeerState> item in m_peers)
{
if (!m_seenPeers.Contains(item.Key)) gone.Add(item.Key);
}
for (int i = 0; i < gone.Count; i++) m_peers.Remove(gone[i]);
}

/// <summary>
/// With no clients, it returns the next sequence, which treats every pending entry as read.
/// </summary>
long MinimumCursor()
{
if (m_peers.Count == 0) return m_nextSequence;
long minimum = long.MaxValue;
foreach (KeyValuePair<int, PeerState> item in m_peers)
{
if (item.Value.NextSequence < minimum) minimum = item.Value.NextSequence;
}
return minimum;
}

/// <summary>
/// Frees entries every client has read and expires aged ones. When no client remains, no
/// recipient can ever receive the pending entries and they are freed.
/// </summary>
public void Trim(long nowMs)
{
// With no clients left, every pending entry is discarded at once and counted in DroppedNoPeers.
if (m_peers.Count == 0)
{
int remaining = m_pending.Count - m_head;
if (remaining <= 0) return;
DroppedNoPeers = DroppedNoPeers + remaining;
m_head = m_pending.Count;
CompactIfNeeded();
return;
}

// Frees head entries that every cursor has passed or that are at least LifetimeMs old. It stops at
// the first entry that is neither, so later entries wait behind it.
long minimum = MinimumCursor();
while (m_head < m_pending.Count)
{
PendingSound head = m_pending[m_head];
bool allRead = head.Sequence < minimum;
bool aged = nowMs - head.EnqueuedMs >= LifetimeMs;
if (!allRead && !aged) break;
// Example: cursors 5 and 9, head sequence 6 enqueued at 1000, now 3000. It is aged (2000 >= 2000)
// but not all read (6 >= 5), so it counts as Expired and cursor 5 moves to 7.
if (aged && !allRead)
{
Expired = Expired + 1L;
AdvanceAllPeersPast(head.Sequence);
}
m_head = m_head + 1;
}
CompactIfNeeded();
}

/// <summary>
/// Produce one immutable distance/rate batch per remote client. Distance and rate failures
/// advance only that client's cursor, so another client can still receive the same source.
/// The method clears and refills <paramref name="output"/>.
/// </summary>
public int Plan(IReadOnlyList<RemoteSoundPeer> peers, long nowMs, float earshot, List<HostSoundPeerBatch> output)
{
if (output == null) throw new ArgumentNullException("output");
output.Clear();
// Trimming first keeps expired entries out of the batches.
Trim(nowMs);

int count = peers != null ? peers.Count : 0;
float earshotSq = earshot * earshot;
for (int index = 0; index < count; index++)
{
RemoteSoundPeer peer = peers[index];
// Clients without a position, or not yet added by SyncPeers, get no batch and keep their cursor.
if (peer.ClientId <= 0 || !peer.HasPosition) continue;
PeerState state;
if (!m_peers.TryGetValue(peer.ClientId, out state)) continue;

// With the rate budget used up, unsent in-range sounds are counted once as rate-skipped and an
// empty batch is emitted. The cursor does not move.
int remainingRate = state.Rate.Remaining(nowMs);
if (remainingRate <= 0)
{
int blocked = CountNewlyBlocked(state, peer.Position, earshotSq);
SkippedRate = SkippedRate + blocked;
output.Add(new HostSoundPeerBatch(
    peer.ClientId, Array.Empty<RemoteSoundClipData>(), 0, blocked));
continue;
}

// Batch size is the smaller of the rate budget and 16: a budget of 10 gives 10, and 40 gives 16.
int maximum = remainingRate < MaxSoundsPerMessage
    ? remainingRate : MaxSoundsPerMessage;
List<RemoteSoundClipData> batch = new List<RemoteSoundClipData>(maximum);
int distanceSkipped = 0;
int slotSkippedDistance = 0;
int slotSounds = 0;
// Out-of-earshot sounds advance the cursor as distance skips, and in-range sounds are added and
// also advance it. Distances are compared squared, which avoids a square root.
for (int i = m_head; i < m_pending.Count; i++)
{
    PendingSound sound = m_pending[i];
    if (sound.Sequence < state.NextSequence) continue;
    // Breaking here leaves the cursor on the first unsent sound, so the next Plan resumes there.
    if (batch.Count >= maximum) break;

    if ((sound.Clip.Position - peer.Position).LengthSquared() > earshotSq)
    {
        state.NextSequence = sound.Sequence + 1L;
        distanceSkipped = distanceSkipped + 1;
        if (sound.Clip.Attenuation == RemoteSoundAttenuation.SlotSource)
            slotSkippedDistance = slotSkippedDistance + 1;
        continue;
    }

    batch.Add(sound.Clip);
    if (sound.Clip.Attenuation == RemoteSoundAttenuation.SlotSource)
        slotSounds = slotSounds + 1;
    state.NextSequence = sound.Sequence + 1L;
}

SkippedDistance = SkippedDistance + distanceSkipped;
// With nothing to send, a batch appears only when something was distance-skipped; otherwise this
// client gets no entry.
if (batch.Count == 0)
{
    if (distanceSkipped > 0)
        output.Add(new HostSoundPeerBatch(
            peer.ClientId, Array.Empty<RemoteSoundClipData>(),
            distanceSkipped, 0, slotSkippedDistance, 0));
    continue;
}

// The loop has already moved the cursor past the collected sounds, so the blocked count covers
// only in-range sounds from the cursor onward.
if (!state.Rate.TryAccept(nowMs, batch.Count))
{
    int blocked = CountNewlyBlocked(state, peer.Position, earshotSq);
    SkippedRate = SkippedRate + blocked;
    output.Add(new HostSoundPeerBatch(
        peer.ClientId, Array.Empty<RemoteSoundClipData>(),
        distanceSkipped, blocked, slotSkippedDistance, 0));
    continue;
}

// Leftover in-range sounds count as rate-skipped only when the rate budget, not the 16-per-message
// cap, limited the batch. A budget of 10 counts them; a budget of 40 does not.
int rateSkipped = maximum == remainingRate
    ? CountNewlyBlocked(state, peer.Position, earshotSq)
    : 0;
SkippedRate = SkippedRate + rateSkipped;
SentMessages = SentMessages + 1L;
SentSounds = SentSounds + batch.Count;
output.Add(new HostSoundPeerBatch(
    peer.ClientId, batch.ToArray(),
    distanceSkipped, rateSkipped, slotSkippedDistance, slotSounds));
}
return output.Count;
}

/// <summary>
/// Counts in-range sounds at or after the cursor that lie above the high-water mark, then raises
/// the mark. With cursor 5, mark 7 and in-range sounds 5 to 9, it counts 8 and 9 and sets the mark
/// to 9.
/// </summary>
int CountNewlyBlocked(PeerState state, Vector3 peerPosition, float earshotSq)
{
int count = 0;
long throughSequence = state.RateBlockedCountedThrough;
for (int i = m_head; i < m_pending.Count; i++)
{
    PendingSound sound = m_pending[i];
    if (sound.Sequence < state.NextSequence) continue;
    if (sound.Sequence <= state.RateBlockedCountedThrough) continue;
    if ((sound.Clip.Position - peerPosition).LengthSquared() > earshotSq) continue;
    count = count + 1;
    if (sound.Sequence > throughSequence) throughSequence = sound.Sequence;
}
state.RateBlockedCountedThrough = throughSequence;
return count;
}

/// <summary>
/// Resets the journal, all cursors and the sequence to 1, but not the statistics. Clients must be
/// synced again before Plan emits batches.
/// </summary>
public void Clear()
{
m_pending.Clear();
m_head = 0;
m_peers.Clear();
m_seenPeers.Clear();
m_nextSequence = 1L;
}
}

/// <summary>
/// Bounded, expiring record of sounds already routed locally, matched by name (exact or
/// prefix) and by volume within a tolerance. Each entry suppresses up to its count of
/// matching sounds; unused entries expire after their lifetime.
/// </summary>
public sealed class HostSoundCoveredLedger
{
/// <summary>
/// Remaining is how many more matching sounds this entry may suppress, and Used marks the slot as
/// occupied.
/// </summary>
struct Entry
{
public string Name;
public bool Prefix;
public float Volume;
public float VolumeTolerance;
public int Remaining;
public long ExpireMs;
public bool Used;
}

readonly Entry[] m_entries = new Entry[256];

public long Added { get; private set; }
public long Suppressed { get; private set; }
public long ExpiredUnused { get; private set; }
public long Overflow { get; private set; }

/// <summary>
/// Empty names and non-positive counts are ignored. A NaN or negative tolerance becomes 0, because
/// !(NaN &gt;= 0) is true. Added grows by count, not by one.
/// </summary>
public void Add(string name, bool prefix, float volume, float tolerance, int count,
    long nowMs, int ttlMs = 1500)
{
if (string.IsNullOrEmpty(name) || count <= 0) return;
if (!(tolerance >= 0f)) tolerance = 0f;
int target = -1;
for (int i = 0; i < m_entries.Length; i++)
{
    if (!m_entries[i].Used)
    {
        target = i;
        break;
    }
}
// With every slot occupied, the entry with the smallest ExpireMs is overwritten and Overflow
// counted. Its unused count is not added to ExpiredUnused.
if (target < 0)
{
    long oldest = long.MaxValue;
    for (int i = 0; i < m_entries.Length; i++)
    {
        if (m_entries[i].ExpireMs < oldest)
        {
            oldest = m_entries[i].ExpireMs;
            target = i;
        }
    }
    Overflow = Overflow + 1L;
}

m_entries[target] = new Entry
{
    Name = name,
    Prefix = prefix,
    Volume = volume,
    VolumeTolerance = tolerance,
    Remaining = count,
    ExpireMs = nowMs + ttlMs,
    Used = true,
};
Added = Added + count;
}

/// <summary>
/// The first live matching slot in array order wins. Slots past their expiry are skipped but only
/// cleared by Expire.
/// </summary>
public bool TryConsume(string name, float volume, long nowMs)
{
if (string.IsNullOrEmpty(name)) return false;
for (int i = 0; i < m_entries.Length; i++)
{
    ref Entry entry = ref m_entries[i];
    if (!entry.Used || entry.Remaining <= 0 || entry.ExpireMs <= nowMs) continue;
    bool match = entry.Prefix
        ? name.StartsWith(entry.Name, StringComparison.Ordinal)
        : string.Equals(name, entry.Name, StringComparison.Ordinal);
    if (!match) continue;
    // The tolerance is inclusive: entry volume 1, tolerance 0.5 accepts a volume of 0.5.
    if (Math.Abs(volume - entry.Volume) > entry.VolumeTolerance) continue;
    // Using the last allowed match frees the slot for Add.
    entry.Remaining--;
    if (entry.Remaining <= 0) entry.Used = false;
    Suppressed = Suppressed + 1L;
    return true;
}
return false;
}

/// <summary>
/// An entry added at 1000 with the default 1500 ms lifetime expires at 2500, including on a call
/// made exactly at 2500. Its leftover count goes into ExpiredUnused.
/// </summary>
public int Expire(long nowMs)
{
int removed = 0;
for (int i = 0; i < m_entries.Length; i++)
{
    ref Entry entry = ref m_entries[i];
    if (!entry.Used || entry.ExpireMs > nowMs) continue;
    removed += entry.Remaining;
    entry = default(Entry);
}
ExpiredUnused += removed;
return removed;
}

public void Reset()
{
// Unlike the other types' Clear methods, this also zeroes every counter.
for (int i = 0; i < m_entries.Length; i++) m_entries[i] = default(Entry);
Added = 0L;
Suppressed = 0L;
ExpiredUnused = 0L;
Overflow = 0L;
}
}

/// <summary>
/// Client-side record of sounds already played locally. A matching networked copy that
/// arrives within the time window can be skipped once; older records expire.
/// </summary>
public sealed class ClientLocalSoundLedger
{
struct Entry
{
public string Name;
public long TimeMs;
public bool Used;
}

/// <summary>
/// Record writes round-robin, so the 65th record overwrites the oldest slot whether or not it was
/// consumed.
/// </summary>
readonly Entry[] m_entries = new Entry[Capacity];
int m_next;

public const int Capacity = 64;
public long Recorded { get; private set; }
public long Consumed { get; private set; }
public long Expired { get; private set; }

public void Record(string name, long nowMs)
{
if (string.IsNullOrEmpty(name)) return;
m_entries[m_next] = new Entry { Name = name, TimeMs = nowMs, Used = true };
m_next++;
if (m_next >= Capacity) m_next = 0;
Recorded = Recorded + 1L;
}

/// <summary>
/// Expires stale entries as it scans and stops at the first name match, so later slots are not
/// checked in that call. With a record at 1000 and a window of 400, a query at 1400 matches but one
/// at 1401 expires it.
/// </summary>
public bool TryConsume(string name, long nowMs, long windowMs)
{
if (string.IsNullOrEmpty(name)) return false;
for (int i = 0; i < Capacity; i++)
{
    ref Entry entry = ref m_entries[i];
    if (!entry.Used) continue;
    if (nowMs - entry.TimeMs > windowMs)
    {
        entry.Used = false;
        Expired = Expired + 1L;
        continue;
    }
    if (!string.Equals(entry.Name, name, StringComparison.Ordinal)) continue;
    entry.Used = false;
    Consumed = Consumed + 1L;
    return true;
}
return false;
}

/// <summary>
/// Same age test as TryConsume; entries exactly windowMs old survive.
/// </summary>
public int Expire(long nowMs, long windowMs = 400L)
{
int removed = 0;
for (int i = 0; i < Capacity; i++)
{
    ref Entry entry = ref m_entries[i];
    if (!entry.Used || nowMs - entry.TimeMs <= windowMs) continue;
    entry.Used = false;
    removed++;
}
Expired = Expired + removed;
return removed;
}

/// <summary>
/// Clears slots, the write position and all counters.
/// </summary>
public void Reset()
{
for (int i = 0; i < Capacity; i++) m_entries[i] = default(Entry);
m_next = 0;
Recorded = 0L;
Consumed = 0L;
Expired = 0L;
}
}

/// <summary>
/// Bounded FIFO of captured sound clips. When full, the oldest clip is dropped and counted.
/// </summary>
public sealed class HostSoundCaptureRing
{
/// <summary>
/// Same head-and-count ring layout as HostSlotSuppressionLedger.
/// </summary>
readonly RemoteSoundClipData[] m_items;
int m_head;
int m_count;

public HostSoundCaptureRing(int capacity)
{
if (capacity <= 0) throw new ArgumentOutOfRangeException("capacity");
m_items = new RemoteSoundClipData[capacity];
}

public int Capacity { get { return m_items.Length; } }
public int Count { get { return m_count; } }
public long Captured { get; private set; }
public long DroppedCap { get; private set; }

/// <summary>
/// When full, the oldest clip is overwritten and counted in DroppedCap, so TryAdd always returns
/// true.
/// </summary>
public bool TryAdd(in RemoteSoundClipData clip)
{
if (m_count >= m_items.Length)
{
m_head = m_head + 1;
if (m_head >= m_items.Length) m_head = 0;
m_count--;
DroppedCap = DroppedCap + 1L;
}
int tail = m_head + m_count;
if (tail >= m_items.Length) tail -= m_items.Length;
m_items[tail] = clip;
m_count++;
Captured = Captured + 1L;
return true;
}

/// <summary>
/// A max of zero or less drains everything. Clips are appended in FIFO order, and the return value
/// is how many were moved.
/// </summary>
public int DrainTo(List<RemoteSoundClipData> target, int max)
{
if (target == null) throw new ArgumentNullException("target");
if (max <= 0) max = int.MaxValue;
int drained = 0;
while (m_count > 0 && drained < max)
{
target.Add(m_items[m_head]);
m_head = m_head + 1;
if (m_head >= m_items.Length) m_head = 0;
m_count--;
drained++;
}
return drained;
}

/// <summary>
/// Resets positions only; the counters and the old array contents stay.
/// </summary>
public void Clear()
{
m_head = 0;
m_count = 0;
}
}
}
