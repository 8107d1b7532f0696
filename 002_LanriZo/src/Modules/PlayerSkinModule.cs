/*
 * Keeps custom player skins in step across a multiplayer session, with the host acting as the
 * authority that validates skins, caches them, writes them into world character records and passes
 * them on. A client polls its local profile once a second from Tick. It reads and hashes the skin
 * file through EnsureOwnedAsset, uploads it in chunks with SendUpload and sends a PENDING
 * PlayerSkinChanged. The host reassembles the chunks in HandleUpload, stores and applies the skin,
 * forwards the chunks to the other peers and acknowledges the sender. The role is read live from
 * the broadcast port on every tick and every incoming message, so one instance can run either
 * path. Attach must run first, because it resolves the ports and registers the two message
 * handlers; Detach undoes all of it.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Players;

namespace LanriZo.Modules;

    /// <summary>
    /// 联机"自定义皮肤资源"模块。
    ///
    /// 同步语义：
    ///   * 客户端发现自己的皮肤不是内置名 → 读本机资源、校验、分片上传 + PlayerSkinChanged(PENDING) 通知主机；
    ///     本机资料签名变化（含只换皮肤名的情况）就重传一次。
    ///   * 主机：① 客户端上传 → 校验 → 缓存 → 写角色记录 → 应用到发送者化身 →
    ///     资源转发给其他客户端（排除发起者）→ 通知其他端 + 回执发送方；
    ///     ② 客户端发来新皮肤名（PENDING）→ 资源已在缓存 / 角色记录里则接受（不重传资源）。
    ///   * 主机给每个新加入的客户端补发已有玩家的自定义皮肤资源（从角色记录重建；有已知记录 hash 端口时
    ///     跳过对方已持有的记录）；缺资源则显式发 MISSING，其他端显示占位并计数。
    ///   * 主机 ← PlayerSkinAsset：clientId 冒领直接拒绝；被拒的换肤回退到主机确认过的资料。
    /// </summary>
    public sealed class PlayerSkinModule : IMultiplayerModule, IEditPlayerSkinSink, IProfileSkinSyncPort
    {
        private const int HostSlotKey = 0;
        /// <summary>
        /// Window during which an upload accepted by HandleUpload stops HandleHostSkinChanged from
        /// acking and notifying the same skin again. Example: an upload accepted at 100000 ms makes
        /// a PENDING that arrives at 108000 ms a duplicate. A PENDING at 111000 ms is older than
        /// 10000 ms, so it is acked and announced again.
        /// </summary>
        private const long AcceptedUploadDedupeMs = 10000L;

        private readonly ModuleDescriptor m_descriptor;
        /// <summary>
        /// Counters are shared with the caller and exposed through Counters. Every accept, reject,
        /// send failure, placeholder and missing event in this class is recorded here, and
        /// LogCounters prints them periodically.
        /// </summary>
        private readonly SkinAssetCounters m_counters;
        /// <summary>
        /// May be null, so every use goes through ?. . Slot 0 edits and host acceptances write the
        /// profile here, and RevertToConfirmed restores the confirmed profile here on rejection.
        /// </summary>
        private readonly LocalPlayerProfileStore m_profileStore;

        /// <summary>
        /// Context and ports are resolved in Attach and set to null in Detach. Any port may be
        /// absent, so the methods below check the field before relying on it.
        /// </summary>
        private IModuleContext? m_context;
        private Net.ITransportPort? m_transport;
        private IPeerBroadcastPort? m_broadcast;
        private IPlayerSkinPort? m_skin;
        private IPlayerSkinRecordPort? m_records;
        /// <summary>
        /// Optional port. When it is null, ClientAlreadyHoldsRecord returns false every time, so
        /// join backfill resends every custom skin.
        /// </summary>
        private IKnownRecordHashPort? m_knownRecordHashes;
        /// <summary>
        /// Client-side view of the join handshake. TickClient needs ProfileRequired,
        /// AssignedProfile and AssignedSkinAssetPresent from it and does nothing without it.
        /// </summary>
        private IPlayerProfileHandshakePort? m_handshake;
        private Net.IMessageRegistryPort? m_messages;
        private bool m_attached;
        /// <summary>
        /// Snapshot of the role taken each Tick and read only by StatusLine; decision paths call
        /// IsHostingNow instead.
        /// </summary>
        private bool m_isHost;

        /// <summary>
        /// Host-side roster, filled by OnClientJoined and emptied by OnClientLeft. Uploads and
        /// change requests from a clientId that is not listed are rejected. The roster's keys are
        /// also the recipients of NotifyChangedExcept, BroadcastMissing and BroadcastChanged.
        /// </summary>
        private readonly Dictionary<int, Peer> m_peers = new();
        /// <summary>
        /// Host-side chunk assemblers keyed "sender:slot:transferId", limited to 16 per sender
        /// through CountUploads. An entry is removed when it completes, fails, times out, or when
        /// its sender leaves.
        /// </summary>
        private readonly Dictionary<string, SkinAssetAssembler> m_uploads = new(StringComparer.Ordinal);
        /// <summary>
        /// Client-side assemblers for forwarded skins keyed "owner:slot:transferId". HandleDownload
        /// limits them to 16 in total, whatever the owner.
        /// </summary>
        private readonly Dictionary<string, SkinAssetAssembler> m_downloads = new(StringComparer.Ordinal);
        /// <summary>
        /// Client-side keys "localClientId:hash" for skins already uploaded on this connection, so
        /// a given hash is sent once. The set is cleared when the session client id changes or the
        /// connection drops.
        /// </summary>
        private readonly HashSet<string> m_sentUploads = new(StringComparer.Ordinal);
        /// <summary>
        /// Hex hashes of the local player's own skin as received back from the host. TickClient
        /// skips its repair resend once the current hash is in this set.
        /// </summary>
        private readonly HashSet<string> m_receivedSelfHashes = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys "clientId:recordKey" for clients that were told MISSING at join. A client's entries
        /// are removed when it joins again or leaves.
        /// </summary>
        private readonly HashSet<string> m_missingSent = new(StringComparer.Ordinal);
        /// <summary>
        /// Host-side map from AcceptedUploadKey to the NowMs time of acceptance.
        /// HandleHostSkinChanged reads it and ExpireAcceptedUploads prunes it.
        /// </summary>
        private readonly Dictionary<string, long> m_acceptedUploads = new(StringComparer.Ordinal);
        private int m_localClientId = -1;
        /// <summary>
        /// m_localClientId is refreshed from the transport on every tick. m_sessionClientId
        /// remembers which id the client-side state was built for, so when the id changes
        /// TickClient resets the sent-upload keys, the handshake timer and the signature baseline.
        /// </summary>
        private int m_sessionClientId = -1;
        /// <summary>
        /// An empty value means there is no baseline yet, so TickClient does not count its first
        /// poll after a reset as a change.
        /// </summary>
        private string m_localSkinSignature = string.Empty;           // 本机皮肤签名：name + 外观签名 → 换皮肤/换外观即刷新
        /// <summary>
        /// Filled from the handshake's assigned profile or from an ACCEPTED ack for slot 0. While
        /// it is empty, the hash-changed test in TickClient is always false.
        /// </summary>
        private string m_confirmedHash = string.Empty;                // 主机最近确认过的皮肤哈希
        /// <summary>
        /// Cleared by an ACCEPTED or REJECTED ack for slot 0. A MISSING for slot 0 triggers a retry
        /// only while this value is non-empty.
        /// </summary>
        private string m_pendingChangeHash = string.Empty;            // 当前 PENDING 的本机换肤目标哈希（收到 MISSING 时重传用）
        /// <summary>
        /// Cloned once per connection from the handshake's assigned profile, then replaced after
        /// each accepted slot 0 change.
        /// </summary>
        private PlayerProfileSnapshot? m_confirmedProfile;            // 主机最近确认过的资料快照（被拒时回退用）
        /// <summary>
        /// Cache for LocalIdentity. While it is empty, every call asks the records port again.
        /// </summary>
        private string m_localIdentity = string.Empty;
        // 主机自己的自定义皮肤哈希 / 名字：主机换成新皮肤时自己读资源、入缓存、应用、再广播；
        // 缺了就对已有客户端发 MISSING。
        private string m_hostSkinHash = string.Empty;
        /// <summary>
        /// Name the host last announced for its own slot 0. For built-in skins, TickHost broadcasts
        /// only when the current name differs from this value.
        /// </summary>
        private string m_hostSkinName = string.Empty;
        /// <summary>
        /// Set after one MISSING broadcast about the host's unreadable skin, so TickHost does not
        /// repeat it every frame. It is cleared whenever a new host skin hash or name is recorded.
        /// </summary>
        private bool m_hostMissingBroadcast;
        /// <summary>
        /// Source for NextTransferId; Attach resets it to 0.
        /// </summary>
        private int m_transferCounter;
        /// <summary>
        /// m_lastLogMs and m_lastCounterTotal throttle LogCounters, so it prints at most every 10 s
        /// and only when the total has changed.
        /// </summary>
        private long m_lastLogMs;
        private long m_lastCounterTotal;
        /// <summary>
        /// m_lastLocalPollMs limits TickClient's profile poll to once a second. m_handshakeMs holds
        /// the frame time at which the current session id was first seen, for the 3 s repair delay.
        /// </summary>
        private long m_lastLocalPollMs;
        private long m_handshakeMs;
        private long m_retryMissingMs;                                // 收到 MISSING 后触发重传的节流（避免死循环）。
        /// <summary>
        /// Last NowMs at which LogReject reported each "kind:reason" key, so each distinct
        /// rejection is printed at most once every 10 s.
        /// </summary>
        private readonly Dictionary<string, long> m_lastReasonLogMs = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys already reported through ErrorOnce. Only Detach clears them, so each key is logged
        /// once per attachment.
        /// </summary>
        private readonly HashSet<string> m_reportedOnce = new(StringComparer.Ordinal);

        public PlayerSkinModule(SkinAssetCounters counters, LocalPlayerProfileStore? profileStore = null)
        {
            // Only counters is required; a null profile store is accepted and every use of it is
            // guarded.
            m_counters = counters ?? throw new ArgumentNullException(nameof(counters));
            m_profileStore = profileStore;
            // The descriptor declares that the module needs the transport and player avatar
            // capabilities, provides player skins and can be plugged in or out while running.
            var descriptor = new ModuleDescriptor("player-skin", "联机皮肤资源");
            descriptor.RequiresCapabilities = new[] { "transport", "player.avatars" };
            descriptor.ProvidesCapabilities = new[] { "player.skins" };
            descriptor.HotPluggable = true;
            m_descriptor = descriptor;
        }

        public ModuleDescriptor Descriptor => m_descriptor;
        public SkinAssetCounters Counters => m_counters;

        // ------------------------------ 生命周期 ------------------------------

        public void Attach(IModuleContext context)
        {
            // Resets the per-attachment identity, transfer counter and log throttle. Each port
            // lookup below is independent: a missing port only logs an error and leaves its field
            // null for the checks made later.
            m_context = context;
            m_attached = true;
            m_localIdentity = string.Empty;
            m_transferCounter = 0;
            m_lastCounterTotal = 0;
            m_lastLogMs = 0;

            // Join and leave events are observed only when the transport port exists. Without it
            // the host never fills m_peers, so every upload is rejected as coming from an unknown
            // client.
            if (!context.TryGetPort<Net.ITransportPort>(out m_transport))
            {
                Error("没有拿到传输端口（transport）→ 自定义皮肤资源无法收发（不做本地假同步）");
            }
            else
            {
                // Detach removes both of these handlers again.
                m_transport.ClientJoined += OnClientJoined;
                m_transport.ClientLeft += OnClientLeft;
            }

            if (!context.TryGetPort<IPeerBroadcastPort>(out m_broadcast))
            {
                Error("没有拿到广播端口（IPeerBroadcastPort）→ 主机无法把皮肤资源发给其他客户端");
            }

            if (!context.TryGetPort<IPlayerSkinPort>(out m_skin))
            {
                Error("没有拿到引擎皮肤端口（IPlayerSkinPort）→ 无法读本机皮肤 / 应用贴图");
            }

            if (!context.TryGetPort<IPlayerSkinRecordPort>(out m_records))
            {
                Error("没有拿到角色记录端口（IPlayerSkinRecordPort）→ 主机无法把皮肤写进世界记录");
            }

            if (!context.TryGetPort<IKnownRecordHashPort>(out m_knownRecordHashes))
            {
                m_knownRecordHashes = null;
            }

            // Without this port, ClientAlreadyHoldsRecord returns false on its first check, so
            // OnClientJoined sends every custom skin in full.
            if (m_knownRecordHashes == null)
            {
                Info("没有拿到已知角色记录 hash 端口（IKnownRecordHashPort）→ 加入补发不做 diff，每次加入都会全量重发自定义皮肤资源（明确说明，不静默）");
            }

            // The handshake port is optional at this point; only TickClient needs it, and it
            // reports its absence there once.
            context.TryGetPort<IPlayerProfileHandshakePort>(out m_handshake);

            // Handlers are registered only when the registry exists. Send also needs m_messages,
            // so without a registry this module neither receives nor sends skin messages.
            if (context.TryGetPort<Net.IMessageRegistryPort>(out m_messages))
            {
                RegisterMessages();
            }
            else
            {
                Error("没有拿到消息注册表（IMessageRegistryPort）→ 皮肤资源消息无法收发");
            }

            Info("自定义皮肤资源模块就绪：" + SkinAssetPolicy.DescribeLimit() + "；客户端上传 → 主机写世界角色记录并广播；客户端只保留会话副本缓存");
        }

        /// <summary>
        /// 向消息层登记两条自定义皮肤资源消息（75 / 76），本模块是这两条消息的 owner。
        /// </summary>
        private void RegisterMessages()
        {
            // m_messages is non-null here because the only caller runs this after TryGetPort has
            // filled it.
            var registry = m_messages!.Registry;
            // 重绑定时先摘掉上一轮自己的条目。
            registry.UnregisterOwner(m_descriptor.Id);
            // Both registrations carry the descriptor id as owner, and that id is what
            // UnregisterOwner removes, both above and in Detach.
            registry.Register(
                75,
                global::LanriZo.Protocol.PlayerSkinAsset.Parser,
                new Net.DelegateMessageHandler<global::LanriZo.Protocol.PlayerSkinAsset>(OnPlayerSkinAssetMessage),
                m_descriptor.Id);
            registry.Register(
                76,
                global::LanriZo.Protocol.PlayerSkinChanged.Parser,
                new Net.DelegateMessageHandler<global::LanriZo.Protocol.PlayerSkinChanged>(OnPlayerSkinChangedMessage),
                m_descriptor.Id);
        }

        /// <inheritdoc />
        void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(in tick);

        /// <summary>帧入口。</summary>
        public void Tick(in ModuleTickContext tick)
        {
            // Nothing runs before Attach or after Detach.
            if (!m_attached)
            {
                return;
            }

            // Role and local client id are refreshed before either path runs, so a change of role
            // takes effect on the next frame.
            m_isHost = IsHostingNow;
            m_localClientId = m_transport?.LocalClientId ?? -1;
            // Frame time in milliseconds from the tick context drives polling, the repair delay
            // and log throttling. Transfer expiry and upload dedupe use Environment.TickCount64
            // through NowMs.
            var now = (long)(tick.Now * 1000);

            ExpireTransfers(NowMs());

            if (m_isHost)
            {
                TickHost(now);
            }
            else
            {
                TickClient(now);
            }

            // Runs for both roles.
            LogCounters(now);
        }

        // ------------------------------ 本机操作 ------------------------------

        /// <summary>主机，或已连上的客户端，才算在会话中。</summary>
        public bool IsInSession => m_attached && (IsHostingNow || (m_transport?.IsConnected ?? false));

        /// <summary>
        /// 当前电脑是联机主机——每次求值都读实时值，不用进会话时锁住的快照。
        /// </summary>
        private bool IsHostingNow => m_broadcast?.IsHosting ?? false;

        /// <summary>读本机当前皮肤名与性别（不传输）。
        /// 取不到 / 没有皮肤名 → false + 具体原因。</summary>
        public bool TryCaptureCurrentSkin(out string skinName, out PlayerSex sex, out string? reason)
        {
            // The outputs are reset first, so callers see an empty name and Male on every failure
            // path.
            skinName = string.Empty;
            sex = PlayerSex.Male;
            reason = null;
            if (m_records == null)
            {
                reason = "角色记录端口不可用";
                return false;
            }
            if (!m_records.TryCaptureLocalProfile(out var profile, out reason))
            {
                return false;
            }
            // A profile without an appearance yields an empty name, which leads to the "no skin
            // name" failure below.
            skinName = profile?.Appearance?.SkinName ?? string.Empty;
            sex = profile?.Appearance?.Sex ?? default;
            if (skinName.Length == 0)
            {
                reason = "本机角色没有皮肤名";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 把换后的皮肤应用到本机槽位。
        /// 自定义皮肤先存进会话缓存；主机直接广播资源或变化通知，客户端上传资源并发 PENDING 通知给主机。
        /// </summary>
        public bool ApplyLocalSkinChange(PlayerSkinChangeRequest request, out string? reason)
        {
            // Validates the request and builds the next profile plus an optional custom asset
            // record. It then caches and applies the skin locally and hands off to the host
            // broadcast or the client upload. Every false return leaves reason set.
            reason = null;
            if (!m_attached || m_records == null || m_skin == null)
            {
                reason = "皮肤模块未就绪";
                return false;
            }

            if (request == null)
            {
                reason = "换肤请求为空";
                return false;
            }

            if (!PlayerEditSync.TryValidateSlot(request.Slot, out reason))
            {
                return false;
            }

            // Captures the current profile of the requested slot; its name and clothes seed the
            // next profile.
            if (!m_records.TryCaptureLocalProfile(request.Slot, out var current, out reason))
            {
                return false;
            }

            // BuildChangedProfile produces a record only for custom skin names; for a built-in
            // name the record stays null and only next is built.
            if (!BuildChangedProfile(current, request, out var next, out var record, out reason))
            {
                return false;
            }

            // Only slot 0 goes into the local profile store, and it is written at this point,
            // ahead of the asset storage and apply steps below.
            if (request.Slot == 0)
            {
                m_profileStore?.Set(next, string.IsNullOrEmpty(request.Source) ? "skin-change" : request.Source);
            }

            if (record != null && !record.HasData)
            {
                reason = "自定义皮肤没有资源字节";
                return false;
            }

            // Custom assets are cached with the Owned origin before being applied. Built-in skins
            // skip caching and are applied from the data-less record that BuiltInRecord builds.
            if (record != null && !m_skin.StoreAsset(record, SkinAssetOrigin.Owned, out _, out reason))
            {
                return false;
            }

            if (!m_skin.TryApplyLocalSkin(request.Slot, record ?? BuiltInRecord(next), true, out var placeholder, out var applyReason))
            {
                reason = "应用本机皮肤失败：" + applyReason;
                return false;
            }

            if (placeholder)
            {
                m_counters.OnPlaceholderShown();
            }

            // Recording the new signature here means TickClient's next poll sees no difference and
            // does not send this edit a second time. The pending hash is what a later MISSING
            // reply uses to decide on a retry.
            m_localSkinSignature = SkinSignature(next);
            m_pendingChangeHash = record?.HashHex ?? string.Empty;

            // On the host, only slot 0 updates the host skin fields that TickHost and
            // OnClientJoined read. A custom skin goes to every peer as chunks plus ACCEPTED
            // notices; a built-in skin goes out as an ACCEPTED notice only.
            if (IsHostingNow)
            {
                if (record != null)
                {
                    if (request.Slot == 0)
                    {
                        m_hostSkinHash = record.HashHex;
                        m_hostSkinName = record.SkinName;
                        m_hostMissingBroadcast = false;
                    }
                    // An excludeClientId of -1 excludes no peer, and owner 0 marks the skin as the
                    // host's own.
                    if (!BroadcastAsset(record, -1, 0, LocalIdentity(), true, request.Slot, out reason))
                    {
                        return false;
                    }
                }
                else
                {
                    if (request.Slot == 0)
                    {
                        m_hostSkinName = next.Appearance?.SkinName ?? string.Empty;
                        m_hostSkinHash = string.Empty;
                        m_hostMissingBroadcast = false;
                    }
                    // record is null on this branch, so the notice takes its name, sex and hash
                    // from next.
                    BroadcastChanged(0, LocalIdentity(), next, record, true, Protocol.SkinChangeStatus.Accepted, false, request.Slot);
                }
                return true;
            }

            // A client uploads the chunks and then sends a PENDING change with asChange true.
            return SendSkinChangeToHost(record, next, true, request.Slot, out reason);
        }

        /// <summary>检测到的皮肤变化：调用方角色必须与本端一致，再按编辑路径同步。</summary>
        public bool TrySyncDetectedSkin(PlayerProfileSnapshot profile, int slot, bool isHost, out string? reason)
        {
            // Rejects callers whose view of the role differs from the live flag, since the host
            // chain and the client chain send in opposite directions.
            bool hosting = IsHostingNow;
            if (isHost != hosting)
            {
                reason = "调用方角色不一致（isHost=" + isHost + "，本端 IsHosting=" + hosting + "）→ 拒绝走错方向的皮肤链";
                return false;
            }
            return TrySyncEditedSkin(profile, slot, isHost, out reason);
        }

        /// <summary>编辑玩家屏改了某个槽位的皮肤：应用到本机，主机写记录并广播，客户端上传并请求主机确认。</summary>
        public bool TrySyncEditedSkin(PlayerProfileSnapshot profile, int slot, bool isHost, out string? reason)
        {
            reason = null;
            if (!m_attached || m_records == null || m_skin == null)
            {
                reason = "皮肤模块未就绪";
                return false;
            }

            if (profile?.Appearance == null)
            {
                reason = "资料里没有外观";
                return false;
            }

            if (!PlayerEditSync.TryValidateSlot(slot, out reason))
            {
                return false;
            }

            // The name is trimmed before validation, so a name padded with spaces is treated the
            // same as the bare name.
            string skinName = (profile.Appearance.SkinName ?? string.Empty).Trim();
            if (!SkinAssetPolicy.TryValidateSkinName(skinName, true, out reason))
            {
                return false;
            }

            // A built-in skin is only applied to the local slot; this method writes no record and
            // sends nothing for it.
            if (!SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                var builtIn = new PlayerSkinAssetRecord
                {
                    SkinName = skinName,
                    Sex = profile.Appearance.Sex,
                    Sha256 = Array.Empty<byte>(),
                    Data = Array.Empty<byte>(),
                };
                if (!m_skin.TryApplyLocalSkin(slot, builtIn, false, out _, out var builtInReason))
                {
                    reason = "应用内置皮肤到本机槽位 " + slot + " 失败：" + builtInReason;
                    return false;
                }
                return true;
            }

            // A null asset with missing set means the skin library had no readable, valid or
            // decodable file; a null asset with missing false gets the generic message.
            var asset = EnsureOwnedAsset(profile, out bool missing);
            if (asset == null)
            {
                if (missing)
                {
                    m_counters.OnMissing("编辑玩家屏：本机皮肤库没有 \"" + skinName + "\" 的资源");
                }
                reason = missing
                    ? "本机皮肤库没有 \"" + skinName + "\" 的可读资源（已计数；接收端会显示确定性占位）"
                    : "无法取得自定义皮肤 \"" + skinName + "\" 的资源";
                return false;
            }

            if (!m_skin.StoreAsset(asset, SkinAssetOrigin.Owned, out _, out reason))
            {
                return false;
            }

            // The local slot is updated only after the asset sits in the cache.
            if (!m_skin.TryApplyLocalSkin(slot, asset, true, out var placeholder, out var applyReason))
            {
                reason = "应用自定义皮肤到本机槽位 " + slot + " 失败：" + applyReason;
                return false;
            }

            if (placeholder)
            {
                m_counters.OnPlaceholderShown();
            }

            // Only slot 0 updates the signature baseline, the pending hash and the host skin
            // fields.
            if (slot == 0)
            {
                m_localSkinSignature = SkinSignature(profile);
                m_pendingChangeHash = asset.HashHex;
                if (isHost)
                {
                    m_hostSkinHash = asset.HashHex;
                    m_hostSkinName = asset.SkinName;
                    m_hostMissingBroadcast = false;
                }
            }

            // Marking the upload key in advance stops TickClient from uploading the same hash
            // again on its next poll. It requires a local client id of 0 or more, which Tick fills
            // in from the transport.
            if (!isHost && m_localClientId >= 0)
            {
                m_sentUploads.Add(m_localClientId + ":" + asset.HashHex);
            }

            if (isHost)
            {
                // The host writes its own record with owner client id 0 and LocalIdentity before
                // broadcasting, so joiners can later be backfilled from that record.
                if (!m_records.StoreRecordSkin(LocalIdentity(), profile.Name, 0, asset, slot, out var storeReason))
                {
                    reason = "写角色记录里的自定义皮肤失败（槽位 " + slot + "）：" + storeReason;
                    return false;
                }
                if (!BroadcastAsset(asset, -1, 0, LocalIdentity(), true, slot, out reason))
                {
                    return false;
                }
                Info("编辑玩家屏：主机槽位 " + slot + " 的自定义皮肤已写记录并广播（\"" + asset.SkinName + "\" · " + SkinAssetPolicy.HashHex(asset.Sha256) + "）");
                return true;
            }

            if (!SendSkinChangeToHost(asset, profile, true, slot, out reason))
            {
                return false;
            }
            Info("编辑玩家屏：本机槽位 " + slot + " 的自定义皮肤已上传并请求主机确认（\"" + asset.SkinName + "\" · " + SkinAssetPolicy.HashHex(asset.Sha256) + "）");
            return true;
        }

        // ------------------------------ 主机 / 客户端帧 ------------------------------

        private void TickHost(long nowMs)
        {
            // Expired dedupe entries are dropped at the start of every host frame, even when the
            // ports below are missing.
            ExpireAcceptedUploads();
            if (m_records == null || m_skin == null)
            {
                return;
            }

            // The host's own profile is read again every frame, so skin changes made outside this
            // module are picked up here.
            if (!m_records.TryCaptureLocalProfile(out var profile, out var captureReason))
            {
                ErrorOnce("skin-local-profile", "主机本机资料取不到（" + captureReason + "）→ 本帧不广播主机皮肤资源（不伪造）");
                return;
            }

            string skinName = profile.Appearance?.SkinName ?? string.Empty;
            // Built-in branch. Clearing the hash makes the next custom skin look new, and the name
            // comparison sends one notice per change. Example: a host moving from custom "A" to
            // built-in "B" clears the hash and sends one ACCEPTED notice; on the next frame the
            // names match and nothing is sent.
            if (!SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                if (m_hostSkinHash.Length > 0)
                {
                    Info("主机换成内置皮肤 \"" + skinName + "\" → 客户端按资料里的内置皮肤应用");
                    m_hostSkinHash = string.Empty;
                    m_hostMissingBroadcast = false;
                }
                if (!string.Equals(m_hostSkinName, skinName, StringComparison.Ordinal))
                {
                    m_hostSkinName = skinName;
                    BroadcastChanged(0, LocalIdentity(), profile, null, true, Protocol.SkinChangeStatus.Accepted, false);
                }
                return;
            }

            var asset = EnsureOwnedAsset(profile, out bool missing);
            if (asset != null)
            {
                // An unchanged hash returns early, so each new host skin is applied and broadcast
                // once.
                if (string.Equals(asset.HashHex, m_hostSkinHash, StringComparison.Ordinal))
                {
                    return;
                }
                // The host fields are set before the apply and broadcast steps, so later frames
                // treat this hash as handled whatever those steps return; failures are logged once
                // through ErrorOnce.
                m_hostSkinHash = asset.HashHex;
                m_hostSkinName = asset.SkinName;
                m_hostMissingBroadcast = false;
                if (m_skin.TryApplyLocalSkin(asset, true, out var placeholder, out var applyReason))
                {
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                else
                {
                    ErrorOnce("host-apply-skin", "主机应用自己的自定义皮肤失败：" + applyReason);
                }
                if (!BroadcastAsset(asset, -1, 0, LocalIdentity(), true, out var broadcastReason))
                {
                    ErrorOnce("host-broadcast-skin", "主机广播自己的皮肤资源失败：" + broadcastReason);
                }
                return;
            }

            // The latch limits the MISSING broadcast to once until a new skin hash or name is
            // recorded.
            if (missing && !m_hostMissingBroadcast)
            {
                m_hostMissingBroadcast = true;
                m_counters.OnMissing("主机本机没有皮肤资源：" + skinName);
                BroadcastMissing(0, LocalIdentity(), profile, true, "主机本机皮肤库没有 \"" + skinName + "\" 的资源");
                ErrorOnce("host-skin-missing:" + skinName, "主机本机皮肤 \"" + skinName + "\" 没有可读资源 → 已向客户端发 MISSING；其他端会显示确定性占位并计数（不静默换皮肤）");
            }
        }

        private void TickClient(long nowMs)
        {
            // A dropped connection clears all per-connection client state.
            if (m_transport == null || !m_transport.IsConnected)
            {
                ResetConnectionState();
                return;
            }

            if (m_handshake == null)
            {
                ErrorOnce("skin-handshake", "没有握手资料端口 → 无法判断主机是否已有皮肤资源");
                return;
            }

            // Nothing is uploaded while the handshake still requires a profile.
            if (m_handshake.ProfileRequired)
            {
                return;
            }

            // A new local client id starts a fresh session: the sent keys, the repair timer and
            // the signature baseline start over.
            if (m_sessionClientId != m_transport.LocalClientId)
            {
                m_sessionClientId = m_transport.LocalClientId;
                m_sentUploads.Clear();
                m_handshakeMs = nowMs;
                m_localSkinSignature = string.Empty;
            }

            // The confirmed profile is taken once from the handshake, and only when it has a name;
            // it is what a later rejection falls back to.
            if (m_confirmedProfile == null && m_handshake.AssignedProfile != null && m_handshake.AssignedProfile.HasName)
            {
                m_confirmedProfile = m_handshake.AssignedProfile.Clone();
                m_confirmedHash = SkinAssetPolicy.HashHex(m_confirmedProfile.Appearance?.SkinSha256);
            }

            // The steps above run every frame, while the profile poll below runs at most once
            // every 1000 ms.
            if (nowMs - m_lastLocalPollMs < 1000L)
            {
                return;
            }
            m_lastLocalPollMs = nowMs;

            if (m_records == null || m_skin == null)
            {
                return;
            }

            if (!m_records.TryCaptureLocalProfile(out var profile, out var captureReason))
            {
                ErrorOnce("skin-local-profile-client", "客户端本机资料取不到（" + captureReason + "）→ 本帧不上传皮肤资源");
                return;
            }

            string skinName = profile.Appearance?.SkinName ?? string.Empty;
            string signature = SkinSignature(profile);
            // With an empty baseline, signatureChanged is false, so the first poll of a session
            // only sets the baseline.
            bool signatureChanged = m_localSkinSignature.Length > 0
                                    && !string.Equals(signature, m_localSkinSignature, StringComparison.Ordinal);

            if (SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                var asset = EnsureOwnedAsset(profile, out bool missing);
                if (asset == null)
                {
                    if (missing)
                    {
                        ErrorOnce("client-skin-asset:" + skinName, "本机皮肤 \"" + skinName + "\" 没有可读资源 → 无法上传；若主机记录也没有，其他端会显示占位并计数");
                    }
                    // The baseline still moves forward, so an unreadable skin is not reported as a
                    // new change on each poll.
                    m_localSkinSignature = signature;
                    return;
                }

                if (m_skin.TryApplyLocalSkin(asset, true, out var placeholder, out var applyReason))
                {
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                else
                {
                    ErrorOnce("client-apply-skin", "客户端应用自己的皮肤失败：" + applyReason);
                }

                string hash = asset.HashHex;
                // The hash counts as changed only against a hash the host has confirmed; with no
                // confirmed hash this stays false.
                bool hashChanged = m_confirmedHash.Length > 0 && !string.Equals(hash, m_confirmedHash, StringComparison.Ordinal);
                string sentKey = m_localClientId + ":" + hash;
                bool hostHasAsset = m_handshake.AssignedSkinAssetPresent;
                // 主机声称已有资源但握手 3 秒后本端仍没收到 → 显式重发一次。
                bool repair = hostHasAsset
                              && !hashChanged
                              && !signatureChanged
                              && nowMs - m_handshakeMs >= 3000L
                              && !m_sentUploads.Contains(sentKey)
                              && !m_receivedSelfHashes.Contains(hash);
                // An upload happens at most once per "clientId:hash", and only when the hash or
                // signature changed, the host reported no asset, or repair holds. Example:
                // handshake at 20000 ms, the host claims the asset, nothing changed and nothing
                // came back. At 23000 ms repair turns true and one upload goes out; after it
                // succeeds the key blocks further sends.
                if (!m_sentUploads.Contains(sentKey))
                {
                    if (hashChanged || signatureChanged || !hostHasAsset || repair)
                    {
                        // asChange is true only for a real change. A first upload or a repair
                        // sends the chunks without a PENDING notice.
                        if (SendSkinChangeToHost(asset, profile, hashChanged || signatureChanged, out var sendReason))
                        {
                            // The key is added only after a successful send, so a failed upload is
                            // tried again on a later poll while the error is logged once.
                            m_sentUploads.Add(sentKey);
                            if (repair)
                            {
                                Info("主机声称已有皮肤资源但本端没有收到 → 显式重发一次（repair resend）");
                            }
                        }
                        else
                        {
                            ErrorOnce("client-skin-send", "上传皮肤资源失败：" + sendReason);
                        }
                    }
                }
            }
            else if (signatureChanged)
            {
                var builtIn = new PlayerSkinAssetRecord
                {
                    SkinName = skinName,
                    Sex = profile.Appearance?.Sex ?? PlayerSex.Male,
                    Sha256 = Array.Empty<byte>(),
                    Data = Array.Empty<byte>(),
                };
                m_skin.TryApplyLocalSkin(builtIn, false, out _, out _);
                if (!SendSkinChangeToHost(null, profile, true, out var sendReason))
                {
                    ErrorOnce("client-skin-builtin", "发送内置皮肤变化通知失败：" + sendReason);
                }
            }

            // The baseline is updated after every completed poll.
            m_localSkinSignature = signature;
        }

        private void ResetConnectionState()
        {
            // Returns early when there is nothing to reset, which is what happens on every frame
            // while the client stays disconnected.
            if (m_localSkinSignature.Length == 0 && m_sentUploads.Count == 0)
            {
                return;
            }
            m_sentUploads.Clear();
            m_receivedSelfHashes.Clear();
            m_downloads.Clear();
            m_localSkinSignature = string.Empty;
            m_pendingChangeHash = string.Empty;
            m_localClientId = -1;
            m_sessionClientId = -1;
            m_handshakeMs = 0;
            m_confirmedProfile = null;
            m_confirmedHash = string.Empty;
        }

        /// <summary>取本机自定义皮肤资源：先查会话缓存，再读本机皮肤库并校验、解码、缓存。</summary>
        private PlayerSkinAssetRecord? EnsureOwnedAsset(PlayerProfileSnapshot? profile, out bool missing)
        {
            // Returns a record with data, or null. missing is true only when a skin port exists
            // but the file is absent or invalid, or when there is no skin port.
            missing = false;
            if (profile?.Appearance == null)
            {
                return null;
            }

            string skinName = profile.Appearance.SkinName ?? string.Empty;
            if (!SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                return null;
            }

            if (m_skin == null)
            {
                missing = true;
                return null;
            }

            // The cache is checked first, by the hash stored in the profile and by the skin name,
            // and a hit is used only when it holds bytes.
            if (m_skin.TryGetCachedAsset(profile.Appearance.SkinSha256, skinName, out var cached) && cached.HasData)
            {
                return cached;
            }

            if (!m_skin.TryReadLocalSkinAsset(skinName, out var data, out var readReason))
            {
                missing = true;
                ErrorOnce("skin-read:" + skinName, "读取本机皮肤 \"" + skinName + "\" 失败：" + readReason + " → 不上传、不替换成别的皮肤");
                return null;
            }

            // Data longer than 262144 bytes is counted as too large in addition to being counted
            // as malformed.
            if (!SkinAssetPolicy.TryValidateAssetData(data, out var invalidReason))
            {
                bool tooLarge = data != null && data.Length > 262144;
                CountReject(SkinAssetRejectReason.Malformed, invalidReason, tooLarge);
                ErrorOnce("skin-invalid:" + skinName, "本机皮肤 \"" + skinName + "\" 资源非法：" + invalidReason);
                missing = true;
                return null;
            }

            // Decoding only checks that the engine accepts the image; width and height appear only
            // in the log line.
            if (!m_skin.TryDecodeAssetData(data, out var width, out var height, out var decodeReason))
            {
                CountReject(SkinAssetRejectReason.Malformed, decodeReason, false);
                ErrorOnce("skin-decode:" + skinName, "本机皮肤 \"" + skinName + "\" 无法解码：" + decodeReason);
                missing = true;
                return null;
            }

            // The hash is computed from the bytes just read, not taken from the profile.
            byte[] hash = SkinAssetPolicy.Sha256(data);
            var record = new PlayerSkinAssetRecord
            {
                SkinName = skinName,
                Sex = profile.Appearance.Sex,
                Sha256 = hash,
                Data = data,
            };

            if (!m_skin.StoreAsset(record, SkinAssetOrigin.Owned, out _, out var storeReason))
            {
                CountReject(SkinAssetRejectReason.Malformed, storeReason, false);
                ErrorOnce("skin-store-owned:" + skinName, "缓存本机皮肤资源失败：" + storeReason);
                missing = true;
                return null;
            }

            // If the profile's hash differs from the file's hash, the record still carries the
            // file's hash. TickClient then compares it with the confirmed hash and sees a change.
            if (profile.Appearance.SkinSha256 != null
                && profile.Appearance.SkinSha256.Length != 0
                && !SkinAssetPolicy.BytesEqual(profile.Appearance.SkinSha256, hash))
            {
                Warn("本机皮肤 \"" + skinName + "\" 的文件哈希 " + SkinAssetPolicy.HashHex(hash) + " 与资料里的 " + SkinAssetPolicy.HashHex(profile.Appearance.SkinSha256) + " 不一致 → 以本机文件为准显式重发（不静默沿用旧哈希）");
            }

            Info("已读取本机自定义皮肤资源：\"" + skinName + "\" · " + width + "x" + height + " · " + data.Length + "B · " + SkinAssetPolicy.HashHex(hash));
            return record;
        }

        private bool BuildChangedProfile(PlayerProfileSnapshot? current, PlayerSkinChangeRequest request,
            out PlayerProfileSnapshot? next, out PlayerSkinAssetRecord? record, out string? reason)
        {
            next = null;
            record = null;
            reason = null;
            // A profile without a name cannot be extended, so it fails here before any asset work.
            if (current == null || !current.HasName)
            {
                reason = "本机没有可用的角色资料";
                return false;
            }

            string skinName = (request.SkinName ?? string.Empty).Trim();
            if (!SkinAssetPolicy.TryValidateSkinName(skinName, true, out reason))
            {
                return false;
            }

            if (SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                if (!request.HasCustomAsset)
                {
                    reason = "自定义皮肤 \"" + skinName + "\" 没有资源字节（屏幕应从本机皮肤库读取）";
                    return false;
                }
                if (!SkinAssetPolicy.TryValidateAssetData(request.SkinAsset, out reason))
                {
                    return false;
                }
                // m_skin and m_records are non-null here because ApplyLocalSkinChange checks both
                // before calling this private method.
                if (!m_skin!.TryDecodeAssetData(request.SkinAsset, out _, out _, out reason))
                {
                    return false;
                }
                byte[] hash = SkinAssetPolicy.Sha256(request.SkinAsset);
                record = new PlayerSkinAssetRecord
                {
                    SkinName = skinName,
                    Sex = request.Sex,
                    Sha256 = hash,
                    Data = (byte[])request.SkinAsset.Clone(),
                };
            }
            else if (!m_records!.IsKnownBuiltInSkin(skinName, out reason))
            {
                return false;
            }

            // A blank requested name keeps the current one; any other name is trimmed.
            string name = string.IsNullOrWhiteSpace(request.Name) ? current.Name : request.Name.Trim();
            next = new PlayerProfileSnapshot
            {
                Name = name,
                Appearance = new PlayerAppearance
                {
                    Sex = request.Sex,
                    SkinName = skinName,
                    SkinSha256 = record != null ? (byte[])record.Sha256.Clone() : Array.Empty<byte>(),
                    Clothes = PlayerAppearance.CloneClothes(current.Appearance?.Clothes),
                },
            };
            return true;
        }

        private static PlayerSkinAssetRecord BuiltInRecord(PlayerProfileSnapshot? profile)
        {
            // An empty hash and empty data mark the record as a built-in skin for the apply calls.
            return new PlayerSkinAssetRecord
            {
                SkinName = profile?.Appearance?.SkinName ?? string.Empty,
                Sex = profile?.Appearance?.Sex ?? default,
                Sha256 = Array.Empty<byte>(),
                Data = Array.Empty<byte>(),
            };
        }

        // ------------------------------ 发送 ------------------------------

        private bool SendSkinChangeToHost(PlayerSkinAssetRecord? record, PlayerProfileSnapshot? profile, bool asChange, out string? reason)
        {
            // Overload for slot 0, used by TickClient and the MISSING retry path.
            return SendSkinChangeToHost(record, profile, asChange, 0, out reason);
        }

        private bool SendSkinChangeToHost(PlayerSkinAssetRecord? record, PlayerProfileSnapshot? profile, bool asChange, int slot, out string? reason)
        {
            reason = null;
            if (!PlayerEditSync.TryValidateSlot(slot, out reason))
            {
                return false;
            }

            if (m_messages == null)
            {
                reason = "没有消息注册表";
                return false;
            }

            // The chunks go first and the PENDING notice second. If the host handles the notice
            // before the upload is complete, HandleHostSkinChanged waits for the upload path
            // instead of rejecting.
            if (record != null && !SendUpload(record, slot, out reason))
            {
                return false;
            }

            if (asChange)
            {
                // Target 0 is the destination for client-to-host messages here and in SendUpload.
                var message = ChangedMessage(0, LocalIdentity(), profile, record, Protocol.SkinChangeStatus.Pending, record != null, false, null, slot);
                if (!Send(0, message))
                {
                    reason = "皮肤变化通知发送失败（通道不可用 / 队列满）";
                    m_counters.OnChangeFailed(reason);
                    return false;
                }
            }
            return true;
        }

        private bool SendUpload(PlayerSkinAssetRecord record, out string? reason)
        {
            return SendUpload(record, 0, out reason);
        }

        private bool SendUpload(PlayerSkinAssetRecord record, int slot, out string? reason)
        {
            reason = null;
            if (m_skin == null || m_messages == null)
            {
                reason = "皮肤端口 / 消息层不可用";
                return false;
            }

            if (!PlayerEditSync.TryValidateSlot(slot, out reason))
            {
                return false;
            }

            // Chunks carry owner 0; HandleUpload accepts owner 0 and uses the sender's connection
            // id as the owner.
            var check = Net.SkinAssetCodec.TryEncode(record.SkinName, record.Sex, record.Data, 0, LocalIdentity(), NextTransferId(), out var chunks, out var hash);
            if (!check.Ok)
            {
                CountReject(check.Kind, check.Reason, check.Kind == SkinAssetRejectReason.Oversize);
                reason = check.Reason;
                return false;
            }

            // The encoder's hash must equal the cached record's hash, so the bytes sent are the
            // ones the record describes.
            if (!SkinAssetPolicy.BytesEqual(hash, record.Sha256))
            {
                CountReject(SkinAssetRejectReason.HashMismatch, "编码后的哈希与缓存记录不一致", false);
                reason = "编码后的哈希与缓存记录不一致";
                return false;
            }

            for (int i = 0; i < chunks.Count; i++)
            {
                // The slot is written into each chunk after encoding.
                chunks[i].Slot = (uint)slot;
                // The first chunk that fails ends the upload; chunks already sent stay in the
                // host's assembler until it expires them.
                if (!Send(0, chunks[i]))
                {
                    reason = "第 " + i + "/" + chunks.Count + " 片发送失败（通道不可用 / 队列满）";
                    m_counters.OnSendFailed(reason);
                    return false;
                }
            }

            m_counters.OnSent();
            Info("已上传自定义皮肤资源：\"" + record.SkinName + "\" · 槽位 " + slot + " · " + record.Data.Length + "B · " + chunks.Count + " 片 · " + SkinAssetPolicy.HashHex(record.Sha256));
            return true;
        }

        private bool BroadcastAsset(PlayerSkinAssetRecord record, int excludeClientId, int ownerClientId, string identity, bool isHost, out string? reason)
        {
            return BroadcastAsset(record, excludeClientId, ownerClientId, identity, isHost, 0, out reason);
        }

        private bool BroadcastAsset(PlayerSkinAssetRecord record, int excludeClientId, int ownerClientId, string identity, bool isHost, int ownerSlot, out string? reason)
        {
            // Chunks are sent first; notices go out only if forwarding succeeded, and they tell
            // every peer except the excluded one that the asset exists.
            if (!ForwardAssetChunks(excludeClientId, record, ownerClientId, identity, ownerSlot, out reason))
            {
                return false;
            }
            NotifyChangedExcept(excludeClientId, ownerClientId, identity, record, isHost, Protocol.SkinChangeStatus.Accepted, true, ownerSlot);
            return true;
        }

        private bool ForwardAssetChunks(int excludeClientId, PlayerSkinAssetRecord? record, int ownerClientId, string identity, int ownerSlot, out string? reason)
        {
            reason = null;
            if (record == null || !record.HasData)
            {
                reason = "没有资源可转发";
                return false;
            }

            if (m_broadcast == null)
            {
                reason = "没有广播端口（IPeerBroadcastPort）→ 无法把资源转发给其他客户端";
                return false;
            }

            if (!PlayerEditSync.TryValidateSlot(ownerSlot, out reason))
            {
                return false;
            }

            // Owner id and identity are embedded in every chunk, so receivers key the skin to the
            // right player.
            var check = Net.SkinAssetCodec.TryEncode(record.SkinName, record.Sex, record.Data, ownerClientId, identity, NextTransferId(), out var chunks, out var hash);
            if (!check.Ok)
            {
                CountReject(check.Kind, check.Reason, check.Kind == SkinAssetRejectReason.Oversize);
                reason = check.Reason;
                return false;
            }

            if (!SkinAssetPolicy.BytesEqual(hash, record.Sha256))
            {
                CountReject(SkinAssetRejectReason.HashMismatch, "编码后的哈希与缓存记录不一致", false);
                reason = "编码后的哈希与缓存记录不一致";
                return false;
            }

            if (excludeClientId >= 0)
            {
                m_counters.OnForwardExcludedOrigin();
            }

            // The expected number of targets comes from m_peers; the broadcast port reports how
            // many peers each chunk was actually queued for.
            int expected = ExpectedForwardTargets(excludeClientId);
            int enqueued = 0;
            int previous = -1;
            // A chunk that reaches nobody is counted as a failure, but the loop continues. Queue
            // counts that differ from the previous chunk are counted too. Example: 2 eligible
            // peers and 3 chunks queued to 2 each give enqueued 6.
            for (int i = 0; i < chunks.Count; i++)
            {
                chunks[i].Slot = (uint)ownerSlot;
                int count = m_broadcast.BroadcastToPlayersExcept(excludeClientId, Protocol.MessageType.PlayerSkinAsset, chunks[i].ToByteArray());
                enqueued += count;
                if (count <= 0 && expected > 0)
                {
                    reason = "第 " + i + "/" + chunks.Count + " 片没有入队到任何玩家端（期望 " + expected + " 端）";
                    m_counters.OnSendFailed("皮肤转发：" + reason);
                }
                else
                {
                    if (previous >= 0 && count != previous)
                    {
                        m_counters.OnSendFailed("皮肤转发分片入队端数不一致：第 " + i + " 片 " + count + " ≠ 上一片 " + previous);
                    }
                    previous = count;
                }
            }

            m_counters.OnAssetForwarded(enqueued);
            if (enqueued > 0)
            {
                m_counters.OnSent();
            }

            // With no eligible peers, returning true is correct: the skin lives in the record and
            // OnClientJoined backfills later joiners.
            if (enqueued <= 0)
            {
                if (expected <= 0)
                {
                    Info("皮肤资源暂无可转发的玩家端（\"" + record.SkinName + "\"）；资源已落库，新客户端加入时会从角色记录补发");
                    return true;
                }
                reason = "没有任何玩家端收到皮肤资源分片";
                return false;
            }

            Info("已转发自定义皮肤资源：" + (excludeClientId >= 0 ? "跳过发起者 clientId=" + excludeClientId : "主机自己的皮肤，发给所有玩家端") + " · \"" + record.SkinName + "\" · " + chunks.Count + " 片 · 入队 " + enqueued + " 次");
            return true;
        }

        private int ExpectedForwardTargets(int excludeClientId)
        {
            // An exclude id of -1 matches no key, so every peer is counted.
            int count = 0;
            foreach (int clientId in m_peers.Keys)
            {
                if (clientId != excludeClientId)
                {
                    count++;
                }
            }
            return count;
        }

        private void NotifyChangedExcept(int excludeClientId, int ownerClientId, string identity, PlayerSkinAssetRecord? record, bool isHost, Protocol.SkinChangeStatus status, bool hasAsset, int ownerSlot)
        {
            // Iterates over a copy of the keys. The notice carries no profile, so its name, sex
            // and hash come from the record.
            foreach (int clientId in new List<int>(m_peers.Keys))
            {
                if (clientId != excludeClientId)
                {
                    SendChanged(clientId, ownerClientId, identity, null, record, status, hasAsset, isHost, null, ownerSlot);
                }
            }
        }

        private void BroadcastMissing(int ownerClientId, string identity, PlayerProfileSnapshot? profile, bool isHost, string reason)
        {
            BroadcastMissing(ownerClientId, identity, profile, isHost, reason, 0);
        }

        private void BroadcastMissing(int ownerClientId, string identity, PlayerProfileSnapshot? profile, bool isHost, string reason, int ownerSlot)
        {
            // Unlike NotifyChangedExcept, this reaches every peer, including the skin's owner.
            foreach (int clientId in new List<int>(m_peers.Keys))
            {
                SendChanged(clientId, ownerClientId, identity, profile, null, Protocol.SkinChangeStatus.Missing, false, isHost, reason, ownerSlot);
            }
        }

        private void BroadcastChanged(int ownerClientId, string identity, PlayerProfileSnapshot? profile, PlayerSkinAssetRecord? record, bool isHost, Protocol.SkinChangeStatus status, bool hasAsset)
        {
            BroadcastChanged(ownerClientId, identity, profile, record, isHost, status, hasAsset, 0);
        }

        private void BroadcastChanged(int ownerClientId, string identity, PlayerProfileSnapshot? profile, PlayerSkinAssetRecord? record, bool isHost, Protocol.SkinChangeStatus status, bool hasAsset, int ownerSlot)
        {
            foreach (int clientId in new List<int>(m_peers.Keys))
            {
                SendChanged(clientId, ownerClientId, identity, profile, record, status, hasAsset, isHost, null, ownerSlot);
            }
        }

        private void SendChanged(int targetClientId, int ownerClientId, string identity, PlayerProfileSnapshot? profile, PlayerSkinAssetRecord? record, Protocol.SkinChangeStatus status, bool hasAsset, bool isHost, string? reason = null)
        {
            SendChanged(targetClientId, ownerClientId, identity, profile, record, status, hasAsset, isHost, reason, 0);
        }

        private void SendChanged(int targetClientId, int ownerClientId, string identity, PlayerProfileSnapshot? profile, PlayerSkinAssetRecord? record, Protocol.SkinChangeStatus status, bool hasAsset, bool isHost, string? reason, int slot)
        {
            // Targets of 0 or less are skipped, so the host (owner 0) never sends notices to
            // itself.
            if (m_messages == null || targetClientId <= 0)
            {
                return;
            }

            var message = ChangedMessage(ownerClientId, identity, profile, record, status, hasAsset, isHost, reason, slot);
            if (Send(targetClientId, message))
            {
                return;
            }

            m_counters.OnSendFailed("skin-changed -> clientId=" + targetClientId);
            Warn("皮肤变化通知发给 clientId=" + targetClientId + " 失败（通道不可用）");
        }

        private static Protocol.PlayerSkinChanged ChangedMessage(int ownerClientId, string? identity, PlayerProfileSnapshot? profile, PlayerSkinAssetRecord? record, Protocol.SkinChangeStatus status, bool hasAsset, bool isHost, string? reason = null, int slot = 0)
        {
            // Record fields take priority over profile fields for the name, sex and hash. The sex
            // enum is sent as PlayerClass, and receivers read 1 as Female.
            var message = new Protocol.PlayerSkinChanged
            {
                ClientId = ownerClientId,
                Identity = identity ?? string.Empty,
                SkinName = record?.SkinName ?? profile?.Appearance?.SkinName ?? string.Empty,
                PlayerClass = (byte)(record != null ? record.Sex : profile?.Appearance?.Sex ?? default),
                Status = (uint)status,
                HasAsset = hasAsset,
                IsHost = isHost,
                Reason = reason ?? string.Empty,
                Slot = (uint)slot,
            };

            // Sha256 is set only when a non-empty hash exists, so built-in notices carry no hash
            // field.
            byte[]? hash = record?.Sha256 ?? profile?.Appearance?.SkinSha256;
            if (hash != null && hash.Length != 0)
            {
                message.Sha256 = ByteString.CopyFrom(hash);
            }
            return message;
        }

        private bool Send<T>(int targetClientId, T message) where T : class, IMessage<T>
        {
            // Returns false when the registry is gone, which callers count as a send failure.
            return m_messages != null && m_messages.Sender.Send(targetClientId, message);
        }

        /// <summary>
        /// Acks go straight through the transport's TrySendTo rather than the message registry,
        /// always with HasAsset false. Each failure for a target, status and slot is logged once.
        /// </summary>
        private bool SendAck(int targetClientId, int ownerClientId, string identity, PlayerSkinAssetRecord record, Protocol.SkinChangeStatus status, string? reason, int slot, bool isHost = false)
        {
            if (targetClientId <= 0)
            {
                m_counters.OnAckFailure("回执没有目标连接（clientId=" + targetClientId + "）");
                return false;
            }

            if (m_transport == null)
            {
                m_counters.OnAckFailure("没有传输端口 → 回执发不到 clientId=" + targetClientId);
                return false;
            }

            var message = ChangedMessage(ownerClientId, identity, null, record, status, false, isHost, reason, slot);
            byte[] payload = message.ToByteArray();
            if (m_transport.TrySendTo(targetClientId, Protocol.MessageType.PlayerSkinChanged, payload))
            {
                m_counters.OnAckSent();
                return true;
            }

            string failure = "回执发送失败（通道不可用 / 背压）：clientId=" + targetClientId + " · status=" + status + " · \"" + message.SkinName + "\"";
            m_counters.OnAckFailure(failure);
            ErrorOnce("skin-ack:" + targetClientId + ":" + status + ":" + message.Slot, failure);
            return false;
        }

        private static string AcceptedUploadKey(int clientId, int slot, byte[] hash)
        {
            // Example key: client 3, slot 0 gives "3:0:" followed by the hex hash.
            return clientId + ":" + slot + ":" + SkinAssetPolicy.HashHex(hash);
        }

        private void ExpireAcceptedUploads()
        {
            if (m_acceptedUploads.Count == 0)
            {
                return;
            }

            // Expired keys are collected first and removed afterwards, because removing entries
            // while enumerating the dictionary would throw.
            long now = NowMs();
            List<string>? expired = null;
            foreach (var pair in m_acceptedUploads)
            {
                if (now - pair.Value > AcceptedUploadDedupeMs)
                {
                    expired ??= new List<string>();
                    expired.Add(pair.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            for (int i = 0; i < expired.Count; i++)
            {
                m_acceptedUploads.Remove(expired[i]);
            }
        }

        private void CountReject(SkinAssetRejectReason kind, string reason, bool tooLarge = false)
        {
            // Each rejection is counted by kind, and when tooLarge is true it is also counted as
            // too large.
            m_counters.OnRejected(kind, reason);
            if (tooLarge)
            {
                m_counters.OnTooLarge(reason);
            }
        }

        private int NextTransferId()
        {
            // Transfer ids wrap back to 1 after 1000000 and never reach 0 or below. Example: after
            // 1000000 the next call increments to 1000001, which is out of range, so it returns 1.
            m_transferCounter++;
            if (m_transferCounter <= 0 || m_transferCounter > 1000000)
            {
                m_transferCounter = 1;
            }
            return m_transferCounter;
        }

        private string LocalIdentity()
        {
            // The first non-empty identity is cached until Detach; a null identity from the port
            // is stored as empty and looked up again next time.
            if (m_localIdentity.Length > 0)
            {
                return m_localIdentity;
            }

            if (m_records != null && m_records.TryGetLocalIdentity(out var identity, out _))
            {
                m_localIdentity = identity ?? string.Empty;
            }
            return m_localIdentity;
        }

        // ------------------------------ 接收 ------------------------------

        private void OnPlayerSkinAssetMessage(Net.MessageContext context, Protocol.PlayerSkinAsset message)
        {
            // SkinAssetCodec.TryRead extracts every chunk field. If it fails, the rejection is
            // counted and logged but no ack is sent, because the target is -1.
            var check = Net.SkinAssetCodec.TryRead(message, out var owner, out var transferId, out var skinName, out var identity,
                out var sex, out var sha256, out var rawLength, out var compression, out var chunkIndex, out var chunkCount, out var data);
            if (!check.Ok)
            {
                Reject(-1, check.Kind, check.Reason, context.ClientId, false, false, null, null, null, 0);
                return;
            }

            int slot = (int)message.Slot;
            if (!PlayerEditSync.TryValidateSlot(slot, out var slotReason))
            {
                // An invalid slot is rejected with an ack to the sender that uses slot 0.
                Reject(context.ClientId, SkinAssetRejectReason.Malformed, "皮肤资源的槽位非法：" + slotReason, context.ClientId, IsHostingNow, false, skinName, sha256, identity, 0);
                return;
            }

            // The live host flag decides whether the chunk is an upload to assemble or a forwarded
            // skin to download.
            if (IsHostingNow)
            {
                HandleUpload(context.ClientId, owner, transferId, skinName, identity, sex, sha256, rawLength, compression, chunkIndex, chunkCount, data, slot);
                return;
            }

            HandleDownload(owner, transferId, skinName, identity, sex, sha256, rawLength, compression, chunkIndex, chunkCount, data, slot);
        }

        private void HandleUpload(int senderClientId, int claimedOwner, int transferId, string skinName, string identity, PlayerSex sex, byte[] sha256, int rawLength, int compression, int chunkIndex, int chunkCount, byte[] data, int slot)
        {
            // Checks run in order: a real sender, a joined peer, an owner that is 0 or the sender,
            // and an identity that matches the join. Each failure sends a REJECTED ack to the
            // sender.
            if (senderClientId <= 0)
            {
                Reject(senderClientId, SkinAssetRejectReason.UnknownClient, "主机收到的上传没有来源连接", senderClientId, true, false, skinName, sha256, null, slot);
                return;
            }

            if (!m_peers.TryGetValue(senderClientId, out var peer))
            {
                Reject(senderClientId, SkinAssetRejectReason.UnknownClient, "clientId=" + senderClientId + " 还没有完成加入（不能上传皮肤资源）", senderClientId, true, false, skinName, sha256, null, slot);
                return;
            }

            if (claimedOwner != 0 && claimedOwner != senderClientId)
            {
                Reject(senderClientId, SkinAssetRejectReason.NotAllowed, "clientId=" + senderClientId + " 冒领 owner=" + claimedOwner, senderClientId, true, false, skinName, sha256, peer.Identity, slot);
                return;
            }

            // The host-side peer identity from the join handshake wins; a peer that joined with an
            // empty one may not name an identity in the chunk (that would be another player's record).
            string ownerIdentity = peer.Identity;
            if (ownerIdentity.Length == 0 && identity.Length > 0)
            {
                Reject(senderClientId, SkinAssetRejectReason.NotAllowed, "clientId=" + senderClientId + " 以空身份加入却冒领上传身份", senderClientId, true, false, skinName, sha256, ownerIdentity, slot);
                return;
            }

            // The key includes the slot and the sender's transfer id, so parallel uploads from one
            // client stay apart.
            string transferKey = senderClientId + ":" + slot + ":" + transferId;
            if (!m_uploads.TryGetValue(transferKey, out var assembler))
            {
                // A new transfer is refused when the sender already has 16 open.
                if (CountUploads(senderClientId) >= 16)
                {
                    Reject(senderClientId, SkinAssetRejectReason.Oversize, "clientId=" + senderClientId + " 的并发传输超过 16", senderClientId, true, false, skinName, sha256, ownerIdentity, slot);
                    return;
                }
                assembler = new SkinAssetAssembler();
                m_uploads[transferKey] = assembler;
            }

            long now = NowMs();
            // The assembler is given the peer's join identity, not the chunk's. It returns null
            // until the last chunk arrives and then returns the joined bytes.
            var check = assembler.TryAccept(senderClientId, transferId, skinName, ownerIdentity, sex, sha256, rawLength, compression, chunkIndex, chunkCount, data, now, out var assembled);
            if (!check.Ok)
            {
                // Any bad chunk discards the whole transfer; the sender must start over with a new
                // transfer id.
                m_uploads.Remove(transferKey);
                Reject(senderClientId, check.Kind, check.Reason, senderClientId, true, check.Kind == SkinAssetRejectReason.Oversize, skinName, sha256, ownerIdentity, slot);
                return;
            }

            if (assembled == null)
            {
                return;
            }

            m_uploads.Remove(transferKey);
            m_counters.OnReceived();

            if (m_skin == null || m_records == null)
            {
                Reject(senderClientId, SkinAssetRejectReason.StoreFailed, "皮肤端口 / 角色记录端口不可用", senderClientId, true, false, skinName, sha256, ownerIdentity, slot);
                return;
            }

            if (!m_skin.TryDecodeAssetData(assembled, out _, out _, out var decodeReason))
            {
                Reject(senderClientId, SkinAssetRejectReason.Malformed, "引擎无法解码这份皮肤：" + decodeReason, senderClientId, true, false, skinName, sha256, ownerIdentity, slot);
                return;
            }

            // The hash is computed again from the assembled bytes rather than trusted from the
            // chunks.
            byte[] hash = SkinAssetPolicy.Sha256(assembled);
            var record = new PlayerSkinAssetRecord { SkinName = skinName, Sex = sex, Sha256 = hash, Data = assembled };
            // deduped reports that the cache already held this hash, which decides whether the
            // chunks are forwarded below.
            if (!m_skin.StoreAsset(record, SkinAssetOrigin.HostRecord, out var deduped, out var storeReason))
            {
                Reject(senderClientId, SkinAssetRejectReason.HashMismatch, storeReason, senderClientId, true, false, skinName, hash, ownerIdentity, slot);
                return;
            }

            // The record write must succeed before the appearance update and the avatar apply; if
            // it fails, the upload is rejected.
            if (!m_records.StoreRecordSkin(ownerIdentity, peer.Name, senderClientId, record, slot, out var recordReason))
            {
                Reject(senderClientId, SkinAssetRejectReason.StoreFailed, "写角色记录失败（槽位 " + slot + "）：" + recordReason, senderClientId, true, false, skinName, hash, ownerIdentity, slot);
                return;
            }

            m_records.UpdateSkinAppearance(senderClientId, ownerIdentity, peer.Name, record, slot);

            var key = new PlayerKey(senderClientId, slot);
            // A failed avatar apply is only a warning, because the skin is already in the record.
            if (m_skin.TryApplyAvatarSkin(key, record, true, out var placeholder, out var applyReason))
            {
                m_counters.OnApplied();
                if (placeholder)
                {
                    m_counters.OnPlaceholderShown();
                }
            }
            else
            {
                Warn("把皮肤资源应用到玩家键 " + key + " 的化身失败（" + applyReason + "）；资源已存进角色记录，化身建好后会再应用");
            }

            m_counters.OnUploadAccepted();
            // Recording the acceptance lets the PENDING notice that follows be answered without a
            // second ack.
            m_acceptedUploads[AcceptedUploadKey(senderClientId, slot, hash)] = NowMs();

            // A duplicate hash is not forwarded again. The sender gets an ack and the other peers
            // get a notice only.
            if (deduped)
            {
                m_counters.OnDeduped();
                SendAck(senderClientId, senderClientId, ownerIdentity, record, Protocol.SkinChangeStatus.Accepted, null, slot, false);
                NotifyChangedExcept(senderClientId, senderClientId, ownerIdentity, record, false, Protocol.SkinChangeStatus.Accepted, true, slot);
                Info("收到重复的皮肤资源（同一哈希）→ 不重传资源：只给发起者 accepted 回执 + 给其他玩家端一条变化通知 \"" + skinName + "\" · " + SkinAssetPolicy.HashHex(hash));
                return;
            }

            // A forwarding failure is logged but does not undo the acceptance; the notices and the
            // ack still go out.
            if (!ForwardAssetChunks(senderClientId, record, senderClientId, ownerIdentity, slot, out var forwardReason))
            {
                ErrorOnce("upload-forward:" + senderClientId + ":" + slot + ":" + SkinAssetPolicy.HashHex(hash),
                    "已接受并落库 clientId=" + senderClientId + " 的皮肤资源，但转发给其他客户端失败：" + forwardReason + "（已计数；资源在角色记录里，新客户端加入时会补发）");
            }

            NotifyChangedExcept(senderClientId, senderClientId, ownerIdentity, record, false, Protocol.SkinChangeStatus.Accepted, true, slot);
            SendAck(senderClientId, senderClientId, ownerIdentity, record, Protocol.SkinChangeStatus.Accepted, null, slot, false);
            Info("主机接受客户端自定义皮肤：玩家键 " + key + " · \"" + skinName + "\" · " + assembled.Length + "B · " + SkinAssetPolicy.HashHex(hash)
                 + " → 已写世界角色记录；资源只转发给其他客户端，发起者只收回执");
        }

        private void HandleDownload(int ownerClientId, int transferId, string skinName, string identity, PlayerSex sex, byte[] sha256, int rawLength, int compression, int chunkIndex, int chunkCount, byte[] data, int slot)
        {
            // A negative owner cannot be keyed; owner 0 (the host) is allowed.
            if (ownerClientId < 0)
            {
                Reject(-1, SkinAssetRejectReason.Malformed, "广播的 owner clientId 非法", -1, false, false, null, null, null, 0);
                return;
            }

            string transferKey = ownerClientId + ":" + slot + ":" + transferId;
            if (!m_downloads.TryGetValue(transferKey, out var assembler))
            {
                // The limit of 16 applies to all open downloads together, whatever their owner.
                if (m_downloads.Count >= 16)
                {
                    Reject(-1, SkinAssetRejectReason.Oversize, "客户端并发传输过多", -1, false, false, null, null, null, 0);
                    return;
                }
                assembler = new SkinAssetAssembler();
                m_downloads[transferKey] = assembler;
            }

            // Unlike the host side, the identity given to the assembler is the one named in the
            // chunk.
            var check = assembler.TryAccept(ownerClientId, transferId, skinName, identity, sex, sha256, rawLength, compression, chunkIndex, chunkCount, data, NowMs(), out var assembled);
            if (!check.Ok)
            {
                m_downloads.Remove(transferKey);
                Reject(-1, check.Kind, check.Reason, -1, false, check.Kind == SkinAssetRejectReason.Oversize, null, null, null, 0);
                return;
            }

            if (assembled == null)
            {
                return;
            }

            m_downloads.Remove(transferKey);
            m_counters.OnReceived();

            if (m_skin == null)
            {
                Reject(-1, SkinAssetRejectReason.StoreFailed, "没有皮肤端口", -1, false, false, null, null, null, 0);
                return;
            }

            if (!m_skin.TryDecodeAssetData(assembled, out _, out _, out var decodeReason))
            {
                Reject(-1, SkinAssetRejectReason.Malformed, "收到的皮肤无法解码：" + decodeReason, -1, false, false, null, null, null, 0);
                return;
            }

            // The hash is computed again from the received bytes before the skin is cached as a
            // Replica.
            byte[] hash = SkinAssetPolicy.Sha256(assembled);
            var record = new PlayerSkinAssetRecord { SkinName = skinName, Sex = sex, Sha256 = hash, Data = assembled };
            if (!m_skin.StoreAsset(record, SkinAssetOrigin.Replica, out var deduped, out var storeReason))
            {
                Reject(-1, SkinAssetRejectReason.HashMismatch, storeReason, -1, false, false, null, null, null, 0);
                return;
            }

            if (deduped)
            {
                m_counters.OnDeduped();
            }

            var key = new PlayerKey(ownerClientId, slot);
            // A skin owned by the local client id is the host sending this player's own skin back
            // (backfill or repair). Its hash stops TickClient's repair resend, and it is applied
            // to the local slot instead of an avatar.
            bool isSelf = ownerClientId == m_localClientId;
            if (isSelf)
            {
                m_receivedSelfHashes.Add(hash != null ? SkinAssetPolicy.HashHex(hash) : string.Empty);
                if (m_skin.TryApplyLocalSkin(slot, record, true, out var placeholder, out var applyReason))
                {
                    m_counters.OnApplied();
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                else
                {
                    Warn("应用收到的主人皮肤失败（槽位 " + slot + "）：" + applyReason);
                }
            }
            else
            {
                if (m_skin.TryApplyAvatarSkin(key, record, true, out var placeholder, out var applyReason))
                {
                    m_counters.OnApplied();
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                else
                {
                    // A failed avatar apply is logged as info, since the skin stays cached for
                    // when the avatar exists.
                    Info("收到玩家键 " + key + " 的皮肤资源，但化身还没建好（" + applyReason + "）→ 已缓存，化身建好后自动应用");
                }
            }

            Info("已接收自定义皮肤资源：owner=" + key + " · \"" + skinName + "\" · " + assembled.Length + "B · " + SkinAssetPolicy.HashHex(hash));
        }

        private void OnPlayerSkinChangedMessage(Net.MessageContext context, Protocol.PlayerSkinChanged message)
        {
            if (message == null)
            {
                ErrorOnce("skin-changed-null", "收到空皮肤变化通知 → 丢弃");
                return;
            }

            if (IsHostingNow)
            {
                HandleHostSkinChanged(context.ClientId, message);
                return;
            }

            HandleClientSkinChanged(message);
        }

        private void HandleHostSkinChanged(int senderClientId, Protocol.PlayerSkinChanged message)
        {
            // The host accepts only PENDING notices, which carry status 0.
            if (message.Status != 0u)
            {
                ErrorOnce("skin-changed-host-status:" + message.Status, "主机收到非 PENDING 的皮肤变化通知（status=" + message.Status + "）→ 忽略");
                return;
            }

            // The notice must come from a joined peer and may name only itself, or 0, as owner.
            if (senderClientId <= 0 || !m_peers.TryGetValue(senderClientId, out var peer))
            {
                Reject(senderClientId, SkinAssetRejectReason.UnknownClient, "皮肤变化通知来源 clientId=" + senderClientId + " 未加入", senderClientId, false, false, null, null, null, 0);
                return;
            }

            if (message.ClientId != 0 && message.ClientId != senderClientId)
            {
                Reject(senderClientId, SkinAssetRejectReason.NotAllowed, "皮肤变化通知冒领 clientId=" + message.ClientId, senderClientId, false, false, null, null, null, 0);
                return;
            }

            int slot = (int)message.Slot;
            // An invalid slot is rejected with slot 0 in the ack, since the requested slot cannot
            // be used.
            if (!PlayerEditSync.TryValidateSlot(slot, out var slotReason))
            {
                RejectChange(senderClientId, peer, message.SkinName, message, "皮肤变化通知的槽位非法：" + slotReason, SkinAssetRejectReason.Malformed, 0);
                return;
            }

            var key = new PlayerKey(senderClientId, slot);
            string skinName = message.SkinName ?? string.Empty;
            if (!SkinAssetPolicy.TryValidateSkinName(skinName, true, out var nameReason))
            {
                RejectChange(senderClientId, peer, skinName, message, nameReason, SkinAssetRejectReason.InvalidName, slot);
                return;
            }

            string identity = peer.Identity;
            // PlayerClass 1 maps to Female; any other value maps to Male.
            PlayerSex sex = message.PlayerClass == 1u ? PlayerSex.Female : PlayerSex.Male;

            if (SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                // A missing Sha256 becomes an empty array, which IsValidHash rejects.
                byte[] hash = message.Sha256?.Length > 0 ? message.Sha256.ToByteArray() : Array.Empty<byte>();
                if (!SkinAssetPolicy.IsValidHash(hash))
                {
                    RejectChange(senderClientId, peer, skinName, message, "自定义皮肤缺少 32 字节哈希", SkinAssetRejectReason.Malformed, slot);
                    return;
                }

                // The skin counts as held if the cache has bytes with this exact hash. Otherwise
                // the peer's stored record is checked below and cached again if it matches.
                bool held = m_skin.TryGetCachedAsset(hash, skinName, out var asset)
                            && asset != null
                            && asset.HasData
                            && SkinAssetPolicy.BytesEqual(asset.Sha256, hash);
                if (!held
                    && m_records.TryGetRecordSkin(identity, peer.Name, slot, out var stored, out _)
                    && stored != null
                    && stored.HasData
                    && SkinAssetPolicy.BytesEqual(stored.Sha256, hash))
                {
                    m_skin.StoreAsset(stored, SkinAssetOrigin.HostRecord, out _, out _);
                    asset = stored;
                    held = true;
                }

                // Without the bytes the host neither rejects nor sends MISSING; it returns and
                // leaves the answer to HandleUpload.
                if (!held)
                {
                    m_counters.OnChangeWithoutAsset("clientId=" + senderClientId + " 槽位 " + slot + " 的 \"" + skinName + "\" 资源还没到（" + SkinAssetPolicy.HashHex(hash) + "）");
                    ErrorOnce("host-change-no-asset:" + senderClientId + ":" + slot + ":" + SkinAssetPolicy.HashHex(hash),
                        "玩家键 " + key + " 请求换成 \"" + skinName + "\"，但主机此刻没有资源 → 按口径不拒绝、也不发 MISSING；等上传路径接受（上传完成会给发起者回执；若上传已失败，客户端已单独收到 rejected 原因）");
                    return;
                }

                if (!m_records.StoreRecordSkin(identity, peer.Name, senderClientId, asset, slot, out var storeReason))
                {
                    RejectChange(senderClientId, peer, skinName, message, "写角色记录失败（槽位 " + slot + "）：" + storeReason, SkinAssetRejectReason.StoreFailed, slot);
                    return;
                }

                m_records.UpdateSkinAppearance(senderClientId, identity, peer.Name, asset, slot);
                if (m_skin.TryApplyAvatarSkin(key, asset, true, out var placeholder, out var applyReason))
                {
                    m_counters.OnApplied();
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                else
                {
                    Warn("应用玩家键 " + key + " 的新皮肤失败：" + applyReason);
                }

                // If the upload path accepted this exact skin within the dedupe window, it has
                // already sent the ack and the notices.
                string acceptedKey = AcceptedUploadKey(senderClientId, slot, hash);
                if (m_acceptedUploads.TryGetValue(acceptedKey, out var acceptedAt) && NowMs() - acceptedAt <= AcceptedUploadDedupeMs)
                {
                    Info("玩家键 " + key + " 的皮肤变化已由上传路径接受（不重复回执 / 不重复转发）");
                    return;
                }

                // Otherwise the sender is acked and the other peers are notified. No chunks are
                // sent from here, so a receiver without the bytes applies a data-less record.
                SendAck(senderClientId, senderClientId, identity, asset, Protocol.SkinChangeStatus.Accepted, null, slot, false);
                NotifyChangedExcept(senderClientId, senderClientId, identity, asset, false, Protocol.SkinChangeStatus.Accepted, asset.HasData, slot);
                Info("主机接受中途换肤（资源已存在，不重传）：玩家键 " + key + " → \"" + skinName + "\" · " + SkinAssetPolicy.HashHex(asset.Sha256));
                return;
            }

            // Built-in names must be known to the records port.
            if (!m_records.IsKnownBuiltInSkin(skinName, out var builtInReason))
            {
                RejectChange(senderClientId, peer, skinName, message, builtInReason, SkinAssetRejectReason.InvalidName, slot);
                return;
            }

            var builtIn = new PlayerSkinAssetRecord
            {
                SkinName = skinName,
                Sex = sex,
                Sha256 = Array.Empty<byte>(),
                Data = Array.Empty<byte>(),
            };
            if (!m_records.StoreRecordSkin(identity, peer.Name, senderClientId, builtIn, slot, out var builtInStoreReason))
            {
                RejectChange(senderClientId, peer, skinName, message, "写角色记录失败（槽位 " + slot + "）：" + builtInStoreReason, SkinAssetRejectReason.StoreFailed, slot);
                return;
            }

            m_records.UpdateSkinAppearance(senderClientId, identity, peer.Name, builtIn, slot);
            // A non-null reason from the apply call is treated as a failure and logged as info,
            // since the record is already written.
            m_skin.TryApplyAvatarSkin(key, builtIn, false, out _, out var builtInApplyReason);
            if (builtInApplyReason != null)
            {
                Info("应用内置皮肤到玩家键 " + key + " 失败（" + builtInApplyReason + "）；资料已写记录，化身建好后会再应用");
            }

            NotifyChangedExcept(senderClientId, senderClientId, identity, builtIn, false, Protocol.SkinChangeStatus.Accepted, false, slot);
            SendAck(senderClientId, senderClientId, identity, builtIn, Protocol.SkinChangeStatus.Accepted, null, slot, false);
            Info("主机接受中途换内置皮肤：玩家键 " + key + " → \"" + skinName + "\"");
        }

        private void RejectChange(int senderClientId, Peer? peer, string? skinName, Protocol.PlayerSkinChanged? request, string reason, SkinAssetRejectReason kind, int slot = 0)
        {
            // Counts the rejection, sends a REJECTED ack that echoes the requested name, sex and
            // hash, and logs it subject to the 10 s throttle.
            CountReject(kind, reason, kind == SkinAssetRejectReason.Oversize);
            m_counters.OnChangeRejected(reason);
            var record = new PlayerSkinAssetRecord
            {
                SkinName = skinName ?? string.Empty,
                Sex = request != null && request.PlayerClass == 1u ? PlayerSex.Female : PlayerSex.Male,
                Sha256 = request?.Sha256?.Length > 0 ? request.Sha256.ToByteArray() : Array.Empty<byte>(),
                Data = Array.Empty<byte>(),
            };
            SendAck(senderClientId, senderClientId, peer?.Identity ?? string.Empty, record, Protocol.SkinChangeStatus.Rejected, reason, slot, false);
            LogReject(kind, "clientId=" + senderClientId + " 换肤 \"" + skinName + "\" 被拒：" + reason, senderClientId);
        }

        private void HandleClientSkinChanged(Protocol.PlayerSkinChanged message)
        {
            int ownerClientId = message.ClientId;
            var status = (Protocol.SkinChangeStatus)message.Status;
            string skinName = message.SkinName ?? string.Empty;
            // A client never accepts PENDING, which only flows from client to host.
            if (message.Status == 0u)
            {
                ErrorOnce("skin-changed-client-pending", "客户端收到 PENDING 皮肤变化通知（方向错误）→ 忽略");
                return;
            }

            int slot = (int)message.Slot;
            if (!PlayerEditSync.TryValidateSlot(slot, out var slotReason))
            {
                ErrorOnce("skin-changed-client-slot:" + ownerClientId + ":" + slot, "客户端收到槽位非法的皮肤变化通知（" + slotReason + "）→ 丢弃（不夹紧）");
                return;
            }

            var key = new PlayerKey(ownerClientId, slot);
            var sex = message.PlayerClass == 1u ? PlayerSex.Female : PlayerSex.Male;
            PlayerSkinAssetRecord record;
            // For custom names the hash from the notice is kept in a data-less record; the bytes
            // must come from the cache.
            if (SkinAssetPolicy.IsCustomSkinName(skinName))
            {
                byte[] hash = message.Sha256?.Length > 0 ? message.Sha256.ToByteArray() : Array.Empty<byte>();
                record = new PlayerSkinAssetRecord { SkinName = skinName, Sex = sex, Sha256 = hash, Data = Array.Empty<byte>() };
            }
            else
            {
                record = new PlayerSkinAssetRecord { SkinName = skinName, Sex = sex, Sha256 = Array.Empty<byte>(), Data = Array.Empty<byte>() };
            }

            // A notice about the local client id is an ack for this player's own request; any
            // other owner describes a remote avatar.
            bool isSelf = ownerClientId == m_localClientId;

            if (status == Protocol.SkinChangeStatus.Accepted)
            {
                if (isSelf)
                {
                    // For slot 0, an accept becomes the new confirmed state: the hash, the stored
                    // profile and the fallback profile are updated, and the pending hash is
                    // cleared.
                    if (slot == 0)
                    {
                        m_confirmedHash = record.HasHash ? record.HashHex : string.Empty;
                        if (m_profileStore?.Profile != null)
                        {
                            var profile = m_profileStore.Profile;
                            profile.Appearance.SkinName = skinName;
                            profile.Appearance.SkinSha256 = record.Sha256 != null ? (byte[])record.Sha256.Clone() : Array.Empty<byte>();
                            m_profileStore.Set(profile, "host-accepted-skin");
                            m_confirmedProfile = profile.Clone();
                        }
                        m_pendingChangeHash = string.Empty;
                    }
                    Info("主机已接受本机皮肤变化（槽位 " + slot + "）：\"" + skinName + "\" · " + (record.HasHash ? SkinAssetPolicy.HashHex(record.Sha256) : "内置皮肤"));
                    return;
                }

                if (m_skin == null)
                {
                    return;
                }

                // A cached copy with a matching hash is applied with its bytes.
                if (record.HasHash
                    && m_skin.TryGetCachedAsset(record.Sha256, skinName, out var cached)
                    && cached.HasData
                    && SkinAssetPolicy.BytesEqual(cached.Sha256, record.Sha256))
                {
                    if (m_skin.TryApplyAvatarSkin(key, cached, true, out var placeholder, out var applyReason))
                    {
                        m_counters.OnApplied();
                        if (placeholder)
                        {
                            m_counters.OnPlaceholderShown();
                        }
                    }
                    else
                    {
                        Info("应用玩家键 " + key + " 的新皮肤失败（" + applyReason + "）；资源已缓存");
                    }
                }
                else
                {
                    // Without cached bytes, the data-less record is applied; the placeholder flag
                    // from the skin port is what gets counted.
                    m_skin.TryApplyAvatarSkin(key, record, true, out var placeholder, out _);
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                return;
            }

            if (status == Protocol.SkinChangeStatus.Rejected)
            {
                string reason = message.Reason ?? string.Empty;
                if (isSelf)
                {
                    m_counters.OnChangeRejected(reason);
                    ErrorOnce("skin-change-rejected:" + key,
                        "主机拒绝了本机槽位 " + slot + " 的换肤（\"" + skinName + "\"）：" + reason
                        + (slot == 0 ? " → 回退到主机确认过的资料（不假装成功）" : "（非 0 槽位不回退本机槽位 0）"));
                    // Only slot 0 falls back to the confirmed profile; other slots keep their
                    // current skin.
                    if (slot == 0)
                    {
                        RevertToConfirmed(reason);
                    }
                }
                else
                {
                    ErrorOnce("skin-change-peer-rejected:" + key, "玩家键 " + key + " 的换肤被主机拒绝：" + reason);
                }
                return;
            }

            if (status == Protocol.SkinChangeStatus.Missing)
            {
                string reason = message.Reason ?? string.Empty;
                if (isSelf)
                {
                    m_counters.OnMissing(reason);
                    // A retry needs slot 0, a pending change, the cached bytes for the notice's
                    // hash, and 5000 ms since the last retry. Example: MISSING at 40000 ms with
                    // the last retry at 37000 ms does not retry; MISSING at 43000 ms does.
                    if (slot == 0
                        && m_pendingChangeHash.Length > 0
                        && m_skin != null
                        && m_skin.TryGetCachedAsset(record.Sha256, skinName, out var cached)
                        && cached.HasData
                        && NowMs() - m_retryMissingMs >= 5000L)
                    {
                        m_retryMissingMs = NowMs();
                        // The retry sends the chunks and a new PENDING notice, using the stored
                        // profile for the notice fields.
                        if (SendSkinChangeToHost(cached, m_profileStore?.Profile, true, slot, out var retryReason))
                        {
                            Info("主机缺资源 → 显式重传一次：" + reason);
                            return;
                        }
                        ErrorOnce("skin-missing-retry", "重传皮肤资源失败：" + retryReason);
                    }
                    ErrorOnce("skin-missing:" + key, "主机没有本机槽位 " + slot + " 新皮肤的资源：" + reason + " → 其他客户端会显示占位；请检查本机皮肤文件是否可读");
                    return;
                }

                if (m_skin != null)
                {
                    m_counters.OnMissing(reason);
                    // A remote player whose skin the host lacks gets the data-less record, and any
                    // placeholder shown is counted.
                    m_skin.TryApplyAvatarSkin(key, record, true, out var placeholder, out _);
                    if (placeholder)
                    {
                        m_counters.OnPlaceholderShown();
                    }
                }
                return;
            }

            // Any other status is logged once per value and ignored.
            ErrorOnce("skin-changed-client-status:" + message.Status, "客户端收到未知皮肤变化状态 status=" + message.Status + " → 忽略");
        }

        private void RevertToConfirmed(string reason)
        {
            // The pending hash is cleared even when there is nothing to fall back to.
            m_pendingChangeHash = string.Empty;
            if (m_confirmedProfile == null || m_skin == null)
            {
                ErrorOnce("skin-revert-none", "主机拒绝了换肤，但本机没有主机确认过的资料可回退：" + reason + "（保持当前皮肤并明确记录）");
                return;
            }

            m_profileStore?.Set(m_confirmedProfile, "host-rejected-skin");
            // The record carries only the confirmed name, sex and hash; no bytes are attached.
            var record = new PlayerSkinAssetRecord
            {
                SkinName = m_confirmedProfile.Appearance?.SkinName ?? string.Empty,
                Sex = m_confirmedProfile.Appearance?.Sex ?? PlayerSex.Male,
                Sha256 = m_confirmedProfile.Appearance?.SkinSha256 != null ? (byte[])m_confirmedProfile.Appearance.SkinSha256.Clone() : Array.Empty<byte>(),
                Data = Array.Empty<byte>(),
            };

            if (!m_skin.TryApplyLocalSkin(record, true, out var placeholder, out var applyReason))
            {
                ErrorOnce("skin-revert-apply", "回退本机皮肤失败：" + applyReason);
            }
            else if (placeholder)
            {
                m_counters.OnPlaceholderShown();
            }

            Info("已回退本机皮肤到主机确认过的资料：\"" + record.SkinName + "\"");
        }

        // ------------------------------ 加入 / 离开 ------------------------------

        private bool ClientAlreadyHoldsRecord(int clientId, string identity, string name, int slot, ulong recordHash)
        {
            // A zero hash, a missing port or a non-positive client id means "not known to hold",
            // so the caller sends. Example: client 4 with known hash 0x1F for the key and a record
            // hash of 0x1F skips the send.
            if (recordHash == 0UL || m_knownRecordHashes == null || clientId <= 0)
            {
                return false;
            }

            string recordKey = PlayerIdentity.RecordKey(identity, name, slot);
            return m_knownRecordHashes.TryGetKnownRecordHash(clientId, recordKey, out var known) && known == recordHash;
        }

        private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            // Only the host tracks peers and sends backfill.
            if (!IsHostingNow || clientId <= 0)
            {
                return;
            }

            // The peer is registered first, so its uploads are accepted from now on and later
            // broadcasts reach it. A rejoin replaces the earlier entry.
            m_peers[clientId] = new Peer
            {
                ClientId = clientId,
                Identity = (identity ?? string.Empty).Trim(),
                Name = name ?? string.Empty,
            };
            // The joiner's MISSING marks are cleared; the prefix ends in a colon, so "3:" does not
            // match keys for client 30.
            m_missingSent.RemoveWhere(key => key.StartsWith(clientId + ":", StringComparison.Ordinal));
            if (m_records == null)
            {
                return;
            }

            // 主机自己的自定义皮肤。
            if (m_hostSkinHash.Length > 0 && m_skin != null)
            {
                // The host's skin is sent only while it has a custom hash. The name comes from the
                // live profile and the record hash from the world record.
                string hostSkinName = string.Empty;
                if (m_records.TryCaptureLocalProfile(out var hostProfile, out _))
                {
                    hostSkinName = hostProfile.Appearance?.SkinName ?? string.Empty;
                }

                ulong hostRecordHash = 0UL;
                string hostIdentity = LocalIdentity();
                string hostName = hostProfile?.Name ?? string.Empty;
                if (m_records.TryGetRecordSkin(hostIdentity, hostName, out var hostRecord, out _))
                {
                    hostRecordHash = hostRecord?.RecordHash ?? 0UL;
                }

                if (ClientAlreadyHoldsRecord(clientId, hostIdentity, hostName, 0, hostRecordHash))
                {
                    m_counters.OnBackfillSkippedUnchanged();
                    Info("加入补发 diff：clientId=" + clientId + " 已持有主机角色记录（hash=" + PlayerRecordHash.Format(hostRecordHash) + "）→ 跳过主机自定义皮肤资源重发");
                }
                else if (hostSkinName.Length > 0 && m_skin.TryGetCachedAsset(null, hostSkinName, out var hostAsset) && hostAsset.HasData)
                {
                    // The cached asset is looked up by name only, with a null hash.
                    SendAssetToClient(clientId, hostAsset, 0, LocalIdentity(), true);
                }
                else
                {
                    // If the host's bytes are not cached, only the joiner is told MISSING.
                    m_counters.OnMissing("主机本机皮肤资源不在缓存（" + hostSkinName + "）");
                    SendChanged(clientId, 0, LocalIdentity(), null, null, Protocol.SkinChangeStatus.Missing, false, true, "主机本机皮肤资源不可用");
                }
            }

            // 已有玩家的自定义皮肤补发给新客户端。
            foreach (var pair in new List<KeyValuePair<int, Peer>>(m_peers))
            {
                // Backfill covers only slot 0 records that have a custom name and bytes; built-in
                // skins arrive through the profile.
                if (pair.Key != clientId
                    && m_records.TryGetRecordSkin(pair.Value.Identity, pair.Value.Name, out var peerRecord, out _)
                    && peerRecord != null
                    && SkinAssetPolicy.IsCustomSkinName(peerRecord.SkinName)
                    && peerRecord.HasData)
                {
                    if (ClientAlreadyHoldsRecord(clientId, pair.Value.Identity, pair.Value.Name, 0, peerRecord.RecordHash))
                    {
                        m_counters.OnBackfillSkippedUnchanged();
                        Info("加入补发 diff：clientId=" + clientId + " 已持有 clientId=" + pair.Key + " 的角色记录（hash=" + PlayerRecordHash.Format(peerRecord.RecordHash) + "）→ 跳过其自定义皮肤重发");
                    }
                    else
                    {
                        // The record is cached again under the HostRecord origin before it is
                        // sent.
                        m_skin?.StoreAsset(peerRecord, SkinAssetOrigin.HostRecord, out _, out _);
                        SendAssetToClient(clientId, peerRecord, pair.Key, pair.Value.Identity, false);
                        Info("新客户端加入：补发已有玩家 clientId=" + pair.Key + " 的自定义皮肤 \"" + peerRecord.SkinName + "\"");
                    }
                }
            }

            // 新客户端自己的角色记录里的自定义皮肤。
            if (m_records.TryGetRecordSkin(identity, name, out var ownRecord, out var ownReason)
                && ownRecord != null
                && SkinAssetPolicy.IsCustomSkinName(ownRecord.SkinName))
            {
                // When the joiner's own record has bytes, they go to the joiner and to every other
                // peer, since the joiner takes that character back, and the method returns.
                if (ownRecord.HasData && m_skin != null)
                {
                    m_skin.StoreAsset(ownRecord, SkinAssetOrigin.HostRecord, out _, out _);
                    if (ClientAlreadyHoldsRecord(clientId, identity, name, 0, ownRecord.RecordHash))
                    {
                        m_counters.OnBackfillSkippedUnchanged();
                        Info("加入补发 diff：clientId=" + clientId + " 已持有自己的角色记录（hash=" + PlayerRecordHash.Format(ownRecord.RecordHash) + "）→ 跳过回传它自己的皮肤资源");
                    }
                    else
                    {
                        SendAssetToClient(clientId, ownRecord, clientId, identity, false);
                    }

                    foreach (int otherClientId in new List<int>(m_peers.Keys))
                    {
                        if (otherClientId == clientId)
                        {
                            continue;
                        }
                        if (ClientAlreadyHoldsRecord(otherClientId, identity, name, 0, ownRecord.RecordHash))
                        {
                            m_counters.OnBackfillSkippedUnchanged();
                        }
                        else
                        {
                            SendAssetToClient(otherClientId, ownRecord, clientId, identity, false);
                        }
                    }

                    Info("重连 / 新加入：从主机角色记录补发自定义皮肤给 clientId=" + clientId + " · \"" + ownRecord.SkinName + "\"（并同步给已有玩家端；客户端无需重新上传）");
                    return;
                }

                // A record that names a custom skin but has no bytes produces a MISSING for the
                // joiner, and the mark is kept in m_missingSent.
                m_counters.OnMissing("角色记录缺少资源：" + ownRecord.SkinName);
                m_missingSent.Add(clientId + ":" + PlayerIdentity.RecordKey(identity, name, 0));
                SendChanged(clientId, clientId, identity, null, ownRecord, Protocol.SkinChangeStatus.Missing, false, false, "主机角色记录里没有这份皮肤资源：" + ownReason);
                Warn("clientId=" + clientId + " 的角色记录声明了自定义皮肤 \"" + ownRecord.SkinName + "\"，但记录里没有资源 → 已告诉它 MISSING；其他端显示占位（客户端可显式重传）");
                return;
            }

            // A non-empty reason is logged when no record was found for the joiner.
            if (!string.IsNullOrEmpty(ownReason))
            {
                Info("clientId=" + clientId + " 没有可补发的皮肤记录（" + ownReason + "）");
            }
        }

        private void OnClientLeft(int clientId, string reason)
        {
            // Drops the peer, its partial uploads, its dedupe entries, its MISSING marks and its
            // avatar's skin state. Prefix matching with the colon keeps other ids' keys intact.
            m_peers.Remove(clientId);
            string prefix = clientId + ":";

            var stale = new List<string>();
            foreach (string key in m_uploads.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    stale.Add(key);
                }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                m_uploads.Remove(stale[i]);
            }

            stale.Clear();
            foreach (string key in m_acceptedUploads.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    stale.Add(key);
                }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                m_acceptedUploads.Remove(stale[i]);
            }

            m_missingSent.RemoveWhere(key => key.StartsWith(prefix, StringComparison.Ordinal));
            m_skin?.ForgetAvatar(clientId);
        }

        private bool SendAssetToClient(int clientId, PlayerSkinAssetRecord? record, int ownerClientId, string identity, bool isHost)
        {
            if (record == null || !record.HasData || m_messages == null)
            {
                return false;
            }

            // Each backfill gets its own transfer id and carries the owner and identity so the
            // receiver keys it correctly.
            var check = Net.SkinAssetCodec.TryEncode(record.SkinName, record.Sex, record.Data, ownerClientId, identity, NextTransferId(), out var chunks, out _);
            if (!check.Ok)
            {
                CountReject(check.Kind, check.Reason, check.Kind == SkinAssetRejectReason.Oversize);
                return false;
            }

            for (int i = 0; i < chunks.Count; i++)
            {
                // The first failed chunk stops the backfill for this client and is counted.
                if (!Send(clientId, chunks[i]))
                {
                    m_counters.OnSendFailed("补发皮肤给 clientId=" + clientId + " 第 " + i + " 片");
                    return false;
                }
            }

            m_counters.OnSent();
            // An ACCEPTED notice to the same client follows the chunks.
            SendChanged(clientId, ownerClientId, identity, null, record, Protocol.SkinChangeStatus.Accepted, true, isHost, null);
            return true;
        }

        // ------------------------------ 维护 ------------------------------

        private void ExpireTransfers(long nowMs)
        {
            // Each assembler decides its own expiry. Timed-out uploads and downloads are counted
            // as malformed rejections and dropped.
            var expired = new List<string>();
            foreach (var pair in m_uploads)
            {
                if (pair.Value.IsExpired(nowMs))
                {
                    expired.Add(pair.Key);
                }
            }
            for (int i = 0; i < expired.Count; i++)
            {
                string key = expired[i];
                m_uploads.Remove(key);
                m_counters.OnRejected(SkinAssetRejectReason.Malformed, "上传传输超时（15000 ms 未收齐）：" + key);
                Warn("丢弃超时的皮肤上传传输：" + key + "（已计数；发送方可显式重发）");
            }

            expired.Clear();
            foreach (var pair in m_downloads)
            {
                if (pair.Value.IsExpired(nowMs))
                {
                    expired.Add(pair.Key);
                }
            }
            for (int i = 0; i < expired.Count; i++)
            {
                string key = expired[i];
                m_downloads.Remove(key);
                m_counters.OnRejected(SkinAssetRejectReason.Malformed, "接收传输超时（15000 ms 未收齐）：" + key);
                Warn("丢弃超时的皮肤接收传输：" + key + "（已计数）");
            }
        }

        private int CountUploads(int clientId)
        {
            int count = 0;
            // Counts the upload keys that start with "clientId:".
            string prefix = clientId + ":";
            foreach (string key in m_uploads.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }

        private void Reject(int senderClientId, SkinAssetRejectReason kind, string reason, int targetClientId, bool upload = false, bool tooLarge = false, string? skinName = null, byte[]? sha256 = null, string? identity = null, int slot = 0)
        {
            // Every rejection is counted and logged. An ack goes out only for a positive target,
            // with the owner falling back to the target when the sender id is not positive.
            CountReject(kind, reason, tooLarge);
            if (upload)
            {
                m_counters.OnUploadRejected(reason);
            }

            LogReject(kind, reason, senderClientId);
            if (targetClientId <= 0)
            {
                return;
            }

            var record = new PlayerSkinAssetRecord
            {
                SkinName = skinName ?? string.Empty,
                Sex = PlayerSex.Male,
                Sha256 = sha256 != null ? (byte[])sha256.Clone() : Array.Empty<byte>(),
                Data = Array.Empty<byte>(),
            };
            SendAck(targetClientId, senderClientId > 0 ? senderClientId : targetClientId, identity ?? string.Empty, record, Protocol.SkinChangeStatus.Rejected, reason, slot, false);
        }

        private void LogReject(SkinAssetRejectReason kind, string reason, int senderClientId)
        {
            // Throttles by kind and reason together. Example: the same reason at 0 ms and 6000 ms
            // prints once; at 11000 ms it prints again.
            string key = kind + ":" + reason;
            long now = NowMs();
            if (m_lastReasonLogMs.TryGetValue(key, out var last) && now - last < 10000L)
            {
                return;
            }

            m_lastReasonLogMs[key] = now;
            Error("皮肤资源被拒绝（" + SkinCountersKind(kind) + (senderClientId > 0 ? " · clientId=" + senderClientId : string.Empty) + "）：" + reason);
        }

        private static string SkinCountersKind(SkinAssetRejectReason kind)
        {
            return SkinAssetCounters.KindName(kind);
        }

        private void LogCounters(long nowMs)
        {
            // Prints at most every 10000 ms and only when the total changed, then clears the
            // per-reason details so the next report starts fresh.
            long total = m_counters.Total;
            if (nowMs - m_lastLogMs < 10000L)
            {
                return;
            }

            if (total == m_lastCounterTotal)
            {
                return;
            }

            m_lastLogMs = nowMs;
            m_lastCounterTotal = total;
            Info("皮肤资源计数：" + m_counters.Describe());
            m_counters.ResetReasonDetails();
        }

        private static long NowMs()
        {
            // Milliseconds from Environment.TickCount64, a monotonic clock that wall-clock changes
            // do not affect.
            return Environment.TickCount64;
        }

        private static string SkinSignature(PlayerProfileSnapshot? profile)
        {
            // Name and appearance signature joined by a newline, so a rename or any appearance
            // change counts as a signature change.
            return (profile?.Name ?? string.Empty) + "\n" + (profile?.Appearance?.Signature ?? string.Empty);
        }

        public void Detach(ModuleDetachReason reason)
        {
            // Each unhook is wrapped separately so that one exception does not stop the rest of
            // the cleanup.
            if (m_transport != null)
            {
                try
                {
                    m_transport.ClientJoined -= OnClientJoined;
                }
                catch (Exception)
                {
                }
                try
                {
                    m_transport.ClientLeft -= OnClientLeft;
                }
                catch (Exception)
                {
                }
            }

            if (m_messages != null)
            {
                try
                {
                    m_messages.Registry.UnregisterOwner(m_descriptor.Id);
                }
                catch (Exception)
                {
                }
            }

            // Cached skins and all per-session collections are dropped and the ports are released.
            // Tick then does nothing until Attach runs again.
            m_skin?.ForgetAll();
            m_uploads.Clear();
            m_downloads.Clear();
            m_sentUploads.Clear();
            m_receivedSelfHashes.Clear();
            m_missingSent.Clear();
            m_acceptedUploads.Clear();
            m_reportedOnce.Clear();
            m_peers.Clear();
            m_confirmedProfile = null;
            m_confirmedHash = string.Empty;
            m_pendingChangeHash = string.Empty;
            m_localSkinSignature = string.Empty;
            m_localIdentity = string.Empty;
            m_hostSkinHash = string.Empty;
            m_hostSkinName = string.Empty;
            m_handshake = null;
            m_broadcast = null;
            m_skin = null;
            m_records = null;
            m_transport = null;
            m_messages = null;
            m_attached = false;
            Info("皮肤资源模块下线（" + reason + "）：只清理本模块自己的状态（会话副本缓存之外不落盘）");
        }

        public string StatusLine()
        {
            // One-line diagnostic covering role, peer count, open transfers, cache state and
            // counters.
            return "player-skin: host=" + m_isHost + " peers=" + m_peers.Count + " uploads=" + m_uploads.Count
                   + " downloads=" + m_downloads.Count + " cached=" + (m_skin?.Describe() ?? "n/a") + " " + m_counters.Describe();
        }

        private void Info(string message)
        {
            m_context?.Diagnostics.Info(m_descriptor.Id, message);
        }

        private void Warn(string message)
        {
            m_context?.Diagnostics.Warn(m_descriptor.Id, message);
        }

        private void Error(string message)
        {
            m_context?.Diagnostics.Error(m_descriptor.Id, message, null);
        }

        private void ErrorOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already reported, so the message is skipped.
            if (!m_reportedOnce.Add(key))
            {
                return;
            }
            m_context?.Diagnostics.Error(m_descriptor.Id, message, null);
        }

        /// <summary>
        /// Host-side record of a joined connection. Its trimmed Identity replaces any identity
        /// named in uploaded chunks, and Name is used as the key for record storage.
        /// </summary>
        private sealed class Peer
        {
            public int ClientId;
            public string Identity = string.Empty;
            public string Name = string.Empty;
        }
    }
