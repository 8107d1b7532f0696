/*
 * Keeps a ledger of temporary single-chunk loads asked of an ITerrainWorld for chunks that lack
 * contents. Request creates a Queued entry and issues it at once if there is room under MaxActive;
 * otherwise it waits. Each Tick then moves entries from Queued to Active to Served. Queued entries
 * are dispatched round-robin across per-owner queues, and active ones are reissued on exponential
 * backoff; those that run out of attempts or time are dropped into a cooldown. Served entries keep
 * their engine slot through a hold window. Drop only flags entries, Compact removes them after
 * enumeration, and log lines pile up until DrainLines takes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanriZo.Terrain
{
	/// <summary>
	/// 临时单块加载台账：为点名的未到位区块发起引擎的单块加载，按身份轮询限量发出、退避重试，
	/// 内容到位后进保留期再撤掉临时位置；超时或引擎拒绝时明确放弃这一轮并进入冷却。
	/// </summary>
	public sealed class OnDemandChunkLoads
	{
		/// <summary>
		/// Queue and ring key for entries requested with a null or empty owner; AddOwner never
		/// stores it in Owners, so it only appears as a QueueOwner.
		/// </summary>
		private const string NoOwner = "";
		private readonly ITerrainWorld m_world;
		private readonly OnDemandLoadOptions m_options;
		/// <summary>
		/// Every tracked chunk in any state; entries flagged Removed stay here until Compact runs,
		/// so Pending can include them mid-Tick.
		/// </summary>
		private readonly Dictionary<ChunkKey, Entry> m_entries = new Dictionary<ChunkKey, Entry>();
		/// <summary>
		/// Per-owner FIFO of keys waiting for dispatch; it may hold stale keys (promoted, removed
		/// or re-queued under another owner) that DispatchQueued skips.
		/// </summary>
		private readonly Dictionary<string, Queue<ChunkKey>> m_ownerQueues =
			new Dictionary<string, Queue<ChunkKey>>(StringComparer.Ordinal);
		/// <summary>
		/// Round-robin order of owners that have queues; m_ringIndex is the owner served next.
		/// </summary>
		private readonly List<string> m_ring = new List<string>(8);
		private int m_ringIndex;
		/// <summary>
		/// Key to the time until which Request refuses it; expired items go lazily on the next
		/// Request or in PruneCooldowns.
		/// </summary>
		private readonly Dictionary<ChunkKey, long> m_cooldowns = new Dictionary<ChunkKey, long>();
		/// <summary>
		/// Number of live Queued entries, kept in step by Request, Promote, MarkServed, Drop and
		/// RequeueAfterContentLoss.
		/// </summary>
		private int m_queuedCount;

		/// <summary>
		/// Per-tick scratch for the timeout log line and the served keys in the summary; Tick
		/// clears them first.
		/// </summary>
		private readonly List<ChunkKey> m_timedOutKeys = new List<ChunkKey>(8);
		private readonly List<string> m_timedOutReasons = new List<string>(8);
		private readonly List<ChunkKey> m_servedKeys = new List<ChunkKey>(8);
		/// <summary>
		/// Unlike the timeout lists, these build up across ticks until FlushRejectLine writes them,
		/// capped at MaxKeysPerLog keys and four reasons.
		/// </summary>
		private readonly List<ChunkKey> m_rejectKeys = new List<ChunkKey>(8);
		private readonly List<string> m_rejectReasons = new List<string>(4);
		private readonly List<string> m_pendingKeys = new List<string>(8);
		private readonly List<ChunkKey> m_expired = new List<ChunkKey>(8);

		private readonly List<ChunkKey> m_dead = new List<ChunkKey>(8);
		/// <summary>
		/// Outgoing log lines, capped at eight by Append until DrainLines empties them.
		/// </summary>
		private readonly List<string> m_lines = new List<string>(4);
		private readonly Dictionary<string, int> m_queueOwnerCounts =
			new Dictionary<string, int>(StringComparer.Ordinal);
		/// <summary>
		/// Baselines MaybeSummary compares against so each summary reports deltas since the
		/// previous one.
		/// </summary>
		private long m_lastSummaryMs;
		private long m_lastRejectLogMs;
		private long m_rejectedSinceLog;
		private long m_rejectedCapSinceLog;
		private long m_rejectedCooldownSinceLog;
		private long m_rejectedEngineSinceLog;
		private long m_lastSummaryRequests;
		private long m_lastSummaryServed;
		private long m_lastSummaryTimeouts;
		private long m_lastSummaryRejected;
		private long m_lastSummaryDeferred;
		private long m_lastSummaryUnderPressure;

		/// <summary>
		/// Normalizes the options object in place, so a caller's instance is changed. For example,
		/// MaxActive 4 with MaxPending 2 becomes MaxPending 4, so the ledger can always hold every
		/// active slot.
		/// </summary>
		public OnDemandChunkLoads(ITerrainWorld world, OnDemandLoadOptions options = null)
		{
			if (world == null)
			{
				throw new ArgumentNullException("world");
			}
			m_world = world;
			m_options = options ?? new OnDemandLoadOptions();
			if (m_options.MaxPending < 1) { m_options.MaxPending = 1; }
			if (m_options.MaxActive < 1) { m_options.MaxActive = 1; }
			if (m_options.MaxPending < m_options.MaxActive) { m_options.MaxPending = m_options.MaxActive; }
			if (m_options.RequestsPerTick < 1) { m_options.RequestsPerTick = 1; }
			if (m_options.MaxAttempts < 1) { m_options.MaxAttempts = 1; }
			if (m_options.RetryBaseMs < 1) { m_options.RetryBaseMs = 1; }
			if (m_options.RetryMaxMs < m_options.RetryBaseMs) { m_options.RetryMaxMs = m_options.RetryBaseMs; }
			// Makes sure an active entry gets at least one full retry interval before the total
			// timeout can fire.
			if (m_options.TotalTimeoutMs < m_options.RetryBaseMs) { m_options.TotalTimeoutMs = m_options.RetryBaseMs; }
			if (m_options.QueueTimeoutMs < 1) { m_options.QueueTimeoutMs = 1; }
			if (m_options.CooldownMs < 0) { m_options.CooldownMs = 0; }
			if (m_options.ServedMinHoldMs < 0) { m_options.ServedMinHoldMs = 0; }
			if (m_options.ServedPressureHoldMs < 0) { m_options.ServedPressureHoldMs = 0; }
			// Keeps the holds ordered as pressure ≤ minimum ≤ maximum, which the served branch of
			// Tick relies on.
			if (m_options.ServedPressureHoldMs > m_options.ServedMinHoldMs)
			{
				m_options.ServedPressureHoldMs = m_options.ServedMinHoldMs;
			}
			if (m_options.ServedMaxHoldMs < m_options.ServedMinHoldMs)
			{
				m_options.ServedMaxHoldMs = m_options.ServedMinHoldMs;
			}
			if (m_options.LogIntervalMs < 1) { m_options.LogIntervalMs = 1; }
			if (m_options.MaxKeysPerLog < 1) { m_options.MaxKeysPerLog = 1; }
		}

		/// <summary>发起过的 per-chunk 按需加载请求累计。</summary>
		public long Requests { get; private set; }

		/// <summary>覆盖到的区块口径累计（每块只计一次）。</summary>
		public long Chunks { get; private set; }

		/// <summary>引擎确认内容到位（进保留期）累计。</summary>
		public long Served { get; private set; }

		/// <summary>超出明确上限（排队超时 / 重试次数 / 总等待 / 引擎拒绝）累计。</summary>
		public long Timeouts { get; private set; }

		/// <summary>被拒绝的累计（台账已满 / 冷却中 / 引擎拒绝）。</summary>
		public long Rejected { get; private set; }

		/// <summary>其中：台账在册已满的累计。</summary>
		public long RejectedCap { get; private set; }

		/// <summary>其中：仍在冷却期内的累计。</summary>
		public long RejectedCooldown { get; private set; }

		/// <summary>其中：外部引擎拒绝的累计。</summary>
		public long RejectedEngine { get; private set; }

		/// <summary>撤回的已到位单块加载累计。</summary>
		public long ReleasedServed { get; private set; }

		// 排队有压力时让出已过最短保留窗口的名额（`Served` 分支）。
		public long ReleasedUnderPressure { get; private set; }

		/// <summary>排队等引擎的单块加载名额数量。</summary>
		public int Queued { get { return m_queuedCount; } }

		/// <summary>
		/// Active entries have an issued engine request without contents yet; Held entries are
		/// served ones still owning an engine slot. Both count against MaxActive.
		/// </summary>
		public int Active { get { return m_activeCount; } }
		public int Held { get { return m_heldCount; } }
		public int Pending { get { return m_entries.Count; } }
		public long Deferred { get { return m_deferred; } }
		private int m_activeCount;
		private int m_heldCount;
		private long m_deferred;

		public string Describe()
		{
			return "onDemandQueued " + Queued
				+ " · onDemandActive " + Active
				+ " · onDemandHeld " + Held
				+ " · onDemandHeldReleasedUnderPressure " + ReleasedUnderPressure
				+ " · onDemandDeferred " + Deferred
				+ " · onDemandServed " + Served
				+ " · onDemandTimeouts " + Timeouts
				+ " · onDemandRejected " + Rejected
				+ "（cap " + RejectedCap + " · cooldown " + RejectedCooldown + " · engine " + RejectedEngine
				+ "）· onDemandLoadRequests " + Requests
				+ "（区块 " + Chunks + "）· pendingOnDemand " + Pending;
		}

		/// <summary>
		/// A null target leaves the buffered lines in place for a later call.
		/// </summary>
		public void DrainLines(List<string> into)
		{
			if (into == null || m_lines.Count == 0)
			{
				return;
			}
			into.AddRange(m_lines);
			m_lines.Clear();
		}

		/// <summary>
		/// True for an entry in any state, including Served ones still in their hold window.
		/// </summary>
		public bool IsActive(ChunkKey key)
		{
			return m_entries.ContainsKey(key);
		}

		public bool InCooldown(ChunkKey key)
		{
			return m_cooldowns.ContainsKey(key);
		}

		/// <summary>
		/// Checks the ledger first, then cooldowns. A cooldown that has expired but not been pruned
		/// still reports, with 0.0s left.
		/// </summary>
		public bool TryDescribe(ChunkKey key, long nowMs, out string text)
		{
			Entry entry;
			long until;
			if (m_entries.TryGetValue(key, out entry))
			{
				string state;
				if (entry.State == EntryState.Queued)
				{
					long waited = Math.Max(0L, nowMs - entry.EnqueuedMs);
					state = "排队等待引擎槽位（已排 " + (waited / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) +
					  "s / 在册 " + m_entries.Count + " 块 / 活动 " + m_activeCount + " · 保留 " + m_heldCount +
					  " / 上限 " + m_options.MaxActive + "）";
				}
				else if (entry.State == EntryState.Active)
				{
					long waited = Math.Max(0L, nowMs - entry.FirstRequestMs);
					long next = Math.Max(0L, entry.NextRequestMs - nowMs);
					state = "已请求引擎 " + entry.Requests + " 次 / 已等 " + (waited / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) +
							"s / " + (next > 0 ? next + "ms 后重试" : "下一拍重试") + "（上限 " + m_options.MaxAttempts +
							" 次 · " + m_options.TotalTimeoutMs + "ms）";
				}
				else
				{
					state = "内容已到位，等待回收窗口";
				}
				text = "按需单块加载：" + state + " · 归属 " +
					   (entry.Owners.Count == 0 ? "none" : string.Join(",", entry.Owners));
				return true;
			}
			if (m_cooldowns.TryGetValue(key, out until))
			{
				long left = Math.Max(0L, until - nowMs);
				text = "按需单块加载已放弃这一轮" +
					   "（冷却还剩 " + (left / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "s，期间不再自动请求）";
				return true;
			}
			text = null;
			return false;
		}

		/// <summary>
		/// Returns true when the key is tracked (new or existing), and false with a reason when a
		/// cooldown, a full ledger or an engine refusal stops it. A key already tracked only gains
		/// the owner; it is never checked against cooldown or cap again.
		/// </summary>
		public bool Request(ChunkKey key, string owner, long nowMs, out string rejectedReason)
		{
			rejectedReason = null;

			Entry entry;
			if (m_entries.TryGetValue(key, out entry))
			{
				AddOwner(entry, owner);
				// An ownerless queued entry moves to the first named owner's queue; its old copy
				// in the ownerless queue becomes stale, because QueueOwner no longer matches.
				if (entry.State == EntryState.Queued && entry.QueueOwner == NoOwner && !string.IsNullOrEmpty(owner))
				{
					entry.QueueOwner = owner;
					entry.QueueEnqueued = false;
					Enqueue(entry);
				}
				return true;
			}

			long until;
			if (m_cooldowns.TryGetValue(key, out until))
			{
				if (nowMs < until)
				{
					// Rounds the remaining time up to whole seconds; 1500ms left reads as
					// (1500+999)/1000 = 2s.
					rejectedReason = "冷却中（上一轮已明确放弃，还剩 " + ((until - nowMs + 999) / 1000) + "s 才允许再次自动请求）";
					NoteRejected(key, rejectedReason, RejectKind.Cooldown);
					return false;
				}
				m_cooldowns.Remove(key);
			}

			// The cap counts queued, active and held entries alike, and a new request never evicts
			// an existing one.
			if (m_entries.Count >= m_options.MaxPending)
			{
				rejectedReason = "台账在册上限 " + m_options.MaxPending + " 已满（排队 + 活动 + 保留；不挤掉正在等待的块）";
				NoteRejected(key, rejectedReason, RejectKind.Cap);
				return false;
			}

			// The entry is queued before any issue attempt, so every later path has a consistent
			// counter and queue place to leave.
			entry = new Entry
			{
				Key = key,
				State = EntryState.Queued,
				EnqueuedMs = nowMs,
				NextRequestMs = nowMs,
				QueueOwner = string.IsNullOrEmpty(owner) ? NoOwner : owner
			};
			AddOwner(entry, owner);
			m_entries[key] = entry;
			m_queuedCount++;
			Enqueue(entry);

			// Contents already present: it stays Queued without a slot, and the next Tick marks it
			// served and drops it at once.
			if (m_world.HasContents(key))
			{
				CountChunk(entry);
				return true;
			}

			// No free slot: it waits for DispatchQueued, and Deferred counts it at most once.
			if (m_activeCount + m_heldCount >= m_options.MaxActive)
			{
				CountChunk(entry);
				MarkDeferred(entry);
				return true;
			}

			string issueReason;
			if (TryIssue(entry, nowMs, out issueReason))
			{
				// Its key stays in the owner queue, but after Promote the entry is no longer
				// Queued, so dispatch skips that copy.
				Promote(entry);
				CountChunk(entry);
				return true;
			}

			// A first-issue refusal removes the entry directly, since no enumeration is running
			// and no slot is held. It sets a cooldown and counts only as rejected, not as a
			// timeout.
			m_entries.Remove(key);
			m_queuedCount--;
			m_cooldowns[key] = nowMs + m_options.CooldownMs;
			rejectedReason = issueReason;
			NoteRejected(key, issueReason, RejectKind.Engine);
			return false;
		}

		/// <summary>
		/// Strips the owner from every entry and returns how many entries lost their last owner and
		/// were dropped, which releases their engine loads. Entries that never had a named owner
		/// are untouched.
		/// </summary>
		public int ReleaseOwner(string owner)
		{
			if (string.IsNullOrEmpty(owner))
			{
				return 0;
			}
			int freed = 0;
			bool any = false;
			foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
			{
				Entry entry = pair.Value;
				if (entry.Removed || !entry.Owners.Remove(owner))
				{
					continue;
				}
				if (entry.Owners.Count == 0)
				{
					Drop(entry);
					any = true;
					freed++;
					continue;
				}
				if (entry.State == EntryState.Queued && string.Equals(entry.QueueOwner, owner, StringComparison.Ordinal))
				{
					// Surviving entries queued under the leaving owner move to the earliest
					// remaining owner's queue.
					entry.QueueOwner = entry.Owners[0];
					entry.QueueEnqueued = false;
					Enqueue(entry);
				}
			}
			Queue<ChunkKey> queue;
			if (m_ownerQueues.TryGetValue(owner, out queue))
			{
				queue.Clear();
				m_ownerQueues.Remove(owner);
			}
			m_ring.Remove(owner);
			if (m_ringIndex >= m_ring.Count)
			{
				m_ringIndex = 0;
			}
			if (any)
			{
				Compact();
			}
			return freed;
		}

		/// <summary>
		/// Drops every live entry, releasing its engine load, then resets queues, cooldowns and
		/// state counters. Cumulative statistics and pending log text are kept. Returns the number
		/// dropped.
		/// </summary>
		public int Clear()
		{
			int released = 0;
			foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
			{
				Entry entry = pair.Value;
				if (entry.Removed)
				{
					continue;
				}
				Drop(entry);
				released++;
			}
			m_entries.Clear();
			m_cooldowns.Clear();
			m_ownerQueues.Clear();
			m_ring.Clear();
			m_ringIndex = 0;
			m_queuedCount = 0;
			m_activeCount = 0;
			m_heldCount = 0;
			return released;
		}

		/// <summary>
		/// Order matters. First one scan settles served, finished and expired entries. Next,
		/// dispatch fills the slots that freed up, and active entries whose backoff has passed are
		/// retried. Last come compaction, cooldown pruning and logging. served and timedOut may be
		/// null; otherwise they are cleared and receive this tick's keys.
		/// </summary>
		public void Tick(
			long nowMs,
			Func<ChunkKey, bool> stillNeeded,
			List<ChunkKey> served,
			List<ChunkKey> timedOut)
		{
			served?.Clear();
			timedOut?.Clear();
			m_timedOutKeys.Clear();
			m_timedOutReasons.Clear();
			m_servedKeys.Clear();

			bool dirty = false;

			foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
			{
				Entry entry = pair.Value;
				if (entry.Removed)
				{
					dirty = true;
					continue;
				}

				if (entry.State == EntryState.Served)
				{
					if (!m_world.HasContents(entry.Key))
					{
						// Lost contents send an entry back to the queue with its owners kept,
						// rather than ending it.
						RequeueAfterContentLoss(entry, nowMs);
						continue;
					}

					// Example with min 2000, max 10000, pressure 500: held 12000 drops; held 3000
					// drops unless stillNeeded says yes; held 3000 and still needed drops if
					// anything is queued; held 300 stays. A null stillNeeded counts as not needed
					// once the minimum hold has passed.
					long held = nowMs - entry.ServedMs;
					if (held >= m_options.ServedMaxHoldMs)
					{
						Drop(entry);
						dirty = true;
						continue;
					}
					if (held >= m_options.ServedMinHoldMs)
					{
						bool stillTracked = stillNeeded != null && stillNeeded(entry.Key);
						if (!stillTracked)
						{
							Drop(entry);
							dirty = true;
							continue;
						}
					}

					if (m_queuedCount > 0 && held >= m_options.ServedPressureHoldMs)
					{
						ReleasedUnderPressure++;
						Drop(entry);
						dirty = true;
					}
					continue;
				}

				// Contents arrived for a queued or active entry; a queued one with no slot is
				// dropped right away inside MarkServed.
				if (m_world.HasContents(entry.Key))
				{
					MarkServed(entry, nowMs, served);
					dirty = true;
					continue;
				}

				if (entry.State == EntryState.Queued)
				{
					// Measured from EnqueuedMs, which a content loss resets.
					if (nowMs - entry.EnqueuedMs >= m_options.QueueTimeoutMs)
					{
						Timeout(entry, nowMs,
							"排队等引擎槽位超时（活动 " + m_activeCount + " · 保留 " + m_heldCount + " / 上限 " + m_options.MaxActive +
							"，在册 " + m_entries.Count + "）", timedOut);
						dirty = true;
					}
					continue;
				}

				// An active entry gives up when either the attempt limit has been reached and its
				// last backoff has passed, or the total wait since the first request has been reached.
				if ((entry.Requests >= m_options.MaxAttempts && nowMs >= entry.NextRequestMs) ||
					nowMs - entry.FirstRequestMs >= m_options.TotalTimeoutMs)
				{
					// Worked case with MaxAttempts 3, RetryBaseMs 500 and ticks landing on time:
					// requests at 0, 500 and 1500, the last setting NextRequestMs to 3500, so the
					// entry times out at 3500 unless TotalTimeoutMs is smaller.
					Timeout(entry, nowMs,
						"引擎请求 " + entry.Requests + " 次 / 等满 " + m_options.TotalTimeoutMs + "ms 仍未拿到内容", timedOut);
					dirty = true;
				}
			}

			int budget = m_options.RequestsPerTick;
			// Runs after the scan so that slots freed by this tick's drops can be reused at once.
			dirty |= DispatchQueued(nowMs, ref budget, served, timedOut);

			// Retries get a budget of their own; entries promoted by dispatch this tick have
			// NextRequestMs at least 1ms ahead, so they are not reissued in the same tick.
			int reissueBudget = m_options.RequestsPerTick;
			if (reissueBudget > 0)
			{
				foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
				{
					Entry entry = pair.Value;
					if (entry.Removed || entry.State != EntryState.Active)
					{
						continue;
					}
					if (nowMs < entry.NextRequestMs || entry.Requests >= m_options.MaxAttempts)
					{
						continue;
					}
					if (reissueBudget <= 0)
					{
						break;
					}
					string reason;
					if (TryIssue(entry, nowMs, out reason))
					{
						reissueBudget--;
						continue;
					}
					// A refused retry ends the round like a timeout and also counts as an engine
					// rejection.
					Timeout(entry, nowMs, "引擎拒绝：" + reason, timedOut, true);
					reissueBudget--;
					dirty = true;
				}
			}

			if (dirty)
			{
				// Removal waits until every enumeration of m_entries in this tick is done.
				Compact();
			}
			PruneCooldowns(nowMs);

			if (m_timedOutKeys.Count > 0)
			{
				AppendTimeoutLine();
			}
			FlushRejectLine(nowMs);
			MaybeSummary(nowMs);
		}

		/// <summary>
		/// Ignores null or empty owners, compares ordinally and keeps insertion order, so Owners[0]
		/// is the earliest surviving owner.
		/// </summary>
		private static void AddOwner(Entry entry, string owner)
		{
			if (string.IsNullOrEmpty(owner))
			{
				return;
			}
			for (int index = 0; index < entry.Owners.Count; index++)
			{
				if (string.Equals(entry.Owners[index], owner, StringComparison.Ordinal))
				{
					return;
				}
			}
			entry.Owners.Add(owner);
		}

		/// <summary>
		/// Does nothing if the entry already has a live copy queued. Otherwise it appends the key
		/// to its owner's queue, creating that queue and adding the owner to the end of the ring if
		/// needed.
		/// </summary>
		private void Enqueue(Entry entry)
		{
			if (entry.QueueEnqueued)
			{
				return;
			}
			string owner = entry.QueueOwner ?? NoOwner;
			Queue<ChunkKey> queue;
			if (!m_ownerQueues.TryGetValue(owner, out queue))
			{
				queue = new Queue<ChunkKey>();
				m_ownerQueues[owner] = queue;
			}
			queue.Enqueue(entry.Key);
			entry.QueueEnqueued = true;

			bool listed = false;
			for (int index = 0; index < m_ring.Count; index++)
			{
				if (string.Equals(m_ring[index], owner, StringComparison.Ordinal))
				{
					listed = true;
					break;
				}
			}
			if (!listed)
			{
				m_ring.Add(owner);
			}
		}

		/// <summary>
		/// Moves only Queued entries to Active; clearing QueueEnqueued makes any leftover queue
		/// copy stale.
		/// </summary>
		private void Promote(Entry entry)
		{
			if (entry.State != EntryState.Queued)
			{
				return;
			}
			entry.State = EntryState.Active;
			entry.QueueEnqueued = false;
			m_queuedCount--;
			m_activeCount++;
		}

		/// <summary>
		/// Counts each entry once toward Chunks; a later new entry for the same key counts again.
		/// </summary>
		private void CountChunk(Entry entry)
		{
			if (entry.CountedChunk)
			{
				return;
			}
			entry.CountedChunk = true;
			Chunks++;
		}

		private void MarkDeferred(Entry entry)
		{
			if (entry.DeferredCounted)
			{
				return;
			}
			entry.DeferredCounted = true;
			m_deferred++;
		}

		/// <summary>
		/// On success it records that the entry owns an engine slot, stamps the first request time
		/// once, counts the attempt and schedules the next retry. An empty refusal reason gets a
		/// default text.
		/// </summary>
		private bool TryIssue(Entry entry, long nowMs, out string reason)
		{
			reason = null;
			if (!m_world.TryRequestSingleChunkLoad(entry.Key, out reason))
			{
				if (string.IsNullOrEmpty(reason))
				{
					reason = "引擎没有给出原因";
				}
				return false;
			}
			entry.HasSlot = true;
			// Zero means no request yet in this round; RequeueAfterContentLoss resets it to zero.
			if (entry.FirstRequestMs == 0)
			{
				entry.FirstRequestMs = nowMs;
			}
			entry.Requests++;
			entry.NextRequestMs = nowMs + BackoffMs(entry.Requests);
			Requests++;
			return true;
		}

		/// <summary>
		/// RetryBaseMs doubled per earlier attempt, capped at RetryMaxMs, with an early return so
		/// large counts cannot overflow. Base 500, max 4000: attempts 1 to 5 give 500, 1000, 2000,
		/// 4000, 4000.
		/// </summary>
		private long BackoffMs(int attempts)
		{
			long delay = m_options.RetryBaseMs;
			for (int round = 1; round < attempts; round++)
			{
				delay *= 2;
				if (delay >= m_options.RetryMaxMs)
				{
					return m_options.RetryMaxMs;
				}
			}
			return Math.Min(delay, m_options.RetryMaxMs);
		}

		/// <summary>
		/// Leaves the queued or active count and records the served key. An entry that never held
		/// an engine slot has nothing to keep, so it is dropped now. Otherwise it becomes Held
		/// until the hold rules in Tick release it.
		/// </summary>
		private void MarkServed(Entry entry, long nowMs, List<ChunkKey> served)
		{
			if (entry.State == EntryState.Queued)
			{
				m_queuedCount--;
			}
			else if (entry.State == EntryState.Active)
			{
				m_activeCount--;
			}
			entry.State = EntryState.Served;
			entry.QueueEnqueued = false;
			entry.ServedMs = nowMs;
			Served++;
			CountChunk(entry);
			m_servedKeys.Add(entry.Key);
			served?.Add(entry.Key);
			if (entry.HasSlot)
			{
				m_heldCount++;
			}
			else
			{
				Drop(entry);
			}
		}

		/// <summary>
		/// Releases the engine slot and resets attempts, times and deferral so the entry starts a
		/// fresh round under its first owner. No cooldown is applied.
		/// </summary>
		private void RequeueAfterContentLoss(Entry entry, long nowMs)
		{
			if (entry.HasSlot)
			{
				m_world.ReleaseSingleChunkLoad(entry.Key);
				entry.HasSlot = false;
				m_heldCount--;
			}
			entry.State = EntryState.Queued;
			entry.ServedMs = 0;
			entry.FirstRequestMs = 0;
			entry.Requests = 0;
			entry.NextRequestMs = nowMs;
			entry.EnqueuedMs = nowMs;
			entry.DeferredCounted = false;
			entry.QueueOwner = entry.Owners.Count > 0 ? entry.Owners[0] : NoOwner;
			entry.QueueEnqueued = false;
			m_queuedCount++;
			Enqueue(entry);
			if (m_activeCount + m_heldCount >= m_options.MaxActive)
			{
				MarkDeferred(entry);
			}
		}

		/// <summary>
		/// Takes one key per owner per turn. The ring index advances only after a successful issue,
		/// so a stale key, a served key or a refusal retries the same owner. For example, with A
		/// holding three keys, B one and a budget of 3, the order is A1, B1, A2.
		/// </summary>
		private bool DispatchQueued(long nowMs, ref int budget, List<ChunkKey> served, List<ChunkKey> timedOut)
		{
			if (budget <= 0)
			{
				return false;
			}
			bool dirty = false;
			int spins = 0;
			// Caps the loop so that long runs of stale keys cannot spin without end.
			int maxSpins = m_ring.Count * 4 + m_entries.Count * 2 + 16;
			while (budget > 0 && m_activeCount + m_heldCount < m_options.MaxActive && m_ring.Count > 0 &&
				   spins++ < maxSpins)
			{
				if (m_ringIndex >= m_ring.Count)
				{
					m_ringIndex = 0;
				}
				string owner = m_ring[m_ringIndex];

				Queue<ChunkKey> queue;
				if (!m_ownerQueues.TryGetValue(owner, out queue) || queue.Count == 0)
				{
					// An owner with an empty or missing queue leaves the ring; the index then
					// already points at the next owner.
					m_ownerQueues.Remove(owner);
					m_ring.RemoveAt(m_ringIndex);
					if (m_ringIndex >= m_ring.Count)
					{
						m_ringIndex = 0;
					}
					continue;
				}

				ChunkKey key = queue.Dequeue();
				Entry entry;
				if (!m_entries.TryGetValue(key, out entry) || entry.Removed)
				{
					continue;
				}
				if (entry.State != EntryState.Queued || !entry.QueueEnqueued ||
					!string.Equals(entry.QueueOwner, owner, StringComparison.Ordinal))
				{
					continue;
				}
				// Cleared before the checks below, so this entry no longer has a live queue copy
				// whatever happens next.
				entry.QueueEnqueued = false;
				if (m_world.HasContents(key))
				{
					MarkServed(entry, nowMs, served);
					dirty = true;
					continue;
				}
				string reason;
				if (!TryIssue(entry, nowMs, out reason))
				{
					Timeout(entry, nowMs, "引擎拒绝：" + reason, timedOut, true);
					dirty = true;
					budget--;
					continue;
				}
				Promote(entry);
				budget--;
				m_ringIndex = (m_ringIndex + 1) % m_ring.Count;
			}
			return dirty;
		}

		/// <summary>
		/// 明确放弃这一轮：撤掉条目、计入超时并留冷却；引擎拒绝（<paramref name="engineRefusal"/>）同时计入拒绝。
		/// </summary>
		private void Timeout(Entry entry, long nowMs, string reason, List<ChunkKey> timedOut, bool engineRefusal = false)
		{
			// A dropped entry always gets a cooldown, even when the reason is a refusal rather
			// than a lapse of time.
			if (engineRefusal && !string.IsNullOrEmpty(reason))
			{
				NoteRejected(entry.Key, reason, RejectKind.Engine);
			}
			Drop(entry);
			Timeouts++;
			m_cooldowns[entry.Key] = nowMs + m_options.CooldownMs;
			m_timedOutKeys.Add(entry.Key);
			m_timedOutReasons.Add(string.IsNullOrEmpty(reason) ? "未拿到内容" : reason);
			timedOut?.Add(entry.Key);
		}

		/// <summary>
		/// Only flags the entry, leaving m_entries unchanged for callers that are enumerating it;
		/// Compact removes it later. It is idempotent, adjusts the counter for its state, releases
		/// any engine slot, and counts ReleasedServed only for served entries.
		/// </summary>
		private void Drop(Entry entry)
		{
			if (entry.Removed)
			{
				return;
			}
			entry.Removed = true;
			switch (entry.State)
			{
				case EntryState.Queued:
					m_queuedCount--;
					break;
				case EntryState.Active:
					m_activeCount--;
					break;
				case EntryState.Served:
					if (entry.HasSlot)
					{
						m_heldCount--;
					}
					break;
			}
			if (entry.HasSlot)
			{
				entry.HasSlot = false;
				m_world.ReleaseSingleChunkLoad(entry.Key);
				if (entry.State == EntryState.Served)
				{
					ReleasedServed++;
				}
			}
		}

		private void Compact()
		{
			if (m_entries.Count == 0)
			{
				return;
			}
			m_dead.Clear();
			foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
			{
				if (pair.Value.Removed)
				{
					m_dead.Add(pair.Key);
				}
			}
			for (int index = 0; index < m_dead.Count; index++)
			{
				m_entries.Remove(m_dead[index]);
			}
		}

		private void PruneCooldowns(long nowMs)
		{
			// Cooldowns are swept only once they outnumber MaxPending; smaller sets wait for
			// Request to clear each key.
			if (m_cooldowns.Count <= m_options.MaxPending)
			{
				return;
			}
			m_expired.Clear();
			foreach (KeyValuePair<ChunkKey, long> pair in m_cooldowns)
			{
				if (pair.Value <= nowMs)
				{
					m_expired.Add(pair.Key);
				}
			}
			for (int index = 0; index < m_expired.Count; index++)
			{
				m_cooldowns.Remove(m_expired[index]);
			}
		}

		/// <summary>
		/// Bumps the total, the category count and the since-log counters, and keeps up to
		/// MaxKeysPerLog distinct keys and four distinct reasons for the next reject line. Any kind
		/// that is neither Cap nor Cooldown counts as Engine.
		/// </summary>
		private void NoteRejected(ChunkKey key, string reason, RejectKind kind)
		{
			Rejected++;
			m_rejectedSinceLog++;
			switch (kind)
			{
				case RejectKind.Cap:
					RejectedCap++;
					m_rejectedCapSinceLog++;
					break;
				case RejectKind.Cooldown:
					RejectedCooldown++;
					m_rejectedCooldownSinceLog++;
					break;
				default:
					RejectedEngine++;
					m_rejectedEngineSinceLog++;
					break;
			}
			if (m_rejectKeys.Count < m_options.MaxKeysPerLog && !m_rejectKeys.Contains(key))
			{
				m_rejectKeys.Add(key);
			}
			if (!string.IsNullOrEmpty(reason) && m_rejectReasons.Count < 4 && !m_rejectReasons.Contains(reason))
			{
				m_rejectReasons.Add(reason);
			}
		}

		/// <summary>
		/// Lists at most MaxKeysPerLog keys plus a total when more timed out, shows the cooldown in
		/// whole seconds, and gives up to three distinct reasons.
		/// </summary>
		private void AppendTimeoutLine()
		{
			var sb = new StringBuilder(260);
			sb.Append("按需单块加载超时：");
			int shown = Math.Min(m_timedOutKeys.Count, m_options.MaxKeysPerLog);
			for (int i = 0; i < shown; i++)
			{
				if (i > 0)
				{
					sb.Append(' ');
				}
				sb.Append(m_timedOutKeys[i]);
			}
			if (m_timedOutKeys.Count > shown)
			{
				sb.Append(" 等 ").Append(m_timedOutKeys.Count).Append(" 块");
			}
			sb.Append(" → **明确放弃这一轮**（撤掉临时位置，")
			  .Append(m_options.CooldownMs / 1000).Append("s 内不再自动请求；这些上报的裁决不再挂着，客户端按 NotReady 退避重问）");
			sb.Append(" · 原因：");
			int reasons = 0;
			for (int i = 0; i < m_timedOutReasons.Count && reasons < 3; i++)
			{
				string reason = m_timedOutReasons[i];
				if (string.IsNullOrEmpty(reason))
				{
					continue;
				}
				bool dup = false;
				for (int j = 0; j < i; j++)
				{
					if (string.Equals(m_timedOutReasons[j], reason, StringComparison.Ordinal))
					{
						dup = true;
						break;
					}
				}
				if (dup)
				{
					continue;
				}
				if (reasons > 0)
				{
					sb.Append("；");
				}
				sb.Append(reason);
				reasons++;
			}
			if (reasons == 0)
			{
				sb.Append("(未记录)");
			}
			sb.Append(" · 累计 onDemandTimeouts ").Append(Timeouts).Append("（onDemandLoadTimeouts）· pendingOnDemand ")
			  .Append(Pending).Append(" · onDemandQueued ").Append(Queued).Append(" · onDemandActive ")
			  .Append(Active).Append(" · onDemandHeld ").Append(Held);
			Append(sb.ToString());
		}

		private void FlushRejectLine(long nowMs)
		{
			if (m_rejectedSinceLog == 0)
			{
				return;
			}
			// Rate-limited to one line per LogIntervalMs; the first line after startup is always
			// written.
			if (m_lastRejectLogMs != 0 && nowMs - m_lastRejectLogMs < m_options.LogIntervalMs)
			{
				return;
			}
			m_lastRejectLogMs = nowMs;

			var sb = new StringBuilder(260);
			sb.Append("按需单块加载被拒绝：最近 ")
			  .Append((m_options.LogIntervalMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture))
			  .Append("s 共 ").Append(m_rejectedSinceLog).Append(" 次（台账满 ").Append(m_rejectedCapSinceLog)
			  .Append(" · cooldown ").Append(m_rejectedCooldownSinceLog).Append(" · engine ")
			  .Append(m_rejectedEngineSinceLog).Append("）· 区块 ");
			if (m_rejectKeys.Count == 0)
			{
				sb.Append("(未点名)");
			}
			for (int i = 0; i < m_rejectKeys.Count; i++)
			{
				if (i > 0)
				{
					sb.Append(' ');
				}
				sb.Append(m_rejectKeys[i]);
			}
			sb.Append(" · 原因：").Append(m_rejectReasons.Count == 0 ? "(未记录)" : string.Join("；", m_rejectReasons))
			  .Append(" → 这些上报只用 NotReady 回答、**不挂待裁决**（主机明确不为它发起加载，绝不假装还会裁决）")
			  .Append(" · 累计 onDemandRejected ").Append(Rejected).Append("（onDemandLoadRejected）");
			Append(sb.ToString());

			// Resets the window counters only after the line is built, so each line covers exactly
			// the rejections since the previous one.
			m_rejectedSinceLog = 0;
			m_rejectedCapSinceLog = 0;
			m_rejectedCooldownSinceLog = 0;
			m_rejectedEngineSinceLog = 0;
			m_rejectKeys.Clear();
			m_rejectReasons.Clear();
		}

		private void MaybeSummary(long nowMs)
		{
			// No line is written when nothing has changed since the last summary, even after the
			// interval has passed.
			if (Requests == m_lastSummaryRequests && Served == m_lastSummaryServed &&
				Timeouts == m_lastSummaryTimeouts && Rejected == m_lastSummaryRejected &&
				Deferred == m_lastSummaryDeferred && ReleasedUnderPressure == m_lastSummaryUnderPressure)
			{
				return;
			}
			if (m_lastSummaryMs != 0 && nowMs - m_lastSummaryMs < m_options.LogIntervalMs)
			{
				return;
			}
			m_lastSummaryMs = nowMs;

			long reqDelta = Requests - m_lastSummaryRequests;
			long servedDelta = Served - m_lastSummaryServed;
			long timeoutDelta = Timeouts - m_lastSummaryTimeouts;
			long rejectedDelta = Rejected - m_lastSummaryRejected;
			long deferredDelta = Deferred - m_lastSummaryDeferred;
			long underPressureDelta = ReleasedUnderPressure - m_lastSummaryUnderPressure;
			m_lastSummaryRequests = Requests;
			m_lastSummaryServed = Served;
			m_lastSummaryTimeouts = Timeouts;
			m_lastSummaryRejected = Rejected;
			m_lastSummaryDeferred = Deferred;
			m_lastSummaryUnderPressure = ReleasedUnderPressure;

			var sb = new StringBuilder(300);
			sb.Append("按需单块加载：onDemandQueued ").Append(Queued).Append("（在册 ");
			sb.Append(Pending).Append(" · onDemandActive ").Append(Active).Append(" · onDemandHeld ")
			  .Append(Held).Append('）').Append(" · onDemandDeferred +").Append(deferredDelta)
			  .Append("（累计 ").Append(Deferred).Append('）');
			if (underPressureDelta > 0)
			{
				sb.Append(" · onDemandHeldReleasedUnderPressure +").Append(underPressureDelta)
				  .Append("（累计 ").Append(ReleasedUnderPressure).Append("；排队有压力时让出已过最短保留窗口的临时位置）");
			}
			sb.Append(" · onDemandServed +").Append(servedDelta).Append("（onDemandLoadServed，累计 ").Append(Served);
			// m_servedKeys holds only the current tick's served keys, not every served key in the
			// interval.
			if (m_servedKeys.Count > 0)
			{
				sb.Append("，本窗口 ");
				int shown = Math.Min(m_servedKeys.Count, m_options.MaxKeysPerLog);
				for (int i = 0; i < shown; i++)
				{
					if (i > 0)
					{
						sb.Append('/');
					}
					sb.Append(m_servedKeys[i]);
				}
				if (m_servedKeys.Count > shown)
				{
					sb.Append(" 等 ").Append(m_servedKeys.Count).Append(" 块");
				}
			}
			sb.Append('）').Append(" · onDemandTimeouts +").Append(timeoutDelta).Append("（onDemandLoadTimeouts，累计 ")
			  .Append(Timeouts).Append('）').Append(" · onDemandRejected +").Append(rejectedDelta)
			  .Append("（onDemandLoadRejected，累计 ").Append(Rejected).Append("：cap ").Append(RejectedCap)
			  .Append(" · cooldown ").Append(RejectedCooldown).Append(" · engine ").Append(RejectedEngine).Append('）')
			  .Append(" · onDemandLoadRequests +").Append(reqDelta).Append("（累计 ").Append(Requests)
			  .Append("，区块 ").Append(Chunks).Append('）').Append(" · pendingOnDemand ").Append(Pending);
			if (Queued > 0)
			{
				AppendQueueOwners(sb);
			}
			if (Pending > 0)
			{
				m_pendingKeys.Clear();
				foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
				{
					Entry entry = pair.Value;
					if (entry.Removed || entry.State == EntryState.Served)
					{
						continue;
					}
					if (m_pendingKeys.Count >= m_options.MaxKeysPerLog)
					{
						break;
					}
					m_pendingKeys.Add(pair.Key.ToString());
				}
				if (m_pendingKeys.Count > 0)
				{
					sb.Append(" · 等待中 ").Append(string.Join("/", m_pendingKeys));
				}
			}
			sb.Append("（临时单块加载位置只在等待 / 保留窗口内存在，**不动**任何角色的兴趣半径与内容距离）");
			Append(sb.ToString());
		}

		/// <summary>
		/// Counts queued entries per owner, counting an entry with several owners under each of
		/// them; order follows dictionary enumeration.
		/// </summary>
		private void AppendQueueOwners(StringBuilder builder)
		{
			m_queueOwnerCounts.Clear();
			foreach (KeyValuePair<ChunkKey, Entry> pair in m_entries)
			{
				Entry entry = pair.Value;
				if (entry.Removed || entry.State != EntryState.Queued)
				{
					continue;
				}
				if (entry.Owners.Count == 0)
				{
					AddOwnerCount(NoOwner);
					continue;
				}
				for (int index = 0; index < entry.Owners.Count; index++)
				{
					AddOwnerCount(entry.Owners[index]);
				}
			}
			if (m_queueOwnerCounts.Count == 0)
			{
				return;
			}
			builder.Append(" · 按身份排队 ");
			int shown = 0;
			foreach (KeyValuePair<string, int> pair in m_queueOwnerCounts)
			{
				if (shown >= m_options.MaxKeysPerLog)
				{
					break;
				}
				if (shown > 0)
				{
					builder.Append(" / ");
				}
				builder.Append(string.IsNullOrEmpty(pair.Key) ? "(无归属)" : pair.Key).Append(' ').Append(pair.Value);
				shown++;
			}
			if (m_queueOwnerCounts.Count > shown)
			{
				builder.Append(" 等 ").Append(m_queueOwnerCounts.Count).Append(" 个身份");
			}
		}

		private void AddOwnerCount(string owner)
		{
			string key = owner ?? NoOwner;
			int count;
			m_queueOwnerCounts.TryGetValue(key, out count);
			m_queueOwnerCounts[key] = count + 1;
		}

		private void Append(string line)
		{
			// Lines beyond eight are discarded until DrainLines empties the buffer.
			if (m_lines.Count >= 8)
			{
				return;
			}
			m_lines.Add(line);
		}


		private enum EntryState
		{
			Queued = 0,
			Active = 1,
			Served = 2
		}

		private enum RejectKind
		{
			Cap = 0,
			Cooldown = 1,
			Engine = 2
		}

		private sealed class Entry
		{
			public ChunkKey Key;
			public EntryState State;
			public long EnqueuedMs;
			public long FirstRequestMs;
			public int Requests;
			public long NextRequestMs;
			public long ServedMs;
			/// <summary>
			/// True while the engine has an accepted single-chunk load for this key that has not
			/// yet been released.
			/// </summary>
			public bool HasSlot;
			public bool CountedChunk;
			public bool DeferredCounted;
			/// <summary>
			/// True while this entry has a live copy in its QueueOwner's queue; any other copies
			/// are skipped as stale.
			/// </summary>
			public bool QueueEnqueued;
			public string QueueOwner;
			public readonly List<string> Owners = new List<string>(1);
			/// <summary>
			/// Set by Drop; the entry stays in m_entries until Compact removes it.
			/// </summary>
			public bool Removed;
		}
	}
}
