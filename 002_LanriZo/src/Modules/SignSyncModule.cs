/*
 * Keeps sign contents consistent across a multiplayer session, with the host as authority. Each
 * tick pumps the engine and resets the local baselines on disconnect or a new session serial. At
 * most every 500 ms it then runs either the host path or the client path. The host captures all
 * signs, broadcasts a full SignState when the capture fingerprint changes, and forwards sign
 * triggers. The client requests a full snapshot until one is applied, then uploads signs that
 * differ from that snapshot. Message handlers registered in Register share m_capture, m_known and
 * m_revision with these tick paths.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>标牌板内容同步。主机每 0.5 秒抓快照；客户端加入请求全量、编辑上传差异。</summary>
    public sealed class SignSyncModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>
        /// Minimum gap between capture rounds; Tick compares it against tick.Now converted to
        /// milliseconds.
        /// </summary>
        const int PollMs = 500;
        /// <summary>
        /// After a sync request is sent, an edit is sent or a snapshot is applied, the client waits
        /// this long before polling again; OnEditResult cuts the wait short by zeroing
        /// m_nextEditMs.
        /// </summary>
        const int EditRetryMs = 1500;

        readonly ModuleDescriptor m_descriptor;
        readonly SignSyncEngine m_engine;
        IModuleContext m_context;
        ITransportPort m_transport;
        ITransportControlPort m_control;
        IMessageRegistryPort m_messages;
        IPeerBroadcastPort m_broadcast;
        bool m_attached;
        long m_nextPollMs;
        long m_nextEditMs;
        /// <summary>
        /// On the host it counts broadcast changes and is served to joiners as at least 1. On a
        /// client it holds the host revision from the last applied snapshot and rises by one per
        /// sent edit, whose sequence is m_revision + 1.
        /// </summary>
        int m_revision;
        /// <summary>
        /// Host-only fingerprint of the table last broadcast or served; HostTick skips broadcasting
        /// while captures match it.
        /// </summary>
        long m_hostFingerprint;
        /// <summary>
        /// On the host, whether m_hostFingerprint holds a baseline; on a client, whether a snapshot
        /// has been applied and m_known is usable. Cleared on disconnect, on a new session and in
        /// Detach.
        /// </summary>
        bool m_hasKnown;
        bool m_wasConnected;
        bool m_reportedCaptureFailure;
        long m_nextFailureLogMs;
        /// <summary>
        /// Capture buffer that every TryCapture call overwrites, whether the call comes from Tick
        /// or from a handler.
        /// </summary>
        readonly List<SignRecordData> m_capture = new List<SignRecordData>(64);
        /// <summary>
        /// Client copy of the last applied host snapshot, or of an adopted local capture; it is the
        /// baseline for edit detection.
        /// </summary>
        readonly List<SignRecordData> m_known = new List<SignRecordData>(64);
        readonly List<SignRecordData> m_edits = new List<SignRecordData>(16);
        readonly List<PlayerPeerUser> m_peerScratch = new List<PlayerPeerUser>(8);
        readonly List<int> m_onlineScratch = new List<int>(8);
        readonly List<SignSyncEngine.TriggerData> m_triggers = new List<SignSyncEngine.TriggerData>(8);
        /// <summary>
        /// Starts at int.MinValue, so any other engine serial resets the baselines on the first
        /// attached Tick.
        /// </summary>
        int m_lastSessionSerial = int.MinValue;

        public SignSyncModule(SignSyncEngine engine)
        {
            // A null engine fails here, because every tick and handler calls into it.
            m_engine = engine ?? throw new ArgumentNullException(nameof(engine));
            m_descriptor = new ModuleDescriptor("sign-sync", "标牌板同步（主机权威）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "sign.sync" },
                HotPluggable = true
            };
        }

        public ModuleDescriptor Descriptor => m_descriptor;
        public string ModuleId => m_descriptor.Id;
        public bool IsAttached => m_attached;

        /// <summary>
        /// The transport and control ports are required; without either one, the method returns
        /// with m_attached still false, so Tick does nothing and there is no ClientJoined
        /// subscription. Broadcast and the message registry are optional: without a registry no
        /// sign messages are received, and without broadcast the host's snapshots and triggers
        /// reach no one.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;
            if (!context.TryGetPort(out m_transport) || m_transport == null)
            {
                Log("没有传输端口 → 标牌同步不启用");
                return;
            }
            if (!context.TryGetPort(out m_control) || m_control == null)
            {
                Log("没有通道控制端口 → 标牌同步不启用");
                return;
            }
            context.TryGetPort(out m_broadcast);
            if (context.TryGetPort(out m_messages) && m_messages != null)
            {
                m_messages.Registry.RegisterModule(this);
            }
            m_transport.ClientJoined += OnClientJoined;
            m_attached = true;
            Log("标牌同步就绪：主机权威快照 / 客户端差异上传");
        }

        /// <summary>
        /// Binds each sign message type to its handler under this module's id, which lets Detach
        /// remove all of them with UnregisterOwner. Throws on a null registry.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            registry.Register(MessageType.SignState, SignState.Parser,
                new DelegateMessageHandler<SignState>(OnState), ModuleId);
            registry.Register(MessageType.SignSyncRequest, SignSyncRequest.Parser,
                new DelegateMessageHandler<SignSyncRequest>(OnSyncRequest), ModuleId);
            registry.Register(MessageType.SignEditRequest, SignEditRequest.Parser,
                new DelegateMessageHandler<SignEditRequest>(OnEditRequest), ModuleId);
            registry.Register(MessageType.SignEditResult, SignEditResult.Parser,
                new DelegateMessageHandler<SignEditResult>(OnEditResult), ModuleId);
            registry.Register(MessageType.SignTriggerEvent, SignTriggerEvent.Parser,
                new DelegateMessageHandler<SignTriggerEvent>(OnTrigger), ModuleId);
        }

        /// <summary>
        /// Exceptions from unregistering are swallowed so detaching always finishes. The transport
        /// port is kept and only the event is unsubscribed. The client baseline is dropped, so a
        /// reattach asks for a full snapshot again.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null) m_transport.ClientJoined -= OnClientJoined;
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
                m_messages = null;
            }
            m_attached = false;
            m_hasKnown = false;
            m_known.Clear();
            Log("标牌同步下线（" + reason + "）");
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) return;
            // Pump runs on every attached tick, before the 500 ms gate.
            m_engine.Pump();
            bool connected = m_transport.IsConnected;
            // A connected-to-disconnected edge discards the baseline, so the next connection
            // starts with a full sync request.
            if (m_wasConnected && !connected)
            {
                m_hasKnown = false;
                m_known.Clear();
            }
            m_wasConnected = connected;
            if (m_engine.SessionSerial != m_lastSessionSerial)
            {
                m_lastSessionSerial = m_engine.SessionSerial;
                m_hasKnown = false;
                m_known.Clear();
                m_nextEditMs = 0;
            }

            // tick.Now is treated as seconds; for example, 12.3456 becomes 12345 ms.
            long now = (long)(tick.Now * 1000.0);
            if (now < m_nextPollMs) return;
            // The poll deadline moves forward before the edit wait is checked, so work waits for
            // the first poll step after the edit wait ends. For example, if polls fall at 1000,
            // 1500 and 2000 and the wait ends at 1600, the next run is at 2000.
            m_nextPollMs = now + PollMs;

            // The same deadline also gates the host path, though only client-side code sets it
            // nonzero.
            if (now < m_nextEditMs) return;
            if (m_control.IsHosting)
            {
                HostTick();
                PollTriggers();
            }
            else ClientTick();
        }

        /// <summary>
        /// Emits one SignTriggerEvent per trigger the engine reports, copying position, lines and
        /// colors, to every peer with a positive client id.
        /// </summary>
        void PollTriggers()
        {
            m_engine.CaptureTriggers(m_triggers);
            for (int i = 0; i < m_triggers.Count; i++)
            {
                var trigger = m_triggers[i];
                var message = new SignTriggerEvent
                {
                    EventId = trigger.EventId,
                    ServerTick = trigger.ServerTick,
                    X = trigger.X,
                    Y = trigger.Y,
                    Z = trigger.Z
                };
                message.Lines.AddRange(trigger.Lines);
                message.Colors.AddRange(trigger.Colors);
                SendTriggerToAll(message.ToByteArray());
            }
        }

        /// <summary>
        /// Broadcasts a full snapshot only when no baseline exists or the capture fingerprint
        /// differs from it; the revision rises by one per broadcast change. Baseline and revision
        /// are updated before encoding, so an encode failure is not retried until the table changes
        /// again.
        /// </summary>
        void HostTick()
        {
            long fingerprint;
            string reason;
            if (!m_engine.TryCapture(m_capture, out fingerprint, out reason))
            {
                LogFailure("host-capture:" + ReasonCode(reason), "主机抓取标牌失败（" + reason + "）");
                return;
            }
            if (m_hasKnown && fingerprint == m_hostFingerprint) return;

            m_hasKnown = true;
            m_hostFingerprint = fingerprint;
            m_revision++;
            SignState state;
            string encodeReason;
            if (!SignCodec.TryEncodeState(m_revision, true, "host-change", m_capture, out state, out encodeReason))
            {
                LogFailure("host-encode:" + ReasonCode(encodeReason), "标牌快照编码失败（" + encodeReason + "）");
                return;
            }
            SendToAll(state.ToByteArray());
            Log("主机标牌表变化 → 广播 rev=" + m_revision + " signs=" + m_capture.Count);
        }

        /// <summary>
        /// Until a snapshot is applied, the client only sends sync requests carrying its current
        /// revision. After that, a capture whose fingerprint equals SignCodec.Hash of m_known is
        /// treated as unchanged.
        /// </summary>
        void ClientTick()
        {
            if (!m_transport.IsConnected) return;
            long fingerprint;
            string reason;
            if (!m_engine.TryCapture(m_capture, out fingerprint, out reason))
            {
                LogFailure("client-capture:" + ReasonCode(reason), "客户端抓取标牌失败（" + reason + "）");
                return;
            }
            if (!m_hasKnown)
            {
                var request = new SignSyncRequest { KnownRevision = m_revision, Reason = "join" };
                if (m_transport.TrySend(MessageType.SignSyncRequest, request.ToByteArray()))
                {
                    // m_hasKnown is set only when a snapshot is applied in OnState. Until then the
                    // request is repeated after the edit wait, rather than every poll. It is cleared
                    // again on disconnect or a new session.
                    m_nextEditMs = (long)(Time.RealTime * 1000.0) + EditRetryMs;
                    Log("客户端请求标牌全量同步");
                }
                return;
            }
            if (fingerprint == SignCodec.Hash(m_known)) return;

            BuildEdits(m_capture, m_known);
            // No edits means nothing local is new or changed under BuildEdits' rules, for example
            // only removals, so the capture becomes the new baseline without any upload.
            if (m_edits.Count == 0)
            {
                m_known.Clear();
                m_known.AddRange(m_capture);
                return;
            }
            // m_known is not updated here; the host's rebroadcast arrives through OnState and
            // replaces it. A rejected edit leaves the difference in place, so it is sent again on
            // a later poll.
            var edit = new SignEditRequest { Sequence = m_revision + 1, Reason = "client-edit" };
            for (int i = 0; i < m_edits.Count; i++) edit.Signs.Add(SignCodec.ToProto(m_edits[i]));
            // On a send failure neither the revision nor the wait changes, so the next poll tries
            // again.
            if (!m_transport.TrySend(MessageType.SignEditRequest, edit.ToByteArray()))
            {
                LogFailure("edit-send", "标牌编辑请求发送失败 → 下个周期重试");
                return;
            }
            m_revision++;
            m_nextEditMs = (long)(Time.RealTime * 1000.0) + EditRetryMs;
            Log("客户端上传标牌编辑 signs=" + m_edits.Count + " seq=" + m_revision);
        }

        /// <summary>
        /// Collects local signs that are new or changed relative to known, matched by position.
        /// Example: known holds (1,2,3); local holds (1,2,3) with content SameContent rejects, plus
        /// (4,5,6), so both local signs are edits. A sign present only in known is not reported.
        /// When known has duplicate positions, the last entry wins; null entries are skipped.
        /// </summary>
        void BuildEdits(IReadOnlyList<SignRecordData> local, IReadOnlyList<SignRecordData> known)
        {
            m_edits.Clear();
            var byPos = new Dictionary<string, SignRecordData>(StringComparer.Ordinal);
            if (known != null)
                for (int i = 0; i < known.Count; i++)
                    if (known[i] != null) byPos[Key(known[i])] = known[i];
            if (local != null)
                for (int i = 0; i < local.Count; i++)
                {
                    var cur = local[i]; if (cur == null) continue;
                    SignRecordData old;
                    if (!byPos.TryGetValue(Key(cur), out old) || !cur.SameContent(old)) m_edits.Add(cur);
                }
        }

        /// <summary>
        /// Ordinal position key, e.g. "1,-2,3" for X=1, Y=-2, Z=3.
        /// </summary>
        static string Key(SignRecordData sign) { return sign.X + "," + sign.Y + "," + sign.Z; }

        /// <summary>
        /// Host only: sends the joiner a full snapshot directly through TrySendTo, independent of
        /// the broadcast port. A revision of 0 or below is raised to 1, so these snapshots carry a
        /// positive revision.
        /// </summary>
        void OnClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            if (!m_control.IsHosting || m_transport == null) return;
            long fingerprint; string reason;
            if (!m_engine.TryCapture(m_capture, out fingerprint, out reason))
            {
                LogFailure("join-capture:" + ReasonCode(reason), "新客户端加入时抓取标牌失败：" + reason);
                return;
            }
            // Serving a joiner also refreshes the host baseline when no change is waiting for its
            // broadcast, so the next HostTick does not rebroadcast the same table to everyone.
            if (!m_hasKnown || fingerprint == m_hostFingerprint)
            {
                m_hostFingerprint = fingerprint;
                m_hasKnown = true;
            }
            if (m_revision <= 0) m_revision = 1;
            SignState state; string encodeReason;
            if (!SignCodec.TryEncodeState(m_revision, true, "join", m_capture, out state, out encodeReason)) return;
            m_transport.TrySendTo(clientId, MessageType.SignState, state.ToByteArray());
            Log("向 clientId=" + clientId + " 发送标牌全量 signs=" + m_capture.Count);
        }

        /// <summary>
        /// Answers a client's sync request the same way OnClientJoined serves a joiner, including
        /// the baseline rule. Requests without a positive client id are ignored, and the request's
        /// KnownRevision is not read.
        /// </summary>
        void OnSyncRequest(MessageContext context, SignSyncRequest message)
        {
            if (!m_control.IsHosting) return;
            if (context.ClientId <= 0) return;
            long fingerprint; string reason;
            if (!m_engine.TryCapture(m_capture, out fingerprint, out reason))
            {
                LogFailure("sync-capture:" + ReasonCode(reason), "应答标牌同步时抓取失败：" + reason);
                return;
            }
            if (!m_hasKnown || fingerprint == m_hostFingerprint)
            {
                m_hostFingerprint = fingerprint;
                m_hasKnown = true;
            }
            if (m_revision <= 0) m_revision = 1;
            SignState state; string encodeReason;
            if (!SignCodec.TryEncodeState(m_revision, true, "request", m_capture, out state, out encodeReason)) return;
            m_transport?.TrySendTo(context.ClientId, MessageType.SignState, state.ToByteArray());
            Log("向 clientId=" + context.ClientId + " 发送标牌全量 signs=" + m_capture.Count);
        }

        /// <summary>
        /// Clients only. The decoded list replaces the engine's signs and then becomes m_known, and
        /// the host revision is adopted as m_revision. A decode or apply failure leaves m_hasKnown
        /// unchanged, so an unsynced client keeps requesting. The fullSnapshot flag is not
        /// consulted.
        /// </summary>
        void OnState(MessageContext context, SignState message)
        {
            if (m_control.IsHosting) return;
            var signs = new List<SignRecordData>(message.Signs.Count);
            int revision; bool fullSnapshot; string reason;
            if (!SignCodec.TryDecodeState(message, signs, out revision, out fullSnapshot, out reason))
            {
                LogFailure("state-decode:" + ReasonCode(reason), "标牌快照非法（" + reason + "）");
                return;
            }
            string applyReason;
            if (!m_engine.TryApplyHostState(signs, out applyReason))
            {
                LogFailure("state-apply:" + ReasonCode(applyReason), "应用主机标牌快照失败（" + applyReason + "）");
                return;
            }
            m_known.Clear();
            m_known.AddRange(signs);
            m_hasKnown = true;
            m_revision = revision;
            m_nextEditMs = (long)(Time.RealTime * 1000.0) + EditRetryMs;
            Log("客户端应用标牌快照 rev=" + revision + " signs=" + signs.Count);
        }

        /// <summary>
        /// If any single sign fails to decode, the whole batch is rejected with that decode reason,
        /// so the engine sees either all signs or none. The sender's Sequence is echoed back in
        /// every result.
        /// </summary>
        void OnEditRequest(MessageContext context, SignEditRequest message)
        {
            if (!m_control.IsHosting) return;
            int sender = context.ClientId;
            var signs = new List<SignRecordData>(message.Signs.Count);
            string reason;
            for (int i = 0; i < message.Signs.Count; i++)
            {
                SignRecordData decoded; string decodeReason;
                if (!SignCodec.TryFromProto(message.Signs[i], out decoded, out decodeReason))
                {
                    SendEditResult(sender, message.Sequence, false, decodeReason);
                    return;
                }
                signs.Add(decoded);
            }
            if (!m_engine.TryApplyClientEdits(sender, signs, out reason))
            {
                SendEditResult(sender, message.Sequence, false, reason);
                LogFailure("edit-rejected:" + ReasonCode(reason), "客户端标牌编辑被拒绝（" + reason + "）");
                return;
            }
            SendEditResult(sender, message.Sequence, true, string.Empty);
            // 主机下一轮会看到新状态并广播；这里立刻广播避免等 0.5 秒。
            HostTick();
        }

        /// <summary>
        /// Any result, accepted or not, ends the client's edit wait so the next poll can run.
        /// </summary>
        void OnEditResult(MessageContext context, SignEditResult message)
        {
            if (m_control.IsHosting) return;
            m_nextEditMs = 0;
            if (!message.Accepted) LogFailure("edit-result:" + ReasonCode(message.Reason), "标牌编辑被主机拒绝：" + message.Reason);
        }

        /// <summary>
        /// Triggers with a non-positive event id, or without exactly four lines and four colors,
        /// are dropped silently before they reach the engine.
        /// </summary>
        void OnTrigger(MessageContext context, SignTriggerEvent message)
        {
            if (m_control.IsHosting) return;
            if (message.EventId <= 0 || message.Lines.Count != 4 || message.Colors.Count != 4) return;
            string reason;
            if (!m_engine.PresentTrigger(message, out reason))
                LogFailure("trigger-present", "客户端显示标牌触发失败（" + reason + "）");
        }

        /// <summary>
        /// A null reason becomes an empty string, and nothing is sent to a client id of zero or
        /// below.
        /// </summary>
        void SendEditResult(int clientId, long sequence, bool accepted, string reason)
        {
            if (m_transport == null || clientId <= 0) return;
            var result = new SignEditResult { Sequence = sequence, Accepted = accepted, Reason = reason ?? string.Empty };
            m_transport.TrySendTo(clientId, MessageType.SignEditResult, result.ToByteArray());
        }

        /// <summary>
        /// Recipients come only from the broadcast port's player list, keeping positive client ids;
        /// with no broadcast port, nothing is sent.
        /// </summary>
        void SendToAll(byte[] payload)
        {
            if (m_transport == null || payload == null) return;
            var recipients = new List<int>(8);
            if (m_broadcast != null)
            {
                m_peerScratch.Clear();
                m_broadcast.CapturePlayerUsers(m_peerScratch);
                for (int i = 0; i < m_peerScratch.Count; i++)
                    if (m_peerScratch[i].ClientId > 0) recipients.Add(m_peerScratch[i].ClientId);
            }
            for (int i = 0; i < recipients.Count; i++)
                m_transport.TrySendTo(recipients[i], MessageType.SignState, payload);
        }

        /// <summary>
        /// Uses the same recipient rule as SendToAll, but sends straight from the scratch list.
        /// </summary>
        void SendTriggerToAll(byte[] payload)
        {
            if (m_transport == null || payload == null) return;
            m_peerScratch.Clear();
            m_broadcast?.CapturePlayerUsers(m_peerScratch);
            for (int i = 0; i < m_peerScratch.Count; i++)
                if (m_peerScratch[i].ClientId > 0) m_transport.TrySendTo(
                    m_peerScratch[i].ClientId, MessageType.SignTriggerEvent, payload);
        }

        /// <summary>
        /// Reduces a reason to the text before its first colon, for use as a log key. "decode:bad
        /// length" gives "decode"; a leading colon or no colon keeps the whole string; null or
        /// empty gives "none".
        /// </summary>
        static string ReasonCode(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "none";
            int colon = reason.IndexOf(':');
            return colon > 0 ? reason.Substring(0, colon) : reason;
        }

        static void Log(string message) { ModLog.Info("[ZalneRex][sign-sync] " + message); }
        /// <summary>
        /// One throttle is shared by all keys: after a warning, any further failure within 5000 ms
        /// of real time is dropped, whatever its key.
        /// </summary>
        void LogFailure(string key, string message)
        {
            long now = (long)(Time.RealTime * 1000.0);
            if (now < m_nextFailureLogMs) return;
            m_nextFailureLogMs = now + 5000;
            ModLog.Warn("[ZalneRex][sign-sync][" + key + "] " + message);
        }
    }

    /// <summary>
    /// Immutable spawn record; the constructor replaces a null identity with an empty string.
    /// </summary>
    public readonly struct OnlineSpawnPoint
    {
        public readonly PlayerKey Key;
        public readonly Vector3 SpawnPosition;
        public readonly string Identity;
        public OnlineSpawnPoint(PlayerKey key, Vector3 spawnPosition, string identity)
        { Key = key; SpawnPosition = spawnPosition; Identity = identity ?? string.Empty; }
    }
}
