using System;
using System.Collections.Generic;
using Engine;

namespace LanriZo.Net
{
	/// <summary>
	/// 客户端侧的篝火熄灭事件排序器：乱序 / 重复的熄灭事件在这里被丢弃。
	///
	/// <para>收到服务器的 `CampfireExtinguishData` 后，按 `event_id` 去重 + `server_tick`
	/// 单调判断是否要消费：</para>
	/// <code>
	/// EventId = 0                → bad-id   （未赋号）
	/// seen(EventId)              → duplicate（同一次熄灭收两次）
	/// ServerTick &lt; last         → stale    （迟到的旧事件）
	/// ServerTick == last &amp;&amp;
	/// EventId &lt;= lastEventId  → stale    （同 tick 但 ID 倒退）
	/// </code>
	///
	/// <para>**`seen` 上限**：默认 256 个事件 ID 的滑动窗口，超出后按 FIFO 淘汰**最旧**的 ID。</para>
	///
	/// <para>**重置**：`Reset()` 清空 lastTick + lastEventId + seen —— 进世界 / 离世界时调一次（防止上一世界的
	/// id 串台）。</para>
	/// </summary>
	public sealed class CampfireExtinguishOrderer
	{
		/// <summary>
		/// Values of zero or below fall back to 256; this bounds both m_seen and m_seenOrder.
		/// </summary>
		private readonly int m_capacity;

		// lastTick 用 long.MinValue 做「还没处理过任何事件」哨兵 —— 不能用 0，0 是合法的 tick。
		private long m_lastTick = long.MinValue;
		private uint m_lastEventId;
		/// <summary>
		/// m_seen answers membership in O(1) while m_seenOrder keeps insertion order for FIFO
		/// eviction; both must always hold the same IDs.
		/// </summary>
		private readonly HashSet<uint> m_seen = new HashSet<uint>();
		private readonly Queue<uint> m_seenOrder = new Queue<uint>();

		public CampfireExtinguishOrderer(int capacity = 256)
		{
			m_capacity = capacity > 0 ? capacity : 256;
		}

		public long Accepted { get; private set; }
		public long Duplicates { get; private set; }
		public long OutOfOrder { get; private set; }
		public long Resets { get; private set; }

		public long LastTick => m_lastTick;
		public uint LastEventId => m_lastEventId;

		/// <summary>
		/// Counters other than Resets are cumulative and survive a reset.
		/// </summary>
		public void Reset()
		{
			m_seen.Clear();
			m_seenOrder.Clear();
			m_lastTick = long.MinValue;
			m_lastEventId = 0u;
			Resets++;
		}

		/// <summary>
		/// 判断本事件是否应被消费。
		/// </summary>
		public bool TryAccept(in CampfireExtinguishData data, out string reason)
		{
			// (1) 编号合法性 ------------------------------------------------
			if (data.EventId == 0u)
			{
				// Rejected without touching any counter, so bad IDs never appear in Describe().
				reason = "bad-id";
				return false;
			}

			// (2) 去重 ------------------------------------------------------
			if (m_seen.Contains(data.EventId))
			{
				Duplicates++;
				reason = "duplicate";
				return false;
			}

			// (3) 时间单调 --------------------------------------------------
			// 第一个事件（无前置状态）一律接受；后续的必须 ServerTick 严格递增，或同 tick 但 ID 递增。
			if (m_lastTick != long.MinValue)
			{
				// Only runs once a prior event exists, so the very first event is accepted at any
				// tick, including negative ones.
				if (data.ServerTick < m_lastTick)
				{
					OutOfOrder++;
					reason = "stale";
					return false;
				}

				// Same tick with a lower or equal ID is stale; e.g. last (tick 50, id 9) rejects
				// (50, 9) and (50, 4) but accepts (50, 10) and (51, 1).
				if (data.ServerTick == m_lastTick && data.EventId <= m_lastEventId)
				{
					OutOfOrder++;
					reason = "stale";
					return false;
				}
			}

			// (4) 接受 + 写入 seen 表 ---------------------------------------
			m_seen.Add(data.EventId);
			m_seenOrder.Enqueue(data.EventId);
			// Evicted IDs can be accepted again as non-duplicates if their tick still passes the
			// monotonic check.
			while (m_seenOrder.Count > m_capacity)
			{
				uint evicted = m_seenOrder.Dequeue();
				m_seen.Remove(evicted);
			}

			m_lastTick = data.ServerTick;
			m_lastEventId = data.EventId;
			Accepted++;
			reason = null;
			return true;
		}

		public string Describe() =>
			$"accepted={Accepted} duplicate={Duplicates} stale={OutOfOrder} resets={Resets}";
	}

	/// <summary>
	/// 客户端侧熄灭请求发送的限流 —— 防止每帧 Update 都发一次熄灭请求而间接 flood 服务器。
	///
	/// <para>限流是全局的：距离上次放行不足最小间隔（默认 200 ms）的请求被丢弃；时间倒退时直接放行。</para>
	/// </summary>
	public sealed class CampfireExtinguishRateLimiter
	{
		private readonly long m_minIntervalMs;

		private bool m_hasLast;
		private long m_lastMs;

		public CampfireExtinguishRateLimiter(int minIntervalMs = 200)
		{
			// Zero is kept and means every call passes; only negative values fall back to 200.
			m_minIntervalMs = minIntervalMs < 0 ? 200 : minIntervalMs;
		}

		public long Skipped { get; private set; }

		public void Reset()
		{
			m_hasLast = false;
			m_lastMs = 0;
		}

