/*
 * Relays game sounds from the host to connected clients and plays the relayed sounds on each
 * client. The host produces RemoteActionSound messages in two ways. A capture window, opened by
 * BeginRemoteAction and closed by EndRemoteAction, covers one client's action and is sent once to
 * the recipients that RemoteSoundRelayPolicy picks around the action's anchor. A continuous global
 * capture is drained by Tick every frame into HostSoundRelayScheduler and sent as per-peer batches
 * every HostBatchIntervalMs. On a client, OnRemoteActionSound decodes each message and passes it
 * through the replay guard, orderer, receive limiter, listener-distance plan and local-echo check
 * before handing the remaining clips to IRemoteAudioPort.Present. Nothing runs until Attach
 * obtains both the transport and control ports, and the host role is read from
 * ITransportControlPort.IsHosting rather than from connection state.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Remotesound;

namespace LanriZo.Modules
{
    /// <summary>
    /// Implements IMultiplayerModule for Attach, Tick and Detach, and IZalneRexMessageModule for
    /// Register. IRemoteAudioRelayPort lets other code bracket a remote client's action with the
    /// capture window.
    /// </summary>
    public sealed class RemoteAudioSyncModule : IMultiplayerModule, IZalneRexMessageModule, IRemoteAudioRelayPort
    {
        /// <summary>
        /// Tick uses SummaryLogMs against tick time to space summary lines. LogProblem uses
        /// ProblemLogMs against Time.RealTime milliseconds to suppress repeats of the same warning
        /// key.
        /// </summary>
        private const int SummaryLogMs = 10000;
        private const int ProblemLogMs = 10000;

        private readonly ModuleDescriptor m_descriptor;
        private readonly IRemoteAudioPort m_port;

        /// <summary>
        /// Ports from Attach. m_transport is set before the control check, so it can be non-null
        /// while m_attached stays false.
        /// </summary>
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// m_attached gates Tick, BeginRemoteAction and the receive handler. m_wasConnected holds
        /// last frame's IsConnected so Tick can act on connect and disconnect edges only.
        /// </summary>
        private bool m_attached;
        private bool m_wasConnected;

        /// <summary>
        /// The orderer and replay guard filter received events on a client. The send limiter gates
        /// how many capture windows may open, and the receive limiter gates how many events may be
        /// played. Both limiters are built with 20, the figure their log messages quote per second.
        /// </summary>
        private readonly RemoteSoundOrderer m_orderer = new RemoteSoundOrderer();
        private readonly RemoteSoundReplayGuard m_replayGuard = new RemoteSoundReplayGuard();
        private readonly RemoteSoundRateLimiter m_sendLimiter = new RemoteSoundRateLimiter(20);
        private readonly RemoteSoundRateLimiter m_recvLimiter = new RemoteSoundRateLimiter(20);
        /// <summary>
        /// The scheduler holds globally captured host sounds between drains and batch rounds; its
        /// pending clips are counted as expired whenever it is cleared on disable or detach.
        /// </summary>
        private readonly HostSoundRelayScheduler m_hostRelay = new HostSoundRelayScheduler();
        /// <summary>
        /// m_peerScratch is shared by Tick and EndRemoteAction, and each clears and refills it
        /// before use. A window closed mid-frame therefore overwrites the peers Tick collected, and
        /// Tick collects them again on its next hosting frame.
        /// </summary>
        private readonly List<RemoteSoundPeer> m_peerScratch = new List<RemoteSoundPeer>(16);
        private readonly List<RemoteSoundClipData> m_captureScratch = new List<RemoteSoundClipData>(256);
        private readonly List<HostSoundPeerBatch> m_batchScratch = new List<HostSoundPeerBatch>(8);
        private readonly List<RemoteSoundClipData> m_presentScratch = new List<RemoteSoundClipData>(16);
        private readonly List<Vector3> m_listenerScratch = new List<Vector3>(4);
        /// <summary>
        /// Stores the Time.RealTime millisecond at which each warning key was last emitted;
        /// LogProblem reads and updates it.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// One counter feeds event ids for both host paths. It is reset to 0 on each new
        /// connection, so the first id after connecting is 1.
        /// </summary>
        private uint m_nextEventId;
        private long m_lastSummaryMs;
        private long m_lastHostRoundMs;
        /// <summary>
        /// Mirrors the last state successfully pushed to IRemoteAudioPort.SetHostCaptureEnabled, so
        /// SetHostCapture only calls the port on real changes.
        /// </summary>
        private bool m_hostCaptureEnabled;

        /// <summary>
        /// State of the single open capture window. m_nestedDepth counts Begin calls rejected while
        /// a window was open, so the matching End calls can be absorbed without closing it.
        /// </summary>
        private bool m_captureActive;
        private int m_captureClientId;
        private Vector3 m_captureAnchor;
        private string m_captureAction;
        private int m_nestedDepth;

        /// <summary>
        /// Cumulative counters for the capture-window path and shared send statistics. None of them
        /// are reset on Detach or reconnect, so they accumulate for the module's lifetime.
        /// </summary>
        private long m_windows;
        private long m_emptyWindows;
        private long m_captured;
        private long m_relayed;
        private long m_eventsSent;
        private long m_captureFailures;
        private long m_windowRateSkipped;
        private long m_nestedWindowSkipped;
        private long m_windowMismatch;
        private long m_capDropped;
        private long m_sendFailures;
        private long m_noRecipients;
        private long m_skippedDistance;
        private long m_skippedNoPosition;
        private long m_peerCollectionFailures;
        private long m_encodeFailures;
        private long m_hostEchoSkipped;
        private long m_directionErrors;

        /// <summary>
        /// Counters for the global relay and the audio-level view of the receive side. m_audioPeers
        /// is a gauge that is overwritten each hosting frame, not a running total.
        /// </summary>
        private long m_audioSent;
        private long m_audioSounds;
        private long m_audioPeers;
        private long m_audioRecv;
        private long m_audioPresented;
        private long m_audioSkippedDistance;
        private long m_audioSkippedRate;
        private long m_audioCapDropped;
        private long m_audioMalformed;
        private long m_audioDuplicate;
        private long m_audioHostEchoSkipped;
        private long m_audioLocalEchoSkipped;
        private long m_audioExpired;
        private long m_audioNoPeersRounds;
        private long m_audioCaptureDisabled;
        private long m_audioFaults;
        private long m_audioSlotAttributed;
        private long m_audioSlotUnattributed;
        private long m_audioSlotSkippedDistance;
        private long m_audioSlotPeers;
        /// <summary>
        /// Scheduler totals as of the last report, used so ReportSchedulerProblems logs and adds
        /// only the increase since the previous frame.
        /// </summary>
        private long m_lastReportedSchedulerCap;
        private long m_lastReportedSchedulerExpired;
        private long m_lastReportedSchedulerNoPeers;

        /// <summary>
        /// Receive-side counters. m_eventsReceived counts every message handled while attached,
        /// before any filter runs.
        /// </summary>
        private long m_eventsReceived;
        private long m_malformed;
        private long m_replay;
        private long m_stale;
        private long m_rateSkipped;
        private long m_noListener;
        private long m_eventsPresented;
        private long m_presented;
        private long m_presentFailures;

        /// <summary>
        /// Throws on a null port. The descriptor declares that the module needs the "transport"
        /// capability, provides "effects.remote-audio" and may be plugged in while running.
        /// </summary>
        public RemoteAudioSyncModule(IRemoteAudioPort port)
        {
            m_port = port ?? throw new ArgumentNullException(nameof(port));
            var descriptor = new ModuleDescriptor(
                "remote-audio",
                "远程动作 / 全局主机声音中继（主机捕获 / 客户端播放）");
            descriptor.RequiresCapabilities = new[] { "transport" };
            descriptor.ProvidesCapabilities = new[] { "effects.remote-audio" };
            descriptor.HotPluggable = true;
            m_descriptor = descriptor;
        }

        public ModuleDescriptor Descriptor => m_descriptor;

        public string ModuleId => m_descriptor.Id;

        public string StatusLine()
        {
            return "remote-audio: " + Summary() + " · " + m_port.Describe();
        }

        /// <summary>
        /// True only when the module is attached and this side is hosting; a connected client
        /// reports false.
        /// </summary>
        public bool IsAvailable => m_attached && m_port != null && m_control != null && m_control.IsHosting;

        /// <summary>
        /// Checks run in order. Without a transport or control port the method returns before
        /// setting m_attached, leaving the module inert. A missing message registry only logs: the
        /// host paths still work, but this side never receives RemoteActionSound.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 远程声音中继不启用");
                return;
            }
            // Distinguish host-echo from client events by asking the coordinator, not
            // the transport: this side may be the server AND own a client entry.
            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，远程声音中继不启用（不猜方向）");
                return;
            }
            if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
            {
                m_messages.Registry.RegisterModule(this);
            }
            else
            {
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到远程声音事件");
            }
            // Resetting the timers to 0 means the first summary is logged once tick time reaches
            // 10 000 ms, and the global round timer starts fresh.
            m_lastSummaryMs = 0;
            m_lastHostRoundMs = 0;
            m_wasConnected = false;
            m_attached = true;
            Log("远程声音中继就绪：主机 = 远端动作窗口 + 每帧全局捕获（≤"
                + RemoteSoundPolicy.MaxHostSoundsPerMessage + " 条/消息，"
                + RemoteSoundPolicy.MaxHostSoundsPerSecondPerPeer + " 条/秒/端，"
                + RemoteSoundPolicy.MaxRelayDistance.ToString("F0") + " m）；客户端 = 解码 / 重放保护 / 去重 / 限速 / 距离裁剪 / 本机回声过滤后只播放");
        }

        /// <summary>
        /// Throws on null. Removing this owner's handlers first lets Register be called twice on
        /// the same registry; without it the second RemoteActionSound registration would conflict.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }
            // Clear this module's leftover handlers before re-registering, so an
            // explicit re-Register on the same MessageRegistry is idempotent
            // instead of throwing.
            registry.UnregisterOwner(ModuleId);

            registry.Register(
                MessageType.RemoteActionSound,
                RemoteActionSound.Parser,
                new DelegateMessageHandler<RemoteActionSound>(OnRemoteActionSound),
                ModuleId);
        }

        /// <summary>
        /// The summary is captured before teardown changes m_audioExpired, so the final log line
        /// shows the counters as they stood when Detach began. Counters themselves are not reset.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            string summary = Summary();
            // An open window is closed and its clips are discarded rather than sent. Failures and
            // exceptions here are only logged, so teardown continues.
            if (m_captureActive)
            {
                m_captureActive = false;
                m_nestedDepth = 0;
                try
                {
                    if (!m_port.EndCapture(out var discarded, out string detail))
                    {
                        LogProblem("detach-end:" + detail, "下线时关闭捕获窗口返回失败（" + detail + "）→ 已丢弃本次数据");
                    }
                }
                catch (Exception ex)
                {
                    LogProblem("detach-end-exception", "下线时关闭捕获窗口抛异常（" + ex.GetType().Name + " " + ex.Message + "）→ 已丢弃本次数据");
                }
            }
            try
            {
                m_port.SetHostCaptureEnabled(false);
            }
            catch (Exception)
            {
                // Best effort.
            }
            m_hostCaptureEnabled = false;
            // Clips still queued in the scheduler will never be sent, so they are added to the
            // expired count before it is cleared.
            m_audioExpired += m_hostRelay.PendingCount;
            m_hostRelay.Clear();
            m_captureScratch.Clear();
            m_batchScratch.Clear();
            m_presentScratch.Clear();
            if (m_messages != null)
            {
                try
                {
                    m_messages.Registry.UnregisterOwner(ModuleId);
                }
                catch (Exception)
                {
                    // Tearing down anyway.
                }
                m_messages = null;
            }
            // Unlike a reconnect, which calls NewConnection, Detach fully resets the replay guard,
            // so replay history does not survive a detach and re-attach.
            m_orderer.Reset();
            m_replayGuard.Reset();
            m_sendLimiter.Reset();
            m_recvLimiter.Reset();
            m_lastProblemMs.Clear();
            m_attached = false;
            Log("远程声音中继下线（" + reason + "）：" + summary);
        }

        /// <summary>
        /// Order per frame: let the port pump its own work, handle connection edges, run the host
        /// relay if hosting, then log the periodic summary.
        /// </summary>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }
            m_port.Pump();
            bool connected = m_transport != null && m_transport.IsConnected;
            // Runs only on the frame the transport becomes connected.
            if (connected && !m_wasConnected)
            {
                // event_id order and rate bookkeeping are per authenticated connection.
                m_orderer.Reset();
                // Replay protection outlives the connection: a reconnect (and the
                // peer's history re-send) must never replay a remote action at us.
                m_replayGuard.NewConnection();
                m_sendLimiter.Reset();
                m_recvLimiter.Reset();
                // Host relay bookkeeping is per live connection; a reconnect starts empty.
                m_hostRelay.Clear();
                // With the counter at 0, NextEventId hands out 1 as the first id of the new
                // connection.
                m_nextEventId = 0;
                Log("远程声音：连接已建立 → event_id / 去重 / 限速已重置（旧会话的 id 不再复用；重放保护保留历史，重连不重播）");
            }
            // Runs only on the frame the connection is lost. Clearing the scheduler and captured
            // clips here means nothing captured for the old connection can be sent after it
            // resumes.
            if (!connected && m_wasConnected)
            {
                // Drop any unsent global relay state; resumed connection must not
                // deliver sounds captured for the previous one.
                m_port.SetHostCaptureEnabled(false);
                m_hostCaptureEnabled = false;
                m_hostRelay.Clear();
                m_captureScratch.Clear();
                Log("远程声音：连接断开 → 全局捕获停止、待发声音清空（客户端重连后绝不补发）");
            }
            m_wasConnected = connected;

            // Host role only — decided by the coordinator, never inferred from
            // whether a connection exists (which it is on BOTH sides).
            long nowMs = (long)(tick.Now * 1000.0);
            if (m_control != null && m_control.IsHosting && connected)
            {
                m_peerScratch.Clear();
                // A failure is counted only when collection fails, returns no peers and the detail
                // is not "no-avatars". Peers returned alongside a failure are still used, and
                // "no-avatars" is treated as a quiet empty round.
                if (!m_port.TryCollectPeers(m_peerScratch, out string peerDetail)
                    && m_peerScratch.Count == 0
                    && !string.Equals(peerDetail, "no-avatars", StringComparison.Ordinal))
                {
                    m_peerCollectionFailures++;
                    LogProblem("relay-peers:" + peerDetail, "全局声音中继收集玩家端位置失败（" + peerDetail + "）→ 本轮不发送（不会往原点 / 主机自己的位置猜）");
                }
                m_audioPeers = m_peerScratch.Count;
                // Never generate host output solely to discard it on a client replica.
                bool wantCapture = m_peerScratch.Count > 0
                    && !m_port.IsClientReplica;
                SetHostCapture(wantCapture, nowMs);
                if (wantCapture)
                {
                    PumpHostRelay(nowMs);
                }
            }
            else if (m_hostCaptureEnabled)
            {
                // Stopped hosting (or connection lost): drop the global capture.
                SetHostCapture(false, nowMs);
            }
            else
            {
                m_peerScratch.Clear();
                m_audioPeers = 0;
            }

            // With SummaryLogMs at 10 000 and a summary last logged at 5000, the next one appears
            // on the first tick at or after 15000.
            if (nowMs - m_lastSummaryMs >= SummaryLogMs)
            {
                m_lastSummaryMs = nowMs;
                Log(Summary() + " · " + m_port.Describe());
            }
        }

        /// <summary>
        /// Does nothing when the requested state already holds, so the port is called only on
        /// transitions. If the port throws, the flag keeps its old value and the next Tick retries
        /// the same change.
        /// </summary>
        private void SetHostCapture(bool enabled, long nowMs)
        {
            if (m_hostCaptureEnabled == enabled)
            {
                return;
            }
            bool previous = m_hostCaptureEnabled;
            try
            {
                m_port.SetHostCaptureEnabled(enabled);
            }
            catch (Exception ex)
            {
                m_hostCaptureEnabled = previous;
                m_audioFaults++;
                LogProblem(
                    "capture-toggle:" + ex.GetType().Name,
                    "切换全局声音捕获失败（" + ex.GetType().Name + " " + ex.Message
                        + "）→ 本端全局中继" + (enabled ? "未启用" : "可能残留一帧"));
                return;
            }
            m_hostCaptureEnabled = enabled;
            if (enabled)
            {
                // Stamping the round time at enable means the first batch is sent one full
                // HostBatchIntervalMs later, not on the enabling frame.
                m_lastHostRoundMs = nowMs;
                Log("全局主机声音中继：开始连续捕获（每 "
                    + RemoteSoundPolicy.HostBatchIntervalMs + " ms 一轮，每端 ≤"
                    + RemoteSoundPolicy.MaxHostSoundsPerSecondPerPeer + " 条/秒，"
                    + RemoteSoundPolicy.MaxRelayDistance.ToString("F0") + " m）");
            }
            else
            {
                // Pending clips are counted as expired before being cleared, so disabling never
                // silently loses queued sounds from the statistics.
                if (m_hostRelay.PendingCount > 0)
                {
                    m_audioExpired += m_hostRelay.PendingCount;
                    LogProblem("relay-disabled-pending", "停止全局中继时还有 " + m_hostRelay.PendingCount + " 条声音未发出 → 明确丢弃（不跨连接补发）");
                }
                m_hostRelay.Clear();
                m_captureScratch.Clear();
                Log("全局主机声音中继：停止连续捕获（没有可定位玩家端 / 非主机 / 单机）");
            }
        }

        /// <summary>
        /// Drains captured clips into the scheduler every frame, but plans and sends only once per
        /// HostBatchIntervalMs. Between rounds, clips wait in the scheduler, which applies its own
        /// cap and expiry.
        /// </summary>
        private void PumpHostRelay(long nowMs)
        {
            // The scheduler is synced with this frame's peer list before new clips are queued and
            // before Plan uses the same list.
            m_hostRelay.SyncPeers(m_peerScratch);
            m_captureScratch.Clear();
            if (m_port.TryDrainHostSounds(m_captureScratch, out int capDropped, out string detail))
            {
                if (capDropped > 0)
                {
                    m_audioCapDropped += capDropped;
                    LogProblem("capture-ring-cap", "全局音频捕获环缓冲满 → 丢弃最旧 " + capDropped + " 条（累计 " + m_audioCapDropped + "；明确计数，不静默）");
                }
                for (int i = 0; i < m_captureScratch.Count; i++)
                {
                    var clip = m_captureScratch[i];
                    // Clips tagged SlotSource count as attributed and all others as unattributed;
                    // both kinds are queued the same way.
                    if (clip.Attenuation == RemoteSoundAttenuation.SlotSource)
                    {
                        m_audioSlotAttributed++;
                    }
                    else
                    {
                        m_audioSlotUnattributed++;
                    }
                    m_hostRelay.Enqueue(in clip, nowMs);
                }
            }
            else if (detail != "capture-disabled")
            {
                m_audioCaptureDisabled++;
                LogProblem("capture-drain:" + detail, "排空全局音频捕获失败（" + detail + "）→ 本轮不发送（明确计数）");
            }
            if (m_port.TryTakeHostCaptureFault(out string fault))
            {
                m_audioFaults++;
                LogProblem("capture-fault:" + fault, "全局音频捕获故障：" + fault + " → 持续出现时全局中继会不完整（明确计数）");
            }
            ReportSchedulerProblems();
            // Example: with the last round at 1000 ms and now at 1010 ms, nothing is sent unless
            // HostBatchIntervalMs is 10 or less.
            if (nowMs - m_lastHostRoundMs < RemoteSoundPolicy.HostBatchIntervalMs)
            {
                return;
            }
            m_lastHostRoundMs = nowMs;
            m_batchScratch.Clear();
            // Plan fills one batch per peer with a 48 m radius; a zero return means there is
            // nothing to send this round.
            if (m_hostRelay.Plan(
                m_peerScratch,
                nowMs,
                48f,
                m_batchScratch) == 0)
            {
                return;
            }
            // Skip statistics are added for every batch, including batches whose Sounds array came
            // out empty.
            for (int p = 0; p < m_batchScratch.Count; p++)
            {
                var batch = m_batchScratch[p];
                m_audioSkippedDistance += batch.SkippedDistance;
                m_audioSkippedRate += batch.SkippedRate;
                m_audioSlotSkippedDistance += batch.SlotSkippedDistance;
                if (batch.SlotSounds > 0)
                {
                    m_audioSlotPeers++;
                }
                if (batch.Sounds.Length == 0)
                {
                    continue;
                }
                // The sender field is 0 for host-originated sound, where EndRemoteAction uses the
                // requesting client's id. Each batch takes its own id from the shared counter, so
                // the ids one client receives rise but can skip values used for other peers or
                // windows.
                var data = new RemoteSoundEventData(0, NowMs(), NextEventId(), batch.Sounds);
                if (!RemoteSoundCodec.TryEncode(in data, out RemoteActionSound message, out string encodeDetail))
                {
                    m_encodeFailures++;
                    LogProblem("host-encode:" + encodeDetail, "全局声音批量编码失败（" + encodeDetail + "）：" + data.Describe() + " → 本批 " + batch.Sounds.Length + " 条没有中继");
                    continue;
                }
                byte[] payload = message.ToByteArray();
                // A failed send drops the batch and is counted; the sent counters change only for
                // batches actually handed to the transport.
                if (!m_transport.TrySendTo(batch.ClientId, MessageType.RemoteActionSound, payload))
                {
                    m_sendFailures++;
                    LogProblem("host-send:" + batch.ClientId, "全局声音发送失败（clientId=" + batch.ClientId + " " + data.Describe() + "）→ 该端听不到这批声音");
                    continue;
                }
                m_audioSent++;
                m_audioSounds += batch.Sounds.Length;
                m_eventsSent++;
                m_relayed += batch.Sounds.Length;
            }
        }

        /// <summary>
        /// The scheduler exposes running totals. Only the rise since the last report is logged and
        /// added: for example, if Expired goes from 5 to 9, m_audioExpired grows by 4, the log
        /// names 4 clips, and 9 is stored. The cap total is only logged, and each rise in the
        /// no-peers total counts as one round and adds its clips to m_audioCapDropped.
        /// </summary>
        private void ReportSchedulerProblems()
        {
            long cap = m_hostRelay.CapDropped;
            long expired = m_hostRelay.Expired;
            long noPeers = m_hostRelay.DroppedNoPeers;
            if (cap > m_lastReportedSchedulerCap)
            {
                LogProblem("host-cap", "全局声音待发队列达到上限 " + RemoteSoundPolicy.MaxPendingHostSounds + " → 丢弃最旧 " + (cap - m_lastReportedSchedulerCap) + " 条（累计 " + cap + "）");
                m_lastReportedSchedulerCap = cap;
            }
            if (expired > m_lastReportedSchedulerExpired)
            {
                m_audioExpired += expired - m_lastReportedSchedulerExpired;
                LogProblem("host-expired", "有 " + (expired - m_lastReportedSchedulerExpired) + " 条全局声音在 " + RemoteSoundPolicy.HostPendingRetentionMs + " ms 内没能发出（对端限速 / 断线） → 明确丢弃（累计 " + expired + "）");
                m_lastReportedSchedulerExpired = expired;
            }
            if (noPeers > m_lastReportedSchedulerNoPeers)
            {
                m_audioNoPeersRounds++;
                m_audioCapDropped += noPeers - m_lastReportedSchedulerNoPeers;
                LogProblem("host-no-peers", "没有可定位玩家端时仍有 " + (noPeers - m_lastReportedSchedulerNoPeers) + " 条待发声音 → 清空并计数（不会在重连后补发）");
                m_lastReportedSchedulerNoPeers = noPeers;
            }
        }

        /// <summary>
        /// Explicit interface forwarders to the public methods of the same name.
        /// </summary>
        void IRemoteAudioRelayPort.BeginRemoteAction(int requesterClientId, Vector3 anchor, string action)
        {
            BeginRemoteAction(requesterClientId, anchor, action);
        }

        void IRemoteAudioRelayPort.EndRemoteAction(int requesterClientId, string action)
        {
            EndRemoteAction(requesterClientId, action);
        }

        // ---- Host-side capture window ---------------------------------

        public void BeginRemoteAction(int requesterClientId, Vector3 anchor, string action)
        {
            if (!m_attached)
            {
                return;
            }
            if (m_control == null || !m_control.IsHosting)
            {
                // A client born action is heard via RemoteActionSound broadcast,
                // never by this client capturing and relaying again.
                m_directionErrors++;
                LogProblem("begin-not-host", "非主机上调用了远程动作捕获（clientId=" + requesterClientId + " action=" + action + "）→ 不打开窗口");
                return;
            }
            // Ids of 0 or below are treated as the host's own action and skipped, so they never
            // open a window.
            if (requesterClientId <= 0)
            {
                // The host's own action: its sounds are already heard on the host
                // and the per-window send limiter must not be burned by host-local
                // activity.
                m_hostEchoSkipped++;
                LogProblem("begin-host-echo", "主机本机动作请求了远程声音捕获（clientId=" + requesterClientId + " action=" + action + "）→ 跳过（本机动作由全局捕获负责）");
                return;
            }
            // The depth counter lets the End paired with this rejected Begin be absorbed without
            // closing the outer window.
            if (m_captureActive)
            {
                // A nested or unbalanced pair: never reset the outer window.
                // The matching End only consumes this balance counter.
                m_nestedWindowSkipped++;
                m_nestedDepth++;
                LogProblem("nested-window", "已有捕获窗口 clientId=" + m_captureClientId + " action=" + m_captureAction
                    + "，又请求 clientId=" + requesterClientId + " action=" + action + " → 拒绝嵌套（外层窗口继续；内层 End 只消耗嵌套计数）");
                return;
            }
            if (!m_sendLimiter.TryAccept((long)(Time.RealTime * 1000.0)))
            {
                m_windowRateSkipped++;
                LogProblem("window-rate", "远端动作捕获超过限速 "
                    + 20 + " 次/秒（clientId=" + requesterClientId + " action=" + action + "）→ 本次不采集（动作照常执行）");
                return;
            }
            if (!m_port.TryBeginCapture(requesterClientId, anchor, out string detail))
            {
                m_captureFailures++;
                LogProblem("capture-begin:" + detail, "打开远程动作声音捕获失败（clientId=" + requesterClientId + " action=" + action
                    + " pos=(" + anchor.X.ToString("F2") + "," + anchor.Y.ToString("F2") + "," + anchor.Z.ToString("F2") + ")）：" + detail + " → 本次声音不会中继（动作照常执行）");
                return;
            }
            // Window state is recorded only after the port has actually started capturing.
            m_captureActive = true;
            m_captureClientId = requesterClientId;
            m_captureAnchor = anchor;
            // A null or empty action name is stored as "remote-action" for logging.
            m_captureAction = string.IsNullOrEmpty(action) ? "remote-action" : action;
        }

        /// <summary>
        /// Without an open window the depth is cleared and nothing is counted. With nested Begins
        /// pending, End calls are absorbed by count, not by client. For example, Begin A opens,
        /// Begin B is rejected (depth 1), End A is absorbed (depth 0), and End B then closes A's
        /// window and is recorded as a window mismatch.
        /// </summary>
        public void EndRemoteAction(int requesterClientId, string action)
        {
            if (!m_captureActive)
            {
                m_nestedDepth = 0;
                // Window did not open (echo / rate-skip / capture-begin failure):
                // there is nothing to close and nothing to count.
                return;
            }
            if (m_nestedDepth > 0)
            {
                // Matching End for a rejected nested begin: the owning window is
                // still open, so this bracket must not close it.
                m_nestedDepth--;
                return;
            }
            // The window state is copied and cleared before calling the port, so the window stays
            // closed even if anything later in this method throws.
            int owner = m_captureClientId;
            Vector3 anchor = m_captureAnchor;
            string heldAction = m_captureAction;
            m_captureActive = false;
            m_captureClientId = 0;
            m_captureAnchor = Vector3.Zero;
            m_captureAction = null;
            m_nestedDepth = 0;

            // Counts every closed window, including windows that fail or turn out empty.
            m_windows++;
            try
            {
                // On a mismatch the window is still processed with the opener's id as sender and
                // its anchor for recipient planning.
                if (owner != requesterClientId)
                {
                    // Close and discard exactly once; count the anomaly explicitly.
                    m_windowMismatch++;
                    LogProblem("window-mismatch", "捕获窗口打开者 clientId=" + owner + "，关闭者 clientId=" + requesterClientId
                        + "（action=" + heldAction + "）→ 仍按窗口实际数据关闭并计数");
                }
                if (!m_port.EndCapture(out RemoteSoundClipData[] clips, out string detail))
                {
                    m_captureFailures++;
                    LogProblem("capture-end:" + detail, "关闭远程动作声音捕获失败（clientId=" + owner + " action=" + heldAction + "）：" + detail + " → 本次没有声音中继");
                    return;
                }
                if (clips == null || clips.Length == 0)
                {
                    m_emptyWindows++;
                    return;
                }
                m_captured += clips.Length;

                // At most 8 clips go into one event. For example, 11 captured clips send the first
                // 8 and add 3 to m_capDropped.
                int count = Math.Min(clips.Length, 8);
                if (clips.Length > count)
                {
                    m_capDropped += clips.Length - count;
                    LogProblem("batch-cap", "一次远程动作产生了 " + clips.Length + " 条声音，超过单条事件上限 "
                        + 8 + " → 多出的 " + (clips.Length - count) + " 条明确丢弃（clientId=" + owner + " action=" + heldAction + "）");
                }
                var sounds = new RemoteSoundClipData[count];
                Array.Copy(clips, sounds, count);

                m_peerScratch.Clear();
                // Collection failure is logged, but planning still runs with whatever peers the
                // list holds, which may be none.
                if (!m_port.TryCollectPeers(m_peerScratch, out string peerDetail))
                {
                    m_peerCollectionFailures++;
                    LogProblem("peer-collect:" + peerDetail, "收集玩家端位置失败（" + peerDetail + "）→ 本次只有请求者会收到（其他端无从判断距离）");
                }
                // Recipients are chosen around the window's anchor with a 48 m radius, and the
                // requester's id is passed in separately.
                RemoteSoundRecipientPlan plan = RemoteSoundRelayPolicy.Plan(
                    owner,
                    m_peerScratch,
                    anchor,
                    48f);
                m_skippedDistance += plan.SkippedDistance;
                m_skippedNoPosition += plan.SkippedNoPosition;
                m_audioSkippedDistance += plan.SkippedDistance;
                if (plan.SkippedDistance > 0 || plan.SkippedNoPosition > 0)
                {
                    LogProblem("recipient-skip", "远程动作声音收件人裁剪（clientId=" + owner + " action=" + heldAction
                        + "）：超出 " + 48f.ToString("F0") + " m 跳过 "
                        + plan.SkippedDistance + " 端；读不到位置跳过 " + plan.SkippedNoPosition + " 端（请求者仍恒定收到）");
                }

                // The event is encoded once, and the same payload bytes go to every recipient.
                var data = new RemoteSoundEventData(owner, NowMs(), NextEventId(), sounds);
                if (!RemoteSoundCodec.TryEncode(in data, out RemoteActionSound message, out string encodeDetail))
                {
                    m_encodeFailures++;
                    LogProblem("encode:" + encodeDetail, "远程动作声音编码失败（" + encodeDetail + "）：" + data.Describe() + " → 本次没有中继");
                    return;
                }
                byte[] payload = message.ToByteArray();
                // Counters grow per successful recipient. For example, 3 sounds delivered to 2
                // recipients add 2 to m_eventsSent and 6 to m_relayed.
                for (int r = 0; r < plan.Recipients.Length; r++)
                {
                    int destination = plan.Recipients[r];
                    if (!m_transport.TrySendTo(destination, MessageType.RemoteActionSound, payload))
                    {
                        m_sendFailures++;
                        LogProblem("send:" + destination, "远程动作声音发送失败（clientId=" + destination + " "
                            + data.Describe() + "）→ 该端听不到这次声音");
                        continue;
                    }
                    m_eventsSent++;
                    m_relayed += count;
                    m_audioSent++;
                    m_audioSounds += count;
                }
                if (plan.Recipients.Length == 0)
                {
                    m_noRecipients++;
                    LogProblem("no-recipients", "远程动作声音没有收件人（" + data.Describe() + "；请求者 clientId=" + owner + "）");
                }
            }
            catch (Exception ex)
            {
                m_captureFailures++;
                LogProblem("end-exception:" + ex.GetType().Name, "远程动作声音中继异常（" + ex.GetType().Name + " " + ex.Message
                    + "；clientId=" + owner + " action=" + heldAction + "）→ 本次没有中继（动作本身不受影响）");
            }
        }

        /// <summary>
        /// Pre-increments and skips 0 on wraparound: 4294967295 becomes 0 and is then set to 1, so
        /// 0 is never returned.
        /// </summary>
        private uint NextEventId()
        {
            m_nextEventId++;
            if (m_nextEventId == 0)
            {
                m_nextEventId = 1;
            }
            return m_nextEventId;
        }

        /// <summary>
        /// Time.RealTime in seconds, truncated to whole milliseconds; used for event timestamps and
        /// send limiting.
        /// </summary>
        private static long NowMs()
        {
            return (long)(Time.RealTime * 1000.0);
        }

        // ---- Client-side receive + present -----------------------------

        private void OnRemoteActionSound(MessageContext context, RemoteActionSound message)
        {
            if (!m_attached)
            {
                return;
            }
            m_eventsReceived++;
            m_audioRecv++;
            if (m_control != null && m_control.IsHosting)
            {
                // The host owns these sounds, captured on the host itself; playing
                // its own echo would double them.
                m_hostEchoSkipped++;
                m_audioHostEchoSkipped++;
                LogProblem("event-on-host", "主机收到了 RemoteActionSound（方向错误，clientId=" + context.ClientId + "）→ 丢弃（主机已经在本端听过这些声音）");
                return;
            }
            // A side that is neither hosting nor a client replica has no role for these events and
            // drops them.
            if (!m_port.IsClientReplica)
            {
                m_directionErrors++;
                LogProblem("event-not-client", "非客户端副本收到了 RemoteActionSound（本端既不是主机也不是联机客户端）→ 丢弃");
                return;
            }
            if (!RemoteSoundCodec.TryDecode(message, out var data, out string detail))
            {
                m_malformed++;
                m_audioMalformed++;
                LogProblem("malformed:" + detail, "RemoteActionSound 载荷非法（" + detail + "，clientId=" + context.ClientId + "）→ 整条丢弃");
                return;
            }
            if (!m_replayGuard.TryAccept(in data))
            {
                m_replay++;
                m_audioDuplicate++;
                LogProblem("replay-guard", "RemoteActionSound 重放（tick=" + data.ServerTickMs + " id=" + data.EventId + "，clientId=" + context.ClientId + "）→ 已在旧会话播放过，绝不重播");
                return;
            }
            // The orderer's "duplicate" detail counts as a replay; every other rejection counts as
            // stale.
            if (!m_orderer.TryAccept(in data, out detail))
            {
                if (string.Equals(detail, "duplicate", StringComparison.Ordinal))
                {
                    m_replay++;
                    m_audioDuplicate++;
                }
                else
                {
                    // Reordered delivery: a later-built sound already played.
                    m_stale++;
                }
                LogProblem("order:" + detail, "远程声音 " + data.Describe() + " 被拒绝（" + detail + "，last id=" + m_orderer.LastEventId + "）→ 不重复播放");
                return;
            }
            long nowMs = NowMs();
            // The limiter counts whole events, not sounds, so an event carrying 8 sounds uses one
            // slot.
            if (!m_recvLimiter.TryAccept(nowMs))
            {
                m_rateSkipped++;
                m_audioSkippedRate++;
                LogProblem("recv-rate", "远程声音 " + data.Describe() + " 到达过快（限速 "
                    + 20 + " 条/秒）→ 本事件不播放");
                return;
            }
            m_listenerScratch.Clear();
            // A failed query and an empty result are treated alike: the event is dropped rather
            // than played at an assumed position.
            if (!m_port.TryGetLocalListenerPositions(m_listenerScratch, out string listenerDetail)
                || m_listenerScratch.Count == 0)
            {
                m_noListener++;
                LogProblem("no-listener", "读不到本机监听者位置（" + listenerDetail + "）→ 远程声音 " + data.Describe() + " 无法按距离播放（计数，不猜原点）");
                return;
            }
            // Distance is checked against all local listener positions with a 48 m radius; clips
            // outside it are counted as skipped.
            RemoteSoundPresentationPlan planned = RemoteSoundPresentationPolicy.Plan(
                data.Sounds,
                m_listenerScratch,
                48f);
            m_skippedDistance += planned.SkippedDistance;
            m_audioSkippedDistance += planned.SkippedDistance;
            if (planned.Clips.Length == 0)
            {
                LogProblem("present-all-skipped", "远程声音 " + data.Describe() + " 全部超出 "
                    + 48f.ToString("F0") + " m → 本次不播放（skippedDistance=" + planned.SkippedDistance + "）");
                return;
            }
            m_presentScratch.Clear();
            int consumedEchoes = 0;
            // Each clip the port reports as a local echo is skipped and counted, and the rest are
            // gathered for presentation.
            for (int i = 0; i < planned.Clips.Length; i++)
            {
                RemoteSoundClipData clip = planned.Clips[i];
                if (m_port.TryConsumeLocalEcho(clip.Sound))
                {
                    // Matches a sound this client itself just started: a second
                    // copy would be an obvious echo.
                    consumedEchoes++;
                    continue;
                }
                m_presentScratch.Add(clip);
            }
            if (consumedEchoes > 0)
            {
                m_audioLocalEchoSkipped += consumedEchoes;
                LogProblem("local-echo", "远程声音 " + data.Describe() + " 中有 "
                    + consumedEchoes + " 条与本机刚播过的声音同名 → 跳过（客户端自己的动作 / UI / 本地表现不重复）");
            }
            if (m_presentScratch.Count == 0)
            {
                return;
            }
            int played;
            string presentDetail;
            try
            {
                // An exception from Present is turned into zero played with its type and message
                // as the detail, so it takes the failure path below.
                played = m_port.Present(m_presentScratch.ToArray(), out presentDetail);
            }
            catch (Exception ex)
            {
                played = 0;
                presentDetail = "exception-" + ex.GetType().Name + ": " + ex.Message;
            }
            // Zero or negative played counts as a failure. A partial result counts its played
            // clips as presented and also records one present failure.
            if (played <= 0)
            {
                m_presentFailures++;
                LogProblem("present:" + presentDetail, "远程声音播放失败 " + data.Describe() + "：" + presentDetail + " → 本次没有声音（明确计数）");
                return;
            }
            m_eventsPresented++;
            m_presented += played;
            m_audioPresented += played;
            if (played < m_presentScratch.Count)
            {
                m_presentFailures++;
                LogProblem("present-partial", "远程声音 " + data.Describe() + " 只播放了 "
                    + played + "/" + m_presentScratch.Count + " 条（" + presentDetail + "）");
            }
        }

        /// <summary>
        /// Before Attach sets a context, messages are silently discarded.
        /// </summary>
        private void Log(string message)
        {
            m_context?.Diagnostics.Info(ModuleId, message);
        }

        /// <summary>
        /// Suppression is per key and measured from the last emitted warning. For example, a key
        /// logged at 1000 ms is suppressed until 11000. Keys often embed a detail or client id, so
        /// different details are throttled separately.
        /// </summary>
        private void LogProblem(string key, string message)
        {
            long nowMs = (long)(Time.RealTime * 1000.0);
            if (m_lastProblemMs.TryGetValue(key, out long last) && nowMs - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics.Warn(ModuleId, message);
        }

        /// <summary>
        /// Builds one line from every counter plus the scheduler's live totals. m_orderer.Gaps and
        /// the hostRelay values are read at call time rather than from local copies.
        /// </summary>
        private string Summary()
        {
            return "windows=" + m_windows
                + " emptyWindows=" + m_emptyWindows
                + " remoteSoundCaptured=" + m_captured
                + " remoteSoundRelayed=" + m_relayed
                + " remoteSoundRecv=" + m_eventsReceived
                + " remoteSoundPresented=" + m_presented
                + " remoteSoundSkippedDistance=" + m_skippedDistance
                + " remoteSoundMalformed=" + m_malformed
                + " remoteSoundHostEchoSkipped=" + m_hostEchoSkipped
                + " remoteSoundCaptureFailed=" + m_captureFailures
                + " remoteSoundCapDropped=" + m_capDropped
                + " remoteSoundSendFailed=" + m_sendFailures
                + " remoteSoundNoRecipients=" + m_noRecipients
                + " remoteSoundSkippedNoPosition=" + m_skippedNoPosition
                + " remoteSoundReplay=" + m_replay
                + " remoteSoundStale=" + m_stale
                + " remoteSoundGaps=" + m_orderer.Gaps
                + " remoteSoundRateSkipped=" + m_rateSkipped
                + " remoteSoundWindowRateSkipped=" + m_windowRateSkipped
                + " remoteSoundNestedWindowSkipped=" + m_nestedWindowSkipped
                + " remoteSoundWindowMismatch=" + m_windowMismatch
                + " remoteSoundNoListener=" + m_noListener
                + " remoteSoundEventsSent=" + m_eventsSent
                + " remoteSoundEventsPresented=" + m_eventsPresented
                + " remoteSoundPeerCollectFailed=" + m_peerCollectionFailures
                + " remoteSoundEncodeFailed=" + m_encodeFailures
                + " remoteSoundDirectionErrors=" + m_directionErrors
                + " audioSent=" + m_audioSent
                + " audioSounds=" + m_audioSounds
                + " audioPeers=" + m_audioPeers
                + " audioRecv=" + m_audioRecv
                + " audioPresented=" + m_audioPresented
                + " audioSkippedDistance=" + m_audioSkippedDistance
                + " audioSkippedRate=" + m_audioSkippedRate
                + " audioCapDropped=" + m_audioCapDropped
                + " audioMalformed=" + m_audioMalformed
                + " audioDuplicate=" + m_audioDuplicate
                + " audioHostEchoSkipped=" + m_audioHostEchoSkipped
                + " audioLocalEchoSkipped=" + m_audioLocalEchoSkipped
                + " audioExpired=" + m_audioExpired
                + " audioNoPeersRounds=" + m_audioNoPeersRounds
                + " audioCaptureDisabled=" + m_audioCaptureDisabled
                + " audioFaults=" + m_audioFaults
                + " audioSlotAttributed=" + m_audioSlotAttributed
                + " audioSlotUnattributed=" + m_audioSlotUnattributed
                + " audioSlotSkippedDistance=" + m_audioSlotSkippedDistance
                + " audioSlotPeers=" + m_audioSlotPeers
                + " hostRelayPending=" + m_hostRelay.PendingCount
                + " hostRelayCapDropped=" + m_hostRelay.CapDropped
                + " hostRelayExpired=" + m_hostRelay.Expired
                + " hostRelaySkippedDistance=" + m_hostRelay.SkippedDistance
                + " hostRelaySkippedRate=" + m_hostRelay.SkippedRate
                + " hostRelayReconnects=" + m_hostRelay.Reconnects;
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the public Tick.
        /// </summary>
        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            Tick(in tick);
        }
    }
}
