/*
 * Diagnostics, teardown and the adapter classes of the terrain sync module. Report writes one
 * detailed log line at most every five seconds, and StatusLine builds a compact one-line summary.
 * Both read the host sync when there is one and otherwise the client sync, so a host never also
 * shows client figures. Detach unhooks the bridge events, closes the channel and drops the shell.
 * The nested port classes keep only a back-reference to the module and forward every call,
 * property and event subscription to it. As a result, state and event handlers live on the module,
 * not on the adapter instances.
 */
using System;
using System.Collections.Generic;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using PlayerPlacement = LanriZo.Players.PlayerPlacement;
using LanriZo.Protocol.Telemetry;
using LanriZo.Terrain;
using LanriZo.Transfer;

namespace LanriZo.Modules
{
    public sealed partial class TerrainSyncModule : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort, IWindowBroadcastPort, IKnownRecordHashPort
    {
        /// <summary>
        /// `now` is in seconds and is compared in milliseconds against the last report. With a last
        /// report at 12000 ms, a call at 16.9 s gives 16900 − 12000 = 4900 and returns early. A
        /// call at 17.0 s gives exactly 5000, so it logs and stores 17000. When neither host nor
        /// client sync exists, nothing is logged, but the window is still consumed.
        /// </summary>
        private void Report(double now)
        {
            // The cast truncates toward zero, so fractions of a millisecond are dropped before the
            // comparison.
            long ms = (long)(now * 1000);
            if (ms - this.m_lastReportMs < 5000)
            {
                return;
            }

            // The timestamp is stored before the role branches run, so an interval that logs
            // nothing still delays the next report by a full five seconds.
            this.m_lastReportMs = ms;
            if (this.m_host != null)
            {
                // One snapshot feeds every host counter in the line, so those counters are
                // consistent with each other. Bridge counters and shell capture counters are read
                // live. Every shell read falls back to 0 or a "…=none" text when the shell has
                // been detached. m_bridge is used without a null check, so this branch relies on
                // the bridge being set.
                TerrainHostSnapshot snap = this.m_host.GetSnapshot();
                Log("主机 状态："
                    + "客户端 " + snap.Clients.Count
                    + " · 兴趣并集 " + snap.Interest.Count
                    + " · 常驻（内容可用）" + snap.Loaded.Count
                    + " · 摘要上报 " + snap.DigestReports
                    + " · 待裁决 " + snap.PendingReports
                    +
                    " · 客户端内存区块（已分配）" + snap.MemoryChunkCount
                    + "（整集 " + snap.ClientChunkFullSets
                    + " · 增量 " + snap.ClientChunkDeltaMessages
                    + " · 拒绝 " + snap.ClientChunkRejects + "）"
                    + " · 欠更新标块 " + snap.PendingMarks + "（客户端 " + snap.PendingClients + "）"
                    +
                    " · 回传字节 " + snap.ResyncBytes
                    + " · 广播改动 " + snap.CellChangesBroadcast
                    + "（内存命中 " + snap.CellChangesMemoryRecipients
                    + "/仅内存 " + snap.CellChangesMemoryOnly
                    + "/窗口外 " + snap.CellChangesOutsideWindow
                    + " · 推迟 " + snap.CellChangeDeferrals
                    + " · 补发 " + snap.CellChangeRepairs
                    + "/延后 " + snap.CellChangeRepairDeferrals
                    + "/不可补 " + snap.CellChangeRepairUnavailable
                    + " · 欠账补快照 " + snap.OwedSnapshotsQueued
                    + "/无内容跳过 " + snap.OwedSnapshotsSkippedNoContent
                    + " · 要求重新核对 " + snap.VerifyRequestsSent
                    + "/发送失败 " + snap.VerifyRequestSendFailures
                    + " · 陈旧裁决自愈 请求 " + snap.StaleVerdictRefreshRequested
                    + "/重判 " + snap.StaleVerdictRefreshed
                    + "/清除 " + snap.StaleVerdictCleared
                    + "（在册 " + snap.PendingStaleVerdicts
                    + " · 没发出去 " + snap.StaleVerdictRefreshDeferred + "）"
                    + " · 投递失败 " + snap.CellChangesDeliveryFailed
                    + "）"
                    + " · 捕获 "
                    + "hostCellCaptured " + this.m_bridge.HostCellsCaptured
                    + "（收集 " + (m_shell != null ? m_shell.CaptureState.Captured : 0)
                    + " · hostCellRescued " + (m_shell != null ? m_shell.CaptureState.Rescued : 0)
                    + " · hostCellMissed " + this.m_bridge.HostCellMisses
                    + " · broadcastDuplicates " + this.m_bridge.HostCellDuplicates
                    + " · hostCellNoRecipient " + this.m_hostCellNoRecipient + "）"
                    + " · 引信 fuseCellCaptured " + (m_shell != null ? m_shell.CaptureState.FuseCellCaptured : 0)
                    + "（skipped " + (m_shell != null ? m_shell.CaptureState.FuseCellSkipped : 0)
                    + " · duplicates " + (m_shell != null ? m_shell.CaptureState.FuseCellDuplicates : 0)
                    + " · 窗口 " + (m_shell != null ? m_shell.CaptureState.FuseCaptureWindows : 0)
                    + " · 丢弃 " + (m_shell != null ? m_shell.CaptureState.FuseCellsDropped : 0) + "）"
                    + " · 副本闸门 " + (m_shell != null ? m_shell.Gate.Describe() : "gate=none")
                    + " · 塌落 " + (m_shell != null ? m_shell.CollapsingState.Describe() : "collapsing=none")
                    + " · 活塞 " + (m_shell != null ? m_shell.PistonState.Describe() : "piston=none") + " · 按需单块加载"
                    + " onDemandQueued " + snap.OnDemandQueued
                    + " · onDemandActive " + snap.OnDemandActive
                    + " · onDemandHeld " + snap.OnDemandHeld
                    + " · onDemandHeldReleasedUnderPressure " + snap.OnDemandHeldReleasedUnderPressure
                    + " · onDemandDeferred " + snap.OnDemandDeferred
                    + " · onDemandServed " + snap.OnDemandLoadServed + "（onDemandLoadServed）"
                    + "· onDemandTimeouts " + snap.OnDemandLoadTimeouts + "（onDemandLoadTimeouts）"
                    + "· onDemandRejected " + snap.OnDemandLoadRejected + "（onDemandLoadRejected："
                    + "cap " + snap.OnDemandLoadRejectedCap
                    + " · cooldown " + snap.OnDemandLoadRejectedCooldown
                    + " · engine " + snap.OnDemandLoadRejectedEngine + "）"
                    + "· onDemandLoadRequests " + snap.OnDemandLoadRequests
                    + "（区块 " + snap.OnDemandLoadChunks + "）"
                    + "· pendingOnDemand " + snap.PendingOnDemand
                    + " · 摘掉待裁决 " + snap.OnDemandReportsTimedOut
                    + " · 未挂待裁决 " + snap.OnDemandReportsDropped
                    + " · 临时位置 " + this.m_bridge.OnDemandLoadLocations
                    + "（累计创建 " + this.m_bridge.OnDemandLoadLocationsCreated
                    + "；不改 hostUpdateLocations 的任何半径 / 内容距离，那一行见玩家化身模块状态行））");
                // Returning here means a module that has both a host and a client sync reports
                // only the host side.
                return;
            }
            // Reached only when no host sync exists.
            if (this.m_clientSync != null)
            {
                // The queue figure is the sum of pending digests, resync parts and hash refreshes;
                // 3 + 2 + 1 shows as 6, with the split and each per-tick budget in brackets. The
                // inbox backlog values come from the bridge at the moment of logging, not from the
                // snapshot.
                TerrainClientSnapshot snap = this.m_clientSync.GetSnapshot();
                Log(
                    "客户端 状态："
                    + "常驻 " + snap.Loaded.Count
                    + " · Fresh " + snap.Fresh.Count
                    + " · 不一致 " + snap.Stale.Count
                    + " · 未核对 " + snap.Unverified.Count
                    + " · 匹配 " + snap.Match
                    + " · 回传 " + snap.ResyncApplied
                    + " · 重报 " + snap.ReReports
                    + " · 放弃 " + snap.Abandoned
                    + " · 队列 " + (snap.QueuedDigests + snap.QueuedResyncParts + snap.QueuedHashRefreshes)
                    + "（摘要 " + snap.QueuedDigests + "/每帧 " + snap.DigestBudgetPerTick
                    + " · 回传 " + snap.QueuedResyncParts + "/每帧 " + snap.ResyncBudgetPerTick
                    + " · 刷新 " + snap.QueuedHashRefreshes + "/每帧 " + snap.HashRefreshBudgetPerTick + "）"
                    + " · 本轮上报 " + snap.ReportsThisTick + "（预算 " + snap.ReportBudgetPerTick
                    + " · 本帧算摘要 " + snap.DigestsThisTick + "）"
                    + " · 内存区块（已分配）" + snap.MemoryChunkCount
                    + "（整集 " + snap.ClientChunkFullSetsSent + " · 增量 " + snap.ClientChunkDeltaMessagesSent
                    + " 条 · 待发 " + snap.QueuedClientChunkMessages + "/每帧 " + snap.ClientChunkBudgetPerTick
                    + " 条 · 本帧 " + snap.ClientChunkMessagesThisTick + "）"
                      + " · 常驻口径 " + this.m_bridge.DescribeResidency()
                      + " · 累计上报 " + snap.ReportEntriesSent + " 条/已算摘要 " + snap.DigestsComputed + " 块"
                     + " · 卸载作废 摘要 " + snap.DigestsDroppedUnloaded + "/上报 " + snap.ReportsDroppedUnloaded
                     + "/回传 " + snap.ResyncDroppedUnloaded + "/刷新 " + snap.HashRefreshesDroppedUnloaded
                    + " · 解码失败 " + snap.ResyncDecodeFailures
                    + " · 核对往返 " + snap.LastVerifyMs + "/" + snap.MaxVerifyMs + "ms"
                    + " · 有序应用"
                    + " 投递序号 " + snap.LastDeliveryIndex
                    + "/缺口 " + snap.DeliveryGaps
                    + "/越序 " + snap.OutOfOrderChanges
                    + "（暂存实时改动 " + snap.HeldLiveChanges
                    + "/丢弃 " + snap.HeldLiveChangesDropped + "）"
                    + " · 窗口外强制核对 发出 " + snap.MemoryVerificationsSent
                    + "/排队 " + snap.QueuedMemoryVerifications
                    + "/延后 " + snap.MemoryVerificationsDeferred
                    + "/作废 " + snap.MemoryVerificationsDroppedUnloaded
                    + " · 回传过期丢弃 " + snap.ResyncDroppedSuperseded
                    + "（丢弃后重核 " + snap.ResyncRefreshedAfterDiscard
                    + "/延后 " + snap.DiscardRefreshDeferred
                    + "/跳过 " + snap.DiscardRefreshSkipped + "）"
                    + " · 不一致重试超限 " + snap.MismatchRetryExhausted
                    + "（块 " + snap.MismatchRetryChunks
                    + "/最大 " + snap.MaxMismatchRetryCount
                    + " · 抑制重报 " + snap.MismatchRetrySuppressedVerifications
                    + " · 收敛 " + snap.ConvergedChunks + "）"
                    + " · 零格快照 " + snap.ResyncEmptySnapshots
                    + "/回传未定稿延后 " + snap.ResyncDeferredNotReady
                    + "/上报未定稿延后 " + snap.ReportsDeferredNotReady
                    + "/发送时刷新摘要 " + snap.ReportHashesRefreshed
                    + " · 网络帧积压(丢/待) " + this.m_bridge.InboxDroppedFrames
                    + "/" + this.m_bridge.InboxCount
                    + " · 重排队 " + snap.ResidentRequeues + " 次/最近 "
                    + snap.LastResidentRequeueCount + " 块（跳过 " + snap.ResidentRequeueSkipped
                    + " · 等追帧 " + snap.ResidentRequeueDeferred + " 帧 · 换世界清 " + snap.WorldReplaceClearedWork + "）"
                    + " · 每秒 上报 " + snap.ReportsPerSecond + "（峰值 " + snap.ReportsPerSecondPeak
                    + "）/Match " + snap.MatchPerSecond
                    + "/Mismatch " + snap.MismatchPerSecond
                    + "/回传收 " + snap.ResyncReceivedPerSecond
                    + "/回传落地 " + snap.ResyncAppliedPerSecond
                    + " · 不一致区块 " + snap.MismatchChunkCount
                    + "（反复 " + snap.MismatchRepeatChunkCount + "）"
                    + "· 未发起核对 " + snap.VerifyNotStarted
                    + " · 主机要求核对 " + snap.VerifyRequestsReceived
                    + " 次/" + snap.VerifyRequestChunks + " 块（非法 " + snap.VerifyRequestMalformed + "）"
                    + " · 未定稿改动 " + snap.CellChangesDroppedNotReady
                    + "/不持有跳过 " + snap.CellChangesSkippedNotHeld
                    + " · 收到 " + snap.BytesReceived + "B");
            }
        }

