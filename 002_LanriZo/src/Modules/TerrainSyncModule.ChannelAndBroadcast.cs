/*
 * Runs the module's own network channel and sends sealed payloads out to player peers. On the
 * client side, PollConnectAttempt is polled until a background connect task finishes; it then
 * routes the new client's frames into the bridge, builds a TerrainSyncClient and sends Hello with
 * the rejoin and catch-up data. StopChannelWithBye and StopChannel tear the channel down: they
 * unhook handlers, dispose the server and client, and reset the per-session counters and ids so
 * the next session starts from zero. On the host side the broadcast and capture methods share one
 * peer filter (alive, Kind Player, state Connected or Backpressured). Some also skip peers still
 * downloading terrain, and some narrow further by chunk window, slot mask or a single id. The last
 * members pass host-side client ranges, known record hashes and chunk reverification through the
 * ports this class implements.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Engine;
using LanriZo.Players;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
public sealed partial class TerrainSyncModule : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort, IWindowBroadcastPort, IKnownRecordHashPort
{
// 推进客户端连接状态机：后台任务已完成则取出结果，成功则把它装成真通道，
// 失败则把原因写给外壳的状态面板。
private bool PollConnectAttempt(out string reason)
{
    reason = null;
    // The field is copied to a local once, so the completion check and the Result read below both
    // act on the same task.
    Task<ClientConnectAttempt> t = m_connectAttempt;
    // Returning false with reason still null means there is nothing to report, either because no
    // attempt exists or because it is still running. Returning false with a non-null reason means
    // the attempt failed.
    if (t == null)
        return false;
    if (!t.IsCompleted)
        return false;
    // The field is cleared before the result is read, so each finished task is consumed once,
    // whether it succeeded, faulted or reported failure.
    m_connectAttempt = null;
    ClientConnectAttempt result;
    try
    {
        // Reading Result on a faulted task throws, and the reason is then built from that
        // exception's type name and message.
        result = t.Result;
    }
    catch (Exception e)
    {
        reason = "后台连接任务异常：" + e.GetType().Name + " " + e.Message;
        return false;
    }
    // A null result, a not-connected result and a result without a client are all treated as
    // failure. The reason comes from FailureReason when a result exists, and otherwise from the
    // fixed fallback text.
    if (result == null || !result.Connected || result.Client == null)
    {
        reason = result != null ? result.FailureReason : null;
        if (reason == null)
            reason = "后台连接失败（无结果）";
        return false;
    }
    try
    {
        // The client is stored before any further wiring, so the catch block below can dispose it
        // if a later step throws.
        m_client = result.Client;
        Log("player-primary-connected host=" + m_wantHost + " port=" + m_wantPort);
        // Frames arriving on this client are posted to the bridge, the same bridge handed to the
        // TerrainSyncClient on the next line.
        m_client.FrameReceived += m_bridge.PostFrame;
        m_clientSync = new TerrainSyncClient(m_bridge, m_client, m_options, attachToChannel: false, messages: m_messages, footprintVerified: m_footprintVerifiedResidency);
        // These compatibility fields are assigned before SendHello is called further down.
        m_clientSync.MultiplayerModVersion = "2.3.0";
        m_clientSync.MultiplayerProtocolVersion = 1u;
        m_clientSync.MultiplayerProtocolHash = MultiplayerModCompatibility.ProtocolHash;
        m_clientSync.MultiplayerBuildFingerprint = MultiplayerModCompatibility.BuildFingerprint;
        m_clientSync.Saturated += HandleClientQueueSaturated;
        m_clientSync.DecodeFailed += HandleClientDecodeFailed;
        m_clientSync.ClientChunkSetFailed += HandleClientChunkSetFailed;
        m_clientSync.RejoinRejected += HandleClientRejoinRejected;
        m_clientSync.ModuleLogModeChanged += delegate(bool persistToFile) { ModuleLogModeApplied?.Invoke(persistToFile); };
        m_clientSync.KickedByHost += HandleClientKickedByHost;
        m_clientSync.HostShutdownNotified += HandleClientHostShutdown;
        m_clientSync.JoinRejected += HandleClientJoinRejected;
        m_clientSync.CatchUpRejected += HandleClientCatchUpRejected;
        m_clientSync.CatchUpTrace += HandleClientCatchUpTrace;
        m_clientSync.CatchUpProblem += HandleClientCatchUpProblem;
        m_clientSync.ResidentRequeue += HandleClientResidentRequeue;
        m_clientSync.RepeatedMismatch += HandleClientRepeatedMismatch;
        m_clientSync.VerifyNotStarted += HandleClientVerifyNotStarted;
        m_clientSync.MismatchRetryExhausted += HandleClientMismatchRetryExhausted;
        // 本次是否正在重连一个已下载世界：是则在 Hello 里申明，主机据此不再
        // 重发整图，而是按会话序号只把缺失的那几帧追过来。
        string rejoinBasis;
        string hostSessionForHello;
        long catchUpAfterForHello;
        JoinIntent intentForHello;
        // One call decides whether this is a rejoin. It also supplies the text basis for the log,
        // the host session id, the catch-up sequence and the join intent used in Hello.
        bool rejoin = IsPlayingDownloadedWorld(out rejoinBasis, out hostSessionForHello, out catchUpAfterForHello, out intentForHello);
        // 两边序号取大。
        long appliedForHello = rejoin ? Math.Max(m_clientChangeSequence, catchUpAfterForHello) : 0;
        m_clientSync.SetAppliedChangeSequence(appliedForHello);
        PlayerProfileSnapshot helloProfile = null;
        // Without an avatar link, or when no profile claim is available, the profile stays null
        // and the name falls back to PlayerIdentity.LocalName.
        if (m_avatarLink == null || !m_avatarLink.TryGetHelloProfileClaim(out helloProfile))
            helloProfile = null;
        string helloName = helloProfile != null && helloProfile.HasName
            ? helloProfile.Name
            : PlayerIdentity.LocalName();
        // 已知角色记录哈希：主机据此只补尚未持有的记录
        m_knownRecordScratch.Clear();
        // The scratch list is reused across connects, so it is cleared first. The count is 0 when
        // there is no avatar link, and the empty list is still sent.
        int knownCaptured = m_avatarLink != null
            ? m_avatarLink.CaptureKnownRecordHashes(m_knownRecordScratch)
            : 0;
        // For a first join the host session is sent as an empty string. The join intent is cast to
        // uint for the message.
        m_clientSync.SendHello(
            helloName,
            PlayerIdentity.LocalIdentity(),
            rejoin,
            rejoin ? hostSessionForHello : string.Empty,
            appliedForHello,
            helloProfile,
            m_knownRecordScratch,
            (uint)intentForHello);
        m_hasCenter = false;   // 让下一次心跳立刻上报玩家位姿
        m_lastRadius = 0;
        m_clientCatchUpRejectionLogged = false;
        // Sets the next reconnect time to 5000 ms after now, measured in real-time milliseconds.
        // For example, RealTime 12.5 s gives 12500 + 5000 = 17500.
        m_nextReconnectMs = (long)(global::Engine.Time.RealTime * 1000.0) + 5000L;
        Log("握手（role=client）：已连接主机 " + m_wantHost + ":" + m_wantPort
            + " · 半径 " + m_config.Radius + " · " + (rejoin ? "重连" : "首次加入（含 Play 屏加入）")
            + " · alreadyHasWorld=" + (rejoin ? "true" : "false")
            + " · 下载世界会话=" + SessionIdentity.Short(hostSessionForHello)
            + " · 最近主机会话=" + SessionIdentity.Short(m_lastHostSessionId)
            + " · 上次应用序号=" + appliedForHello + " · 已知角色记录="
            + knownCaptured + " 条 · 依据：" + rejoinBasis
            + " · 世界传输："
            + (rejoin
                ? "主机不重发整图，只按序号追帧（同会话）"
                : "等主机下发整图，收齐后导入并进入世界")
            + (rejoin ? string.Empty : " · 加入审批：首次加入先由主机决定（手动审批时需主机点 Allow）"));
        // This is the only path that returns true, reached after Hello was handed to the sync
        // client.
        return true;
    }
    catch (Exception e)
    {
        // Any failure while wiring rolls the partial setup back. The client is disposed (errors
        // from Dispose are swallowed) and both fields are nulled, so no half-built channel
        // remains.
        reason = e.GetType().Name + " " + e.Message;
        try
        {
            if (m_client != null)
                m_client.Dispose();
        }
        catch (Exception)
        {
        }
        m_client = null;
        m_clientSync = null;
        return false;
    }
}

/// <summary>
/// 显式退房：先尝试发出 BYE，再关闭通道。
/// 发出 BYE 后关门前短暂排空队列（上限 150 ms）；发送失败或异常则直接关闭——
/// BYE 只是语义通知，不影响本机安全退出。
/// </summary>
internal void StopChannelWithBye(string reason)
{
    // BYE is tried only while the client exists and reports alive. Otherwise the method goes
    // straight to StopChannel.
    if (m_client != null && m_client.IsAlive)
    {
        try
        {
            LanriZo.Protocol.Bye bye = new LanriZo.Protocol.Bye();
            bye.Reason = reason ?? string.Empty;
            // The Bye message is serialized with protobuf. A null reason is sent as an empty
            // string.
            byte[] payload = global::Google.Protobuf.MessageExtensions.ToByteArray(bye);
            if (m_client.TrySend(LanriZo.Protocol.MessageType.Bye, payload))
            {
                // m_byeSent is counted only after TrySend accepted the frame, following a drain
                // wait bounded at 150 ms.
                m_client.WaitDrained(150);
                m_byeSent++;
            }
            else
            {
                m_byeSendFailures++;
                LogWarning("显式退房：BYE 发送失败（队列满/通道已坏）"
                    + "→ 直接关通道；主机会按断线宽限保留角色，不会立即摘掉");
            }
        }
        catch (Exception e)
        {
            m_byeSendFailures++;
            LogWarning("显式退房：BYE 发送异常（" + e.GetType().Name + " " + e.Message
                + "）→ 直接关通道");
        }
    }
    // Reached on every path, including after a send failure or a caught exception, so the channel
    // is always closed.
    StopChannel();
}

private void StopChannel()
{
    // Reset desired-state flag FIRST, before any teardown, so that Tick does
    // not reconnect if a later step throws.
    m_wantClient = false;
    // A host tells its clients first, so they leave at once instead of waiting out the reconnect
    // window; a client has no host and this does nothing.
    NotifyHostShuttingDown("room closed");
    // The circuit client is disposed before the server's circuit handlers are detached.
    DisposeCircuitClient("channel-stopped");
    // Each handler removal sits in its own try, so one failure cannot skip the rest, and teardown
    // always reaches the disposals and field resets below.
    try { if (m_server != null) m_server.FrameReceived -= m_bridge.PostFrame; } catch (Exception) { }
    try { if (m_server != null) m_server.CircuitFrameReceived -= HandleCircuitFrame; } catch (Exception) { }
    try { if (m_server != null) m_server.CircuitPeerAttached -= HandleCircuitPeerAttached; } catch (Exception) { }
    try { if (m_server != null) m_server.CircuitPeerDetached -= HandleCircuitPeerDetached; } catch (Exception) { }
    try { if (m_server != null) m_server.TerrainFrameReceived -= HandleTerrainFrame; } catch (Exception) { }
    try { if (m_server != null) m_server.TerrainPeerAttached -= HandleTerrainPeerAttached; } catch (Exception) { }
    try { if (m_server != null) m_server.TerrainPeerDetached -= HandleTerrainPeerDetached; } catch (Exception) { }
    try { if (m_client != null) m_client.FrameReceived -= m_bridge.PostFrame; } catch (Exception) { }
    // The terrain client is disposed after the client's frame routing to the bridge has been
    // removed.
    DisposeTerrainClient("channel-stopped");
    try { if (m_clientSync != null) m_clientSync.Saturated -= HandleClientQueueSaturated; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.DecodeFailed -= HandleClientDecodeFailed; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.ClientChunkSetFailed -= HandleClientChunkSetFailed; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.RejoinRejected -= HandleClientRejoinRejected; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.CatchUpRejected -= HandleClientCatchUpRejected; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.CatchUpTrace -= HandleClientCatchUpTrace; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.CatchUpProblem -= HandleClientCatchUpProblem; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.ResidentRequeue -= HandleClientResidentRequeue; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.RepeatedMismatch -= HandleClientRepeatedMismatch; } catch (Exception) { }
    try { if (m_clientSync != null) m_clientSync.VerifyNotStarted -= HandleClientVerifyNotStarted; } catch (Exception) { }
    try { if (m_host != null) m_host.ClientJoined -= HandleHostClientJoined; } catch (Exception) { }
    try { if (m_host != null) m_host.ReportUnresolved -= HandleHostReportUnresolved; } catch (Exception) { }
    try { if (m_host != null) m_host.RejoinTrace -= HandleHostRejoinTrace; } catch (Exception) { }
    try { if (m_host != null) m_host.CatchUpTrace -= HandleHostCatchUpTrace; } catch (Exception) { }
    try { if (m_host != null) m_host.CatchUpProblem -= HandleHostCatchUpProblem; } catch (Exception) { }
    // 排队令牌随主机会话一起作废。
    try { if (m_host != null) m_host.ClearPendingMarks(); } catch (Exception) { }
    try { if (m_host != null) m_host.PendingTrace -= HandleHostPendingTrace; } catch (Exception) { }
    try { if (m_host != null) m_host.ClientLost -= HandleHostClientLost; } catch (Exception) { }
    try { if (m_host != null) m_host.SessionTrace -= HandleHostSessionTrace; } catch (Exception) { }
    try { if (m_host != null) m_host.SessionProblem -= HandleHostSessionProblem; } catch (Exception) { }
    try { if (m_host != null) m_host.ClientChunkSetTrace -= HandleHostClientChunkTrace; } catch (Exception) { }
    try { if (m_host != null) m_host.ClientChunkSetProblem -= HandleHostClientChunkProblem; } catch (Exception) { }
    try { if (m_host != null) m_host.CircuitTicketProblem -= HandleCircuitTicketProblem; } catch (Exception) { }
    // Server and client are disposed only after their handlers are detached. Each disposal has its
    // own try, so a throwing Dispose still lets the fields below be nulled.
    try { if (m_server != null) m_server.Dispose(); } catch (Exception) { }
    try { if (m_client != null) m_client.Dispose(); } catch (Exception) { }
    m_server = null;
    m_client = null;
    m_host = null;
    m_hostShutdownSent = false;
    m_connectAttempt = null;
    // 外壳挂的钩子依附于本桥；桥被丢弃前先摘下。
    global::LanriZo.Engine.SeasonLeavesChange.Notifier = null;
    m_clientSync = null;
    // From here on, per-session ids, counters and timers are reset to their initial values.
    m_hostClientId = 0;
    m_circuitPeerIds.Clear();
    m_hostPort = 0;
    m_hasCenter = false;
    m_lastRadius = 0;
    // 新会话从头推送一次窗口。
    m_interestRadiusSent = 0;
    m_interestVisibilitySent = 0f;
    m_interestRadiusChanges = 0L;
    m_interestSends = 0L;
    m_animalsInFeed = 0L;
    m_animalsTruncated = 0L;
    m_lastRateLimitedLogMs.Clear();
    m_sessionId = string.Empty;
    // With the change sequence back at 0, the next Hello's Math.Max uses only the world's catch-up
    // point.
    m_clientChangeSequence = 0L;
    m_lastHostSessionId = string.Empty;
    m_clientCatchUpRejectionLogged = false;
    m_lastPositionPulseTime = 0.0;
    m_positionPulseAccumulator = 0.0f;
    Log("通道已关闭（本模块自己的连接；引擎外壳保持原样）");
}

/// <summary>
/// Counts alive Player peers in Connected or Backpressured state. Unlike BroadcastToPlayers, it
/// does not exclude peers still downloading, so it can be larger than the number a broadcast
/// reaches.
/// </summary>
private int CountPlayerPeers()
{
    // With no server (not hosting), the count is 0.
    if (m_server == null)
        return 0;
    int n = 0;
    // Connected or Backpressured, the same as the broadcast filters.
    PeerInfo[] peers = m_server.ListPeers();
    for (int i = 0; i < peers.Length; i++)
    {
        if (peers[i].Alive && (peers[i].State == ChannelState.Connected || peers[i].State == ChannelState.Backpressured)
            && peers[i].Kind == ClientKind.Player)
        {
            n++;
        }
    }
    return n;
}

/// <summary>
/// 仅向玩家 peer 广播已封存 payload；发送队列满 / 状态不可发送则跳过，不伪造成功。
/// 返回真实投递的玩家数。
/// </summary>
public int BroadcastToPlayers(MessageType type, byte[] payload)
{
    // With no server there is nobody to send to, so the result is 0.
    if (m_server == null)
        return 0;
    int delivered = 0;
    foreach (PeerInfo info in m_server.ListPeers())
    {
        if (!info.Alive || info.Kind != ClientKind.Player)
            continue;
        if (IsClientDownloading(info.Id))
            continue; // 尚未接收完整地形则跳过
        if (info.State != ChannelState.Connected && info.State != ChannelState.Backpressured)
            continue;
        // A peer is counted only when TrySendPeerMessage reports the message was queued. A full or
        // unusable queue is skipped, not retried.
        if (TrySendPeerMessage(info.Id, type, payload))
            delivered++;
    }
    return delivered;
}

/// <summary>
/// 向所有玩家 peer 广播，排除一个 client id。
/// </summary>
public int BroadcastToPlayersExcept(int excludeClientId, MessageType type, byte[] payload)
{
    if (m_server == null)
        return 0;
    int delivered = 0;
    foreach (PeerInfo info in m_server.ListPeers())
    {
        // The excluded id is checked first. Example: eligible peers 1, 2 and 3 with exclude 2 give
        // at most 2 deliveries.
        if (info.Id == excludeClientId)
            continue;
        if (!info.Alive || info.Kind != ClientKind.Player)
            continue;
        if (IsClientDownloading(info.Id))
            continue;
        if (info.State != ChannelState.Connected && info.State != ChannelState.Backpressured)
            continue;
        if (TrySendPeerMessage(info.Id, type, payload))
            delivered++;
    }
    return delivered;
}

/// <summary>
/// Computed on every read by walking the current peer list, so it is never cached.
/// </summary>
public int PlayerPeerCount => CountPlayerPeers();

/// <summary>
/// 填充「当前可下发」玩家 peer 的快照：client id → 主机登记的用户键。
///
/// 过滤口径与 <see cref="BroadcastToPlayers"/> 完全一致：
///   server 与 host 存在 · peer Kind==Player · 尚未断开 · State∈{Connected,Backpressured} · 不在地形下载中
/// 按 client id 升序填充；返回实际填充数。
/// </summary>
public int CapturePlayerUsers(List<PlayerPeerUser> target)
{
    // A null target returns 0 with nothing cleared. A non-null target is cleared even when not
    // hosting.
    if (target == null)
        return 0;
    target.Clear();
    if (m_server == null || m_host == null)
        return 0;
    PeerInfo[] peers = m_server.ListPeers();
    List<PeerInfo> eligible = new List<PeerInfo>(peers.Length);
    for (int i = 0; i < peers.Length; i++)
    {
        PeerInfo info = peers[i];
        if (!info.Alive || info.Kind != ClientKind.Player)
            continue;
        if (IsClientDownloading(info.Id))
            continue; // 与 BroadcastToPlayers 一致：未完成地形下载者不纳入快照
        if (info.State != ChannelState.Connected && info.State != ChannelState.Backpressured)
            continue;
        eligible.Add(info);
    }
    // 顺序按 id 升序固定，避免 ListPeers 相对顺序变化导致已有玩家槽位抖动。
    eligible.Sort(ComparePeerById);
    for (int i = 0; i < eligible.Count; i++)
    {
        int peerId = eligible[i].Id;
        string userKey;
        // Peers the host has no user key for are dropped, so the result can be smaller than the
        // number of eligible peers.
        if (m_host.TryGetClientUserKey(peerId, out userKey))
            target.Add(new PlayerPeerUser(peerId, userKey));
    }
    return target.Count;
}

private static int ComparePeerById(PeerInfo left, PeerInfo right)
{
    return left.Id.CompareTo(right.Id);
}

/// <summary>
/// 按槽位 bit 掩码给指定玩家 peer 逐个发送；仅当 mask bit 设置且该 peer 此刻满足
/// 与 <see cref="BroadcastToPlayers"/> 相同的完整连接过滤时才入队，成功位回填到 deliveredMask。
/// </summary>
public int BroadcastToPlayersMasked(
    MessageType type,
    byte[] payload,
    IReadOnlyList<PlayerPeerUser> roster,
    ulong mask,
    out ulong deliveredMask)
{
    deliveredMask = 0UL;
    if (m_server == null || roster == null || mask == 0UL)
        return 0;
    PeerInfo[] peers = m_server.ListPeers();
    int delivered = 0;
    // At most 64 slots are used, because the mask is a ulong and slot i maps to bit i. Roster
    // entries beyond 64 are never sent to.
    int count = roster.Count > 64 ? 64 : roster.Count;
    for (int slot = 0; slot < count; slot++)
    {
        ulong bit = 1UL << slot;
        // Example: mask 0b101 over a three-entry roster tries slots 0 and 2. If slot 2's send
        // fails, deliveredMask is 0b001 and the result is 1.
        if ((mask & bit) == 0UL)
            continue;
        int clientId = roster[slot].ClientId;
        if (IsClientDownloading(clientId))
            continue;
        // The roster is a snapshot, so each slot's peer is checked again against the fresh
        // ListPeers result taken above.
        if (!IsConnectedPlayerPeer(peers, clientId))
            continue;
        if (TrySendPeerMessage(clientId, type, payload))
        {
            deliveredMask |= bit;
            delivered++;
        }
    }
    return delivered;
}

/// <summary>
/// Linear search over the peer list. The first entry with a matching id decides the result, and an
/// id that is not present gives false.
/// </summary>
private static bool IsConnectedPlayerPeer(PeerInfo[] peers, int clientId)
{
    if (peers == null)
        return false;
    for (int i = 0; i < peers.Length; i++)
    {
        PeerInfo info = peers[i];
        if (info.Id != clientId)
            continue;
        if (!info.Alive || info.Kind != ClientKind.Player)
            return false;
        return info.State == ChannelState.Connected || info.State == ChannelState.Backpressured;
    }
    return false;
}

public bool IsPlayerClient(int clientId)
{
    return IsPlayerPeer(clientId);
}

/// <summary>
/// 以位置为中心、按 chunk 窗口与 margin 过滤玩家 peer 后广播。
/// candidates 统计「存在窗口」的玩家 peer 数（含未命中窗口者），
/// 便于判定 0 投达是空广播还是全被过滤。
/// </summary>
public int BroadcastToPlayersAt(
    MessageType type,
    byte[] payload,
    Vector3 position,
    int chunkMargin,
    out int candidates)
{
    candidates = 0;
    if (m_server == null || payload == null)
        return 0;
    // A negative margin is clamped to 0, so the window is never narrowed below the peer's own
    // radius.
    if (chunkMargin < 0)
        chunkMargin = 0;
    int cx = EntityInterestWindowDiff.ChunkOf(position.X);
    int cz = EntityInterestWindowDiff.ChunkOf(position.Z);
    PeerInfo[] peers = m_server.ListPeers();
    int delivered = 0;
    for (int i = 0; i < peers.Length; i++)
    {
        PeerInfo info = peers[i];
        if (!info.Alive || info.Kind != ClientKind.Player)
            continue;
        if (info.State != ChannelState.Connected && info.State != ChannelState.Backpressured)
            continue;
        int rx;
        int rz;
        int r;
        // Peers without a registered range are skipped and not counted as candidates. So
        // candidates greater than 0 with 0 deliveries means every candidate was filtered out by
        // the window.
        if (!TryGetClientRange(info.Id, out rx, out rz, out r))
            continue; // 尚无窗口：不纳入候选
        candidates++;
        // The peer's radius is widened by the margin. Example: radius 4 with margin 1 tests the
        // payload's chunk against radius 5 around the peer's center chunk.
        if (!EntityInterestWindowDiff.InWindow(cx, cz, rx, rz, r + chunkMargin))
            continue;
        if (TrySendPeerMessage(info.Id, type, payload))
            delivered++;
    }
    return delivered;
}

/// <summary>
/// 填充每个有窗口「玩家 peer」的快照（仅 Connected/Backpressured，与广播入队口径一致）。
/// 调用方可再结合实体位置逐人筛选后调 <see cref="SendToClient"/>。
/// 无窗口者不填入。返回实际填充数。
/// </summary>
public int CaptureClientWindows(List<ClientWindowView> target)
{
    if (target == null)
        return 0;
    target.Clear();
    // When not hosting, the target is left empty and 0 is returned.
    if (m_server == null)
        return 0;
    PeerInfo[] peers = m_server.ListPeers();
    List<PeerInfo> eligible = new List<PeerInfo>(peers.Length);
    for (int i = 0; i < peers.Length; i++)
    {
        PeerInfo info = peers[i];
        if (!info.Alive || info.Kind != ClientKind.Player)
            continue;
        if (info.State != ChannelState.Connected && info.State != ChannelState.Backpressured)
            continue;
        eligible.Add(info);
    }
    // 不依赖 ListPeers 枚举内部顺序；按 client id 升序填充。
    eligible.Sort(ComparePeerById);
    for (int i = 0; i < eligible.Count; i++)
    {
        int id = eligible[i].Id;
        int rx;
        int rz;
        int r;
        // Peers with no range on the host are left out, so the list can be shorter than the
        // eligible set.
        if (!TryGetClientRange(id, out rx, out rz, out r))
            continue;
        target.Add(new ClientWindowView(id, rx, rz, r));
    }
    return target.Count;
}

/// <summary>
/// 单播给指定玩家 peer（Connected/Backpressured）；入队成功才返回 true。
/// </summary>
public bool SendToClient(int clientId, MessageType type, byte[] payload)
{
    if (m_server == null || payload == null)
        return false;
    // The peer's state is checked against a freshly fetched peer list on every call.
    if (!IsConnectedPlayerPeer(m_server.ListPeers(), clientId))
        return false;
    return TrySendPeerMessage(clientId, type, payload);
}

/// <summary>
/// 按指定玩家自身位置的窗口筛玩家 peer 后广播。
///
/// avatarClientId 为 0 时取本机玩家位置，否则取该玩家上报的位置。
/// 目标玩家自身总会收到消息；其位置未知时，其他玩家一律不发送。
/// candidates = 有窗口的其他玩家 peer 数，目标自身不计入。
/// </summary>
public int BroadcastToPlayersAtAvatar(
    MessageType type,
    byte[] payload,
    int avatarClientId,
    int chunkMargin,
    out int candidates,
    out bool avatarCellKnown)
{
    candidates = 0;
    avatarCellKnown = false;
    // A negative avatar id sends nothing and returns 0, with avatarCellKnown left false.
    if (m_server == null || payload == null || avatarClientId < 0)
        return 0;
    if (chunkMargin < 0)
        chunkMargin = 0;

    Vector3 avatar = Vector3.Zero;
    bool known;
    // Id 0 selects the local player's position snapshot. Any other id looks up the position that
    // player reported to the avatar link.
    if (avatarClientId == 0)
    {
        PlayerPositionSnapshot snap = default(PlayerPositionSnapshot);
        string why;
        known = m_avatarLink != null
                && m_avatarLink.TryCaptureLocalPlayerPosition(0, out snap, out why);
        if (known)
            avatar = snap.Position;
    }
    else
    {
        known = m_avatarLink != null
                && m_avatarLink.TryGetAvatarCell(avatarClientId, out avatar, out _);
    }
    avatarCellKnown = known;
    int cx = known ? EntityInterestWindowDiff.ChunkOf(avatar.X) : 0;
    int cz = known ? EntityInterestWindowDiff.ChunkOf(avatar.Z) : 0;

    PeerInfo[] peers = m_server.ListPeers();
    int delivered = 0;
    for (int i = 0; i < peers.Length; i++)
    {
        PeerInfo info = peers[i];
        if (!info.Alive || info.Kind != ClientKind.Player)
            continue;
        if (info.State != ChannelState.Connected && info.State != ChannelState.Backpressured)
            continue;
        // The target peer is sent to whatever its window, and it is not counted among the
        // candidates.
        if (info.Id == avatarClientId)
        {
            if (TrySendPeerMessage(info.Id, type, payload))
                delivered++;
            continue;
        }
        int rx;
        int rz;
        int r;
        if (!known || !TryGetClientRange(info.Id, out rx, out rz, out r))
            continue;
        candidates++;
        if (!EntityInterestWindowDiff.InWindow(cx, cz, rx, rz, r + chunkMargin))
            continue;
        if (TrySendPeerMessage(info.Id, type, payload))
            delivered++;
    }
    return delivered;
}

/// <summary>
/// True while a server exists. StopChannel nulls the server, which turns this false.
/// </summary>
public bool IsHosting => m_server != null;

bool IPeerBroadcastPort.IsConnected => ChannelConnected;

/// <summary>
/// All outputs are zeroed first, so they read 0 whenever the method returns false (not hosting or
/// no range known).
/// </summary>
public bool TryGetClientRange(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks)
{
    centerChunkX = 0;
    centerChunkZ = 0;
    radiusChunks = 0;
    if (m_host == null)
        return false;
    ChunkKey center;
    int radius;
    if (!m_host.TryGetClientRange(clientId, out center, out radius))
        return false;
    centerChunkX = center.X;
    centerChunkZ = center.Z;
    radiusChunks = radius;
    return true;
}

/// <summary>
/// Captures the record hashes the host knows for the given client into target.
/// Returns 0 when not hosting.
/// </summary>
public int CaptureKnownRecordHashes(int clientId, List<RecordHashRef> target)
{
    // When not hosting, 0 is returned and target is left untouched.
    if (m_host == null)
        return 0;
    return m_host.CaptureKnownRecordHashes(clientId, target);
}

/// <summary>
/// Looks up a record hash the host knows for the given client.
/// Returns false with a zero hash when not hosting.
/// </summary>
public bool TryGetKnownRecordHash(int clientId, string recordKey, out ulong hash)
{
    // Forwards to the host's record for this client. Otherwise the out value is set to zero before
    // returning false.
    if (m_host != null)
        return m_host.TryGetKnownRecordHash(clientId, recordKey, out hash);
    hash = 0UL;
    return false;
}

/// <summary>
/// 请求对指定地形块重新校验：客户端把请求交给主机同步通道。
/// 无客户端同步时返回 false。
/// </summary>
public bool RequestReverification(int chunkX, int chunkZ)
{
    // Without a client sync, for example while hosting or disconnected, the request is dropped and
    // false is returned.
    if (m_clientSync == null)
        return false;
    return m_clientSync.RequestChunkReverification(new ChunkKey(chunkX, chunkZ));
}
}
}
