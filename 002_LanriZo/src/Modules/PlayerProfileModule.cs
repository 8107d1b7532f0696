/*
 * Keeps player names, sex, clothes and skins in step between a host and its clients through
 * PLAYER_PROFILE_SYNC messages. Tick drives the polling. A client captures each local slot every
 * 750 ms, detects changes and sends reports carrying a per-connection session, a running sequence
 * and a per-slot revision. The host only watches its own slot 0. One registered handler takes
 * every incoming message and picks the host or client path from whether the broadcast port is
 * hosting. The host checks owner, structure, freshness, identity, name, skin and profile before it
 * applies a report and rebroadcasts it under its own session and revisions; clients run the same
 * content checks on those broadcasts and apply them without replying.
 */
using System;
using System.Collections.Generic;
using Game;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;

namespace LanriZo.Modules
{
    /// <summary>玩家资料运行时同步（主机权威）。</summary>
    /// <remarks>
    /// 客户端在连接后定期比较本机各槽位的名字 / 性别 / 衣服 / 皮肤，变化时上报主机（PLAYER_PROFILE_SYNC）；
    /// 主机校验归属、名字、皮肤与资料后应用到记录与化身，再广播给所有客户端。
    /// 离线单机不受影响（只在已连接时上报）。
    /// </remarks>
    public sealed class PlayerProfileModule : IMultiplayerModule
    {
        /// <summary>
        /// Owner id for the message-handler registration and the source tag on every diagnostic
        /// line.
        /// </summary>
        public const string ModuleIdText = "player-profile";

        private readonly ModuleDescriptor m_descriptor;
        /// <summary>
        /// Source of captured local profiles, peer identities and known profiles, and the target
        /// that applies accepted ones.
        /// </summary>
        private readonly IPlayerProfileAuthorityPort m_authority;
        /// <summary>
        /// May be null: the constructor accepts it and Attach only reports it.
        /// </summary>
        private readonly IProfileSkinCatalog m_skinCatalog;
        /// <summary>
        /// Clock in seconds; seeds sessions and times the log rate limiter, while polling uses the
        /// tick's own time.
        /// </summary>
        private readonly Func<double> m_now;
        private IModuleContext m_context;

        /// <summary>
        /// Ports are fetched in Attach and nulled in Detach; m_skinSync may also be fetched later,
        /// on demand.
        /// </summary>
        private ITransportPort m_transport;
        private IMessageRegistryPort m_messages;
        private IPeerBroadcastPort m_broadcast;
        private IProfileSkinSyncPort m_skinSync;
        /// <summary>
        /// Set only at the end of a successful Attach; Tick, the message handler and OnClientLeft
        /// do nothing while it is false.
        /// </summary>
        private bool m_attached;
        /// <summary>
        /// Guards the one-time "started sending" log; reset in Detach.
        /// </summary>
        private bool m_portsReported;

        /// <summary>本机作为 host 发出的权威消息所用的 session（构造与 Attach 时重新生成）。</summary>
        private uint m_hostSession;
        /// <summary>
        /// Host broadcast sequence. It is post-incremented per broadcast, so the first broadcast
        /// carries 0, and nothing resets it.
        /// </summary>
        private uint m_hostSequence;
        /// <summary>
        /// Client session, regenerated whenever the local client id is (re)assigned; it stays 0
        /// until the first connection.
        /// </summary>
        private uint m_clientSession;
        /// <summary>
        /// Client report sequence. It is pre-incremented, so the first report after a reset carries
        /// 1; ResetClientState sets it back to 0.
        /// </summary>
        private uint m_clientSequence;
        /// <summary>
        /// Bumped on each NewSession call so that sessions made in the same millisecond still
        /// normally differ.
        /// </summary>
        private uint m_sessionCounter;

        /// <summary>
        /// Cumulative counters exposed through Counters and StatusLine; neither Detach nor a
        /// reconnect clears them.
        /// </summary>
        private readonly ProfileSyncCounters m_counters = new ProfileSyncCounters();
        /// <summary>
        /// Asked with a key, a time and a 10 s window by the rate-limited log helpers and by the
        /// summary log.
        /// </summary>
        private readonly ProfileSyncLogLimiter m_logs = new ProfileSyncLogLimiter();
        /// <summary>
        /// Fed by MarkSent and MarkAttempt after each report, and asked by ShouldSend whether a
        /// slot is due.
        /// </summary>
        private readonly ProfileChangeDetector m_detector = new ProfileChangeDetector();
        /// <summary>
        /// Freshness books. m_hostBooks judges client reports by key, session, sequence and
        /// revision; m_clientBooks judges host broadcasts by key, session and revision.
        /// </summary>
        private readonly ProfileSequenceBook m_hostBooks = new ProfileSequenceBook();
        private readonly ProfileSequenceBook m_clientBooks = new ProfileSequenceBook();
        /// <summary>
        /// Last broadcast revision per player key on the host; these entries are kept when a client
        /// leaves (see OnClientLeft).
        /// </summary>
        private readonly Dictionary<PlayerKey, uint> m_hostRevisions = new Dictionary<PlayerKey, uint>();
        /// <summary>
        /// Last reported revision per local slot on the client.
        /// </summary>
        private readonly Dictionary<int, uint> m_clientRevisions = new Dictionary<int, uint>();
        /// <summary>
        /// Per-slot signature baseline for counting local changes; the first capture of a slot only
        /// seeds it.
        /// </summary>
        private readonly Dictionary<int, string> m_lastCapturedSignatures = new Dictionary<int, string>();
        /// <summary>
        /// Per-slot skin-key baseline; a skin sync is triggered only on a change after the first
        /// capture.
        /// </summary>
        private readonly Dictionary<int, string> m_lastSkinKeys = new Dictionary<int, string>();
        private bool m_wasConnected;
        /// <summary>
        /// True for one polling pass after a (re)connection, so each slot is offered for sending
        /// once even without a change.
        /// </summary>
        private bool m_forceInitialSend;
        /// <summary>
        /// -1 means no assigned id; comparing the current id against this value detects reconnects
        /// that come back with a different id.
        /// </summary>
        private int m_lastLocalClientId = -1;
        /// <summary>
        /// Separate 750 ms throttles for the client pass and the host's slot-0 check.
        /// </summary>
        private long m_lastCheckMs;
        private long m_lastHostCheckMs;