        /// <summary>
        /// Groups the latest samples received from one peer. The general sample and the terrain
        /// resync sample each carry their own millisecond receive time, so the two can age
        /// separately; the terrain sample has no timestamp of its own.
        /// </summary>
        private sealed class PeerRuntimeRecord
        {
            public RuntimeSample Sample;
            public ClientCircuitSample Circuit;
            public long ReceivedAtMs;
            public TerrainResyncSample TerrainResync;
            public long TerrainResyncReceivedAtMs;
            public TerrainSyncSample Terrain;
        }

        /// <summary>
        /// Clears the attached flag first, then removes all nine bridge handlers before stopping
        /// the channel. Because of this order, chunk events and frames raised while the channel
        /// shuts down no longer reach this module's handlers. The shell is released last.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            this.m_attached = false;
            // Each removal has its own try, so an exception from one unsubscribe is swallowed and
            // does not skip the remaining ones.
            try { this.m_bridge.ChunkLoaded -= HandleChunkLoaded; } catch (Exception) { }
            try { this.m_bridge.ChunkUnloaded -= HandleChunkUnloaded; } catch (Exception) { }
            try { this.m_bridge.ChunkAllocated -= HandleChunkAllocated; } catch (Exception) { }
            try { this.m_bridge.ChunkFreed -= HandleChunkFreed; } catch (Exception) { }
            try { this.m_bridge.ChunkWireExcluded -= HandleChunkWireExcluded; } catch (Exception) { }
            try { this.m_bridge.ChunkWireIncluded -= HandleChunkWireIncluded; } catch (Exception) { }
            try { this.m_bridge.FrameArrived -= HandleFrame; } catch (Exception) { }
            try { this.m_bridge.HostCellChanged -= HandleHostCellChanged; } catch (Exception) { }
            try { this.m_bridge.HostCellClassified -= HandleHostCellClassified; } catch (Exception) { }
            // Runs after the handlers are removed; a failure inside StopChannel would still leave
            // the shell attached, because the shell release follows it.
            StopChannel();
            // 断开外壳对桥的引用，避免之后的世界仍回调到已卸下的桥
            if (m_shell != null)
            {
                m_shell.Bridge = null;
                m_shell = null;
            }
            Log("模块下线（" + reason + "）：连接已关闭，只清理本模块自己的资源");
        }

