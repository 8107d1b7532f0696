using System;
using System.Collections.Generic;
using Game;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    public sealed partial class TerrainSyncModule
        : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort, IWindowBroadcastPort, IKnownRecordHashPort
    {
        /// <summary>
        /// Keeps the auxiliary terrain TCP link alive next to the primary connection. Game thread only.
        /// Without a usable primary connection the auxiliary link is torn down.
        /// </summary>
        private void UpdateTerrainClientConnection(double now)
        {
            // Any break in the primary path (no client, dead socket or no handshake yet) tears the
            // auxiliary link down, because the terrain ticket is only meaningful for the current
            // primary session.
            if (m_client == null || m_clientSync == null || !m_client.IsAlive || !m_clientSync.Handshaken)
            {
                if (m_terrainClient != null)
                {
                    DisposeTerrainClient("primary-not-ready");
                }
                return;
            }

            long nowMs = (long)(now * 1000d);
            // A link that died on its own is dropped and a new ticket is requested at once, since
            // the old ticket belongs to the lost attach and a reconnect with it is not attempted.
            if (m_terrainClient != null && !m_terrainClient.IsAlive)
            {
                string lost = m_terrainClient.State + " (" + m_terrainClient.StateDetail + ")";
                DisposeTerrainClient("terrain-link-lost:" + lost);
                LogWarning("附属地形 TCP 失效（" + lost + "）→ 通过主连接申请新 ticket 后重连");
                // The 1000 ms gap stops the next tick from dialing before the fresh ticket can
                // arrive, e.g. at now = 12.3 s the earliest retry is 13300 ms.
                m_nextTerrainConnectMs = nowMs + 1000L;
                m_clientSync.RequestTerrainTicket();
                return;
            }
            // One live link at a time; a healthy existing link is never replaced.
            if (m_terrainClient != null)
            {
                return;
            }
            if (nowMs < m_nextTerrainConnectMs)
            {
                return;
            }

            byte[] ticket = m_clientSync.TerrainTicket;
            // Only a ticket of exactly 32 bytes is presented; null or any other length counts as
            // no ticket yet.
            if (ticket == null || ticket.Length != 32)
            {
                // With no error from the host the ticket may simply not have been requested, so
                // one is asked for. The 1 s back-off is set only when the send went out, so a
                // failed send is tried again on the next tick.
                if (string.IsNullOrEmpty(m_clientSync.TerrainTicketError))
                {
                    if (m_clientSync.RequestTerrainTicket())
                    {
                        m_nextTerrainConnectMs = nowMs + 1000L;
                    }
                }
                else
                {
                    // A host error means no ticket will come. Terrain then stays off this side
                    // link and is not moved onto the primary connection. The check is repeated
                    // every 5 s and logged only once.
                    LogOnce("terrain-ticket-missing", "主机没有签发地形 TCP ticket → 地形分流不可用（不改走主连接）");
                    m_nextTerrainConnectMs = nowMs + 5000L;
                }
                return;
            }

            // The link goes to the same host and port as the primary connection. The 256 and 3000
            // (milliseconds, going by the name) are passed through as they stand.
            TcpTerrainClient replacement = new TcpTerrainClient(m_wantHost, m_wantPort, 256);
            // Handlers are attached before ConnectTo so a frame or attach completion raised during
            // the connect is not lost.
            replacement.TerrainFrameReceived += HandleClientTerrainFrame;
            replacement.TerrainAttachCompleted += HandleClientTerrainAttachCompleted;
            bool connected = replacement.ConnectTerrain(m_clientSync.LocalClientId, ticket, 3000);
            if (!connected)
            {
                string reason = replacement.State + " (" + replacement.StateDetail + ")";
                // A failed candidate is unhooked before Dispose so it cannot call back into this
                // module afterwards; the field stays null and the retry comes one second later.
                replacement.TerrainFrameReceived -= HandleClientTerrainFrame;
                replacement.TerrainAttachCompleted -= HandleClientTerrainAttachCompleted;
                replacement.Dispose();
                m_nextTerrainConnectMs = nowMs + 1000L;
                LogWarning("附属地形 TCP 连接失败（" + reason + "）→ 下一拍重试");
                return;
            }

            // Published only after a successful connect, so m_terrainClient is either null or a
            // link that has attached.
            m_terrainClient = replacement;
            m_nextTerrainConnectMs = nowMs + 1000L;
        }

        /// <summary>
        /// Frames from the terrain link join the same bridge queue as primary frames, so they are
        /// handled in one place on the game thread.
        /// </summary>
        private void HandleClientTerrainFrame(ReceivedFrame frame)
        {
            m_bridge.PostFrame(frame);
        }

        private void HandleTerrainFrame(int clientId, ReceivedFrame frame)
        {
            m_bridge.PostFrame(frame);
        }

        private void HandleTerrainPeerAttached(int clientId)
        {
            // Ids of zero or below are not real peers and are ignored.
            if (clientId <= 0)
            {
                return;
            }
            Log("terrain-peer-attached clientId=" + clientId);
        }

        private void HandleTerrainPeerDetached(int clientId, string reason)
        {
            if (clientId <= 0)
            {
                return;
            }
            LogWarning("terrain-peer-detached clientId=" + clientId + " reason=" +
                       (reason ?? string.Empty));
        }

        private void DisposeTerrainClient(string reason)
        {
            // The field is cleared before Dispose, so re-entry from a callback, or a throwing
            // Dispose, never leaves a half-closed client published.
            TcpTerrainClient client = m_terrainClient;
            m_terrainClient = null;
            if (client == null)
            {
                return;
            }
            client.TerrainFrameReceived -= HandleClientTerrainFrame;
            client.TerrainAttachCompleted -= HandleClientTerrainAttachCompleted;
            // A failure to close is logged with the caller's reason and swallowed; teardown must
            // go on.
            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                LogWarning("关闭附属地形 TCP 失败（" + reason + "，" + ex.GetType().Name + "）");
            }
        }

        /// <summary>
        /// Requests a fresh circuit ticket over the primary connection after the handshake succeeded.
        /// Game thread only; at most one request is outstanding. A debounce timestamp keeps a failed send
        /// from turning into a busy loop.
        /// </summary>
        private void RequestFreshCircuitTicket(long nowMs)
        {
            // Guarded by the handshake, by the single-outstanding flag and by the debounce time,
            // so each tick does at most one send.
            if (m_clientSync == null || !m_clientSync.Handshaken || m_circuitTicketRequested ||
                nowMs < m_nextCircuitConnectMs)
            {
                return;
            }
            // The flag is set before the send so a re-entrant call during the send cannot issue a
            // second request.
            m_circuitTicketRequested = true;
            if (m_clientSync.RequestCircuitTicket())
            {
                m_circuitTicketRequestSentMs = nowMs;
                m_nextCircuitConnectMs = nowMs + 1000L;
                return;
            }
            // On a failed send the flag and send time are cleared so a later tick may try again,
            // but not before the 1 s debounce has passed.
            m_circuitTicketRequested = false;
            m_circuitTicketRequestSentMs = 0;
            m_nextCircuitConnectMs = nowMs + 1000L;
            LogWarning("主连接发送 CircuitTicketRequest 失败（通道不可用或显式背压）");
        }

        private void DisposeCircuitClient(string reason)
        {
            // Same ordering as DisposeTerrainClient: clear the field, unhook, then dispose,
            // swallowing close errors.
            TcpTerrainClient client = m_circuitClient;
            m_circuitClient = null;
            if (client == null)
            {
                return;
            }
            client.CircuitFrameReceived -= HandleClientCircuitFrame;
            client.CircuitAttachCompleted -= HandleClientCircuitAttachCompleted;
            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                LogWarning("关闭附属电路 TCP 失败（" + reason + "，" + ex.GetType().Name + "）");
            }
        }

        // ---- ClientSessionObserver --------------------------------------
        // Read-only state query surface for ports.
        // Returns non-null simply to avoid null checks at every call site.
        internal string ClientHostIdentity { get { return m_clientSync?.HostIdentity ?? string.Empty; } }
        internal string ClientHostName { get { return m_clientSync?.HostName ?? string.Empty; } }
        /// <summary>
        /// -1 means no client session; ids of zero or below are never used as peers here.
        /// </summary>
        internal int ClientLocalClientId { get { return m_clientSync != null ? m_clientSync.LocalClientId : -1; } }
        internal PlayerProfileSnapshot ClientHostProfile { get { return m_clientSync != null ? m_clientSync.HostProfile : null; } }

        // Host-assigned profile and placement of the local player.
        internal PlayerProfileSnapshot ClientAssignedProfile
        {
            get { return m_clientSync != null ? m_clientSync.AssignedProfile : null; }
        }

        internal bool ClientAssignedSkinAssetPresent
        {
            get { return m_clientSync != null && m_clientSync.AssignedSkinAssetPresent; }
        }

        internal bool ClientHasAssignedPlacement
        {
            get { return m_clientSync != null && m_clientSync.HasAssignedPlacement; }
        }

        internal PlayerPlacement ClientAssignedPosition
        {
            // With no session the default placement is returned; check ClientHasAssignedPlacement
            // before using it.
            get { return m_clientSync != null ? m_clientSync.AssignedPosition : default(PlayerPlacement); }
        }

        internal PlayerPlacement ClientAssignedSpawnPosition
        {
            get { return m_clientSync != null ? m_clientSync.AssignedSpawnPosition : default(PlayerPlacement); }
        }

        internal bool ClientHasAssignedState
        {
            get { return m_clientSync != null && m_clientSync.HasAssignedState; }
        }

        internal bool ClientAssignedIsFlying
        {
            get { return m_clientSync != null && m_clientSync.AssignedIsFlying; }
        }

        internal bool ClientAssignedIsCrouching
        {
            get { return m_clientSync != null && m_clientSync.AssignedIsCrouching; }
        }

        internal bool ClientProfileRequired
        {
            get { return m_clientSync != null && m_clientSync.ProfileRequired; }
        }

        internal string ClientProfileRequiredReason
        {
            get { return m_clientSync?.ProfileRequiredReason ?? string.Empty; }
        }

        /// <summary>
        /// Re-sends Hello on the CURRENT connection with the profile claimed on the role-creation screen
        /// (no reconnect, no new approval).
        /// </summary>
        private bool SendProfileHelloOnCurrentConnection()
        {
            // Needs a wanted, existing client and its sync state. The socket's liveness is not
            // checked here.
            if (m_wantClient && m_client != null && m_clientSync != null)
            {
                string reason;
                string storedSessionId;
                long storedBaseSequence;
                JoinIntent joinIntent;
                bool already = IsPlayingDownloadedWorld(
                    out reason, out storedSessionId, out storedBaseSequence, out joinIntent);
                // On a rejoin the applied sequence is the larger of the live counter and the
                // stored world baseline, so it never moves back below what is already on disk,
                // e.g. live 40 and stored 55 give 55. A first join reports 0.
                long appliedChange = already ? Math.Max(m_clientChangeSequence, storedBaseSequence) : 0;
                m_clientSync.SetAppliedChangeSequence(appliedChange);
                PlayerProfileSnapshot profile = null;
                // A failed claim leaves profile null, so the Hello carries no profile and the
                // local name is used instead.
                if (m_avatarLink == null || !m_avatarLink.TryGetHelloProfileClaim(out profile))
                {
                    profile = null;
                }
                string helloName = profile != null && profile.HasName ? profile.Name : PlayerIdentity.LocalName();
                // The scratch list is shared and reused, so it is cleared before each capture.
                m_knownRecordScratch.Clear();
                int knownRecords = m_avatarLink != null ? m_avatarLink.CaptureKnownRecordHashes(m_knownRecordScratch) : 0;
                // The session id is sent only with the already-has-world flag; a first join sends
                // an empty id.
                m_clientSync.SendHello(helloName, PlayerIdentity.LocalIdentity(), already,
                                       already ? storedSessionId : string.Empty, appliedChange, profile,
                                       m_knownRecordScratch, (uint)joinIntent);
                Log("角色创建完成 → 在当前连接上重发 Hello（不重连、不重新审批）：名字=" +
                    (profile?.Name ?? helloName) + " · 资料=" +
                    (profile != null ? "已携带" : "缺失") + " · 已知角色记录=" + knownRecords + " 条");
                // Returns true once the Hello has been handed to the sync layer, whether or not
                // the host accepts it.
                return true;
            }
            // False tells the caller the join cannot go on, so it must not carry on as if it had.
            LogWarning("角色创建完成时当前客户端连接已不可用（wantClient=" + m_wantClient +
                       " · client=" + (m_client == null ? "null" : "connected") + " · sync=" +
                       (m_clientSync == null ? "null" : "ready") +
                       "）→ 不假装继续加入；请从 Play 屏重新加入房间");
            return false;
        }

        /// <summary>
        /// Host-requested re-handshake: closes the current channel and connects again to the remembered
        /// host and port. A failed first attempt keeps the join flow alive for the retry loop.
        /// </summary>
        private bool ReconnectClient(string reason)
        {
            // Without a wanted client channel there is nothing to reconnect to.
            if (!m_wantClient || m_client == null)
            {
                LogWarning("要求重新握手（" + (reason ?? string.Empty) + "）时没有可重连的客户端通道" +
                           "（wantClient=" + m_wantClient + " · client=" + (m_client == null ? "null" : "connected") +
                           "）→ 不假装重连成功；请从 Play 屏重新加入房间");
                return false;
            }
            // Host and port are copied before StopChannel, which may reset the channel state.
            string host = m_wantHost;
            int port = m_wantPort;
            Log("按主机要求重新握手（" + (reason ?? string.Empty) + "）→ 重新连接 " + host + ":" + port +
                "；本次 Hello 会带上角色创建界面刚确定的资料（姓名/性别/皮肤）");
            StopChannel();
            string reconnectReason;
            if (ConnectTo(host, port, out reconnectReason))
            {
                return true;
            }
            LogWarning("重新握手的第一条连接没有连上（" + (reconnectReason ?? string.Empty) +
                       "）→ 保持加入流程，按 5s 间隔继续重试");
            // Still true: the join stays active and the retry loop keeps dialing, so the caller
            // must not treat this as a leave.
            return true;
        }

        /// <summary>
        /// Derives whether the player has already downloaded the complete world and re-joins the host of
        /// that world, from three pieces of evidence:
        ///   ① The player is still in the game (GameScreen) with a loaded Project and world directory;
        ///   ② The current world is a downloaded online world (downloaded-world port);
        ///   ③ The persisted session identity of the current world matches the host last joined.
        /// The decision itself is made by RejoinFlagPolicy; otherwise the host sends the complete package.
        /// </summary>
        private bool IsPlayingDownloadedWorld(out string reason, out string storedSessionId,
                                               out long storedBaseSequence, out JoinIntent joinIntent)
        {
            // Outputs and the cached directory are reset first so an early exit never leaves
            // values from an earlier call.
            storedSessionId = string.Empty;
            storedBaseSequence = 0;
            m_clientWorldDirectory = null;
            bool inGame = ScreensManager.CurrentScreen is GameScreen;
            GameEntitySystem.Project project = GameManager.Project;
            bool hasProject = project != null;
            string worldDir = null;
            if (hasProject)
            {
                worldDir = project.FindSubsystem<SubsystemGameInfo>(false)?.DirectoryName;
            }
            bool hasWorldDir = !string.IsNullOrEmpty(worldDir);
            if (hasWorldDir)
            {
                m_clientWorldDirectory = worldDir;
            }
            bool downloaded = false;
            // The downloaded-world port is asked only when a project and a world directory exist;
            // otherwise the join counts as a first join.
            if (hasProject && hasWorldDir)
            {
                IDownloadedWorldPort downloadedPort;
                if (m_context != null && m_context.TryGetPort(out downloadedPort) && downloadedPort != null)
                {
                    // An exception from the port is logged and treated as not downloaded, so the
                    // host sends the full world rather than the join failing.
                    try
                    {
                        downloaded = downloadedPort.IsDownloadedWorld(worldDir);
                        if (downloaded)
                        {
                            downloadedPort.TryGetWorldSession(worldDir, out storedSessionId,
                                                              out storedBaseSequence);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWarning("判断当前世界是否下载来的联机世界时抛异常：" + ex.GetType().Name + " " + ex.Message +
                                   " → 本次 Hello 按首次加入处理（主机会下发整图）");
                    }
                }
                else
                {
                    LogWarning("没有下载世界端口（世界传输模块未上线）→ 本次 Hello 按首次加入处理（主机会下发整图）");
                }
            }
            // The decision is left to RejoinFlagPolicy. The intent follows it: a rejoin when the
            // world is kept, a fresh join otherwise.
            bool already = RejoinFlagPolicy.ShouldSendAlreadyHasWorld(
                inGame, hasProject, hasWorldDir, downloaded, storedSessionId, m_lastHostSessionId, out reason);
            joinIntent = already ? JoinIntent.Rejoin : JoinIntent.FreshJoin;
            // The directory is appended to the reason for the log only; it does not change the
            // result.
            if (hasWorldDir)
            {
                reason = reason + "（当前世界目录 " + worldDir + "）";
            }
            return already;
        }

        /// <summary>The directory this client is playing (read from the GameInfo subsystem); empty when unknown.</summary>
        private string CurrentWorldDirectory()
        {
            // Any failure while reading the project gives an empty string, which callers treat as
            // unknown.
            try
            {
                SubsystemGameInfo info = GameManager.Project?.FindSubsystem<SubsystemGameInfo>(false);
                return info?.DirectoryName ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private bool IsPlayerPeer(int clientId)
        {
            // Only the hosting side has a server; a client never treats an id as a player peer.
            if (m_server == null)
            {
                return false;
            }
            PeerInfo[] peers = m_server.ListPeers();
            for (int i = 0; i < peers.Length; i++)
            {
                if (peers[i].Id == clientId)
                {
                    // The first entry with the id decides; an id not in the list counts as not a
                    // player.
                    return peers[i].Kind == ClientKind.Player;
                }
            }
            return false;
        }

        // Per-second rate limit of the chunk lifecycle log.
        // When a world is left, hundreds of chunks are unloaded within one second; logging each of them
        // saturates the main thread and makes leaving the game stall. Beyond the limit only a summary of
        // the suppressed lines is written.
        private bool AllowVerboseChunkLog()
        {
            // Whole-second buckets from TickCount64. The first call in a new second writes the
            // summary for the previous one and resets the counters.
            long second = Environment.TickCount64 / 1000L;
            if (second != m_chunkLogSecond)
            {
                if (m_chunkLogSuppressed > 0)
                {
                    Log("区块生命周期日志限流：上一秒省略 " + m_chunkLogSuppressed +
                        " 条（退出世界 / 大批卸载时避免逐条 Flush 卡顿）");
                }
                m_chunkLogSecond = second;
                m_chunkLogInSecond = 0;
                m_chunkLogSuppressed = 0;
            }
            // At most 8 verbose lines per second, e.g. 300 unloads in one second log 8 and count
            // 292 for the summary.
            if (m_chunkLogInSecond < 8)
            {
                m_chunkLogInSecond++;
                return true;
            }
            m_chunkLogSuppressed++;
            return false;
        }

        // Cleanup before Dispose: if the last second is suppressed, output the summary first to avoid losing the last record.
        private void FlushChunkLogSuppression()
        {
            // Writes nothing when nothing was held back, so it can be called on every teardown.
            if (m_chunkLogSuppressed <= 0)
            {
                return;
            }
            Log("区块生命周期日志限流：本秒省略 " + m_chunkLogSuppressed + " 条（退出世界 / 大批卸载时避免逐条 Flush 卡顿）");
            m_chunkLogSuppressed = 0;
        }

        private void HandleChunkAllocated(ChunkKey key)
        {
            if (m_clientSync != null)
            {
                m_clientSync.OnMemoryChunkAllocated(key);
            }

            if (m_verbose && AllowVerboseChunkLog())
            {
                Log("区块分配（进入内存）" + key + "（内存区块 " + m_bridge.AllocatedCount +
                    " · 常驻 " + m_bridge.ResidentCount + "）");
            }
        }

        /// <summary>
        /// A chunk leaves memory → tell the client cache; its footprint re-verification is no longer needed.
        /// </summary>
        private void HandleChunkFreed(ChunkKey key)
        {
            if (m_clientSync != null)
            {
                m_clientSync.OnMemoryChunkFreed(key);
            }

            // A freed chunk is no longer footprint-verified; keeping the entry would let a later
            // reallocation skip re-verification.
            m_footprintVerifiedResidency.Remove(key);

            if (m_verbose && AllowVerboseChunkLog())
            {
                Log("区块释放（离开内存）" + key + "（内存区块 " + m_bridge.AllocatedCount +
                    " · 常驻 " + m_bridge.ResidentCount + "）");
            }
        }

        /// <summary>
        /// A memory chunk is no longer reported to the host: handled like a freed chunk, always logged.
        /// </summary>
        private void HandleChunkWireExcluded(ChunkKey key, string reason)
        {
            // To the client cache an excluded chunk looks freed, and its verified residency is
            // dropped for the same reason. This is logged every time, without the rate limit.
            if (m_clientSync != null)
            {
                m_clientSync.OnMemoryChunkFreed(key);
            }

            m_footprintVerifiedResidency.Remove(key);

            LogWarning("[ZalneRex][terrain-sync] 内存区块不再上报 " + key + "：" + reason + " · 当前内存区块 " +
                       m_bridge.AllocatedCount + " / 常驻 " + m_bridge.ResidentCount +
                       "（memoryNotResident " + m_bridge.MemoryNotResident + "）");
        }

        /// <summary>
        /// A memory chunk is reported to the host again: handled like a newly allocated chunk.
        /// </summary>
        private void HandleChunkWireIncluded(ChunkKey key)
        {
            // Re-inclusion looks like a fresh allocation to the client cache. The verified
            // residency is not restored here.
            if (m_clientSync != null)
            {
                m_clientSync.OnMemoryChunkAllocated(key);
            }

            Log("[ZalneRex][terrain-sync] 内存区块重新上报 " + key + "（内容已定稿）· 内存区块 " +
                m_bridge.AllocatedCount + " / 常驻 " + m_bridge.ResidentCount);
        }

        /// <summary>
        /// The chunk's content is available → tell the client cache.
        /// </summary>
        private void HandleChunkLoaded(ChunkKey key)
        {
            if (m_clientSync != null)
            {
                m_clientSync.OnChunkLoaded(key);
            }

            if (m_verbose && AllowVerboseChunkLog())
            {
                Log("区块加载（内容可用）" + key + "（常驻 " + m_bridge.ResidentCount +
                    " · 内存区块 " + m_bridge.AllocatedCount + "）");
            }
        }

        /// <summary>
        /// The chunk's content is no longer available → tell the client cache and log.
        /// </summary>
        private void HandleChunkUnloaded(ChunkKey key)
        {
            // Only the loaded state is cleared. The chunk's allocation and verified residency
            // remain until it is freed.
            if (m_clientSync != null)
            {
                m_clientSync.OnChunkUnloaded(key);
            }

            if (m_verbose && AllowVerboseChunkLog())
            {
                Log("区块内容不再可用 " + key + "（常驻 " + m_bridge.ResidentCount +
                    " · 内存区块 " + m_bridge.AllocatedCount + "；块仍在内存时方框保留）");
            }
        }

        /// <summary>
        /// A local cell write: the host broadcasts it to its recipients.
        /// </summary>
        private void HandleHostCellChanged(ChunkKey key, CellEdit edit)
        {
            // With no host the write reaches no one.
            if (m_host == null)
            {
                // A LOCAL write on a client with no host has no recipient — count it so a lost build can be
                // attributed, and warn rate-limited.
                if (m_wantClient)
                {
                    m_hostCellNoHost++;
                    long now = Environment.TickCount64;
                    // The first lost write always logs, later ones at most every 5000 ms, while
                    // the counter still counts each one.
                    if (m_lastHostCellNoHostLogMs == 0 || now - m_lastHostCellNoHostLogMs >= 5000)
                    {
                        m_lastHostCellNoHostLogMs = now;
                        LogWarning("[ZalneRex][terrain-sync] 本端是客户端角色但连接不在了：一格本地写入（" +
                                   key + " " + edit.X + "," + edit.Y + "," + edit.Z +
                                   "）走不到主机 → 当下没有接收者；累计 " + m_hostCellNoHost +
                                   " 格（重连后由强制核对 / 整块回传纠正）");
                    }
                }
                return;
            }
            // The return value is the number of recipients; zero is counted so edits nobody
            // received can be seen.
            int sent = m_host.BroadcastCellChange(key, edit);
            if (sent == 0)
            {
                m_hostCellNoRecipient++;
            }
            if (m_verbose && sent > 0)
            {
                Log("下发改动 " + key + " (" + edit.X + "," + edit.Y + "," + edit.Z + ") → " + sent +
                    " 个投递目标（内存集合包含该块的身份 ∪ 兴趣窗口订阅者）");
            }
        }

        /// <summary>
        /// Passes the classified mutation of a chunk on to the host.
        /// </summary>
        private void HandleHostCellClassified(ChunkKey key, CellEdit edit, ChunkMutationKind kind)
        {
            // Read into a local once so a host torn down meanwhile is not used after the null
            // check.
            TerrainSyncHost host = m_host;
            if (host == null)
            {
                return;
            }
            host.MarkChunkMutation(key, kind);
        }

        // --- Trace / problem sinks: traces go to Log, problems to LogWarning ---
        private void HandleHostOnDemandTrace(string reason)
        {
            Log(reason);
        }

        private void HandleHostReportUnresolved(string reason)
        {
            LogWarning(reason);
        }

        private void HandleHostPendingTrace(string reason)
        {
            Log(reason);
        }

        private void HandleHostSessionTrace(string reason)
        {
            Log(reason);
        }

        private void HandleHostSessionProblem(string reason)
        {
            LogWarning(reason);
        }

        private void HandleClientQueueSaturated(string reason)
        {
            Log(reason);
        }

        private void HandleClientDecodeFailed(string reason)
        {
            LogWarning(reason);
        }

        private void HandleHostClientChunkTrace(string reason)
        {
            Log(reason);
        }

        private void HandleHostClientChunkProblem(string reason)
        {
            LogWarning(reason);
        }

        private void HandleClientChunkSetFailed(string reason)
        {
            LogWarning(reason);
        }

        /// <summary>
        /// The public share identity of the CURRENT session, from whichever side holds one: the host
        /// (memory only, may be empty before /host) or a connected client (the server's identity).
        /// Empty before any session has one.
        /// </summary>
        internal string CurrentSessionId
        {
            get
            {
                // The hosting side answers with its own id; the client's view is not used then.
                if (m_server != null)
                {
                    return m_sessionId ?? string.Empty;
                }
                string serverIdentity = m_clientSync != null ? m_clientSync.HostSessionId : null;
                // Without a live client session, fall back to the last known host identity.
                return serverIdentity ?? m_lastHostSessionId ?? string.Empty;
            }
        }

        /// <summary>Per-chunk circuit sequence for the current host or client; not persisted or globally allocated.</summary>
        internal long CurrentCircuitTerrainSequenceForChunk(ChunkKey key)
        {
            // The host's per-chunk counter wins; a client reports the last applied one, and 0 when
            // neither side exists.
            return m_host != null
                ? m_host.CurrentChangeSequenceForChunk(key)
                : (m_clientSync != null ? m_clientSync.LastAppliedChangeSequenceForChunk(key) : 0);
        }
        internal long CurrentChangeSequence { get { return m_host != null ? m_host.CurrentChangeSequence : 0; } }

        /// <summary>
        /// Downloaded-world receipt: record that a complete world package has been installed.
        /// The installed world's base sequence becomes this client's change-sequence baseline, and the
        /// session identity is remembered so a later reconnect can request catch-up instead of a full
        /// re-download.
        /// </summary>
        internal void OnClientWorldInstalled(string worldDirectory, string sessionId, long baseSequence)
        {
            // A negative base is clamped to 0.
            m_clientChangeSequence = Math.Max(0, baseSequence);
            // An empty session id keeps the previous remembered host id rather than clearing it.
            if (!string.IsNullOrEmpty(sessionId))
            {
                m_lastHostSessionId = sessionId;
            }
            m_clientWorldDirectory = worldDirectory;
            // With a live sync the new baseline is pushed at once; otherwise it is applied on the
            // next Hello.
            if (m_clientSync != null)
            {
                m_clientSync.SetAppliedChangeSequence(m_clientChangeSequence);
            }
            Log("下载世界已导入：上次应用序号对齐到世界清单基线 " + m_clientChangeSequence +
                " · 会话 " + SessionIdentity.Short(sessionId) +
                "（之后的重连会带上它请求追帧；主机历史不覆盖时才整图重下）");
        }

        // Host rejected a join. Stop reconnecting and report exactly once; the upper layer tells the player.
        private void HandleClientJoinRejected(int clientId, string reason)
        {
            string text = string.IsNullOrEmpty(reason) ? "(主机未说明原因)" : reason;
            LogWarning("主机拒绝加入（clientId=" + clientId + "）：" + text + " → 停止本次加入（不再自动重连），由上层提示玩家");
            // Clearing m_wantClient stops auto-reconnect, and the drop request makes the scheduler
            // close the connection.
            m_wantClient = false;
            m_clientDropRequested = true;
            // The event carries a non-empty text, so subscribers never receive null or an empty
            // reason.
            JoinRejected?.Invoke(text);
        }

        /// <summary>
        /// World-retention check made BEFORE tearing the client state down: returns true when the local
        /// player is still inside a loaded world and not dead, i.e. the drop should be treated as a
        /// recoverable network loss (keep the world, re-dial, re-sync) instead of a full leave.
        /// </summary>
        private bool ShouldHoldWorldForReconnect(out string reason)
        {
            // The checks run from cheapest to most specific, and any of them failing means a full
            // leave instead of a reconnect.
            if (GameManager.Project == null)
            {
                reason = "Project 已销毁（已离开世界）→ 不重连，按完全重新加入处理";
                return false;
            }
            if (!(ScreensManager.CurrentScreen is GameScreen))
            {
                reason = "当前不在游戏内（Play 屏 / 世界列表）→ 不重连";
                return false;
            }
            if (m_shell == null || m_shell.Terrain == null)
            {
                reason = "地形子系统不可用 → 无法确认世界状态，不重连";
                return false;
            }
            try
            {
                if (GameManager.Project.FindSubsystem<SubsystemGameInfo>(false) == null)
                {
                    reason = "读不到 SubsystemGameInfo → 不重连";
                    return false;
                }
            }
            catch (Exception ex)
            {
                reason = "检查世界状态时抛异常（" + ex.GetType().Name + "）→ 不重连";
                return false;
            }
            try
            {
                SubsystemPlayers players = GameManager.Project.FindSubsystem<SubsystemPlayers>(false);
                IReadOnlyList<ComponentPlayer> playerList = players?.ComponentPlayers;
                // A missing player table keeps the hold, since the world itself was already
                // confirmed alive.
                if (playerList == null)
                {
                    reason = "读不到玩家表 → 按仍在世界里处理（上面的判据已足够）";
                    return true;
                }
                // Every listed player is checked; any one dead or asleep cancels the hold.
                foreach (ComponentPlayer candidate in playerList)
                {
                    ComponentPlayer local = candidate;
                    if (local != null && local.ComponentHealth != null)
                    {
                        // Dead (or respawning) → the client state is meaningless; do not retry.
                        if (local.ComponentHealth.Health <= 0f)
                        {
                            reason = "本机玩家处于死亡状态 → 不重连";
                            return false;
                        }
                        if (local.ComponentSleep != null && local.ComponentSleep.SleepFactor > 0f)
                        {
                            reason = "本机玩家正在睡眠 → 不重连";
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The checks above already established the world is alive, so a failed player
                // inspection keeps the hold valid.
            }
            reason = "仍在游戏内且世界已加载 → 保持世界并重连";
            return true;
        }

        // The host exits the game gracefully → leave the world directly, without a reconnect window.
        private void HandleClientHostShutdown(string reason)
        {
            // Sets the kicked flag so the host's exit is treated like a kick and no reconnect
            // window opens.
            string text = string.IsNullOrEmpty(reason) ? "host shutting down" : reason;
            LogWarning("主机正常退出游戏（" + text + "）→ 直接退出世界，**不进入重连窗口**（主机进程已结束，重连没有意义）");
            m_clientKicked = true;
            ExitWorldNow("host-shutdown：" + text);
        }

        private void ExitWorldNow(string reason)
        {
            // The wanted flag and the reconnect window are cleared first so no retry starts while
            // the links are torn down.
            m_wantClient = false;
            m_reconnectWindowUntilMs = 0;
            m_reconnectWindowAttempts = 0;
            m_connectAttempt = null;
            if (m_client != null)
            {
                // The primary client is disposed directly, without unhooking its handlers the way
                // DropClientConnection does.
                try { m_client.Dispose(); } catch (Exception) { }
                m_client = null;
                m_clientSync = null;
            }
            // The side links are closed after the primary one, and the world exit is requested
            // only when an exit helper is present.
            DisposeCircuitClient(reason);
            DisposeTerrainClient(reason);
            if (m_clientExit != null)
            {
                m_clientExit.TryExitWorldOnHostLost(reason);
            }
        }

        // The host kicked this client: leave the world directly and do NOT enter a reconnect window
        // (the host said no; retrying would get the same verdict).
        private void HandleClientKickedByHost(string reason, bool superseded)
        {
            string text = string.IsNullOrEmpty(reason) ? "host-kicked" : reason;
            LogWarning("主机把本端踢出房间（" + (superseded ? "同一身份在别处重新加入" : "主机操作") + "）：" + text +
                       " → 直接退出世界，**不进入重连窗口**");
            m_clientKicked = true;
            ExitWorldNow("host-kicked：" + text);
        }

        /// <summary>
        /// The host rejected the rejoin: the downloaded world's session is forgotten and the change
        /// sequence reset. Unless the host sends the full world on this connection, the connection is
        /// dropped so the next join is a first join.
        /// </summary>
        private void HandleClientRejoinRejected(string reason, bool hostWillSendWorld)
        {
            LogWarning("主机拒绝重连：" + reason +
                       " → 作废下载世界的会话标识" +
                       (hostWillSendWorld ? "；主机将在本连接下发整图，客户端等导入后进入" : "；断开本连接，以首次加入身份重连（主机才会下发整图）"));
            // The stored session is forgotten and the counter reset, so the next Hello cannot
            // claim the stale world again.
            ForgetCurrentWorldSession();
            m_clientChangeSequence = 0;
            // Only when the host will not send the world on this connection is a drop requested,
            // to force a first join.
            if (!hostWillSendWorld)
            {
                RequestClientDrop("主机是旧构建（HelloAck 没有会话字段），必须重连成首次加入");
            }
        }

        private void HandleClientCatchUpRejected(string reason)
        {
            // Logged once per flag, and only the first rejection forgets the session and asks for
            // a drop.
            if (m_clientCatchUpRejectionLogged)
            {
                return;
            }
            m_clientCatchUpRejectionLogged = true;
            LogWarning("主机拒绝追帧（历史已裁剪 / 非重连）：" + reason +
                       " → 作废下载世界的会话标识、断开连接并以首次加入身份重连（整图重下；绝不带着过期世界继续玩）");
            ForgetCurrentWorldSession();
            m_clientChangeSequence = 0;
            RequestClientDrop("追帧被拒绝（需要整图重下）");
        }

        /// <summary>
        /// Forgets the current world's session through the downloaded-world port, so the next Hello makes
        /// the host send the full archive.
        /// </summary>
        private void ForgetCurrentWorldSession()
        {
            string worldDir = CurrentWorldDirectory();
            // Without a directory nothing is forgotten; the old session goes out again and the
            // host judges it again.
            if (string.IsNullOrEmpty(worldDir))
            {
                LogWarning("追帧/重连被拒绝，但读不到当前世界目录 → 无法作废会话标识；下次 Hello 仍会带旧会话，由主机再次判定（不会静默继续）");
                return;
            }
            IDownloadedWorldPort port;
            if (m_context != null && m_context.TryGetPort(out port) && port != null)
            {
                port.ForgetWorldSession(worldDir);
            }
        }

        /// <summary>
        /// Marks the client connection for teardown; the game-thread scheduler closes it
        /// (DropClientConnection).
        /// </summary>
        private void RequestClientDrop(string why)
        {
            // Only flags are set; the close itself happens later on the game thread, so this is
            // safe to call from callbacks.
            m_clientDropRequested = true;
            m_clientDropReason = why;
        }

        /// <summary>
        /// Unconditional client-connection teardown (no world cleanup, no main-menu push):
        /// close the socket and reset the reconnect state. Game thread only.
        /// </summary>
        private void DropClientConnection()
        {
            // Side links always close first, even when there is no primary client.
            DisposeCircuitClient("client-drop");
            DisposeTerrainClient("client-drop");
            if (m_client == null)
            {
                m_clientDropRequested = false;
                m_clientDropReason = null;
                return;
            }
            // The reason is read, then cleared with the flag before the close, so a request made
            // during teardown is not lost under the old reason.
            string why = m_clientDropReason ?? "客户端要求重连";
            m_clientDropRequested = false;
            m_clientDropReason = null;
            // Each unhook sits in its own try so one failure cannot stop the rest of the handlers
            // from being removed.
            try
            {
                m_client.FrameReceived -= m_bridge.PostFrame;
            }
            catch (Exception)
            {
            }
            try
            {
                if (m_clientSync != null)
                {
                    m_clientSync.Saturated -= HandleClientQueueSaturated;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (m_clientSync != null) m_clientSync.DecodeFailed -= HandleClientDecodeFailed;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.ClientChunkSetFailed -= HandleClientChunkSetFailed;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.RejoinRejected -= HandleClientRejoinRejected;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.CatchUpRejected -= HandleClientCatchUpRejected;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.CatchUpTrace -= HandleClientCatchUpTrace;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.CatchUpProblem -= HandleClientCatchUpProblem;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.ResidentRequeue -= HandleClientResidentRequeue;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.RepeatedMismatch -= HandleClientRepeatedMismatch;
            }
            catch (Exception) { }
            try
            {
                if (m_clientSync != null) m_clientSync.VerifyNotStarted -= HandleClientVerifyNotStarted;
            }
            catch (Exception) { }
            try
            {
                m_client.Dispose();
            }
            catch (Exception)
            {
            }
            m_client = null;
            m_clientSync = null;
            // The reconnect counters are reset so the next tick dials at once, as a first join.
            m_reconnectAttempts = 0;
            m_nextReconnectMs = 0;
            LogWarning("已断开与主机的连接（" + why + "）→ 下一次 tick 以首次加入身份重连（主机将下发整图）");
        }

        private void HandleHostRejoinTrace(string reason)
        {
            Log(reason);
        }

        private void HandleHostCatchUpTrace(string reason)
        {
            Log(reason);
        }

        private void HandleHostCatchUpProblem(string reason)
        {
            LogWarning(reason);
        }

        private void HandleClientCatchUpTrace(string reason)
        {
            Log(reason);
        }

        private void HandleClientCatchUpProblem(string reason)
        {
            LogWarning(reason);
        }

        private void HandleClientResidentRequeue(string reason)
        {
            Log(reason);
        }

        private void HandleClientRepeatedMismatch(string reason)
        {
            LogWarning(reason);
        }

        private void HandleClientVerifyNotStarted(string reason)
        {
            LogWarning(reason);
        }

        private void HandleClientMismatchRetryExhausted(string reason)
        {
            LogWarning(reason);
        }
    }
}