        /// <summary>
        /// authority and now are required, but skinCatalog may be null. A host session is created
        /// here so StatusLine shows a non-zero value before Attach.
        /// </summary>
        public PlayerProfileModule(IPlayerProfileAuthorityPort authority, IProfileSkinCatalog skinCatalog, Func<double> now)
        {
            m_authority = authority ?? throw new ArgumentNullException(nameof(authority));
            m_skinCatalog = skinCatalog;
            m_now = now ?? throw new ArgumentNullException(nameof(now));
            m_descriptor = new ModuleDescriptor(ModuleIdText, "玩家资料运行时同步（主机权威）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "player.profile" },
                HotPluggable = true
            };
            m_hostSession = NewSession();
        }

        public ModuleDescriptor Descriptor => m_descriptor;

        public ProfileSyncCounters Counters => m_counters;

        /// <summary>
        /// One-line snapshot of counters, slot count and numbering state; the 10 s summary log
        /// writes it too.
        /// </summary>
        public string StatusLine()
        {
            return "player-profile: " + m_counters.Describe()
                + " profileSlots=" + (m_authority?.LocalPlayerSlotCount ?? 0)
                + " profileHostSession=" + m_hostSession
                + " profileClientSession=" + m_clientSession
                + " profileHostSeq=" + m_hostSequence
                + " profileClientSeq=" + m_clientSequence;
        }

        /// <summary>
        /// Only a missing transport aborts: m_attached stays false and the module stays inert. A
        /// missing registry, broadcast port, skin sync port or skin catalog is logged, and the
        /// module still attaches in reduced form.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context ?? throw new ArgumentNullException(nameof(context));
            if (!context.TryGetPort(out m_transport))
            {
                Error("没有拿到传输端口（ITransportPort）→ 资料同步无法收发；名字/皮肤只会留在本机");
                return;
            }

            // Without a registry no handler is registered and TickClient returns early, so a
            // client neither sends nor receives.
            if (!context.TryGetPort(out m_messages))
            {
                Error("没有拿到消息注册表（IMessageRegistryPort）→ 无法注册 PLAYER_PROFILE_SYNC（108）");
            }

            // Without it, OnProfileSyncMessage treats every message as a client broadcast, and the
            // host's Broadcast counts failures.
            if (!context.TryGetPort(out m_broadcast))
            {
                Warn("没有拿到广播端口（IPeerBroadcastPort）→ 主机无法把权威资料广播给所有客户端");
            }

            // A missing m_skinSync is looked up again in TriggerSkinSync.
            context.TryGetPort(out m_skinSync); // 可缺（有些产物不带换皮模块）

            if (m_skinCatalog == null)
            {
                Error("没有皮肤目录（IProfileSkinCatalog）→ 内置皮肤无法校验；资料同步会明确拒绝（不会换成默认皮肤）");
            }

            if (m_messages != null)
            {
                MessageRegistry registry = m_messages.Registry;
                // Detach makes the same UnregisterOwner call with this owner id, so a detach
                // followed by a re-attach pairs the two calls.
                registry.UnregisterOwner(ModuleIdText);
                registry.Register(
                    (int)MessageType.PlayerProfileSync,
                    PlayerProfileSync.Parser,
                    new DelegateMessageHandler<PlayerProfileSync>(OnProfileSyncMessage),
                    ModuleIdText);
            }

            // Subscribed only after the ports are fetched; Detach unsubscribes.
            m_transport.ClientLeft += OnClientLeft;
            // A new host session on each Attach, so broadcasts after a re-attach carry a different
            // session from those before it.
            m_hostSession = NewSession();
            m_attached = true;
            Info("玩家资料运行时同步就绪：客户端 750 ms 比较本机资料（变化才发 108）；主机按 owner 严格校验后写记录/化身并广播 108（旧 PLAYER_PROFILE 27 保留给编辑屏/加入）");
        }