        /// <summary>
        /// The order of checks sets priority: host sync, then client sync, then a pending client
        /// connection, then the idle text. Unlike Report this has no throttle and takes a fresh
        /// snapshot on every call. It mixes snapshot values with module-level counters such as the
        /// animal feed and position snapshot totals.
        /// </summary>
        public string StatusLine()
        {
            if (this.m_host != null)
            {
                TerrainHostSnapshot snap = this.m_host.GetSnapshot();
                return
                    "terrain-sync: host :" + this.m_hostPort + " clients=" + snap.Clients.Count
                    + " reports=" + snap.DigestReports + " resident=" + this.m_bridge.ResidentCount
                    + " allocated=" + this.m_bridge.AllocatedCount
                    + " pendingMarks=" + snap.PendingMarks + " pendingClients=" + snap.PendingClients
                    + " clientMemChunks=" + snap.MemoryChunkCount
                    + " fullSets=" + snap.ClientChunkFullSets + " chunkDeltas=" + snap.ClientChunkDeltaMessages
                    + " chunkRejects=" + snap.ClientChunkRejects
                    + " memDeliver=" + snap.CellChangesMemoryRecipients + " memOnly=" + snap.CellChangesMemoryOnly
                    + " outsideWindow=" + snap.CellChangesOutsideWindow
                    + " repairs=" + snap.CellChangeRepairs + " identityTakeovers=" + snap.IdentityTakeovers
                    + " repairUnavailable=" + snap.CellChangeRepairUnavailable
                    + " staleVerdicts=" + snap.StaleVerdictRefreshRequested + "/" + snap.StaleVerdictRefreshed
                    + "/" + snap.StaleVerdictCleared
                    + " animalsInFeed=" + this.m_animalsInFeed + " animalsTruncated=" + this.m_animalsTruncated
                    + " posSent=" + this.m_positionSnapshotsSent
                    + " posApplied=" + this.m_positionSnapshotsApplied
                    + " posDropped=" + this.m_positionSnapshotsDropped
                    + " posOutOfWindow=" + this.m_positionEntriesOutOfWindow
                    + " posWindowUnknown=" + this.m_positionWindowUnknownPeers;
            }
            // The queued total is the same three-way sum used in Report. The shell fallbacks
            // mirror the host log line, so a detached shell prints "gate=none", "collapsing=none"
            // and "piston=none".
            if (this.m_clientSync != null)
            {
                TerrainClientSnapshot snap = this.m_clientSync.GetSnapshot();
                return
                    "terrain-sync: client " + this.m_wantHost + ":" + this.m_wantPort
                    + " fresh=" + snap.Fresh.Count + " stale=" + snap.Stale.Count
                    + " unverified=" + snap.Unverified.Count
                    + " queued=" + (snap.QueuedDigests + snap.QueuedResyncParts + snap.QueuedHashRefreshes)
                    + "(digest=" + snap.QueuedDigests + "/" + snap.DigestBudgetPerTick
                    + ",resync=" + snap.QueuedResyncParts + "/" + snap.ResyncBudgetPerTick
                    + ",refresh=" + snap.QueuedHashRefreshes + "/" + snap.HashRefreshBudgetPerTick + ")"
                    + " sentTick=" + snap.ReportsThisTick + "/" + snap.ReportBudgetPerTick
                    + " digests=" + snap.DigestsComputed + " sendDeferred=" + snap.ReportSendDeferrals
                    + " memChunks=" + snap.MemoryChunkCount
                    + " resident=" + this.m_bridge.ResidentCount
                    + " memNotResident=" + this.m_bridge.MemoryNotResident
                    + " residentFinalized=" + this.m_bridge.ResidentFinalized
                    + " chunkMsgs=" + snap.ClientChunkMessagesSent + "/fullSets=" + snap.ClientChunkFullSetsSent
                    + "/queued=" + snap.QueuedClientChunkMessages
                    + "/budget=" + snap.ClientChunkBudgetPerTick
                    + " chunkDeferred=" + snap.ClientChunkSendDeferrals
                     + " deliveryIndex=" + snap.LastDeliveryIndex
                     + " gaps=" + snap.DeliveryGaps + " outOfOrder=" + snap.OutOfOrderChanges
                     + " heldLive=" + snap.HeldLiveChanges
                     + " memVerify=" + snap.MemoryVerificationsSent + "/" + snap.QueuedMemoryVerifications
                     + " droppedUnloaded=" + (snap.DigestsDroppedUnloaded + snap.ReportsDroppedUnloaded + snap.ResyncDroppedUnloaded)
                    + " interestRadius=" + this.m_interestRadiusSent
                    + " interestVisibility=" + this.m_interestVisibilitySent
                    + " interestRadiusChanges=" + this.m_interestRadiusChanges
                    + " interestSends=" + this.m_interestSends
                    + " posSent=" + this.m_positionSnapshotsSent
                    + " posApplied=" + this.m_positionSnapshotsApplied
                    + " posDropped=" + this.m_positionSnapshotsDropped
                    + " hostCellNoHost=" + this.m_hostCellNoHost
                     + " · 副本闸门 " + (m_shell != null ? m_shell.Gate.Describe() : "gate=none")
                     + " · 塌落 " + (m_shell != null ? m_shell.CollapsingState.Describe() : "collapsing=none")
                     + " · 活塞 " + (m_shell != null ? m_shell.PistonState.Describe() : "piston=none");
            }
            // A client connection is wanted, but no client sync exists yet; the text shows the
            // target and the current reconnect attempt count.
            if (this.m_wantClient)
            {
                return "terrain-sync: client 连接中 " + this.m_wantHost + ":" + this.m_wantPort + "（第 " + this.m_reconnectAttempts + " 次重试）";
            }
            // Neither hosting, connected nor trying to connect.
            return "terrain-sync: channel not open (waiting for CR / room click)";
        }

