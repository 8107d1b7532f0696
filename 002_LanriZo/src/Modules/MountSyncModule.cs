/*
 * Synchronises riding state between host and clients. A client's local mount request is encoded
 * and sent to the host. The host runs it through IMountReplicaPort and sends the outcome as a
 * MountState to every player, and the host also applies that state locally. Each end filters
 * incoming states per rider by StateSequence, so repeated or older states are dropped before they
 * reach the port. Attach wires the transport, the message handlers and the port events, and Detach
 * unwires them. The file also holds two plain value types and a bag of replication counters.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Mount;
using Google.Protobuf;
namespace LanriZo.Modules;
/// <summary>
/// 乘骑同步模块——主机权威执行 + 乘骑状态镜像。
///
/// 不变式：
/// 1. 服务端权威：客户端只发「意图」(MountRequest);真正的乘骑状态只在主机执行
///    (IMountReplicaPort.TryExecuteHostRequest)。
/// 2. 主机执行后用 MountState 广播结果;各端按 StateSequence(每个骑手单调)去重,
///    已处理过的 sequence 直接跳过。
/// </summary>
public sealed class MountSyncModule : IMultiplayerModule, IZalneRexMessageModule
{
    private readonly ModuleDescriptor m_descriptor;
    /// <summary>
    /// Every engine-side action goes through this port: pumping input, executing requests,
    /// resolving poses and presenting states. The constructor rejects null, so it is never null
    /// afterwards.
    /// </summary>
    private readonly IMountReplicaPort m_port;
    private IModuleContext m_context;
    /// <summary>
    /// Only the transport is required by Attach; the control and broadcast ports may stay null. A
    /// null control reads as "not hosting" when sending requests, but as a wrong-direction request
    /// when one arrives.
    /// </summary>
    private ITransportPort m_transport;
    private ITransportControlPort m_control;
    private IPeerBroadcastPort m_broadcast;

    // —— 计数 ——
    private long m_requestsSent;
    private long m_requestsSendFailed;
    private long m_requestsReceived;
    private long m_requestsRejectedDirection;
    private long m_executed;
    private long m_executeFailed;
    private long m_statesSent;
    private long m_statesReceived;
    private long m_statesMalformed;
    private long m_statesStale;
    private long m_statesApplied;

    // —— 已处理的最新 StateSequence（per rider）——
    private readonly Dictionary<int, long> m_lastStateSequenceByRider = new();

    // —— 主机侧的下一个可用 StateSequence ——
    private long m_nextStateSequence;

    public MountSyncModule(IMountReplicaPort port)
    {
        // The descriptor declares a dependency on the "transport" capability and offers
        // "mount.sync" to other modules.
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_descriptor = new ModuleDescriptor("mount-sync", "乘骑同步（主机权威 / 客户端镜像）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "mount.sync" },
            HotPluggable = true,
        };
    }

    public ModuleDescriptor Descriptor => m_descriptor;
    public string ModuleId => m_descriptor.Id;

    public string StatusLine()
    {
        return
            $"mount-sync: req sent={m_requestsSent} sendFail={m_requestsSendFailed} recv={m_requestsReceived} dirErr={m_requestsRejectedDirection} exec={m_executed}/{m_executeFailed} " +
            $"state sent={m_statesSent} recv={m_statesReceived} stale={m_statesStale} applied={m_statesApplied} · {m_port.Describe()}";
    }

    public void Attach(IModuleContext context)
    {
        m_context = context;
        // Returning here skips message registration and event subscription, so without a transport
        // the module never sends or receives anything. Tick still runs and passes false to Pump.
        if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
        {
            m_context?.Diagnostics.Info(ModuleId, "没有传输端口（transport 缺失）→ 乘骑同步不启用");
            return;
        }
        context.TryGetPort(out m_control);
        context.TryGetPort(out m_broadcast);

        // Without a registry port no MountRequest or MountState is ever handled, though local port
        // events are still subscribed below.
        if (context.TryGetPort<IMessageRegistryPort>(out IMessageRegistryPort reg) && reg != null)
        {
            reg.Registry.RegisterModule(this);
        }

        // 本地乘骑请求与状态广播入口
        m_port.RequestSubmitted += OnRequestSubmitted;
        m_port.StateBroadcast += OnStateBroadcast;

        m_context?.Diagnostics.Info(ModuleId, "乘骑同步就绪：主机 = 引擎原生执行后回执+广播；客户端 = 拦截边沿发请求、按 MountState 镜像");
    }

    public void Register(MessageRegistry registry)
    {
        // 幂等：先清掉本模块先前注册。
        registry.UnregisterOwner(ModuleId);

        // 客户端发的 MountRequest 由主机处理；主机发的 MountState 由客户端处理。
        registry.Register<MountRequest>(
            (int)MessageType.MountRequest, MountRequest.Parser,
            new DelegateMessageHandler<MountRequest>(OnMountRequest), owner: ModuleId);
        // Messages are registered under ModuleId as owner, which lets the UnregisterOwner call
        // above remove exactly these entries on a repeat registration.
        registry.Register<MountState>(
            (int)MessageType.MountState, MountState.Parser,
            new DelegateMessageHandler<MountState>(OnMountState), owner: ModuleId);
    }

    public void Detach(ModuleDetachReason reason)
    {
        m_port.RequestSubmitted -= OnRequestSubmitted;
        m_port.StateBroadcast -= OnStateBroadcast;
        // Clearing the per-rider history means a re-attached module accepts any sequence again
        // instead of treating new states as stale.
        m_lastStateSequenceByRider.Clear();
        m_attached = false;
        m_context?.Diagnostics.Info(ModuleId, $"乘骑同步下线（{reason}）：{StatusLine()}");
    }

    /// <summary>
    /// Pump receives false on the host, when disconnected, or when Attach found no transport.
    /// </summary>
    public void Tick(in ModuleTickContext tick)
    {
        // A connected non-host is a client replica: its mount input goes to the host as a request.
        m_port.Pump(!tick.IsHost && m_transport != null && m_transport.IsConnected);
    }

    private bool m_attached;

    // ========= 客户端侧 · 提交本地请求 =========

    private void OnRequestSubmitted(MountRequestData request)
    {
        // The host returns without touching any counter, because its own requests are executed
        // locally rather than sent over the network.
        if (m_control?.IsHosting == true) return; // 主机不经网络发送自身请求

        // A request raised while disconnected is counted as a send failure and is never queued for
        // later.
        if (m_transport == null || !m_transport.IsConnected) { m_requestsSendFailed++; return; }
        if (m_transport.TrySend(MessageType.MountRequest, MountNetCodec.EncodeRequest(request)))
        {
            m_requestsSent++;
        }
        else
        {
            m_requestsSendFailed++;
        }
    }

    // ========= 主机侧 · 收/发 =========

    private void OnMountRequest(MessageContext context, MountRequest message)
    {
        // This check runs before m_requestsReceived is incremented, so a request on a non-host end
        // shows up only as dirErr.
        if (m_control?.IsHosting != true) { m_requestsRejectedDirection++; return; }
        m_requestsReceived++;

        // Requests from non-player clients, or any request when no broadcast port exists, leave
        // the received count incremented but produce no state.
        int senderClientId = context.ClientId;
        // 发送者身份由主机连接上下文决定，不信 payload；非玩家客户端的请求不处理。
        if (m_broadcast == null || !m_broadcast.IsPlayerClient(senderClientId)) return;

        if (!MountNetCodec.TryDecodeRequest(message.ToByteArray(), out MountRequestData decoded, out string whyDecode))
        {
            // Undoing the increment keeps undecodable requests out of "recv"; they appear only as
            // warnings.
            m_requestsReceived--;
            m_context?.Diagnostics.Warn(ModuleId, $"MountRequest 解码失败（{whyDecode}，clientId={senderClientId}）→ 丢弃");
            return;
        }

        // 执行 + 回执广播
        if (m_port.TryExecuteHostRequest(senderClientId, decoded, out int accepted, out int currentSeat, out string why))
        {
            m_executed++;
        }
        else
        {
            m_executeFailed++;
            m_context?.Diagnostics.Warn(ModuleId, $"乘骑请求执行失败（clientId={senderClientId} {decoded.Describe()}）：{why}");
        }
        // The pose is resolved and a state is broadcast whether or not execution succeeded. The
        // requester therefore always gets a reply carrying the request's Sequence plus whatever
        // accepted and currentSeat the port returned.
        m_port.ResolveRiderPose(senderClientId, out global::Engine.Vector3 pos, out global::Engine.Quaternion rot);
        MountStateData state = new(senderClientId, decoded.Sequence, NextStateSequence(senderClientId),
            accepted, currentSeat, pos, rot);
        BroadcastState(state);
    }

    private void OnStateBroadcast(MountStateData state)
    {
        // States raised by the port itself need only a transport; they follow the same
        // broadcast-then-apply path as executed requests.
        if (m_transport == null) return;
        BroadcastState(state);
    }

    private void BroadcastState(in MountStateData state)
    {
        if (m_transport == null) return;
        byte[] payload = MountNetCodec.EncodeState(state);
        int sent = 0;
        if (m_broadcast != null)
        {
            // The returned count of players reached is added to m_statesSent. With no broadcast
            // port that count is zero, but the state is still applied locally below.
            sent = m_broadcast.BroadcastToPlayers(MessageType.MountState, payload);
        }
        m_statesSent += sent;
        // 广播后本端也应用同一状态（去重靠 m_lastStateSequenceByRider）。
        ApplyStateLocally(state);
    }

    /// <summary>
    /// For example, if rider 3 last applied sequence 5, an incoming 5 or 4 counts as stale and is
    /// skipped, while 6 is recorded and presented.
    /// </summary>
    private void ApplyStateLocally(in MountStateData state)
    {
        // sequence 去重
        if (m_lastStateSequenceByRider.TryGetValue(state.RiderClientId, out long haveSeq) &&
            state.StateSequence <= haveSeq)
        {
            m_statesStale++;
            return;
        }
        // The sequence is recorded before presentation, so if TryPresentState fails, a later copy
        // of the same state is treated as stale rather than retried.
        m_lastStateSequenceByRider[state.RiderClientId] = state.StateSequence;
        if (m_port.TryPresentState(state)) m_statesApplied++;
    }

    private void OnMountState(MessageContext context, MountState message)
    {
        // 主机自行权威处理，不接收 MountState。
        if (m_control?.IsHosting == true) return;

        // The host has already applied its own states in BroadcastState, so only non-host ends
        // reach this point. Every non-host message counts as received, including malformed ones.
        m_statesReceived++;
        if (!MountNetCodec.TryDecodeState(message.ToByteArray(), out MountStateData state, out string whyDecode))
        {
            m_statesMalformed++;
            m_context?.Diagnostics.Warn(ModuleId, $"MountState 解码失败（{whyDecode}）→ 丢弃");
            return;
        }
        ApplyStateLocally(state);
    }

    /// <summary>
    /// One counter is shared by all riders and the argument is ignored. For example, rider 1 gets
    /// 1, rider 2 gets 2, then rider 1 gets 3. Values stay strictly increasing per rider, and the
    /// first value is 1, so it is never stale against an empty history.
    /// </summary>
    private long NextStateSequence(int riderClientId)
    {
        m_nextStateSequence++;
        return m_nextStateSequence;
    }

    /// <summary>
    /// The explicit interface member forwards to the public Tick, so both call paths behave the
    /// same.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(in tick);
}

/// <summary>拾取接受/拒绝的结果值（纯 BCL）。</summary>
public readonly struct PickableAcquireOutcome
{
    /// <summary>
    /// Null arrays are replaced with empty ones, so callers can read Length on Indices, Values and
    /// Counts without null checks.
    /// </summary>
    public PickableAcquireOutcome(int remainingCount, bool removed,
        int[] indices, int[] values, int[] counts, int inventoryVersion,
        int itemValue, global::Engine.Vector3 position, bool playPickupSound)
    {
        RemainingCount = remainingCount;
        Removed = removed;
        // HasInventory depends only on Indices being non-empty; Values and Counts are not
        // consulted.
        Indices = indices ?? System.Array.Empty<int>();
        Values = values ?? System.Array.Empty<int>();
        Counts = counts ?? System.Array.Empty<int>();
        InventoryVersion = inventoryVersion;
        ItemValue = itemValue;
        Position = position;
        PlayPickupSound = playPickupSound;
    }

    public int RemainingCount { get; }
    public bool Removed { get; }
    public int[] Indices { get; }
    public int[] Values { get; }
    public int[] Counts { get; }
    public int InventoryVersion { get; }
    /// <summary>并入的物品 value。</summary>
    public int ItemValue { get; }
    /// <summary>被拾取掉落物的世界位置。</summary>
    public global::Engine.Vector3 Position { get; }
    /// <summary>是否播放拾取音效。</summary>
    public bool PlayPickupSound { get; }
    /// <summary>是否携带容器同步数据。</summary>
    public bool HasInventory => Indices.Length != 0;
}

/// <summary>
/// 实体复制诊断计数（纯 BCL）。
/// </summary>
public sealed class EntityReplicationCounters
{
    /// <summary>
    /// The counters are public fields rather than properties, so they can be incremented in place;
    /// the class holds no logic of its own. Each group mirrors one flow: pickables, projectiles,
    /// state, snapshots, pickup, drop, UI drop, fire, sounds and interest window.
    /// </summary>
    public long PickableAdd;
    public long PickableUpdate;
    public long PickableRemove;
    public long PickableRejected;
    public long PickableDropped;
    public long PickableReceived;
    public long PickableApplied;
    // 弹丸复制计数（镜像上述）。
    public long ProjectileAdd;
    public long ProjectileUpdate;
    public long ProjectileRemove;
    public long ProjectileRejected;
    public long ProjectileDropped;
    public long ProjectileReceived;
    public long ProjectileApplied;
    public long StateMessagesSent;
    public long StateSendFailures;
    public long StateRecordsSent;
    public long StateReceived;
    public long StateDropped;
    public long StateRejected;
    public long SnapshotsSent;
    public long SnapshotSendFailures;
    public long SnapshotsReceived;
    public long SnapshotRecords;
    public long SnapshotDropped;
    public long SnapshotStaleRemoved;
    public long SnapshotStale;
    public long PickupNoticeSent;
    /// <summary>拾取回执发送失败的计数。</summary>
    public long PickupNoticeFailed;
    public long PickupNoticeApplied;
    public long PickupRequestFailures;
    public long PickupRequestsReceived;
    public long PickupAccepted;
    public long PickupRejected;
    public long PickupDuplicate;
    public long PickupTimeouts;
    public long PickupInventoryApplied;
    public long PickupInventoryFailures;
    public long PickupResultUnknown;
    public long PickupSuppressed;
    public long PickupGraceSuppressed;

    public long PickupGraceBlockedByHost;

    public long OwnDropGraceRegistered;
    public long PickupNoInventory;
    public long PickupPersisted;
    public long PickupPersistFailures;
    public long ResyncRequestsSent;
    public long ResyncRequestsReceived;
    public long CaptureFailures;
    public long ClientStateOnHostRejected;

    // 丢弃
    public long DropRequestsSent;
    public long DropRequestFailures;
    public long DropRequestsReceived;
    public long DropAccepted;
    public long DropRejected;
    public long DropDuplicate;
    public long DropTimeouts;
    public long DropSuppressed;
    public long DropResultsUnknown;
    public long DropInventoryApplied;
    public long DropInventoryFailures;
    public long DropPersisted;
    public long DropPersistFailures;
    /// <summary>丢弃回执发送失败计数。</summary>
    public long DropResultSendFailures;
    public long UiDropIntercepted;
    public long UiDropRequestSent;
    public long UiDropSuppressed;
    public long UiDropAccepted;
    public long UiDropRejected;
    public long UiDropTimeouts;
    public long UiDropRequestsReceived;
    // 开火
    public long FireRequestsSent;
    public long FireRequestFailures;
    public long FireRequestsReceived;
    public long FireAccepted;
    public long FireRejected;
    public long FireDuplicate;
    public long FireTimeouts;
    public long FireSuppressed;
    public long FireResultsUnknown;
    public long FireInventoryApplied;
    public long FireInventoryFailures;
    public long FirePersisted;
    public long FirePersistFailures;
    /// <summary>开火回执发送失败计数。</summary>
    public long FireResultSendFailures;
    public long FireProjectilesSpawned;
    public long FireBlankShots;
    public long FireResetSent;
    public long FireResetFailures;
    public long FireResetApplied;
    public long FireSoundRelayed;
    public long FireSoundReceived;
    public long FireSoundPresented;
    public long FireSoundOwnEchoSkipped;
    public long FireSoundFailures;
    // 拾取音效
    public long PickupSoundRelayed;
    public long PickupSoundReceived;
    public long PickupSoundPresented;
    public long PickupSoundEchoSkipped;
    public long PickupSoundSkippedDistance;
    public long PickupSoundSkippedNoPosition;
    public long PickupSoundMalformed;
    public long PickupSoundReplay;
    public long PickupSoundRateSkipped;
    public long PickupSoundNoListener;
    public long PickupSoundSendFailures;
    public long PickupSoundPresentFailures;

    // ==================== 本端丢弃物实体化 + 确认计数 ====================
    public long DropReplicaMaterialised;
    public long DropReplicaConfirmed;
    public long DropReplicaTimeouts;
    public long DropReplicaFailures;
    public long InventoryDeltaApplied;
    public long InventoryDeltaFailures;

    // ==================== 兴趣窗计数 ====================
    public long EntityInterestDeliveries;

    public long EntitySeedAdds;

    public long EntitySeedRemoves;

    public long EntityOutOfWindow;

    public long EntityWindowUnknown;

    public long EntityUserSlotOverflow;
    public long EntityMaskedSendFailures;

    // ==================== 拒绝原因计数 ====================
    public readonly RequestReasonTally UiDropRejectReasons = new();
    /// <summary>
    /// These three tallies are readonly references created once per counters instance, so the
    /// instance can be replaced but never set to null.
    /// </summary>
    public readonly RequestReasonTally DropRejectReasons = new();
    public readonly RequestReasonTally FireRejectReasons = new();
}

/// <summary>
/// 对等体位置与兴趣窗视图（纯 BCL）。
/// </summary>
public readonly struct PistonPeerView
{
    /// <summary>
    /// HasPosition and HasInterestWindow tell whether Position and RadiusChunks carry meaningful
    /// values.
    /// </summary>
    public PistonPeerView(bool hasPosition, global::Engine.Vector3 position,
        bool hasInterestWindow, int radiusChunks, string reason)
    {
        HasPosition = hasPosition;
        Position = position;
        HasInterestWindow = hasInterestWindow;
        RadiusChunks = radiusChunks;
        // A null reason becomes an empty string, so Reason can be formatted or compared without a
        // null check.
        Reason = reason ?? string.Empty;
    }

    public bool HasPosition { get; }

    public global::Engine.Vector3 Position { get; }

    public bool HasInterestWindow { get; }

    public int RadiusChunks { get; }

    public string Reason { get; }
}
