/*
 * Drives the module once per shell tick and handles the player-position and interest traffic that
 * rides on it. Tick pumps every channel and then runs the client watchdog. When the link dies, the
 * watchdog either holds the world inside a reconnect window, exits the world, or aborts on a kick.
 * It then polls or schedules a background connect and advances client resync before the connection
 * updates and position sync run. Position sync uses a 1/32 s pulse accumulator: the host sends
 * each client a batch filtered by that client's interest window, and a client sends only its own
 * players. Received snapshots are validated and then handed to the avatar link. Interest is
 * derived from the local player's chunk and the avatar link's radius.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Telemetry;
using LanriZo.Protocol.Position;
using LanriZo.Terrain;

namespace LanriZo.Modules;

/// <summary>
/// 显式区块同步的进程内联机模块。
/// <list type="bullet">
///   <item><b>主机端</b>：每 tick 推进 <see cref="TerrainSyncHost"/>，并按兴趣窗口把玩家位置快照分发给各客户端。</item>
///   <item><b>客户端</b>：上报兴趣区中心与半径（<c>SendInterest</c>），发送本机玩家位置，应用主机下发的位置快照。
///        断线分两级：**断线重连窗口内仍是同一份世界**——保留已接收区块、
///        按 <see cref="SyncConfig.ReconnectIntervalMs"/> 重连，窗口是 <see cref="SyncConfig.ReconnectWindowMs"/>；
///        窗口耗尽或无法保持世界 → <c>IClientSessionExitPort.TryExitWorldOnHostLost</c>
///        退出联机房间回到世界列表；
///        **被主机正式踢出**按原政策立即退出，不保留世界、不自动重连。
///   </item>
/// </list>
/// </summary>
public sealed partial class TerrainSyncModule : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort, IWindowBroadcastPort, IKnownRecordHashPort
{
    /// <summary>
    /// 每 tick 由壳调用：泵各通道事件、看门狗、断线重连窗口、兴趣上报、客户端重同步与玩家位置同步。
    /// 这里只读 <paramref name="tick"/> 里的 <c>Now</c>，不创建自己的信号连接，生命周期完全归壳。
    /// </summary>
    public void Tick(in ModuleTickContext tick)
    {
        // Until the module is attached nothing runs, not even the channel pumps.
        if (!m_attached)
        {
            return;
        }

        // A nonzero deadline on the Environment.TickCount64 millisecond clock marks an open
        // diagnostics window. Once it passes, encode diagnostics are switched off and the deadline
        // is zeroed so this runs only once.
        if (m_terrainDiagnosticWindowUntilMs != 0 && Environment.TickCount64 >= m_terrainDiagnosticWindowUntilMs)
        {
            m_host?.SetResyncEncodeDiagnosticsEnabled(false);
            m_terrainDiagnosticWindowUntilMs = 0;
        }

        UpdateRuntimeTelemetry(in tick);
        // 上一拍区块写任务结束后才释放被限量到这里的重复区块钩子日志。
        FlushChunkLogSuppression();

        // All channel events are pumped before any connection check below, so the watchdog and
        // reconnect logic see this tick's delivered events.
        WireShell();
        m_bridge.Pump(m_shell);
        m_server?.PumpCircuitEvents();
        m_circuitClient?.PumpEvents();
        m_server?.PumpTerrainEvents();
        m_terrainClient?.PumpEvents();

        // The replica flag stays true both while a client connection exists and while a reconnect
        // window holds the world, so a dropped link does not flip the bridge and shell out of
        // client mode.
        bool reconnectHolding = m_reconnectWindowUntilMs != 0;
        bool clientStarted = m_client != null || reconnectHolding;
        m_bridge.ClientReplica = clientStarted;
        if (m_shell != null)
        {
            m_shell.ClientReplica = clientStarted;
        }

        // A pending drop request is honoured before interest reporting and the host tick, so
        // neither acts on a connection that is about to go.
        if (m_clientDropRequested)
        {
            DropClientConnection();
        }

        // 客户端兴趣中心/半径上报：本机玩家块中心 + 按可见范围换算半径
        UpdateInterest(tick.Now);

        // 宿主侧 tick
        if (m_host != null)
        {
            // The host advances once per shell tick, before any client-side work.
            m_host.Tick();
        }

        // 客户端看门狗：通道永久失效则拆掉等下一轮重连（不死锁在 Handshaken=true）
        if (m_client != null && !m_client.IsAlive)
        {
            // Both secondary clients are disposed first. The state label, change sequence, host
            // session id and kick flag are then read while m_client and m_clientSync are still
            // set, because both are nulled further down. The sequence and session id are kept in
            // fields across the reconnect.
            DisposeCircuitClient("primary-link-lost");
            DisposeTerrainClient("primary-link-lost");
            var chainLabel = $"{m_client.State}（{m_client.StateDetail}，已收 {m_client.Stats.FramesReceived} 帧）";
            LogWarning($"与主机的通道已失效：{chainLabel} → 拆掉这条连接，按 5s 间隔重连（重连成功后主机会重新建角色，位置快照立刻恢复；失败原因已如实记在这里，不再静默）");
            m_clientChangeSequence = m_clientSync?.LastAppliedChangeSequence ?? m_clientChangeSequence;
            bool clientKicked = m_clientSync?.ProfileRequired == true;
            if (m_clientSync != null && !string.IsNullOrEmpty(m_clientSync.HostSessionId))
            {
                m_lastHostSessionId = m_clientSync.HostSessionId;
            }
            // Each unsubscribe sits in its own try block, so a failing removal cannot skip the
            // remaining removals or the Dispose below.
            try
            {
                m_client.FrameReceived -= m_bridge.PostFrame;
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.Saturated -= HandleClientQueueSaturated;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.DecodeFailed -= HandleClientDecodeFailed;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.ClientChunkSetFailed -= HandleClientChunkSetFailed;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.RejoinRejected -= HandleClientRejoinRejected;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.CatchUpRejected -= HandleClientCatchUpRejected;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.CatchUpTrace -= HandleClientCatchUpTrace;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.CatchUpProblem -= HandleClientCatchUpProblem;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.ResidentRequeue -= HandleClientResidentRequeue;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.RepeatedMismatch -= HandleClientRepeatedMismatch;
                }
            }
            catch
            {
            }

            try
            {
                if (m_clientSync is not null)
                {
                    m_clientSync.VerifyNotStarted -= HandleClientVerifyNotStarted;
                }
            }
            catch
            {
            }

            try
            {
                // Dispose failures are swallowed so the teardown always reaches the nulling and
                // the decision below.
                m_client.Dispose();
            }
            catch
            {
            }

            // Clearing m_client makes the reconnect branch eligible again, since it requires
            // m_client == null. Resetting m_reconnectAttempts restarts the 1-then-every-6th log
            // throttling at the first attempt.
            m_client = null;
            m_clientSync = null;
            // 不清区块：保留世界；被主机拒绝重新加入时保持立即退出政策，不进重连窗口
            m_reconnectAttempts = 0;
            // ProfileRequired on the sync is treated as a kick. The client intent is cleared,
            // ClientJoinConnectionAborted is raised with the label, and no reconnect window is
            // opened.
            if (clientKicked)
            {
                m_wantClient = false;
                ClientJoinConnectionAborted?.Invoke(chainLabel);
                return;
            }

            // The world is held only when all three hold: the hold check agrees, the configured
            // window is positive, and m_clientKicked is false. Otherwise control falls through to
            // closing any window and exiting.
            if (ShouldHoldWorldForReconnect(out var reconnectHoldReason)
                && m_config.ReconnectWindowMs > 0
                && !m_clientKicked)
            {
                var now = Environment.TickCount64;
                // The deadline is set only on first entry, so repeated drops inside one window
                // never extend it. Example: a 60000 ms window opened at 1000 ends at 61000; a
                // second drop at 30000 keeps 61000 and logs (61000-30000)/1000 = 31 seconds
                // remaining.
                if (m_reconnectWindowUntilMs == 0)
                {
                    // 首次进入窗口
                    m_reconnectWindowUntilMs = now + m_config.ReconnectWindowMs;
                    m_reconnectWindowAttempts = 0;
                    m_wantClient = true;
                    LogWarning($"与主机的通道已失效：{chainLabel} → **保持世界并重连**" +
                               $"（窗口 {m_config.ReconnectWindowMs / 1000} 秒；{reconnectHoldReason}）。窗口内连不上才退出世界");
                }
                else
                {
                    Log($"断线重连窗口内仍然连不上：{chainLabel} · 剩余 {Math.Max(0, (m_reconnectWindowUntilMs - now) / 1000)} 秒" +
                        $"（已发起 {m_reconnectWindowAttempts} 次尝试）");
                }
                m_wantClient = true;
                // tick.Now is in seconds, so it is scaled to ms. Setting the next reconnect time
                // to now lets the reconnect branch dial on the next tick without waiting a full
                // interval; the return ends this tick here.
                m_nextReconnectMs = (long)(tick.Now * 1000);
                return;
            }

            // Reached when holding is refused, so any window still open is closed and its attempt
            // count reset before exiting.
            if (m_reconnectWindowUntilMs != 0)
            {
                LogWarning($"断线重连窗口结束（{(m_clientKicked ? "已被主机踢出" : reconnectHoldReason)}，共尝试 {m_reconnectWindowAttempts} 次）→ 退出世界");
                m_reconnectWindowUntilMs = 0;
                m_reconnectWindowAttempts = 0;
            }

            // m_wantClient is cleared only if the exit port reports success. If the port is absent
            // or returns false, the intent keeps its value and the reconnect branch may still
            // dial.
            if (m_clientExit?.TryExitWorldOnHostLost(chainLabel) == true)
            {
                m_wantClient = false;
                LogWarning($"与主机的通道已失效：{chainLabel} → 退出联机房间回到世界列表（不自动重连；重新加入需要再点房间）");
            }

            // Returning here skips the rest of the tick, including resync and position sync, for
            // the tick in which the link was lost.
            return;
        }

        // 断线重连窗口耗尽：窗口内连不上 → 真正退出世界回到世界列表
        if (m_reconnectWindowUntilMs != 0 && Environment.TickCount64 >= m_reconnectWindowUntilMs)
        {
            m_reconnectWindowUntilMs = 0;
            var attempts = m_reconnectWindowAttempts;
            m_reconnectWindowAttempts = 0;
            // 退出世界才是「放弃重连」→ 一并关闭重连意图
            m_wantClient = false;
            var windowExpiredLabel = $"断线重连窗口耗尽（{m_config.ReconnectWindowMs / 1000} 秒内重连 {attempts} 次仍未成功）";
            LogWarning($"{windowExpiredLabel} → 退出世界回到世界列表（下次加入按完全重新加入处理，主机将下发整图）");
            if (m_client != null)
            {
                try
                {
                    m_client.Dispose();
                }
                catch
                {
                }

                m_client = null;
                m_clientSync = null;
            }

            DisposeCircuitClient("reconnect-window-exhausted");
            DisposeTerrainClient("reconnect-window-exhausted");
            m_clientExit?.TryExitWorldOnHostLost(windowExpiredLabel);
            return;
        }

        // 异步连接完成：在 tick 主线程上消费后台连接的结果
        if (m_connectAttempt != null && m_connectAttempt.IsCompleted)
        {
            // The background connect result is consumed only once the task has completed, on the
            // tick thread. A success inside a window closes the window with the world kept.
            // Failures are logged on attempt 0 or 1 and on every sixth attempt (6, 12, 18, ...).
            if (PollConnectAttempt(out var attemptError))
            {
                if (m_reconnectWindowUntilMs != 0)
                {
                    Log($"断线重连成功（后台连接完成）→ {m_wantHost}:{m_wantPort}；世界保持不动，主机会按断线重连补齐缺失改动");
                    m_reconnectWindowUntilMs = 0;
                    m_reconnectWindowAttempts = 0;
                }
                else
                {
                    Log($"重连成功（后台连接完成）→ {m_wantHost}:{m_wantPort}");
                }
            }
            else if (m_reconnectAttempts <= 1 || m_reconnectAttempts % 6 == 0)
            {
                Log($"重连失败（第 {m_reconnectAttempts} 次）：{attemptError}");
            }
        }

        // 自动重连：断线重连窗口内按 ReconnectIntervalMs 重试，没有窗口则按 5s 间隔。
        // 这里只用 `StartClientOnce` 发起，阻塞拨号在后台完成，主线程不卡 TCP 连接超时。
        if (m_wantClient && m_client == null && m_connectAttempt == null
            && (long)(tick.Now * 1000) >= m_nextReconnectMs)
        {
            // The next try is scheduled before dialing, so a failed start still waits a full
            // interval. Example: tick.Now 12.5 s with ReconnectIntervalMs 2000 inside a window
            // gives 14500; outside a window it gives 17500.
            var inReconnectWindow = m_reconnectWindowUntilMs != 0;
            m_nextReconnectMs = (long)(tick.Now * 1000)
                                + (inReconnectWindow ? m_config.ReconnectIntervalMs : 5000);
            m_reconnectAttempts++;
            if (inReconnectWindow)
            {
                m_reconnectWindowAttempts++;
            }
            StartClientOnce(out var err);
            // 没起成功 → 限频记录失败原因
            if (m_connectAttempt == null
                && (m_reconnectAttempts <= 1 || m_reconnectAttempts % 6 == 0))
            {
                Log($"重连未能发起（第 {m_reconnectAttempts} 次）：{err}");
            }
        }

        // 客户端重同步 pump
        if (m_clientSync != null)
        {
            m_clientSync.Tick();
            // A resync diagnostic sample is sent on channel 0 as TerrainDiagnosticReport, and only
            // while the client is alive. A refused send is logged rate-limited under its own key
            // at 5000.
            if (m_clientSync.TryTakeResyncDiagnostics(
                    Environment.TickCount64,
                    out var diagnosticSample)
                && m_client is not null
                && m_client.IsAlive)
            {
                var diagnostic = new TerrainDiagnosticReport
                {
                    Sample = ToProtocolSample(diagnosticSample)
                };
                if (!m_messages.TrySend(
                        0,
                        MessageType.TerrainDiagnosticReport,
                        diagnostic.ToByteArray()))
                {
                    LogRateLimited(
                        "terrain-diagnostic-report-send-failed",
                        "区块重同步诊断采样回传失败（地形通道背压或已失效）",
                        5000);
                }
            }
            // The applied change sequence and non-empty host session id are mirrored each tick, so
            // they stay current in the fields after the sync object is discarded.
            m_clientChangeSequence = m_clientSync.LastAppliedChangeSequence;
            if (!string.IsNullOrEmpty(m_clientSync.HostSessionId))
            {
                m_lastHostSessionId = m_clientSync.HostSessionId;
            }

            // 模块日志模式跟随主机调度：只在主机调度值变化时切换并打一条
            var hostWantsLogs = m_clientSync.ModuleLogPersistRequested;
            // The log mode is reconfigured only when the host's request differs from the last
            // value seen, so ModLog.Configure and its log line run once per change.
            if (hostWantsLogs != m_lastHostWantsLogs)
            {
                m_lastHostWantsLogs = hostWantsLogs;
                ModLog.Configure(hostWantsLogs);
                Log($"模块日志模式 ← 主机调度：{(hostWantsLogs ? "Debug（落盘到角色日志）" : "上线（只进内存，缓冲满即丢弃，不写盘）")}");
            }
        }

        // Connection maintenance and position sync run only on ticks that get past the watchdog
        // and window-expiry returns above; Report comes last.
        UpdateCircuitClientConnection(tick.Now);
        UpdateTerrainClientConnection(tick.Now);
        UpdatePlayerPositionSync(in tick);
        Report(tick.Now);
    }

    /// <summary>
    /// 玩家位置快照的节流与分发。一拍 = <c>PositionPulseDuration</c> = 1/32 s，相位只吃本机帧时间；
    /// 每帧最多推进 4 拍，积压超过 4 拍即丢弃相位，不补发陈旧位置。
    /// 主机：每拍按兴趣窗口把位置快照批发给各客户端；客户端：每拍把本机玩家位置发给主机。
    /// </summary>
    private void UpdatePlayerPositionSync(in ModuleTickContext tick)
    {
        // Position sync runs on the host, or on a client once m_clientSync exists.
        bool hostMode = m_host != null;
        if (!hostMode && m_clientSync == null)
        {
            return;
        }
        if (m_avatarLink == null)
        {
            LogOnce(
                "position-no-avatar-link",
                "没有接上联机角色视图（IAvatarTerrainLink）→ 不发送玩家位置快照（联机角色模块没上线时，主机与客户端都不会看到对方移动）");
            return;
        }

        var nowSeconds = tick.Now;
        // A non-positive last time is treated as unset and seeded with now, so the first call adds
        // zero elapsed time.
        if (m_lastPositionPulseTime <= 0.0)
        {
            m_lastPositionPulseTime = nowSeconds;
        }

        var elapsed = nowSeconds - m_lastPositionPulseTime;
        m_lastPositionPulseTime = nowSeconds;
        // A clock that goes backwards is clamped to zero elapsed, so the accumulator never shrinks
        // from time alone.
        if (elapsed < 0.0)
        {
            elapsed = 0.0;
        }

        m_positionPulseAccumulator += (float)elapsed;
        var pulses = 0;
        // The pulse count only decides whether this frame sends; at most one send happens per
        // frame however many pulses elapsed. Example: 0.1 s elapsed from an empty accumulator
        // consumes 3 pulses of 0.03125 s and leaves 0.00625.
        while (m_positionPulseAccumulator >= PositionPulseDuration && pulses < MaxPositionPulsesPerFrame)
        {
            m_positionPulseAccumulator -= PositionPulseDuration;
            pulses++;
        }

        if (pulses == 0)
        {
            return;
        }
        // Example: a 0.5 s stall consumes only the capped pulses, and more than four pulse lengths
        // remain, so the accumulator is zeroed instead of being carried into later frames.
        if (m_positionPulseAccumulator > PositionPulseDuration * 4)
        {
            // 单帧卡顿：每帧只推进最多 4 拍，超出直接丢弃相位而不是补发陈旧位置。
            m_positionPulseAccumulator = 0f;
            LogOnce(
                "position-pulse-behind",
                $"位置同步相位落后超过 {4} 拍（单帧卡顿）→ 丢弃积压的相位，不补发陈旧位置（旧实现每帧同样只跑有限个脉冲）");
        }

        if (hostMode)
        {
            SendHostPlayerPositions();
            return;
        }

        SendClientPlayerPosition();
    }

    private void SendHostPlayerPositions()
    {
        // The pulse index rises on each send and is passed into the capture, so each captured
        // batch carries its own index.
        m_positionPulseIndex++;
        var entries = new List<PlayerPositionEntry>(capacity: 4);
        // A result of zero or less means nothing was captured, and no empty batch is sent.
        if (m_avatarLink.CapturePlayerPositionBatch(m_positionPulseIndex, entries, out var captureFailure) <= 0)
        {
            LogOnce(
                "position-host-empty",
                $"主机这一拍没有可发送的位置快照（{captureFailure ?? "没有角色"}）→ 不发空批（客户端会保持上一份权威位置，而不是被拉到某个猜测点）");
            return;
        }

        var clientIds = m_host.GetPlayerClientIds();
        var sentToAny = 0;
        var withoutWindow = 0;
        var dropped = 0;
        for (var i = 0; i < clientIds.Length; i++)
        {
            var clientId = clientIds[i];
            // For each client, slot-0 entries are always eligible, while other slots pass only
            // once that peer has announced local slots. A client with no reported window receives
            // only its own entries.
            var localSlotsKnown = m_avatarLink.PeerAnnouncedLocalSlots(clientId);
            var hasWindow = TryGetClientRange(clientId, out var wcx, out var wcz, out var windowRadius);
            if (!hasWindow)
            {
                withoutWindow++;
                LogOnce(
                    $"position-window-unknown:{clientId}",
                    $"客户端 {clientId} 还没上报兴趣窗口 → 这一拍只发它自己的角色位置（不发别的化身；不会退回「发给所有人」）");
            }

            // The first pass counts candidates only to size the list and to skip clients that
            // would receive nothing.
            var candidateCount = 0;
            for (var j = 0; j < entries.Count; j++)
            {
                if (!(entries[j].Slot == 0 || localSlotsKnown))
                {
                    continue;
                }
                if (!hasWindow && entries[j].Key.ClientId != clientId)
                {
                    continue;
                }
                candidateCount++;
            }
            if (candidateCount == 0)
            {
                continue;
            }

            var worldBatch = new List<PlayerPositionEntry>(candidateCount);
            for (var j = 0; j < entries.Count; j++)
            {
                if (!(entries[j].Slot == 0 || localSlotsKnown))
                {
                    continue;
                }
                // A client's own entries bypass the window test, so it always gets its
                // authoritative position when eligible.
                if (entries[j].Key.ClientId == clientId)
                {
                    worldBatch.Add(entries[j]);
                    continue;
                }
                if (!hasWindow)
                {
                    dropped++;
                    continue;
                }
                var position = entries[j].Snapshot.Position;
                var cx = EntityInterestWindowDiff.ChunkOf(position.X);
                var cz = EntityInterestWindowDiff.ChunkOf(position.Z);
                // ±1 区块软化窗口边界
                if (!EntityInterestWindowDiff.InWindow(cx, cz, wcx, wcz, windowRadius + 1))
                {
                    dropped++;
                    continue;
                }
                worldBatch.Add(entries[j]);
            }
            if (worldBatch.Count == 0)
            {
                continue;
            }
            // Entries beyond the encoder's cap are cut, and the cut is logged once per client.
            var bytes = PlayerPositionCodec.EncodeBatch(worldBatch, out var truncated);
            if (truncated > 0)
            {
                LogOnce(
                    $"position-batch-overflow:{clientId}",
                    $"位置快照批超过 24 条" +
                    $" → 已丢弃 {truncated} 条（发往 clientId={clientId}；上限已按 4 本机角色 × 5 端放宽到 " +
                    $"24）");
            }
            // A refused send is not retried; the next pulse captures a fresh batch.
            if (m_host.SendPlayerPositionsTo(clientId, bytes))
            {
                sentToAny++;
            }
        }
        m_positionSnapshotsSent += sentToAny;
        if (dropped > 0)
        {
            m_positionEntriesOutOfWindow += dropped;
        }
        if (withoutWindow > 0)
        {
            m_positionWindowUnknownPeers += withoutWindow;
        }
        // sentToAny also stays below the client count when a client was skipped for having no
        // entries, not only on refused sends.
        if (sentToAny < clientIds.Length)
        {
            LogOnce(
                "position-host-partial",
                $"位置快照批只发到 {sentToAny}/{clientIds.Length} 个客户端（通道背压或对端未就绪；不缓存旧位置，下一拍重发）");
        }
    }

    private void SendClientPlayerPosition()
    {
        m_positionPulseIndex++;
        var entries = new List<PlayerPositionEntry>(capacity: 4);
        // A single slot-0 entry is encoded with EncodeSingle; anything else goes as a batch, and
        // any truncation count is ignored.
        var captured = m_avatarLink.CaptureLocalPlayerPositions(m_positionPulseIndex, entries, out var captureFailure);
        if (captured <= 0)
        {
            LogOnce(
                "position-client-none",
                $"本拍取不到本机玩家的位置快照（{captureFailure}）→ 不发送（绝不猜一个位置：主机会因此把客户端周围的地形更新位置摆到别处）");
            return;
        }

        byte[] bytes;
        if (captured == 1 && entries[0].Slot == 0)
        {
            var snapshot = entries[0].Snapshot;
            bytes = PlayerPositionCodec.EncodeSingle(entries[0].Key, in snapshot);
        }
        else
        {
            bytes = PlayerPositionCodec.EncodeBatch(entries, out _);
        }

        // A refused send increments posDropped and is not retried; the next pulse captures a new
        // position.
        if (!m_clientSync.SendPlayerPosition(bytes))
        {
            m_positionSnapshotsDropped++;
            LogOnce(
                "position-client-send-failed",
                "位置快照发送失败（通道未连接或发送队列已满 = 显式背压）→ 不重发陈旧位置，下一拍重试；每一拍都计入 posDropped（通道失效时由 tick 的看门狗拆链重连）");
            return;
        }
        m_positionSnapshotsSent++;
    }

    private void HandlePlayerPositionMessage(MessageContext context, PlayerPositions message)
    {
        // Checks run in order: avatar link, exactly one entry, decode, finite values, and a
        // claimed ClientId that is 0 or equals the sender. The first failure drops the message
        // and, after the link check, counts as dropped.
        if (m_avatarLink == null)
        {
            LogOnce(
                "position-no-avatar-link-recv",
                $"收到 clientId={context.ClientId} 的位置快照，但没有接上联机角色视图 → 丢弃（没有网络化身表就无法确定该把它应用到谁身上，不猜）");
            return;
        }
        if (message.Entries.Count != 1)
        {
            LogOnce(
                $"position-decode-single:{context.ClientId}",
                $"clientId={context.ClientId} 的位置快照必须恰好 1 条条目（本次 {message.Entries.Count} 条）→ 丢弃（单条消息不半条应用）");
            m_positionSnapshotsDropped++;
            return;
        }
        if (!PlayerPositionCodec.TryConvert(message.Entries[0], out PlayerKey key, out var snapshot, out var reason))
        {
            LogOnce(
                $"position-decode-single:{context.ClientId}",
                $"clientId={context.ClientId} 的位置快照解码失败：{reason} → 丢弃");
            m_positionSnapshotsDropped++;
            return;
        }
        if (!snapshot.IsFinite)
        {
            LogOnce(
                $"position-nonfinite:{context.ClientId}",
                $"clientId={context.ClientId} 的位置快照含 NaN/Inf → 丢弃（旧实现同样在 !readOnlyState.IsFinite 时直接 return）");
            m_positionSnapshotsDropped++;
            return;
        }
        if (key.ClientId != 0 && key.ClientId != context.ClientId)
        {
            LogOnce(
                $"position-mismatch:{context.ClientId}",
                $"clientId={context.ClientId} 的位置快照自称玩家键 {key} → 丢弃（旧实现要求 clientId 一致或为 0）");
            m_positionSnapshotsDropped++;
            return;
        }

        // The applied key always takes the connection's ClientId and the message's slot. Example:
        // sender 3 claiming (0, slot 1) is applied as (3, 1), while a claim of (5, 1) was dropped
        // above.
        var sourcePlayer = new PlayerKey(context.ClientId, key.Slot);
        m_positionSnapshotsApplied++;
        m_avatarLink.OnRemotePlayerPositionReceived(sourcePlayer, in snapshot);
    }

    private void HandlePlayerPositionsMessage(MessageContext context, PlayerPositions message)
    {
        if (m_avatarLink == null)
        {
            LogOnce(
                "position-no-avatar-link-recv",
                "收到位置快照批，但没有接上联机角色视图 → 整批丢弃（不猜）");
            return;
        }
        // More than 24 entries drops the whole batch.
        if (message.Entries.Count > 24)
        {
            LogOnce(
                "position-decode-batch",
                $"位置快照批条数非法：{message.Entries.Count}（上限 24）→ 整批丢弃（不半批应用）");
            m_positionSnapshotsDropped++;
            return;
        }

        var isHostDestination = m_host != null;
        var accepted = new List<PlayerPositionEntry>(message.Entries.Count);
        // Validation finishes before anything is applied, so one bad entry drops the whole batch
        // with nothing half-applied. On the host, keys are rewritten to the sender's ClientId
        // under the same 0-or-match rule. On a client, keys are kept as the host sent them.
        for (var i = 0; i < message.Entries.Count; i++)
        {
            if (!PlayerPositionCodec.TryConvert(message.Entries[i], out PlayerKey key, out var snapshot, out var reason))
            {
                LogOnce(
                    $"position-decode-batch-item:{i}",
                    $"位置快照批第 {i + 1} 条解码失败：{reason} → 整批丢弃");
                m_positionSnapshotsDropped++;
                return;
            }
            if (isHostDestination)
            {
                if (key.ClientId != 0 && key.ClientId != context.ClientId)
                {
                    LogOnce(
                        $"position-batch-spoof:{context.ClientId}",
                        $"clientId={context.ClientId} 的位置快照批里第 {i + 1} 条自称玩家键 {key} → 整批丢弃（不能冒领别的玩家端）");
                    m_positionSnapshotsDropped++;
                    return;
                }
                key = new PlayerKey(context.ClientId, key.Slot);
            }
            accepted.Add(new PlayerPositionEntry(key, in snapshot));
        }

        for (var i = 0; i < accepted.Count; i++)
        {
            var key = accepted[i].Key;
            var snapshot = accepted[i].Snapshot;

            // On a client, entries for this process's own ClientLocalClientId are not applied as
            // remote avatars; they go to the local impulse path. They are routed there before the
            // finite check below.
            if (!isHostDestination && key.ClientId == ClientLocalClientId)
            {
                m_avatarLink.NotePositionSkippedOwn(key);
                m_avatarLink.ApplyAuthoritativeLocalImpulse(key, in snapshot);
                continue;
            }
            // Non-finite values skip only that entry, unlike the decode and spoof checks, which
            // drop the whole batch.
            if (!snapshot.IsFinite)
            {
                LogOnce(
                    $"position-batch-nonfinite:{key}",
                    $"位置快照批里玩家键 {key} 含 NaN/Inf → 跳过该条");
                m_positionSnapshotsDropped++;
                continue;
            }

            m_positionSnapshotsApplied++;
            m_avatarLink.OnRemotePlayerPositionReceived(key, in snapshot);
        }
    }

    private void UpdateInterest(double now)
    {
        // Interest needs a sync object, a loaded project, a resolvable local player chunk, and the
        // avatar link; if any is missing, nothing is sent.
        if (m_clientSync == null)
        {
            return;
        }
        var project = GameManager.Project;
        if (project == null)
        {
            return;
        }
        if (!TryGetLocalPlayerChunk(out var center, out var reason))
        {
            LogOnce(
                "interest-no-local-player",
                $"无法确定本机玩家：{reason} → 不上报兴趣中心（绝不拿别的角色或默认块顶替）");
            return;
        }
        if (m_avatarLink == null)
        {
            LogOnce(
                "interest-no-avatar-link",
                "没有接上联机角色视图（IAvatarTerrainLink）→ 算不出本机兴趣半径，不上报兴趣");
            return;
        }

        // Visibility falls back to 64 when no sky subsystem is found. A send happens on the first
        // report, on a centre change, or on a radius change, and only the radius case increments
        // the change counter.
        var visibility = project.FindSubsystem<SubsystemSky>(false)?.VisibilityRange ?? 64f;
        var radius = m_avatarLink.GetTerrainInterestRadius(visibility);
        var radiusChanged = !m_hasCenter || radius != m_lastRadius;
        if (!m_hasCenter || !center.Equals(m_lastCenter) || radiusChanged)
        {
            if (radiusChanged)
            {
                m_interestRadiusChanges++;
            }
            m_lastCenter = center;
            m_lastRadius = radius;
            m_hasCenter = true;
            m_lastInterestSeconds = now;
            SendInterest(center, radius, visibility);
            return;
        }

        // 握手完成前定期重发，避免首条兴趣上报丢失后一直不同步
        if (!m_clientSync.Handshaken && now - m_lastInterestSeconds >= 0.5)
        {
            m_lastInterestSeconds = now;
            SendInterest(center, radius, visibility);
        }
    }

    private void SendInterest(ChunkKey center, int radius, float visibility)
    {
        // A failed send clears m_hasCenter, so the next tick treats the interest as new and
        // resends it. Because of that, the retry also counts as a radius change.
        if (!m_clientSync.SendInterest(center, radius))
        {
            m_hasCenter = false;
            LogRateLimited(
                "interest-send-failed",
                "兴趣上报失败（地形 TCP 未建立或背压）→ 保留待重试状态，不改发主连接",
                5000);
            return;
        }
        m_interestSends++;
        m_interestRadiusSent = radius;
        m_interestVisibilitySent = visibility;
        LogRateLimited(
            "interest-radius",
            $"上报兴趣：半径 {radius} 区块（可见范围 {visibility}；半径 = max(1, ceil(可见范围 / 16))）· 中心 {center} · 半径变化次数 {m_interestRadiusChanges} · 累计上报 {m_interestSends} 条",
            5000);
    }

    private bool TryGetLocalPlayerChunk(out ChunkKey key, out string? reason)
    {
        key = default;
        if (!TryGetLocalPlayerCell(out var cellX, out _, out var cellZ, out reason))
        {
            return false;
        }
        // Chunks are 16 cells wide. The arithmetic shift floors negative cells, so cell -1 maps to
        // chunk -1 and cell 17 to chunk 1.
        key = new ChunkKey(cellX >> 4, cellZ >> 4);
        return true;
    }

    private bool TryGetLocalPlayerCell(out int cellX, out int cellY, out int cellZ, out string? reason)
    {
        cellX = 0;
        cellY = 0;
        cellZ = 0;
        reason = null;
        if (m_avatarLink == null)
        {
            reason = "没有接上联机角色视图（IAvatarTerrainLink），无法区分\"网络化身\"与\"本机玩家\"";
            return false;
        }
        // Any exception while reading players becomes a reason string with a false return, so
        // callers only see the failure path.
        try
        {
            var subsystemPlayers = GameManager.Project?.FindSubsystem<SubsystemPlayers>(false);
            if (subsystemPlayers == null)
            {
                reason = "还没有加载中的 Project / SubsystemPlayers（还没进世界）";
                return false;
            }

            // The local player is the first PlayersData entry that the avatar link does not mark
            // as a network avatar; later local entries are ignored.
            PlayerData? localPlayer = null;
            var players = subsystemPlayers.PlayersData;
            for (var i = 0; i < players.Count; i++)
            {
                if (!m_avatarLink.IsNetworkAvatar(players[i]))
                {
                    localPlayer = players[i];
                    break;
                }
            }
            if (localPlayer == null)
            {
                reason = "PlayersData 里除网络化身以外没有任何角色";
                return false;
            }

            var body = localPlayer.ComponentPlayer?.ComponentBody;
            if (body == null)
            {
                reason = "本机玩家（PlayersData 里不是网络化身的那一条）还没有 ComponentBody";
                return false;
            }

            var position = body.Position;
            // Math.Floor rather than a cast keeps negative positions in the right cell: -0.5
            // becomes cell -1, not 0.
            cellX = (int)Math.Floor(position.X);
            cellY = (int)Math.Floor(position.Y);
            cellZ = (int)Math.Floor(position.Z);
            return true;
        }
        catch (Exception ex)
        {
            reason = $"读本机玩家位置时异常：{ex.GetType().Name} {ex.Message}";
            return false;
        }
    }
}