        /// <summary>
        /// With a module context, messages go to its diagnostics sink tagged with the descriptor
        /// id. Without one, they go to the global mod log with the id as a bracketed prefix.
        /// </summary>
        private void Log(string message)
        {
            if (this.m_context != null)
            {
                this.m_context.Diagnostics.Info(this.m_descriptor.Id, message);
                return;
            }
            ModLog.Info("[" + this.m_descriptor.Id + "] " + message);
        }

        /// <summary>
        /// Same routing as Log, at warning level.
        /// </summary>
        private void LogWarning(string message)
        {
            if (this.m_context != null)
            {
                this.m_context.Diagnostics.Warn(this.m_descriptor.Id, message);
                return;
            }
            ModLog.Warn("[" + this.m_descriptor.Id + "] " + message);
        }

        /// <summary>
        /// Deduplicates by key. HashSet.Add returns false for a key already present, so a later
        /// call with the same key logs nothing even if its message differs, for as long as that key
        /// stays in the set.
        /// </summary>
        private void LogOnce(string key, string message)
        {
            if (!this.m_reportedFrameProblems.Add(key))
            {
                return;
            }
            Log(message);
        }

        /// <summary>
        /// Explicit interface entry point; it passes the tick context on to the module's own Tick
        /// overload.
        /// </summary>
        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            Tick(tick);
        }

        /// <summary>
        /// A single adapter serving five interfaces. The event accessors add to and remove from the
        /// owner's delegate fields. Handlers subscribed through any Port instance therefore share
        /// the same owner fields and stay subscribed whichever adapter was used.
        /// </summary>
        private sealed class Port : ITransportPort, ITransferChannel, IAvatarTerrainBridge, IWorldSessionPort, IPlayerProfileHandshakePort
        {
            private readonly TerrainSyncModule m_owner;

            public Port(TerrainSyncModule owner)
            {
                this.m_owner = owner;
            }

            /// <summary>
            /// Returns the owner's send result unchanged; false means the owner did not accept the
            /// payload.
            /// </summary>
            public bool TrySend(MessageType type, byte[] payload)
            {
                return this.m_owner.SendThroughChannel(type, payload);
            }

            public bool TrySendTo(int clientId, MessageType type, byte[] payload)
            {
                return this.m_owner.SendThroughChannelTo(clientId, type, payload);
            }

            public bool IsClientSendable(int clientId)
            {
                return this.m_owner.IsClientSendable(clientId);
            }

            public bool IsConnected => this.m_owner.ChannelConnected;
            public string StateText => this.m_owner.ChannelStateText;
            /// <summary>
            /// Subscriptions go straight to the owner's frame delegate; the Port holds no event
            /// state of its own.
            /// </summary>
            public event Action<ReceivedFrame> FrameArrived
            {
                add => this.m_owner.m_frameArrived += value;
                remove => this.m_owner.m_frameArrived -= value;
            }
            public event Action<int, string, string, bool> ClientJoined
            {
                add => this.m_owner.m_clientJoined += value;
                remove => this.m_owner.m_clientJoined -= value;
            }
            public event Action<int, string> ClientLeft
            {
                add => this.m_owner.m_clientLeft += value;
                remove => this.m_owner.m_clientLeft -= value;
            }

            public string HostIdentity => this.m_owner.ClientHostIdentity;
            public string HostName => this.m_owner.ClientHostName;
            public int LocalClientId => this.m_owner.ClientLocalClientId;

            public void BindAvatarTerrainLink(IAvatarTerrainLink link)
            {
                this.m_owner.BindAvatarTerrainLink(link);
            }

            public string SessionId => this.m_owner.CurrentSessionId;
            public long CurrentChangeSequence => this.m_owner.CurrentChangeSequence;

            /// <summary>
            /// Hands the installed world's directory, session id and base change sequence to the
            /// owner in one call, keeping the three together.
            /// </summary>
            public void OnClientWorldInstalled(string worldDirectory, string sessionId, long baseSequence)
            {
                this.m_owner.OnClientWorldInstalled(worldDirectory, sessionId, baseSequence);
            }

            public PlayerProfileSnapshot HostProfile => this.m_owner.ClientHostProfile;
            public PlayerProfileSnapshot AssignedProfile => this.m_owner.ClientAssignedProfile;
            public bool ProfileRequired => this.m_owner.ClientProfileRequired;
            public string ProfileRequiredReason => this.m_owner.ClientProfileRequiredReason;
            public bool AssignedSkinAssetPresent => this.m_owner.ClientAssignedSkinAssetPresent;
            public bool HasAssignedPlacement => this.m_owner.ClientHasAssignedPlacement;
            public PlayerPlacement AssignedPosition => this.m_owner.ClientAssignedPosition;
            public PlayerPlacement AssignedSpawnPosition => this.m_owner.ClientAssignedSpawnPosition;
            public bool HasAssignedState => this.m_owner.ClientHasAssignedState;
            public bool AssignedIsFlying => this.m_owner.ClientAssignedIsFlying;
            public bool AssignedIsCrouching => this.m_owner.ClientAssignedIsCrouching;
            /// <summary>
            /// Returns the owner's result, so the caller learns whether a reconnect was started.
            /// </summary>
            public bool ReconnectClient(string reason)
            {
                return this.m_owner.ReconnectClient(reason);
            }

            public bool SendProfileHello()
            {
                return this.m_owner.SendProfileHelloOnCurrentConnection();
            }
        }

        /// <summary>
        /// Reads the owner's server, host sync and client sync fields directly. Every member checks
        /// for null and yields false, -1, 0 or an empty target when the needed part is absent.
        /// </summary>
        private sealed class CircuitTransportPortImpl : ICircuitTransportPort
        {
            private readonly TerrainSyncModule m_owner;
            public CircuitTransportPortImpl(TerrainSyncModule owner) { this.m_owner = owner; }

            /// <summary>
            /// Requires both a server and a host sync, which is stricter than
            /// ControlPortImpl.IsHosting, which checks only the server.
            /// </summary>
            public bool IsHosting => this.m_owner.m_server != null && this.m_owner.m_host != null;
            public bool IsClient => this.m_owner.m_clientSync != null;
            public bool IsClientCircuitAttached => this.m_owner.m_circuitClient?.IsCircuitAttached ?? false;
            /// <summary>
            /// -1 marks that there is no client sync, as on a pure host.
            /// </summary>
            public int LocalClientId => this.m_owner.m_clientSync?.LocalClientId ?? -1;
            public int LastRoundTripMs => this.m_owner.m_clientSync?.RoundTripMs ?? -1;
            public string SessionId => this.m_owner.CurrentSessionId;
            /// <summary>
            /// The host's sequence takes precedence; the client's last applied sequence is used
            /// only without a host, and 0 is returned when neither exists.
            /// </summary>
            public long TerrainSequence => this.m_owner.m_host?.CurrentChangeSequence ?? this.m_owner.m_clientSync?.LastAppliedChangeSequence ?? 0L;
            public long TerrainSequenceForChunk(ChunkKey key) => this.m_owner.m_host?.CurrentChangeSequenceForChunk(key) ?? this.m_owner.m_clientSync?.LastAppliedChangeSequenceForChunk(key) ?? 0L;

            public event Action<int, ReceivedFrame> FrameArrived
            {
                add => this.m_owner.m_circuitFrameArrived += value;
                remove => this.m_owner.m_circuitFrameArrived -= value;
            }
            public event Action<int> PeerAttached
            {
                add => this.m_owner.m_circuitPeerAttached += value;
                remove => this.m_owner.m_circuitPeerAttached -= value;
            }
            public event Action<int, string> PeerDetached
            {
                add => this.m_owner.m_circuitPeerDetached += value;
                remove => this.m_owner.m_circuitPeerDetached -= value;
            }

            public bool TrySendTo(int clientId, MessageType type, byte[] payload)
            {
                // Returns false instead of throwing when no server exists.
                return this.m_owner.m_server != null && this.m_owner.m_server.TrySendCircuit(clientId, type, payload);
            }
            public bool TrySendHost(MessageType type, byte[] payload)
            {
                return this.m_owner.m_circuitClient != null && this.m_owner.m_circuitClient.TrySendCircuit(type, payload);
            }
            /// <summary>
            /// Success requires a non-null ticket of exactly 32 bytes. Without a server it returns
            /// false with the ticket left null. An exception from the server is logged as a warning
            /// with the client id and exception type, then turned into false.
            /// </summary>
            public bool TryCreateHostTicket(int clientId, out byte[] ticket)
            {
                ticket = null;
                if (this.m_owner.m_server == null) return false;
                try
                {
                    ticket = this.m_owner.m_server.CreateCircuitTicket(clientId);
                    return ticket != null && ticket.Length == 32;
                }
                catch (Exception exception)
                {
                    this.m_owner.LogWarning($"电路连接 ticket 创建失败（clientId={clientId}，{exception.GetType().Name} {exception.Message}）");
                    return false;
                }
            }
            public bool IsHostCircuitAttached(int clientId) => this.m_owner.m_server != null && this.m_owner.m_server.IsCircuitAttached(clientId);

            /// <summary>
            /// Without a host sync it clears the list and returns 0. Otherwise it returns whatever
            /// CaptureClientMemoryChunks returns for that client.
            /// </summary>
            public int CopyClientChunkScope(int clientId, List<ChunkKey> target)
            {
                if (this.m_owner.m_host == null) return ClearCircuitScope(target);
                return this.m_owner.m_host.CaptureClientMemoryChunks(clientId, target);
            }

            /// <summary>
            /// The target is always cleared first, and it stays empty when there is no host sync. A
            /// client id above zero reads that client's memory chunks from the host. Zero or below
            /// reads the local client's loaded chunks, if a client sync exists. Results pass
            /// through a temporary list, and UnionWith collapses any duplicate keys.
            /// </summary>
            public void CopyClientChunkScope(int clientId, HashSet<ChunkKey> target)
            {
                target.Clear();
                if (this.m_owner.m_host == null) return;
                List<ChunkKey> captured = new List<ChunkKey>();
                if (clientId > 0) this.m_owner.m_host.CaptureClientMemoryChunks(clientId, captured);
                else if (this.m_owner.m_clientSync != null) this.m_owner.m_clientSync.CopyLoadedChunks(captured);
                target.UnionWith(captured);
            }

            /// <summary>
            /// Copies the attached circuit peer ids and sorts them ascending, so callers get a
            /// stable order; {7, 2, 5} becomes [2, 5, 7].
            /// </summary>
            public void CopyAttachedPeerIds(List<int> target)
            {
                target.Clear();
                foreach (int id in this.m_owner.m_circuitPeerIds) target.Add(id);
                target.Sort();
            }

            /// <summary>
            /// Accepts a null list and still returns 0.
            /// </summary>
            private static int ClearCircuitScope(List<ChunkKey> target)
            {
                if (target != null) target.Clear();
                return 0;
            }
        }

        /// <summary>
        /// Forwards the channel lifecycle calls to the owner. It also supplies real implementations
        /// for the round-trip and disconnect members that otherwise fall back to the interface
        /// defaults.
        /// </summary>
        private sealed class ControlPortImpl : ITransportControlPort
        {
            private readonly TerrainSyncModule m_owner;
            public ControlPortImpl(TerrainSyncModule owner) { this.m_owner = owner; }
            public bool StartHostServer(int port, out string reason) => this.m_owner.StartHostServer(port, out reason);
            public bool ConnectTo(string host, int port, out string reason) => this.m_owner.ConnectTo(host, port, out reason);
            public void StopChannel() => this.m_owner.StopChannel();
            public void StopChannelWithBye(string reason) => this.m_owner.StopChannelWithBye(reason);
            /// <summary>
            /// True while either a server or a client transport object exists, whether or not a
            /// peer is connected.
            /// </summary>
            public bool IsChannelRunning => this.m_owner.m_server != null || this.m_owner.m_client != null;
            public bool IsHosting => this.m_owner.m_server != null;
            public int ConnectedPlayerCount => this.m_owner.CountPlayerPeers();
            public string ChannelStateText => this.m_owner.ChannelStateText;
            /// <summary>
            /// -1 when no client sync exists, for example while hosting, matching the interface
            /// default.
            /// </summary>
            public int LastRoundTripMs => this.m_owner.m_clientSync?.RoundTripMs ?? -1;
            public bool DisconnectClient(int clientId, out string reason) => this.m_owner.DisconnectClient(clientId, out reason);
        }

        /// <summary>
        /// Forwards the per-client downloading flag to the owner, which keeps the state.
        /// </summary>
        private sealed class BandwidthPortImpl : IWorldTransferBandwidthPort
        {
            private readonly TerrainSyncModule m_owner;
            public BandwidthPortImpl(TerrainSyncModule owner) { this.m_owner = owner; }
            public void SetClientDownloading(int clientId, bool downloading) => this.m_owner.SetClientDownloading(clientId, downloading);
            public bool IsClientDownloading(int clientId) => this.m_owner.IsClientDownloading(clientId);
        }

        /// <summary>
        /// Holds the outcome of one connection attempt: the client object, the target host and
        /// port, whether it connected, and a failure reason with detail text.
        /// </summary>
        private sealed class ClientConnectAttempt
        {
            public TcpTerrainClient Client;
            public string Host;
            public int Port;
            public bool Connected;
            public string FailureReason;
            public string Detail;
        }
    }
}