		/// <summary>
		/// 是否需要发送一次熄灭请求。
		/// <para>语义：距离上次成功发送 ≥ <see cref="m_minIntervalMs"/> 时返回 true（调用方然后发送）；
		/// 否则返回 false（调用方直接跳过）。第一次永远返回 true。</para>
		/// </summary>
		public bool TryAccept(long nowMs)
		{
			// A clock that moves backwards always passes and re-anchors m_lastMs, so a rewound
			// clock can never block sending.
			if (!m_hasLast || nowMs < m_lastMs || (nowMs - m_lastMs) >= m_minIntervalMs)
			{
				m_hasLast = true;
				m_lastMs = nowMs;
				return true;
			}
			// Rejected calls leave m_lastMs unchanged, so the interval is measured from the last
			// accepted call, not the last attempt.
			Skipped++;
			return false;
		}
	}

	/// <summary>
	/// 客户端侧篝火熄灭检测：检测本地世界里「原本是点燃篝火，现在变成熄灭篝火」的变化，
	/// 返回需要上报的 cell 列表。
	///
	/// <para>**典型流程**：
	/// <code>
	/// Begin(cells)      // 登记本窗的篝火候选 cell
	/// End(readValue)    // 重读每个 cell 的当前值 → 返回新熄灭的 cell
	/// </code>
	/// </para>
	/// </summary>
	public sealed class CampfireExtinguishDetector
	{
		/// <summary>当前窗口登记的篝火 cell 候选。</summary>
		private readonly List<Point3> m_snapshot = new List<Point3>(64);

		/// <summary>本客户端已成功发起过请求的 cell 集合 —— 防止同一熄灭被本客户端重复上报。</summary>
		private readonly HashSet<Point3> m_relayed = new HashSet<Point3>();

		/// <summary>本次 End 识别出的熄灭 cell 列表。</summary>
		private readonly List<Point3> m_batch = new List<Point3>(8);

		public long Scanned { get; private set; }
		public long Detected { get; private set; }

		/// <summary>因超出 MaxCellsPerFrame 而未登记的 cell 数（防护命中计数）。</summary>
		public long SnapshotCapHits { get; private set; }

		/// <summary>
		/// 清空全部状态：快照、已上报集合和批次。
		/// </summary>
		public void Reset()
		{
			// Clearing m_relayed also lets cells already reported be reported again.
			m_snapshot.Clear();
			m_relayed.Clear();
			m_batch.Clear();
		}

		/// <summary>
		/// 清空快照后登记本窗的篝火 cell 候选项；超过 MaxCellsPerFrame 的部分只计数不登记。
		/// </summary>
		public void Begin(IEnumerable<Point3> campfireCells)
		{
			// Every Begin discards the previous window even if End was never called.
			m_snapshot.Clear();
			if (campfireCells == null)
			{
				return;
			}
			foreach (Point3 cell in campfireCells)
			{
				// 上限主要防止异常情况下把过多 cell 塞进 snapshot。
				if (m_snapshot.Count >= CampfireExtinguishDetector.MaxCellsPerFrame)
				{
					SnapshotCapHits++;
					continue;
				}
				m_snapshot.Add(cell);
				Scanned++;
			}
		}

		/// <summary>
		/// 结束累积 → 扫描 snapshot + 识别熄灭 + 清空 snapshot，返回本窗被识别的篝火 cell 数组。
		/// <para>返回的数组是新分配的副本（方便调用方跨帧持有）。</para>
		/// </summary>
		public Point3[] End(Func<int, int, int, int> readValue)
		{
			m_batch.Clear();
			// The snapshot is not cleared on this early return, so a null readValue leaves the
			// registered cells for the next End.
			if (readValue == null || m_snapshot.Count == 0)
			{
				// snapshot 为空时调用 End 不产生任何副作用。
				return Array.Empty<Point3>();
			}

			// 对每个 cell 重读当前值。
			for (int i = 0; i < m_snapshot.Count; i++)
			{
				Point3 cell = m_snapshot[i];
				int value = readValue(cell.X, cell.Y, cell.Z);
				// A negative value leaves the cell's relayed state unchanged.
				if (value < 0)
				{
					// block 还没加载 —— 跳过。
					continue;
				}

				// 重新点燃则清掉已上报记录（下次熄灭会重新判定）。
				if (CampfirePresentationPolicy.IsBurningValue(value))
				{
					// Only an observed burning value clears the record, so a cell that stays
					// extinguished is reported once.
					m_relayed.Remove(cell);
					continue;
				}

				int contents = CampfirePresentationPolicy.ContentsOf(value);
				int data = CampfirePresentationPolicy.DataOf(value);
				// Only contents 209 with data 0 counts; other non-burning values neither report
				// nor clear the record.
				if (contents == 209 && data == 0)
				{
					// 第一次从 burning 变成 extinguished 时记录。
					if (m_relayed.Add(cell))
					{
						Detected++;
						m_batch.Add(cell);
					}
				}
			}

			m_snapshot.Clear();
			if (m_batch.Count == 0)
			{
				return Array.Empty<Point3>();
			}
			// A copy, so the caller can hold it while m_batch is reused by the next End.
			return m_batch.ToArray();
		}

		public string Describe() =>
			$"scanned={Scanned} detected={Detected} capHits={SnapshotCapHits} relayedCells={m_relayed.Count}";

		/// <summary>
		/// 单窗最多登记多少格篝火，防护性兜底。
		/// </summary>
		private const int MaxCellsPerFrame = 4096;
	}
}
