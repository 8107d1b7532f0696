/*
 * Replays journaled terrain edits to clients that are catching up, keeps per-identity session
 * records across reconnects, maintains each client's interest window, and validates digest and
 * top-layer reports. RecordChangeLocked gives every cell edit the next host sequence and appends
 * it to a journal trimmed by age and size. Catch-up jobs hold a slice of that journal:
 * SendCatchUpBatchesLocked sends them in batches each tick and then a Barrier, and
 * HandleCatchUpAppliedLocked finishes the job or restarts it from the client's reported position.
 * AttachSession, DetachSession and NoteSessionDeparture move one PlayerSessionRecord between
 * connections, while digest reports either get resolved, start an on-demand chunk load, or get a
 * NotReady verdict.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Game;
using Google.Protobuf;
using LanriZo.Net;
using Protocol = LanriZo.Protocol;

namespace LanriZo.Terrain
{
	/// <summary>
	/// Host-side terrain synchronization: per-client interest sets, chunk
	/// digest comparison, ground-truth on-demand chunk loads and verdict
	/// dispatch.
	/// </summary>
	public sealed partial class TerrainSyncHost
	{
		/// <summary>
		/// Compares the client's applied sequence with the Barrier's HeadSequence, not with the
		/// requested sequence. Example: head=120 and applied=120 closes the job, while applied=100
		/// restarts replay from 100. A report that arrives with no job in flight is only traced.
		/// </summary>
		private void HandleCatchUpAppliedLocked(State state, long applied, long reportedHead)
		{
			CatchUpJob job;
			if (!m_catchUps.TryGetValue(state.Id, out job))
			{
				CatchUpTrace?.Invoke(
					"收到 clientId=" + state.Id + " 的追帧完成回报（applied=" + applied + " · head=" + reportedHead + "），但本端没有在途追帧任务 → 忽略（可能是上一轮的迟到回报）");
				return;
			}
			if (applied >= job.HeadSequence)
			{
				m_catchUps.Remove(state.Id);
				state.CatchUpTarget = -1;
				CatchUpTrace?.Invoke(
					"追帧完成：clientId=" + state.Id + " · 请求序号=" + job.RequestedSequence + " · 水位=" + job.HeadSequence + " · 客户端已应用到=" + applied + " · 重放改动=" + job.Entries.Count + " 条 / " + job.BatchCount + " 批");
				return;
			}
			// 客户端自报的水位不到我们发出的 Barrier（例如它用的是迟到的旧回报）→ 再补一轮，从它真实应用到的位置续。
			CatchUpTrace?.Invoke(
				"追帧回报未到水位：clientId=" + state.Id + " · applied=" + applied + " &lt; head=" + job.HeadSequence + " → 从 applied 再发一轮");
			StartCatchUpLocked(state, applied);
		}

		private void RejectCatchUpLocked(State state, long requested, long head, long oldest, string reason, bool count)
		{
			// The job and the pending target are cleared before sending, so a failed send still
			// leaves no job behind. Whether the send succeeds or not, the rejection is reported
			// through CatchUpProblem.
			m_catchUps.Remove(state.Id);
			state.CatchUpTarget = -1; // 显式拒绝：清掉待执行标记
			if (count)
			{
				m_catchUpRejected++;
			}
			if (!SendCatchUpControl(state.Id, CatchUpStage.Rejected, requested, head, oldest, 0, reason))
			{
				CatchUpProblem?.Invoke(
					"追帧拒绝帧发送失败（显式背压 / 连接不可用，clientId=" + state.Id + "）→ 客户端可能收不到拒绝；客户端会重试请求（不静默）");
			}
			// The retained range prints as "empty" when oldest is past head. Example: oldest=51
			// and head=50 means the journal retains nothing.
			CatchUpProblem?.Invoke(
				"追帧拒绝（clientId=" + state.Id + "）：请求序号=" + requested + " · 水位=" + head + " · 保留历史=[" + (oldest > head ? "empty" : oldest + ".." + head) + "] · 原因=" + reason);
		}

		/// <summary>
		/// The stage is cast by its numeric value to the protocol phase, so the two enums must use
		/// the same values. A null reason is replaced by an empty string because Google.Protobuf
		/// string fields do not accept null. A false return means TrySend did not accept the frame.
		/// </summary>
		private bool SendCatchUpControl(int clientId, CatchUpStage stage, long lastApplied, long head, long firstRetained, int changeCount, string reason)
		{
			Protocol.Terrain.CatchUp catchUp = new Protocol.Terrain.CatchUp
			{
				Phase = (Protocol.Terrain.CatchUpPhase)stage,
				LastApplied = lastApplied,
				Head = head,
				FirstRetained = firstRetained,
				ChangeCount = changeCount,
				Reason = reason ?? string.Empty
			};
			return m_messages.TrySend(clientId, Protocol.MessageType.CatchUp, catchUp.ToByteArray());
		}

		/// <summary>
		/// Each job gets at most CatchUpBatchesPerTick batches of at most CatchUpBatchEntries
		/// entries per tick. Example: 250 entries, 100 per batch and 2 per tick send 100 and 100 on
		/// the first tick, then 50 plus the Barrier on the next. The return value counts the
		/// batches sent across all jobs.
		/// </summary>
		private int SendCatchUpBatchesLocked(long nowMs)
		{
			if (m_catchUps.Count == 0)
			{
				return 0;
			}
			int sent = 0;
			// Timed-out client ids are collected here and removed only after the enumeration of
			// m_catchUps ends.
			List<int> expired = null;
			foreach (KeyValuePair<int, CatchUpJob> pair in m_catchUps)
			{
				CatchUpJob job = pair.Value;
				int batches = 0;
				while (batches < m_options.CatchUpBatchesPerTick && job.Index < job.Entries.Count)
				{
					int count = Math.Min(m_options.CatchUpBatchEntries, job.Entries.Count - job.Index);
					State targetState;
					// When the client has no State, both delivery indexes are -1 and no per-client
					// counters move.
					m_clients.TryGetValue(job.ClientId, out targetState);
					// 送达序列化：本批的前驱送达索引是该端 DeliveryIndex；发送成功后前进一格。
					long prev = targetState != null ? targetState.DeliveryIndex : -1L;
					// Example: prev=7 gives deliveryIndex=8. A negative prev keeps both values at
					// -1.
					long deliveryIndex = prev >= 0 ? prev + 1L : -1L;
					byte[] payload = EncodeCatchUpBatch(job.Entries, job.Index, count, prev, deliveryIndex);
					// On failure the loop breaks without moving job.Index, so the same slice is
					// sent again next tick. DeliveryIndex also advances only after a success,
					// which keeps the prev/next chain contiguous.
					if (!m_messages.TrySend(job.ClientId, Protocol.MessageType.CellChange, payload))
					{
						m_catchUpSendDeferrals++;
						break;
					}
					// Takes the maximum sequence in the batch rather than the last one, so the
					// result does not depend on entry order.
					long maxSequence = 0L;
					for (int i = 0; i < count; i++)
					{
						ChangeJournalEntry entry = job.Entries[job.Index + i];
						if (entry.Sequence > maxSequence) maxSequence = entry.Sequence;
					}
					if (targetState != null)
					{
						// 仅成功 TrySend 后累计。
						if (deliveryIndex >= 0) targetState.DeliveryIndex = deliveryIndex;
						if (maxSequence > targetState.LastDeliveredSequence) targetState.LastDeliveredSequence = maxSequence;
						targetState.CellChangesSent += count;
						// Every replayed key is marked for a fresh verdict, but only when a
						// session record is attached.
						if (targetState.Session != null)
						{
							for (int i = 0; i < count; i++)
							{
								ChangeJournalEntry replayed = job.Entries[job.Index + i];
								NoteVerdictNeedsRejudge(targetState, replayed.Key, "追帧重放改动（序号 " + replayed.Sequence + "）");
							}
						}
					}
					job.Index += count;
					job.BatchCount++;
					batches++;
					sent++;
					m_catchUpChangesSent += count;
				}
				// The Barrier is sent only after every entry has gone out. If the batch loop broke
				// on a failed send, Index stays below Count and the Barrier waits.
				if (!job.BarrierSent && job.Index >= job.Entries.Count)
				{
					// Barrier：只有它的发出才算"重放完成"（保序：它晚于本批所有改动）。
					if (!SendCatchUpControl(job.ClientId, CatchUpStage.Barrier, job.RequestedSequence, job.HeadSequence, job.FirstRetainedSequence, job.Entries.Count, "ok"))
					{
						m_catchUpSendDeferrals++;
						// A zero timestamp means nothing has been logged yet, so the first failure
						// is always logged. After that, logging happens at most once per
						// CatchUpLogIntervalMs.
						if (m_lastCatchUpBarrierFailureLogMs == 0L || nowMs - m_lastCatchUpBarrierFailureLogMs >= m_options.CatchUpLogIntervalMs)
						{
							m_lastCatchUpBarrierFailureLogMs = nowMs;
							CatchUpProblem?.Invoke(
								"追帧 Barrier 发送失败（显式背压 / 连接不可用，clientId=" + job.ClientId + "）→ 任务保留，下一 tick 重试（不假装重放已完成）");
						}
						continue; // 任务保留，下一 tick 继续发
					}
					job.BarrierSent = true;
					job.BarrierSentMs = nowMs;
					CatchUpTrace?.Invoke(
						"追帧重放已发完：clientId=" + job.ClientId + " · 请求序号=" + job.RequestedSequence + " · 水位=" + job.HeadSequence + " · 已发 " + job.Entries.Count + " 条 / " + job.BatchCount + " 批 → Barrier 已发（等客户端 Applied）");
				}
				// The timeout runs from BarrierSentMs. Example: timeout 5000 with the Barrier sent
				// at 10000 expires the job at now=15001.
				if (job.BarrierSent && nowMs - job.BarrierSentMs > m_options.CatchUpAckTimeoutMs)
				{
					// Barrier 发出后客户端迟迟没回 Applied：显式放弃这一轮。
					m_catchUpAckTimeouts++;
					CatchUpProblem?.Invoke(
						"追帧等不到客户端 Applied：clientId=" + job.ClientId + " · 水位=" + job.HeadSequence + " · 已等 " + (nowMs - job.BarrierSentMs) + "ms（上限 " + m_options.CatchUpAckTimeoutMs + "ms）→ 放弃这一轮（客户端仍按保留历史在下次重连时再请求；绝不假装完成）");
					if (expired == null) expired = new List<int>();
					expired.Add(job.ClientId);
				}
			}
			if (expired != null)
			{
				for (int i = 0; i < expired.Count; i++)
				{
					m_catchUps.Remove(expired[i]);
				}
			}
			return sent;
		}

		/// <summary>
		/// Encodes one live or replayed edit as a single-entry CellChange. Flags 1 marks a replay
		/// and 0 a live edit. Sequences is parallel to Entries by index.
		/// </summary>
		private static byte[] EncodeCellChange(ChunkKey key, CellEdit edit, long sequence, long prevDeliveryIndex, long deliveryIndex, bool replay)
		{
			Protocol.Terrain.CellChange change = new Protocol.Terrain.CellChange
			{
				Flags = replay ? 1u : 0u,
				PrevDeliveryIndex = prevDeliveryIndex,
				DeliveryIndex = deliveryIndex
			};
			change.Entries.Add(new Protocol.Terrain.CellChange.Types.Entry
			{
				Key = new Protocol.Terrain.ChunkKey { X = key.X, Z = key.Z },
				Edit = ToProtoCellEdit(edit)
			});
			change.Sequences.Add(sequence);
			return change.ToByteArray();
		}

		private static Protocol.Terrain.CellEdit ToProtoCellEdit(CellEdit edit)
		{
			return new Protocol.Terrain.CellEdit
			{
				X = edit.X,
				Y = edit.Y,
				Z = edit.Z,
				Contents = edit.Contents,
				Data = edit.Data
			};
		}

		/// <summary>
		/// Encodes entries [from, from+count) as one replay frame (Flags 1). Every entry in the
		/// batch shares one delivery index pair, and Sequences[i] belongs to Entries[i].
		/// </summary>
		private static byte[] EncodeCatchUpBatch(List<ChangeJournalEntry> entries, int from, int count, long prevDeliveryIndex, long deliveryIndex)
		{
			// 每条改动带上它自己的序号。
			Protocol.Terrain.CellChange change = new Protocol.Terrain.CellChange
			{
				Flags = 1u,
				PrevDeliveryIndex = prevDeliveryIndex,
				DeliveryIndex = deliveryIndex
			};
			for (int i = 0; i < count; i++)
			{
				ChangeJournalEntry entry = entries[from + i];
				change.Entries.Add(new Protocol.Terrain.CellChange.Types.Entry
				{
					Key = new Protocol.Terrain.ChunkKey { X = entry.Key.X, Z = entry.Key.Z },
					Edit = ToProtoCellEdit(entry.Edit)
				});
				change.Sequences.Add(entry.Sequence);
			}
			return change.ToByteArray();
		}

		/// <summary>
		/// Each edit takes the previous host sequence plus one. m_chunkChangeSequence keeps the
		/// latest sequence per chunk, which NotReady verdicts later send back. Trimming runs after
		/// the enqueue, so the new entry counts toward the size limit.
		/// </summary>
		private void RecordChangeLocked(ChunkKey key, CellEdit edit, long nowMs)
		{
			// 主机全局水位单调递增，不随客户端评审或连接状态回退。
			long sequence = ++m_changeSequence;
			m_changeJournal.Enqueue(new ChangeJournalEntry
			{
				Sequence = sequence,
				Key = key,
				Edit = edit,
				CreatedMs = nowMs
			});
			m_chunkChangeSequence[key] = sequence;
			TrimChangeJournalLocked(nowMs);
		}

		/// <summary>
		/// Drops entries from the oldest end while the oldest one is older than CatchUpRetentionMs
		/// or the count exceeds max(1, CatchUpMaxJournalEntries). Only the front entry's age is
		/// checked. Because of the max, the size rule alone never empties the journal, but age can.
		/// </summary>
		private void TrimChangeJournalLocked(long nowMs)
		{
			long removedWithinTick = 0L;
			while (m_changeJournal.Count > 0)
			{
				ChangeJournalEntry head = m_changeJournal.Peek();
				bool expired = nowMs - head.CreatedMs > m_options.CatchUpRetentionMs;
				// Example: a limit of 1000 with 1001 entries dequeues exactly one, unless ages
				// also expire more.
				bool overflow = m_changeJournal.Count > Math.Max(1, m_options.CatchUpMaxJournalEntries);
				if (!expired && !overflow) break;
				m_changeJournal.Dequeue();
				removedWithinTick++;
			}
			if (removedWithinTick == 0L) return;
			m_changeJournalEvictions += removedWithinTick;
			// Logging uses the same throttle rule as Barrier failures, with its own timestamp.
			if (m_lastChangeJournalEvictionLogMs == 0L || nowMs - m_lastChangeJournalEvictionLogMs >= m_options.CatchUpLogIntervalMs)
			{
				m_lastChangeJournalEvictionLogMs = nowMs;
				CatchUpProblem?.Invoke(
					"改动历史裁剪：本次裁掉 " + removedWithinTick + " 条（累计 " + m_changeJournalEvictions + " 条 · 当前保留 " + m_changeJournal.Count + " 条 · 上限 " + m_options.CatchUpMaxJournalEntries + " 条 / " + m_options.CatchUpRetentionMs + "ms）→ 早于最旧保留序号的重连会明确要求整图重下");
			}
		}

		/// <summary>
		/// Follows one of three paths. Debug peers drop any record they have and return. An empty
		/// identity gets a degraded record keyed by clientId. Otherwise the record is keyed by
		/// identity and reused across reconnects. A reused record only has its full chunk set reset
		/// here; its reported chunks, verdicts and pending reports are not cleared.
		/// </summary>
		private void AttachSession(State state)
		{
			PlayerSessionRecord had = state.Session;
			if (state.Kind == ClientKind.Debug)
			{
				// Debug 端不参与校验：若它曾经挂着一条记录，就解开。
				if (had != null) DetachSession(state, "对端改以 Debug 只读方式握手");
				return;
			}
			if (state.Identity.Length == 0)
			{
				// Hello 没带身份：只按本次 clientId 单独建一条退化记录，不与其他端合并。
				if (had != null && !had.Degraded) DetachSession(state, "Hello 的身份变成空串");
				PlayerSessionRecord degraded;
				// Because the key is state.Id, a reconnect under a new clientId never finds this
				// record and gets a fresh one.
				if (!m_degradedSessions.TryGetValue(state.Id, out degraded))
				{
					degraded = new PlayerSessionRecord
					{
						Identity = string.Empty,
						StableKey = PlayerSessionKeys.DegradedKeyOf(state.Id),
						CurrentClientId = state.Id,
						Radius = state.Radius,
						DisplayName = DisplayName(state)
					};
					m_degradedSessions[state.Id] = degraded;
					state.Session = degraded;
					SessionProblem?.Invoke(
						"玩家端 clientId=" + state.Id + "（" + DisplayName(state) + "）的 Hello 没有带身份（UserId.dat 为空 / 对端是旧构建）→ 这是**退化路径**：本次按 clientId 单独建一条校验记录（键 " + degraded.StableKey + "），不与任何其他端合并；它断线重连会拿到新记录，上报与裁决**不会延续**（身份不可用的直接后果）");
					return;
				}
				degraded.CurrentClientId = state.Id;
				degraded.DisplayName = DisplayName(state);
				degraded.Radius = state.Radius;
				ResetClientChunkFullSet(degraded);
				state.Session = degraded;
				return;
			}
			// An identity change on the same connection detaches the old record first, which also
			// releases the on-demand loads held under its StableKey.
			if (had != null && !string.Equals(had.Identity, state.Identity, StringComparison.Ordinal))
			{
				DetachSession(state, "同一连接重新握手时身份变了（" + PlayerSessionKeys.ShortIdentity(had.Identity) + " → " + PlayerSessionKeys.ShortIdentity(state.Identity) + "）");
			}
			PlayerSessionRecord session;
			if (!m_sessions.TryGetValue(state.Identity, out session))
			{
				session = new PlayerSessionRecord
				{
					Identity = state.Identity,
					StableKey = PlayerSessionKeys.StableKeyOf(state.Identity),
					CurrentClientId = state.Id,
					Radius = state.Radius,
					DisplayName = DisplayName(state)
				};
				m_sessions[state.Identity] = session;
				state.Session = session;
				SessionTrace?.Invoke(
					"新身份会话记录：身份 " + PlayerSessionKeys.ShortIdentity(state.Identity) + " · 稳定键 " + session.StableKey + " · clientId=" + state.Id + "（之后重连会用新 clientId 复用这一条）");
				return;
			}
			// An oldClientId of -1 means the previous connection already detached (DetachSession
			// sets -1).
			int oldClientId = session.CurrentClientId;
			session.CurrentClientId = state.Id;
			session.DisplayName = DisplayName(state);
			session.Radius = state.Radius;
			ResetClientChunkFullSet(session);
			state.Session = session;
			SessionTrace?.Invoke(
				"身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey + "）重连：新 clientId=" + state.Id + " 接上已有会话记录" + (oldClientId >= 0 ? "（原 clientId=" + oldClientId + "）" : "（原连接已离开）") + " → 沿用 " + session.ReportedLoaded.Count + " 块已上报区块 / " + session.Verdicts.Count + " 条裁决状态 / " + session.PendingReports + " 条待裁决（不重置）");
			// Two live connections for one identity are only reported here; this method closes
			// neither of them.
			if (oldClientId >= 0 && oldClientId != state.Id)
			{
				State oldState;
				if (m_clients.TryGetValue(oldClientId, out oldState) && CanStillReachPeer(oldState))
				{
					SessionProblem?.Invoke(
						"身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey + "）同时有两条在线连接：clientId=" + oldClientId + " 与 clientId=" + state.Id + " → 校验状态按**身份**只保留一份（当前句柄 " + state.Id + "）；旧连接会被可达性检查摘掉（这不是静默合并：两条连接本来就是同一个 UserId）");
				}
			}
		}

		/// <summary>
		/// Clears state.Session before anything else. CurrentClientId is reset only if it still
		/// points at this connection, so a newer connection that already took over the record keeps
		/// it. A degraded record leaves the map only when the stored entry is this exact instance.
		/// </summary>
		private void DetachSession(State state, string why)
		{
			PlayerSessionRecord session = state.Session;
			state.Session = null;
			if (session == null) return;
			if (session.CurrentClientId == state.Id) session.CurrentClientId = -1;
			int released = m_onDemand.ReleaseOwner(session.StableKey);
			if (released > 0)
			{
				OnDemandTrace?.Invoke(
					"身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey + "）解绑（" + why + "）：撤掉 " + released + " 条按需单块加载的临时位置（其余块仍按它自己的地形更新位置加载；没有任何范围被放大）");
			}
			if (session.Degraded)
			{
				PlayerSessionRecord removed;
				if (m_degradedSessions.TryGetValue(state.Id, out removed) && ReferenceEquals(removed, session))
				{
					m_degradedSessions.Remove(state.Id);
					SessionTrace?.Invoke("clientId=" + state.Id + " 的退化校验记录（键 " + removed.StableKey + "，Hello 没带身份）随该连接一起丢弃：" + why);
				}
			}
		}

		/// <summary>
		/// Keeps the session untouched when another reachable player connection shares it.
		/// Otherwise it reports unsettled reports, removes this client's pending marks everywhere,
		/// resets the full set and detaches. PendingMarksCleared is set on every exit except the
		/// shared-session path.
		/// </summary>
		private void NoteSessionDeparture(State state, string why)
		{
			PlayerSessionRecord session = state.Session;
			if (session == null)
			{
				state.PendingMarksCleared = true;
				return;
			}
			if (AnotherReachablePeerFor(session, state.Id))
			{
				// 同一身份还挂着另一条可达连接 → 会话与标记整体保留。
				SessionTrace?.Invoke(
					"clientId=" + state.Id + "（身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + " · 稳定键 " + session.StableKey + "）" + why + "，但同一身份还有另一条可达连接 → 会话记录与欠更新标记都保留（不重复、不丢失）");
				return;
			}
			int unsettled = session.PendingReports;
			if (unsettled > 0)
			{
				// 不丢、不编造：这些未裁决上报随会话记录保留到重连、或到房间/会话结束。
				ReportUnresolved?.Invoke(
					"玩家端 clientId=" + state.Id + "（" + DisplayName(state) + " · 身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + " · 稳定键 " + session.StableKey + "）" + why + "，还有 " + unsettled + " 块上报没裁决（主机一直没拿到这些块的内容）→ 这些上报**保留在该身份的会话记录里**：它重连后继续用真实主机摘要作答，房间/会话结束才整体清掉（不作废、也不对着断线重请）");
			}
			RemovePendingClientEverywhere(session, why);
			ResetClientChunkFullSet(session);
			DetachSession(state, why);
			state.PendingMarksCleared = true;
		}

		/// <summary>
		/// Linear scan of m_clients. Only Player peers holding the same record instance (reference
		/// equality) and still reachable count.
		/// </summary>
		private bool AnotherReachablePeerFor(PlayerSessionRecord session, int exceptClientId)
		{
			foreach (KeyValuePair<int, State> pair in m_clients)
			{
				State other = pair.Value;
				if (other.Id == exceptClientId) continue;
				if (other.Kind != ClientKind.Player) continue;
				if (!ReferenceEquals(other.Session, session)) continue;
				if (CanStillReachPeer(other)) return true;
			}
			return false;
		}

		/// <summary>
		/// The radius is clamped to [1, MaxRadius]. Example: with MaxRadius 8, a request of 0
		/// becomes 1 and a request of 20 becomes 8.
		/// </summary>
		private void HandleInterest(State state, Protocol.InterestUpdate interest)
		{
			ChunkKey center = new ChunkKey(interest.CenterX, interest.CenterZ);
			int radius = Clamp(interest.Radius);
			// The early return matters because RefreshWindow releases the window first, which also
			// cancels any in-flight catch-up.
			if (state.WindowValid && state.Center.Equals(center) && state.Radius == radius) return;
			state.Center = center;
			state.Radius = radius;
			if (state.Session != null) state.Session.Radius = radius;
			RefreshWindow(state);
		}

		private int Clamp(int radius)
		{
			return Math.Max(1, Math.Min(m_options.MaxRadius, radius));
		}

		/// <summary>
		/// Rebuilds a square of (2r+1)² chunks around Center. Example: r=2 subscribes 25 keys. The
		/// old window is released first, so the subscriber sets never keep keys from before the
		/// change.
		/// </summary>
		private void RefreshWindow(State state)
		{
			ReleaseWindow(state);
			for (int cx = state.Center.X - state.Radius; cx <= state.Center.X + state.Radius; cx++)
			{
				for (int cz = state.Center.Z - state.Radius; cz <= state.Center.Z + state.Radius; cz++)
				{
					ChunkKey key = new ChunkKey(cx, cz);
					state.Window.Add(key);
					HashSet<int> set;
					if (!m_subscribers.TryGetValue(key, out set))
					{
						set = new HashSet<int>();
						m_subscribers[key] = set;
					}
					set.Add(state.Id);
				}
			}
			state.WindowValid = true;
		}

		/// <summary>
		/// Subscriber sets that become empty are removed from m_subscribers. Releasing also drops
		/// the client's catch-up job and target, so any window change cancels catch-up.
		/// </summary>
		private void ReleaseWindow(State state)
		{
			foreach (ChunkKey key in state.Window)
			{
				HashSet<int> set;
				if (m_subscribers.TryGetValue(key, out set))
				{
					set.Remove(state.Id);
					if (set.Count == 0) m_subscribers.Remove(key);
				}
			}
			state.Window.Clear();
			m_catchUps.Remove(state.Id);
			state.CatchUpTarget = -1;
		}

		/// <summary>
		/// Ignores a null report, null key or null state, and does nothing when the host lacks the
		/// chunk's contents. When the client sent no top-layer hashes, it replies NotReady with the
		/// chunk's latest change sequence, or 0 if the chunk has none.
		/// </summary>
		private void HandleTopLayerMismatchReport(State state, Protocol.Terrain.TopLayerMismatchReport report)
		{
			if (report?.Key == null || state == null) return;
			ChunkKey key = new ChunkKey(report.Key.X, report.Key.Z);
			if (!m_world.HasContents(key))
			{
				return;
			}
			bool clientMustRecalcTopLayer;
			bool sent = TrySendTopLayerFix(state, key,
				report.ClientTopHeightHash,
				report.ClientTopBlockHash,
				out clientMustRecalcTopLayer);
			if (!sent && clientMustRecalcTopLayer)
			{
				// 客户端没带顶层摘要 → 回 NotReady。
				long changeSequence;
				changeSequence = m_chunkChangeSequence.TryGetValue(key, out changeSequence)
					? changeSequence
					: 0L;
				SendVerdict(state, key, DigestVerdict.NotReady, 0u, changeSequence, 0u);
			}
		}

		/// <summary>
		/// Returns Unavailable when contents, the top-layer world interface, the chunk arrays or a
		/// top-layer digest is missing. Both client hashes being zero means ClientMustRecalc, and a
		/// difference in either hash means Different. hostH and hostB stay 0 unless the digest was
		/// computed.
		/// </summary>
		private TopLayerOutcome CompareTopLayer(
			ChunkKey key,
			uint clientTopHeightHash,
			uint clientTopBlockHash,
			out uint hostH,
			out uint hostB)
		{
			hostH = 0u;
			hostB = 0u;
			if (!m_world.HasContents(key))
			{
				return TopLayerOutcome.Unavailable;
			}
			ITopLayerTerrainWorld topLayerWorld = m_world as ITopLayerTerrainWorld;
			if (topLayerWorld == null) return TopLayerOutcome.Unavailable;
			int[] cells, shafts;
			if (!topLayerWorld.TryGetChunkArrays(key, out cells, out shafts))
			{
				return TopLayerOutcome.Unavailable;
			}
			ChunkDigest digest = new ChunkDigest();
			digest.ComputeTopLayer(cells, shafts);
			if (!digest.HasTopLayer)
			{
				return TopLayerOutcome.Unavailable;
			}
			hostH = digest.TopHeightHash;
			hostB = digest.TopBlockHash;
			if (clientTopHeightHash == 0u && clientTopBlockHash == 0u)
			{
				return TopLayerOutcome.ClientMustRecalc;
			}
			return clientTopHeightHash != hostH || clientTopBlockHash != hostB
				? TopLayerOutcome.Different
				: TopLayerOutcome.Same;
		}

		/// <summary>
		/// Builds the host digest the same way as CompareTopLayer. True means a fix was attempted;
		/// a failed TrySend still returns true and only increments m_topLayerFixSendFailures.
		/// clientMustRecalcTopLayer becomes true only when both client hashes are zero.
		/// </summary>
		private bool TrySendTopLayerFix(State state, ChunkKey key,
			uint clientTopHeightHash,
			uint clientTopBlockHash,
			out bool clientMustRecalcTopLayer)
		{
			clientMustRecalcTopLayer = false;
			if (state == null)
			{
				return false;
			}
			if (!m_world.HasContents(key))
			{
				return false;
			}
			ITopLayerTerrainWorld topLayerWorld = m_world as ITopLayerTerrainWorld;
			if (topLayerWorld == null) return false;
			int[] cells, shafts;
			if (!topLayerWorld.TryGetChunkArrays(key, out cells, out shafts))
			{
				return false;
			}
			ChunkDigest digest = new ChunkDigest();
			digest.ComputeTopLayer(cells, shafts);
			if (!digest.HasTopLayer)
			{
				return false;
			}
			uint hostH = digest.TopHeightHash;
			uint hostB = digest.TopBlockHash;
			// The client counts as having sent a hash if either value is non-zero. A mismatch is
			// any difference in either hash.
			bool hasClientHash = clientTopHeightHash != 0u
				|| clientTopBlockHash != 0u;
			bool mismatch = clientTopHeightHash != hostH
				|| clientTopBlockHash != hostB;
			if (!hasClientHash)
			{
				m_topLayerFixSkippedNoClientHash++;
				clientMustRecalcTopLayer = true;
				return false;
			}
			if (!mismatch)
			{
				m_topLayerFixSkippedNotTopLayer++;
				return false;
			}
			byte[] payload = BuildTopLayerFixPayload(key, hostH, hostB, cells, shafts);
			bool sent = m_messages.TrySend(state.Id, Protocol.MessageType.TopLayerFix, payload);
			if (!sent)
			{
				m_topLayerFixSendFailures++;
				return true;
			}
			m_topLayerFixesSent++;
			return true;
		}

		/// <summary>
		/// Emits one CellEdit per column, 256 in all. The top y is the low byte of shafts[x +
		/// z*16], and the cell index is y + x*256 + z*4096, so cells needs at least 65536 entries.
		/// Example: x=1, z=2, y=70 gives index 8518.
		/// </summary>
		private static byte[] BuildTopLayerFixPayload(ChunkKey key, uint hostH, uint hostB, int[] cells, int[] shafts)
		{
			Protocol.Terrain.TopLayerFix edit = new Protocol.Terrain.TopLayerFix
			{
				Key = new Protocol.Terrain.ChunkKey { X = key.X, Z = key.Z },
				HostTopHeightHash = hostH,
				HostTopBlockHash = hostB
			};
			for (int x = 0; x < 16; x++)
			{
				for (int z = 0; z < 16; z++)
				{
					int y = shafts[x + z * 16] & 0xFF;
					int index = y + (x << 8) + (z << 12);
					int value = cells[index];
					edit.Cells.Add(new Protocol.Terrain.CellEdit
					{
						X = x,
						Y = y,
						Z = z,
						Contents = Game.Terrain.ExtractContents(value),
						Data = Game.Terrain.ExtractData(value)
					});
				}
			}
			return edit.ToByteArray();
		}

		/// <summary>
		/// A connection without a session is logged once and then ignored. The entry checks run
		/// inside the same loop that processes entries, so a failed check returns at that entry and
		/// skips the rest of the frame.
		/// </summary>
		private void HandleDigestReport(State state, Protocol.Terrain.ChunkDigestReport report)
		{
			PlayerSessionRecord session = state.Session;
			if (session == null)
			{
				// 没有身份会话记录的连接：只在第一次出声，然后忽略。
				if (!state.SessionlessReportLogged)
				{
					state.SessionlessReportLogged = true;
					ReportUnresolved?.Invoke(
						"clientId=" + state.Id + "（" + DisplayName(state) + " · kind=" + state.Kind + "）发来了摘要上报，但它没有身份会话记录" + (state.Kind == ClientKind.Debug ? "（Debug 只读端不参与校验）" : "（还没完成带身份的 Hello）") + " → 本次上报被明确忽略（不建状态、不猜、也不并进任何其他端的记录）");
				}
				return;
			}
			// Environment.TickCount64 gives milliseconds since system start, the same clock the
			// remembered reports use.
			long now = Environment.TickCount64;
			var reported = session.ReportedLoaded;
			int count = report.Entries.Count;
			if (count > 4096)
			{
				ReportUnresolved?.Invoke(
					"clientId=" + state.Id + "（" + DisplayName(state) + "）的摘要上报有 " + count + " 条，超过上限 " + 4096 + " → 整帧丢弃（不部分应用）");
				return;
			}
			for (int entryIndex = 0; entryIndex < count; entryIndex++)
			{
				Protocol.Terrain.ChunkDigestReport.Types.Entry entry = report.Entries[entryIndex];
				if (entry?.Key == null)
				{
					ReportUnresolved?.Invoke(
						"clientId=" + state.Id + " 的摘要上报第 " + (entryIndex + 1) + " 条缺少 key → 整帧丢弃（不部分应用）");
					return;
				}
				ChunkKey key = new ChunkKey(entry.Key.X, entry.Key.Z);
				if (entry.Purpose != 1u)
				{
					ReportUnresolved?.Invoke(
						"clientId=" + state.Id + " 的完整摘要用途非法（" + entry.Purpose + "）→ 整帧拒绝");
					return;
				}
				if (!ChunkDigestFootprint.Contains(state.Center, key))
				{
					ReportUnresolved?.Invoke(
						"clientId=" + state.Id + " 对脚下最终核验范围外区块 " + key + " 上报完整 hash → 拒绝该用途（显式重核使用 purpose=0）");
					return;
				}
				if (!session.TopLayerSyncConfirmedClients.Contains(key))
				{
					ReportUnresolved?.Invoke(
						"clientId=" + state.Id + " 对区块 " + key + " 请求脚下完整核验，但初次顶层同步尚未完成登记 → 拒绝该用途");
					return;
				}
				uint hash = entry.Hash;
				m_digestReports++;
				reported.Add(key);
				// 主机没有该块内容时不裁决，只回 NotReady。
				if (!m_world.HasContents(key))
				{
					state.NotReady++;
					if (!RequestOnDemandLoad(session, key, now))
					{
						ClearRequestedVerdict(session, key);
						SendVerdict(state, key, DigestVerdict.NotReady, 0u, 0L, 0u);
					}
					else
					{
						// 按需加载已发起：记下上报，内容到达后再裁决。
						session.Verdicts[key] = (byte)ChunkVerifyState.Requested;
						RememberReport(session, key, hash, now,
							entry.ClientTopHeightHash,
							entry.ClientTopBlockHash,
							entry.Purpose,
							entry.ClientChangeSequence);
						SendVerdict(state, key, DigestVerdict.NotReady, 0u, 0L, entry.Purpose);
					}
					continue;
				}
				// The host has this chunk's contents, so the report is resolved immediately.
				ResolveReport(state, key, hash, now,
					entry.ClientChangeSequence,
					entry.ClientTopHeightHash,
					entry.ClientTopBlockHash,
					entry.Purpose);
			}
		}

		/// <summary>
		/// Validates in two passes: the count must be within 1..4096 and every entry needs a key
		/// and an Initial or Confirmation kind. Only then is each entry handled, so an invalid
		/// entry rejects the frame before anything is applied.
		/// </summary>
		private void HandleTopLayerDigestReport(State state, Protocol.Terrain.TopLayerDigestReport report)
		{
			PlayerSessionRecord session = state.Session;
			if (session == null)
			{
				ReportUnresolved?.Invoke("clientId=" + state.Id + " 顶层摘要消息没有身份会话记录 → 忽略");
				return;
			}
			if (report.Entries.Count == 0 || report.Entries.Count > 4096)
			{
				ReportUnresolved?.Invoke("clientId=" + state.Id + " 顶层摘要条目数非法（" + report.Entries.Count + ") → 整帧拒绝");
				return;
			}

			for (int i = 0; i < report.Entries.Count; i++)
			{
				Protocol.Terrain.TopLayerDigestReport.Types.Entry entry = report.Entries[i];
				if (entry?.Key == null
					|| (entry.Kind != Protocol.Terrain.TopLayerDigestKind.Initial
						&& entry.Kind != Protocol.Terrain.TopLayerDigestKind.Confirmation))
				{
					ReportUnresolved?.Invoke("clientId=" + state.Id + " 顶层摘要第 " + (i + 1) + " 条 key/kind 非法 → 整帧拒绝");
					return;
				}
			}
			for (int i = 0; i < report.Entries.Count; i++)
			{
				HandleTopLayerDigestEntry(state, session, report.Entries[i]);
			}
		}
	}
}