        /// <summary>
        /// Unhooking and unregistering run inside try/catch so that a throwing port cannot stop the
        /// cleanup that follows. The books, revisions and baselines are cleared, but the counters,
        /// m_hostSequence and the client session values stay as they are.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null)
            {
                try { m_transport.ClientLeft -= OnClientLeft; } catch (Exception) { }
            }

            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleIdText); } catch (Exception) { }
            }

            m_detector.Reset();
            m_hostBooks.Clear();
            m_clientBooks.Clear();
            m_hostRevisions.Clear();
            m_clientRevisions.Clear();
            m_lastCapturedSignatures.Clear();
            m_lastSkinKeys.Clear();
            Info("玩家资料运行时同步下线（" + reason + "）：" + m_counters.Describe());
            m_transport = null;
            m_messages = null;
            m_broadcast = null;
            m_skinSync = null;
            m_context = null;
            m_attached = false;
            m_portsReported = false;
        }

        /// <summary>
        /// Polling takes its role from tick.IsHost, while the message handler takes its role from
        /// the broadcast port.
        /// </summary>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) return;

            // Converts seconds to whole milliseconds; for example, Now=12.3456 gives 12345.
            long nowMs = (long)(tick.Now * 1000d);
            if (tick.IsHost)
            {
                TickHostLocal(nowMs);
            }
            else
            {
                TickClient(nowMs);
            }

            LogSummaryIfDue(nowMs);
        }

        /// <summary>主机侧本机槽位 0 的资料 / 换肤变化检测。</summary>
        private void TickHostLocal(long nowMs)
        {
            // At most one check per 750 ms. m_lastHostCheckMs starts at 0, so the first check
            // waits until the clock passes 750 ms.
            if (nowMs - m_lastHostCheckMs < 750L) return;
            m_lastHostCheckMs = nowMs;
            if (!m_authority.TryCaptureLocalProfile(0, out PlayerProfileSnapshot profile, out string failReason))
            {
                WarnRateLimited("host-capture", "资料同步：主机本机槽位 0 的资料取不到（" + failReason + "）→ 本帧不检测主机换肤");
                return;
            }

            // Host changes are only counted here, and skin changes are passed to the skin sync
            // port with isHost true; no PLAYER_PROFILE_SYNC report is sent.
            DetectLocalProfileChange(0, profile);
            DetectLocalSkinChange(0, profile, isHost: true);
        }

        /// <summary>客户端侧：连接建立后比较本机资料，变化时上传给主机。</summary>
        private void TickClient(long nowMs)
        {
            // Without a transport or registry a client can do nothing, so this returns before
            // touching connection state.
            if (m_transport == null || m_messages == null) return;
            // Connection loss and a LocalClientId of -1 each wipe client state once, on the first
            // tick they are seen, guarded by m_wasConnected.
            if (!m_transport.IsConnected)
            {
                if (m_wasConnected)
                {
                    m_wasConnected = false;
                    m_lastLocalClientId = -1;
                    ResetClientState();
                    Info("客户端连接断开 → 清空资料同步账本（重连从新 session 重新发完整资料）");
                }

                return;
            }

            int clientId = m_transport.LocalClientId;
            if (clientId < 0)
            {
                if (m_wasConnected)
                {
                    m_wasConnected = false;
                    m_lastLocalClientId = -1;
                    ResetClientState();
                    Info("重新握手（LocalClientId=-1）→ 清空资料同步账本，等新编号后重发完整资料");
                }

                return;
            }

            // First connected tick, or a new id after a reconnect: start a fresh session and force
            // one full send. ResetClientState clears m_forceInitialSend, so the flag must be set
            // after that call.
            if (!m_wasConnected || clientId != m_lastLocalClientId)
            {
                m_wasConnected = true;
                m_lastLocalClientId = clientId;
                ResetClientState();
                m_clientSession = NewSession();
                m_forceInitialSend = true;
                Info("资料同步：本机通道编号 " + clientId + " · session=" + m_clientSession + " → 上线/重连先发一次完整资料，之后只在资料变化时发");
            }

            // ── 决定要不要上传（现场取变更 — ProfileChangeDetector）──
            if (!m_authority.IsSelfProfileReady) return;
            // Checked after the readiness test, so waiting for a ready profile does not use up the
            // window. After a reset m_lastCheckMs is 0, so the next pass runs at once.
            if (nowMs - m_lastCheckMs < 750L) return;
            m_lastCheckMs = nowMs;
            int slotCount = m_authority.LocalPlayerSlotCount;
            if (slotCount <= 0)
            {
                WarnRateLimited("no-local-slots", "资料同步：本机没有可同步的角色（世界未就绪 / PlayersData 为空）→ 本帧不发");
                return;
            }

            bool anySent = false;
            // Slots are handled independently; a failed capture or an unannounced slot skips only
            // that slot for this pass.
            for (int slot = 0; slot < slotCount; slot++)
            {
                if (!m_authority.TryCaptureLocalProfile(slot, out PlayerProfileSnapshot profile, out string failReason))
                {
                    WarnRateLimited("capture:" + slot, "资料同步：本机槽位 " + slot + " 的资料取不到（" + failReason + "）→ 该槽位本帧跳过");
                    continue;
                }

                // 槽位未公告不发：主机不会接受未经 LOCAL_PLAYER_SLOTS 确认的槽位的资料。
                if (slot > 0 && !m_authority.WasLocalSlotAnnounced(slot))
                {
                    WarnRateLimited("slot-unannounced:" + slot, "资料同步：本机槽位 " + slot + " 还没有被 LOCAL_PLAYER_SLOTS 公告 → 本帧不发（主机不会接受未公告槽位的资料）");
                    continue;
                }

                // Change detection runs before the send decision, so local changes are counted
                // even for slots the detector holds back.
                string signature = profile.Signature;
                DetectLocalProfileChange(slot, profile);
                DetectLocalSkinChange(slot, profile, isHost: false);

                // The force flag is passed for every slot during the first pass after a
                // (re)connect.
                if (!m_detector.ShouldSend(slot, signature, nowMs, m_forceInitialSend)) continue;
                anySent = true;
                SendReport(slot, profile, signature, nowMs);
            }

            // Cleared after one pass whether or not the sends succeeded; after that, a failed slot
            // depends on ShouldSend alone.
            if (m_forceInitialSend && slotCount > 0)
            {
                m_forceInitialSend = false;
            }

            if (anySent && !m_portsReported)
            {
                m_portsReported = true;
                Info("资料同步：已开始发送本机资料（客户端 → 主机，PLAYER_PROFILE_SYNC=108）");
            }
        }

        /// <summary>
        /// The sequence and the per-slot revision are bumped before sending, so a failed send still
        /// uses them up. For example, slot 1's third report carries revision 3 even if the second
        /// report failed. Only a successful send records the signature through MarkSent; both
        /// outcomes record the attempt time.
        /// </summary>
        private void SendReport(int slot, PlayerProfileSnapshot profile, string signature, long nowMs)
        {
            m_clientSequence++;
            m_clientRevisions.TryGetValue(slot, out uint oldRevision);
            uint revision = oldRevision + 1;
            m_clientRevisions[slot] = revision;
            // Built from the id seen at connect time; the host compares this client id with the
            // sending connection in ProfileOwnerRule.TryValidateClientReport.
            PlayerKey key = new PlayerKey(m_lastLocalClientId, slot);
            PlayerProfileSync message = PlayerProfileSyncCodec.ToMessage(
                key, m_authority.LocalIdentity, profile, m_clientSequence, revision, m_clientSession);
            // A false return counts as a failure, and the signature is not marked as sent.
            if (!m_messages.Sender.Send(0, message))
            {
                m_counters.SendFailed++;
                m_detector.MarkAttempt(slot, nowMs);
                WarnRateLimited("send:" + slot, "资料同步：上报本机槽位 " + slot + "（名字=" + profile.Name + "）发送失败（通道不可用 / 队列满）→ 计数 profileSendFailed，750 ms 后重试");
                return;
            }

            m_counters.Sent++;
            m_detector.MarkSent(slot, signature);
            m_detector.MarkAttempt(slot, nowMs);
            InfoRateLimited("sent:" + slot, "资料同步：已上报本机槽位 " + slot + "（" + key + " · 名字=" + profile.Name + " · 性别=" + profile.Appearance.Sex + " · 皮肤=" + profile.Appearance.SkinName + " · seq=" + m_clientSequence + " rev=" + revision + " session=" + m_clientSession + "）");
        }

        /// <summary>
        /// Clears everything tied to one client session; on reconnect the caller then creates the
        /// new session and sets the force flag.
        /// </summary>
        private void ResetClientState()
        {
            m_detector.Reset();
            m_clientBooks.Clear();
            m_clientRevisions.Clear();
            m_lastCapturedSignatures.Clear();
            m_lastSkinKeys.Clear();
            m_clientSequence = 0;
            m_forceInitialSend = false;
            m_lastCheckMs = 0;
        }

        /// <summary>
        /// Counts changes against the last captured signature per slot, and a null profile becomes
        /// the empty signature. For example, captures A, A, B give a baseline A, then no change,
        /// then one LocalChanges with B as the new baseline.
        /// </summary>
        private void DetectLocalProfileChange(int slot, PlayerProfileSnapshot profile)
        {
            string signature = profile?.Signature ?? string.Empty;
            bool had = m_lastCapturedSignatures.TryGetValue(slot, out string previous);
            if (had && string.Equals(previous, signature, StringComparison.Ordinal))
            {
                return;
            }

            m_lastCapturedSignatures[slot] = signature;
            if (!had)
            {
                return; // 首次采集基线，不算变化
            }

            m_counters.LocalChanges++;
            string key = "local-change:" + slot;
            InfoRateLimited(key, "资料同步：检测到本机槽位 " + slot + " 的资料变化（名字=" + (profile?.Name ?? string.Empty) + " · 皮肤=" + (profile?.Appearance?.SkinName ?? string.Empty) + "）→ 750 ms 内上报主机");
        }

        /// <summary>
        /// Same baseline scheme as DetectLocalProfileChange, keyed by ProfileSyncDiff.SkinKey
        /// instead of the full signature.
        /// </summary>
        private void DetectLocalSkinChange(int slot, PlayerProfileSnapshot profile, bool isHost)
        {
            string skinKey = ProfileSyncDiff.SkinKey(profile);
            bool had = m_lastSkinKeys.TryGetValue(slot, out string previousSkinKey);
            if (had && string.Equals(previousSkinKey, skinKey, StringComparison.Ordinal))
            {
                return;
            }

            m_lastSkinKeys[slot] = skinKey;
            if (!had)
            {
                return;
            }

            m_counters.LocalSkinChanges++;
            TriggerSkinSync(slot, profile, isHost);
        }

        /// <summary>
        /// The port is fetched from the context again if it was missing at Attach, so a port
        /// registered later is still found. A missing port or a false result counts a failure; only
        /// a reached port counts a request.
        /// </summary>
        private void TriggerSkinSync(int slot, PlayerProfileSnapshot profile, bool isHost)
        {
            if (m_skinSync == null && m_context != null)
            {
                m_context.TryGetPort(out m_skinSync);
            }

            if (m_skinSync == null)
            {
                m_counters.SkinSyncFailures++;
                ErrorRateLimited("skin-sync-port:" + slot, "资料同步：检测到槽位 " + slot + " 换肤，但没有皮肤资源端口（IProfileSkinSyncPort）→ 换肤不会上传 / 广播（计数 profileSkinSyncFailures）；检查组合根是否注册了皮肤模块");
                return;
            }

            m_counters.SkinSyncRequests++;
            if (m_skinSync.TrySyncDetectedSkin(profile, slot, isHost, out string reason))
            {
                return;
            }

            m_counters.SkinSyncFailures++;
            // The reason is part of the rate-limit key, so each distinct failure reason is logged
            // on its own schedule.
            ErrorRateLimited("skin-sync:" + slot + ":" + reason, "资料同步：槽位 " + slot + " 的换肤没有走通皮肤资源链：" + reason + " → 计数 profileSkinSyncFailures（不换默认皮肤、不静默）");
        }

        /// <summary>
        /// For example, a name and clothes change gives "名字 衣服", and no change gives "无". TrimEnd
        /// drops the trailing space left when clothes did not change.
        /// </summary>
        private static string DescribeChanges(bool nameChanged, bool skinChanged, bool clothesChanged)
        {
            string changes = (nameChanged ? "名字 " : string.Empty)
                + (skinChanged ? "皮肤 " : string.Empty)
                + (clothesChanged ? "衣服" : string.Empty);
            return changes.Length > 0 ? changes.TrimEnd() : "无";
        }

        /// <summary>
        /// Single entry point for PLAYER_PROFILE_SYNC. The role comes from IsHosting, so a module
        /// without a broadcast port treats every message as a host broadcast.
        /// </summary>
        private void OnProfileSyncMessage(MessageContext context, PlayerProfileSync message)
        {
            if (!m_attached) return;
            if (message == null)
            {
                m_counters.Malformed++;
                ErrorRateLimited("null", "资料同步：收到空消息 → 丢弃（不猜任何字段）");
                return;
            }

            if (m_broadcast != null && m_broadcast.IsHosting)
            {
                HandleHostReport(context, message);
            }
            else
            {
                HandleClientBroadcast(context, message);
            }
        }

        /// <summary>主机收到客户端上报 → 校验 → 应用 → 广播。</summary>
        private void HandleHostReport(MessageContext context, PlayerProfileSync message)
        {
            // Checks run in a fixed order; any failure counts once and returns before anything is
            // applied.
            m_counters.Recv++;
            int fromClient = context.ClientId;
            if (!ProfileOwnerRule.TryValidateClientReport(fromClient, message.ClientId, out string reason))
            {
                m_counters.RejectedBy++;
                ErrorRateLimited("owner:" + fromClient + ":" + message.ClientId, "资料同步：拒绝 clientId=" + fromClient + " 的上报 —— " + reason);
                return;
            }

            if (!PlayerProfileSyncCodec.TryDecode(message, out ProfileSyncPayload payload, out string decodeReason))
            {
                CountDecodeFailure(decodeReason);
                ErrorRateLimited("decode:" + fromClient, "资料同步：clientId=" + fromClient + " 的消息结构非法：" + decodeReason + " → 丢弃（保留旧资料）");
                return;
            }

            // Freshness is judged before the content checks; stale numbering and invalid numbering
            // are counted separately.
            if (!m_hostBooks.TryAcceptReport(payload.Key, payload.Session, payload.Sequence, payload.Revision, out bool stale, out string seqReason))
            {
                if (stale) m_counters.Stale++; else m_counters.RejectedBy++;
                WarnRateLimited("seq:" + payload.Key, "资料同步：玩家键 " + payload.Key + " 的旧/非法包被忽略（" + seqReason + "）");
                return;
            }

            // 身份归属：以 Hello 时记录的身份为准；上报里若带了身份，必须与记录一致，
            // 否则拒绝（防冒领）。
            string identity = payload.Identity;
            // A mismatch is rejected only when both the reported and the recorded identities are
            // non-empty; otherwise the report continues.
            if (identity.Length > 0 && m_authority.TryGetPeerIdentity(fromClient, out string recordedIdentity)
                && recordedIdentity.Length > 0 && !string.Equals(identity, recordedIdentity, StringComparison.Ordinal))
            {
                m_counters.RejectedBy++;
                ErrorRateLimited("identity:" + fromClient, "资料同步：clientId=" + fromClient + " 上报的身份与 Hello 身份不一致 → 拒绝（不允许冒领别的身份）");
                return;
            }

            // 身份为空 → 用 Hello 里记录的身份登记。
            if (identity.Length == 0 && m_authority.TryGetPeerIdentity(fromClient, out string fallbackIdentity))
            {
                // If no identity is recorded for this peer, identity stays empty and goes to the
                // apply step as it is.
                identity = fallbackIdentity;
            }

            // ── 验证名字 ──
            if (!ProfileSyncValidation.TryValidateName(payload.Profile.Name, out string nameReason))
            {
                m_counters.NameInvalid++;
                ErrorRateLimited("name:" + payload.Key, "资料同步：玩家键 " + payload.Key + " 的名字 \"" + payload.Profile.Name + "\" 非法：" + nameReason + " → 保留旧名字");
                return;
            }

            // ── 验证性别 / 内置皮肤 / 自定义皮肤(sha256) ──
            if (!ProfileSyncValidation.TryValidateSkin(payload.Profile.Appearance.SkinName, payload.Profile.Appearance.Sex,
                                                       payload.Profile.Appearance.SkinSha256, m_skinCatalog, out string skinReason))
            {
                m_counters.SkinRejected++;
                ErrorRateLimited("skin:" + payload.Key, "资料同步：玩家键 " + payload.Key + " 的皮肤未通过校验：" + skinReason + " → 保留旧皮肤（不换默认皮肤、不改职业）");
                return;
            }

            // ── 主机校验通过才允许应用到记录与化身 ──
            if (!m_authority.TryValidateProfileForSync(payload.Profile, payload.Key.Slot, out string applyReason))
            {
                m_counters.ProfileRejected++;
                ErrorRateLimited("profile:" + payload.Key, "资料同步：玩家键 " + payload.Key + " 的资料未通过主机校验：" + applyReason + " → 保留旧资料（不换默认皮肤、不改职业）");
                return;
            }

            // ── hasClothes=false：沿用主机已知资料里的衣服，不能当成清空 ──
            if (!payload.HasClothes)
            {
                // The known clothes are cloned into the payload, so the applied and rebroadcast
                // profile carries a full clothes list instead of none.
                if (!m_authority.TryGetKnownProfile(payload.Key, out PlayerProfileSnapshot knownProfile)
                    || knownProfile?.Appearance == null)
                {
                    m_counters.ClothesRejected++;
                    ErrorRateLimited("clothes-known:" + payload.Key, "资料同步：玩家键 " + payload.Key + " 没有带衣服且主机没有已知资料 → 拒绝（空列表不能把已有衣服清空）");
                    return;
                }
                payload.Profile.Appearance.Clothes = PlayerAppearance.CloneClothes(knownProfile.Appearance.Clothes);
            }

            // ── 应用（写记录 + 化身）→ 记录变化 ──
            m_authority.TryGetKnownProfile(payload.Key, out PlayerProfileSnapshot previousKnown);
            // Rejected and Unchanged both return without a broadcast. Only a real change consumes a
            // host revision and sequence.
            ProfileSyncApplyOutcome applyOutcome = m_authority.ApplyProfileSyncOnHost(fromClient, payload.Key, identity, payload.Profile, out string applyDetail);
            if (applyOutcome == ProfileSyncApplyOutcome.Rejected)
            {
                m_counters.ApplyFailed++;
                ErrorRateLimited("apply:" + payload.Key, "资料同步：应用玩家键 " + payload.Key + " 的资料失败：" + applyDetail + " → 保留旧资料（不广播）");
                return;
            }

            if (applyOutcome == ProfileSyncApplyOutcome.Unchanged)
            {
                m_counters.Unchanged++;
                InfoRateLimited("unchanged:" + payload.Key, "资料同步：玩家键 " + payload.Key + " 的资料与记录一致 → 不重复广播" + (string.IsNullOrEmpty(applyDetail) ? string.Empty : "（" + applyDetail + "）"));
                return;
            }

            m_counters.Applied++;
            bool nameChanged = false;
            bool skinChanged = false;
            bool clothesChanged = false;
            // With no earlier record, every change flag stays false, so a first registration
            // counts only as Applied.
            if (previousKnown != null)
            {
                ProfileSyncDiff.Compare(previousKnown, payload.Profile, out nameChanged, out skinChanged, out clothesChanged);
            }

            if (nameChanged) m_counters.AppliedNameChanges++;
            if (skinChanged) m_counters.AppliedSkinChanges++;
            if (clothesChanged) m_counters.AppliedClothesChanges++;

            // ── 主机权威广播：换一个 revision ──
            uint hostRevision = NextHostRevision(payload.Key);
            // Post-increment: the broadcast carries the value from before the bump.
            uint hostSeq = m_hostSequence++;
            // Rebroadcast under the host's own session, sequence and revision rather than the
            // client's numbers; clients judge freshness against these.
            PlayerProfileSync broadcast = PlayerProfileSyncCodec.ToMessage(payload.Key, identity, payload.Profile, hostSeq, hostRevision, m_hostSession);
            InfoRateLimited("applied:" + payload.Key, "资料同步：主机已应用并准备广播 " + payload.Key + "（名字=" + payload.Profile.Name + " · 性别=" + payload.Profile.Appearance.Sex + " · 皮肤=" + payload.Profile.Appearance.SkinName + " · rev=" + hostRevision + " · 已知资料=" + (previousKnown == null ? "无（首次登记）" : "有") + " · 变化=" + DescribeChanges(nameChanged, skinChanged, clothesChanged) + "）");
            Broadcast(broadcast);
        }

        /// <summary>客户端收到主机权威广播 → 新鲜性校验 → 应用（不回发上报）。</summary>
        private void HandleClientBroadcast(MessageContext context, PlayerProfileSync message)
        {
            // Same content checks as the host path, but freshness uses only session and revision,
            // and no revision is issued or report sent back.
            m_counters.Recv++;
            if (!ProfileOwnerRule.TryValidateBroadcast(context.ClientId, message.ClientId, out string directionReason))
            {
                m_counters.DirectionErrors++;
                ErrorRateLimited("direction:" + context.ClientId, "资料同步：丢弃方向错误的消息（" + directionReason + "）");
                return;
            }

            if (!PlayerProfileSyncCodec.TryDecode(message, out ProfileSyncPayload payload, out string decodeReason))
            {
                CountDecodeFailure(decodeReason);
                ErrorRateLimited("client-decode", "资料同步：主机广播的消息结构非法：" + decodeReason + " → 丢弃（不部分应用）");
                return;
            }

            if (!m_clientBooks.TryAcceptBroadcast(payload.Key, payload.Session, payload.Revision, out bool stale, out string seqReason))
            {
                if (stale) m_counters.Stale++; else m_counters.RejectedBy++;
                WarnRateLimited("client-seq:" + payload.Key, "资料同步：丢弃旧/非法的权威广播（玩家键 " + payload.Key + " · " + seqReason + "）");
                return;
            }

            // ── 验证名字 ──
            if (!ProfileSyncValidation.TryValidateName(payload.Profile.Name, out string nameReason))
            {
                m_counters.NameInvalid++;
                ErrorRateLimited("client-name:" + payload.Key, "资料同步：权威广播里的名字 \"" + payload.Profile.Name + "\" 非法：" + nameReason + " → 保留旧名字");
                return;
            }

            // ── 验证性别 / 内置皮肤 / 自定义皮肤(sha256) ──
            if (!ProfileSyncValidation.TryValidateSkin(payload.Profile.Appearance.SkinName, payload.Profile.Appearance.Sex,
                                                       payload.Profile.Appearance.SkinSha256, m_skinCatalog, out string skinReason))
            {
                m_counters.SkinRejected++;
                ErrorRateLimited("client-skin:" + payload.Key, "资料同步：权威广播里的皮肤未通过校验：" + skinReason + " → 保留旧皮肤");
                return;
            }

            // ── 校验通过才允许应用到记录与化身 ──
            if (!m_authority.TryValidateProfileForSync(payload.Profile, payload.Key.Slot, out string profileReason))
            {
                m_counters.ProfileRejected++;
                ErrorRateLimited("client-profile:" + payload.Key, "资料同步：权威广播里的资料未通过校验：" + profileReason + " → 保留旧资料");
                return;
            }

            // ── hasClothes=false：沿用本地已知资料里的衣服；本地没有时拒绝，绝不能把空列表套到化身上 ──
            if (!payload.HasClothes)
            {
                if (!m_authority.TryGetKnownProfile(payload.Key, out PlayerProfileSnapshot knownProfile)
                    || knownProfile?.Appearance == null)
                {
                    m_counters.ClothesRejected++;
                    ErrorRateLimited("client-clothes:" + payload.Key, "资料同步：广播没有带衣服且本机没有已知资料 → 拒绝（不能让空列表清空衣服）");
                    return;
                }
                // Cloned from the local known profile so the applied avatar keeps its clothes when
                // the broadcast leaves them out.
                payload.Profile.Appearance.Clothes = PlayerAppearance.CloneClothes(knownProfile.Appearance.Clothes);
            }

            // A key with client id 0 is applied with isHost true.
            ProfileSyncApplyOutcome applyOutcome = m_authority.ApplyProfileSyncBroadcast(payload.Key, payload.Identity, payload.Profile, isHost: payload.Key.ClientId == 0, out string applyDetail);
            if (applyOutcome == ProfileSyncApplyOutcome.Rejected)
            {
                m_counters.ApplyFailed++;
                ErrorRateLimited("client-apply:" + payload.Key, "资料同步：应用权威资料失败（玩家键 " + payload.Key + "）：" + applyDetail + " → 保留旧资料");
                return;
            }

            if (applyOutcome == ProfileSyncApplyOutcome.Unchanged)
            {
                m_counters.Unchanged++;
                InfoRateLimited("client-unchanged:" + payload.Key, "资料同步：权威资料与本地一致（玩家键 " + payload.Key + "）→ 不重复应用");
                return;
            }

            m_counters.Applied++;
            InfoRateLimited("client-applied:" + payload.Key, "资料同步：已应用权威资料（玩家键 " + payload.Key + " · 名字=" + payload.Profile.Name + " · 皮肤=" + payload.Profile.Appearance.SkinName + " · rev=" + payload.Revision + "）");
        }

        /// <summary>
        /// A decode failure whose reason mentions clothes (衣服) counts as ClothesRejected; any other
        /// reason, including null or empty, counts as Malformed.
        /// </summary>
        private void CountDecodeFailure(string reason)
        {
            if (!string.IsNullOrEmpty(reason) && reason.Contains("衣服"))
            {
                m_counters.ClothesRejected++;
                return;
            }

            m_counters.Malformed++;
        }

        /// <summary>
        /// Serialises the message once and hands the bytes to the broadcast port, which returns how
        /// many player peers took them.
        /// </summary>
        private void Broadcast(PlayerProfileSync message)
        {
            if (m_broadcast == null)
            {
                m_counters.BroadcastFailures++;
                ErrorRateLimited("no-broadcast", "资料同步：没有广播端口 → 无法把权威资料发给客户端（计数 profileBroadcastFailures）");
                return;
            }

            if (message == null)
            {
                m_counters.BroadcastFailures++;
                ErrorRateLimited("null-broadcast", "资料同步：广播消息为空 → 不发送（计数）");
                return;
            }

            byte[] payloadBytes = message.ToByteArray();
            int enqueued = m_broadcast.BroadcastToPlayers(MessageType.PlayerProfileSync, payloadBytes);
            // For example, 3 player peers with 2 enqueued gives Sent +2 and BroadcastFailures +1;
            // when enqueued is not below the peer count, no failure is counted.
            m_counters.Sent += enqueued;
            int peers = m_broadcast.PlayerPeerCount;
            if (enqueued < peers)
            {
                // 部分失败：按未入队的玩家端数计数。
                m_counters.BroadcastFailures += peers - enqueued;
                ErrorRateLimited("broadcast:" + message.ClientId + ":" + message.Slot,
                    "资料同步：权威广播只成功入队 " + enqueued + "/" + peers + " 个玩家端（" + (peers - enqueued) + " 个失败）→ 计数 profileBroadcastFailures");
            }

            InfoRateLimited("broadcast-ok:" + message.ClientId + ":" + message.Slot, "资料同步：已广播权威资料（玩家键 " + message.ClientId + ":" + message.Slot + " · 名字=" + message.Name + " · rev=" + message.Revision + " · 入队 " + enqueued + "/" + peers + "）");
        }

        private void OnClientLeft(int clientId, string reason)
        {
            // Runs on the transport's ClientLeft event and is ignored while detached.
            if (!m_attached) return;
            // A reconnecting client with the same id is not judged against the old one's numbering.
            m_hostBooks.RemoveClient(clientId);
            // The broadcast revisions in m_hostRevisions are kept: remaining clients still hold the
            // old ones under the same session, so a new client with this id must continue above them.

            Info("资料同步：clientId=" + clientId + " 离开（" + (reason ?? string.Empty) + "）→ 清掉它的 sequence/revision 账本");
        }

        /// <summary>
        /// Per-key revision that skips 0. A missing key starts at 1, and uint.MaxValue wraps to 0,
        /// which is then set to 1.
        /// </summary>
        private uint NextHostRevision(PlayerKey key)
        {
            m_hostRevisions.TryGetValue(key, out uint current);
            current++;
            if (current == 0) current = 1;
            m_hostRevisions[key] = current;
            return current;
        }

        /// <summary>
        /// Mixes the clock in milliseconds with the counter times a fixed constant. A result of 0
        /// is replaced by 1, so 0 is never used as a session.
        /// </summary>
        private uint NewSession()
        {
            m_sessionCounter++;
            uint session = (uint)(m_now() * 1000d) ^ (m_sessionCounter * 2654435761u);
            return session == 0 ? 1u : session;
        }

        private void LogSummaryIfDue(long nowMs)
        {
            // Logs StatusLine at most once per 10 s, judged by the tick's time.
            if (!m_logs.ShouldLog("summary", nowMs, 10000L)) return;
            Info(StatusLine());
        }

        /// <summary>
        /// Keys are prefixed with the level, so the same key at info, warn or error level is
        /// limited separately, each with a 10 s window on m_now time.
        /// </summary>
        private void InfoRateLimited(string key, string message)
        {
            if (m_logs.ShouldLog("info:" + key, NowMs(), 10000L)) Info(message);
        }

        private void WarnRateLimited(string key, string message)
        {
            if (m_logs.ShouldLog("warn:" + key, NowMs(), 10000L)) Warn(message);
        }

        private void ErrorRateLimited(string key, string message)
        {
            if (m_logs.ShouldLog("error:" + key, NowMs(), 10000L)) Error(message);
        }

        private long NowMs()
        {
            return (long)(m_now() * 1000d);
        }

        /// <summary>
        /// Logging is dropped while m_context is null, which is before Attach and after Detach.
        /// </summary>
        private void Info(string message) => m_context?.Diagnostics.Info(ModuleIdText, message);
        private void Warn(string message) => m_context?.Diagnostics.Warn(ModuleIdText, message);
        private void Error(string message) => m_context?.Diagnostics.Error(ModuleIdText, message, null);
        void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(in tick);
    }
}
