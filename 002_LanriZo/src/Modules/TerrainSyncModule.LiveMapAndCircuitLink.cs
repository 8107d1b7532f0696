/*
 * Attaches the shared terrain bridge to the active world's terrain subsystem, builds and sends
 * live map snapshots to peers, routes outgoing messages over the main or the side terrain
 * connection, and tracks peer join, loss and side-circuit attach events. HandleFrame passes every
 * frame to the message dispatcher and forwards most of them to subscribers. SendLiveMap keeps
 * encoded batches in a cache keyed by view and resident chunk count, and rebuilds them through
 * BuildLiveMap, which gathers animals, player slots, peer centers and chunk states. The send paths
 * share m_hostClientId, which a player join sets and SendThroughChannel may retarget.
 * UpdateCircuitClientConnection steps the client's side circuit link each call: request a ticket,
 * wait for it, connect, and on loss or failure dispose and request again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Telemetry;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    /// <summary>
    /// 地形确认同步的运行时模块：把 <see cref="TerrainSyncHost"/> / <see cref="TerrainSyncClient"/> 挂到真实的本地连接上
    /// 并推动一个泵循环。
    /// </summary>
    public sealed partial class TerrainSyncModule : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort, IWindowBroadcastPort, IKnownRecordHashPort
    {
        /// <summary>外壳换了时重挂一次桥（世界切换时 Project 会换新的 SubsystemTerrain 实例）。</summary>
        private void WireShell()
        {
            // The project is read on every call and compared by reference with m_shellProject, so
            // a world switch is detected without any event.
            GameEntitySystem.Project project = Game.GameManager.Project;
            // Both roles being null means the module is stopped, so any shell that is still wired
            // is detached and the remembered project is forgotten.
            if (m_host == null && m_client == null)
            {
                // 模块已 Stop：清掉已注入的桥，免得把「停止」后的旧桥留在活世界里继续通知。
                if (m_shell != null) { try { m_shell.Bridge = null; } catch (Exception) { } m_shell = null; }
                m_shellProject = null;
                return;
            }
            // Fast path: the same project is already wired to a live shell, so repeated calls do
            // nothing.
            if (m_shell != null && ReferenceEquals(m_shellProject, project)) return;
            // The old shell is unhooked before the switch, and the try/catch lets a throwing
            // setter never block it. Resetting m_shellMissingLogged lets a missing shell in the
            // new world be logged again.
            if (m_shell != null) { try { m_shell.Bridge = null; } catch (Exception) { } m_shell = null; m_shellMissingLogged = false; }
            // The project is stored before the lookup. If no shell is found, m_shell stays null,
            // the fast path above does not apply, and the next call repeats the lookup while the
            // flag keeps the log to one line.
            m_shellProject = project;
            if (project == null) { return; }
            // 新世界的"已核对"记录一律作废：换了 Project 就是换了一个完全不同的世界，
            // residency 只是裸 ChunkKey 集合、不区分世界；旧世界的核对记录留着跨到新世界就是错误权威来源。
            m_footprintVerifiedResidency.Clear();
            // Only a client-side sync object is told of the replacement; without one the residency
            // clear above is the only reset.
            if (m_clientSync != null)
                m_clientSync.OnClientWorldReplaced("世界已激活 / Project 换新：旧世界的核对状态作废，重新排队常驻区块");
            try
            {
                Game.SubsystemTerrain files = project.FindSubsystem<Game.SubsystemTerrain>(false);
                // The cast gives null when the subsystem is not the injected shell type, which is
                // the "not injected" case logged below.
                m_shell = files as LanriZo.Engine.SuSubsystemTerrain;
                if (m_shell == null) { if (!m_shellMissingLogged) { m_shellMissingLogged = true; Log("未找到注入后的 SubsystemTerrain 外壳（注入可能未生效），暂不同步地形"); } return; }
                m_shell.Bridge = m_bridge;
                // 必须同时喂引擎壳和共享桥：只有客户端是副本角色。
                m_shell.ClientReplica = m_client != null;
                // Both flags come from the same condition, so the shell and the bridge never
                // disagree on the replica role.
                m_bridge.ClientReplica = m_client != null;
                Log("地形桥已注入引擎外壳（无静态引用）：SubsystemTerrain → " + m_shell.GetType().Name + " · 角色=" + (m_client != null ? "client-replica" : "authority"));
            }
            catch (Exception e) { Log("注入地形桥失败：" + e.GetType().Name + " " + e.Message); }
        }

        private void HandleFrame(ReceivedFrame frame)
        {
            // Every frame reaches the dispatcher first, including the three types that are
            // filtered out below.
            m_messages.Dispatch(in frame);
            // These three types end here: they are handled by the dispatcher only and are never
            // raised to m_frameArrived subscribers.
            if (frame.Type == MessageType.MapRequest ||
                frame.Type == MessageType.PlayerPosition ||
                frame.Type == MessageType.PlayerPositions)
            {
                return;
            }
            m_frameArrived?.Invoke(frame);
        }

        /// <summary>
        /// 实时地图"快照"：快照键内容不变且距上次构建不足 700ms 就复用同一批缓存，否则重建。
        /// 构建好后主动逐批发给目标客户端（调试端先收一份遥测）。
        /// </summary>
        private void SendLiveMap(int clientId, int radius, bool all, bool hasRequestedCenter, int requestedChunkX, int requestedChunkZ)
        {
            if (m_server == null) { return; }
            // A radius of zero or less becomes 2 before clamping, so a request with no radius
            // still gets a small window.
            radius = LiveMapCodec.ClampRadius(radius <= 0 ? 2 : radius);
            // Real time in milliseconds; the same clock measures the 700 ms cache age.
            long now = (long)(global::Engine.Time.RealTime * 1000.0);
            bool cellKnown = TryGetLocalPlayerCell(out int cellX, out int cellY, out int cellZ, out string cellReason);
            int centerChunkX, centerChunkZ;
            // The center is chosen in this order: an explicit center from the request, then the
            // local player's cell, then (0,0).
            if (hasRequestedCenter)
            {
                centerChunkX = requestedChunkX; centerChunkZ = requestedChunkZ;
            }
            else if (cellKnown)
            {
                // An arithmetic right shift by 4 is a floor division by 16, so negative cells map
                // correctly: cell -1 gives chunk -1 and cell 31 gives chunk 1.
                centerChunkX = cellX >> 4; centerChunkZ = cellZ >> 4;
            }
            else
            {
                LogOnce("livemap-no-local-player", "实时地图：无法确定本机玩家（" + cellReason + "）→ 未指定区块时窗口中心按 (0,0) 回（不拿别的角色顶替）");
                centerChunkX = 0; centerChunkZ = 0;
            }
            // Example keys: a window at chunk (3,-2) with radius 2 and 120 resident chunks gives
            // "3:-2:2:120"; the whole-area view gives "all:120". Because the resident count is in
            // the key, loading or unloading chunks forces an early rebuild.
            string key = (all ? "all" : centerChunkX + ":" + centerChunkZ + ":" + radius) + ":" + m_bridge.ResidentCount;
            // The snapshot is rebuilt when there is no cache, the key changed, or the cache is at
            // least 700 ms old. Otherwise the same encoded bytes are reused for this client.
            if (m_liveMapBatches == null || key != m_liveMapKey || now - m_liveMapBuiltMs >= 700)
            {
                m_liveMapKey = key;
                m_liveMapBuiltMs = now;
                // The snapshot id rises with each rebuild; if it overflows to zero or below it
                // restarts at 1, so ids stay positive.
                m_liveMapSnapshotId++;
                if (m_liveMapSnapshotId <= 0) { m_liveMapSnapshotId = 1; }
                // Timing covers building, encoding and the size check, and is saved only when all
                // of them succeed.
                long started = Stopwatch.GetTimestamp();
                LiveMapSnapshot snapshot = BuildLiveMap(all, cellKnown, cellX, cellY, cellZ,
                    centerChunkX, centerChunkZ, radius);
                List<byte[]> freshBatches;
                try
                {
                    freshBatches = LiveMapCodec.EncodeBatches(snapshot, m_liveMapSnapshotId);
                }
                catch (Exception e)
                {
                    // 编码失败：不发这一拍快照（绝不发截断的数据）、下一拍重试。
                    // 不能任由异常冒泡——HandleFrame 跑在“消息泵”线程里，未捕获异常会杀掉整条 pump。
                    m_liveMapBatches = null; m_liveMapKey = string.Empty;
                    LogOnce("livemap-encode-failed:" + e.GetType().Name,
                        "实时地图快照编码失败（本次不发，等下次重试；绝不发送截断的数据）：" + e.GetType().Name + " " + e.Message);
                    return;
                }
                // A single batch over 61440 bytes cancels the whole send and clears the cache, so
                // a request never receives part of a snapshot, and the next one rebuilds.
                for (int index = 0; index < freshBatches.Count; index++)
                {
                    if (freshBatches[index].Length <= 61440) { continue; }
                    m_liveMapBatches = null; m_liveMapKey = string.Empty;
                    LogOnce("livemap-batch-oversize", "实时地图第 " + (index + 1) + '/' + freshBatches.Count + " 批 "
                        + freshBatches[index].Length + " 字节超过单帧上限 " + 61440
                        + "（本次不发；在线玩家端过多或已加载区块过多）");
                    return;
                }
                // Stopwatch ticks are turned into milliseconds using Stopwatch.Frequency.
                m_liveMapBuildMs = (long)((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
                m_liveMapChunkCount = snapshot.Chunks.Count; m_liveMapBatchCount = freshBatches.Count;
                m_liveMapBatches = freshBatches;
                if (m_verbose)
                {
                    // The pending-client totals are computed only for this verbose log line and
                    // are not kept anywhere.
                    int pendingTotal = 0; int pendingChunks = 0;
                    for (int i = 0; i < snapshot.Chunks.Count; i++) { if (snapshot.Chunks[i].PendingClients > 0) { pendingChunks++; pendingTotal += snapshot.Chunks[i].PendingClients; } }
                    Log("实时地图：" + (all ? "整片已加载区域" : "窗口 " + centerChunkX + "," + centerChunkZ + " 半径 " + radius)
                        + " · 角色 " + (cellKnown ? "(" + cellX + "," + cellY + "," + cellZ + ")" : "未知")
                        + " · " + snapshot.Chunks.Count + " 块 / " + m_liveMapBatches.Count + " 批"
                        + " · 玩家端 " + snapshot.Clients.Count + " 个 / 其当前内存区块条目 " + snapshot.ClientChunks.Count + " 条"
                        + " · 角色槽位 " + snapshot.Players.Count + " 个"
                        + " · 欠更新标块 " + pendingChunks + "（客户端 " + pendingTotal + "）"
                        + " · 构建 " + m_liveMapBuildMs + " ms");
                }
            }
            // Debug clients get a telemetry message before the map batches. Telemetry is built on
            // every call and is not part of the cache.
            var kind = m_server.KindOf(clientId);
            if (kind == ClientKind.Debug) { var telemetry = BuildLiveTelemetry(clientId); TrySendPeerMessage(clientId, MessageType.LiveMapTelemetry, telemetry.ToByteArray()); }
            // Batches go out in order. The first failed send stops the rest, and the cache is kept
            // so the next request can resend it.
            for (int i = 0; i < m_liveMapBatches.Count; i++)
            {
                if (!TrySendPeerMessage(clientId, MessageType.MapState, m_liveMapBatches[i]))
                { Log("实时地图回包发送失败（目标客户端 " + clientId + "，第 " + (i + 1) + '/' + m_liveMapBatches.Count + " 批）"); return; }
            }
        }

        /// <summary>
        /// 实时地图动物清单：向主机动物源取活体格。取数失败进日志（不静默吞成"没有动物"）；
        /// 条目恒存在（Count=0 也是合法清单）；超过上限只发前面的部分，丢弃数累计并进日志。
        /// </summary>
        private void BuildLiveMapAnimals(LiveMapSnapshot snapshot)
        {
            const int animalCap = 512;
            snapshot.Animals.Clear();
            // The count is reset before any early return, so it describes this snapshot even when
            // there is no creature source or it fails.
            m_animalsInFeed = 0;
            if (m_creatureCells == null) { return; }
            m_liveMapAnimalScratch.Clear();
            // A negative return means the source could not be read, and reason says why; zero is a
            // valid empty list.
            int captured = m_creatureCells.CaptureHostCreatureCells(m_liveMapAnimalScratch, out string reason);
            if (captured < 0)
            {
                LogRateLimited("livemap-animals-unavailable", "实时地图：读不到主机端动物位置（" + reason + "）→ 本快照 animals=0（不猜、不拿客户端复制体顶替）", 5000);
                return;
            }
            // Fill decides how many entries are sent and how many are dropped. Drops are added to
            // m_animalsTruncated, a running total that this code never resets.
            int sent = LiveMapAnimalFeed.Fill(snapshot.Animals, m_liveMapAnimalScratch, animalCap, out int dropped);
            m_animalsInFeed = sent;
            if (dropped <= 0) { return; }
            m_animalsTruncated += dropped;
            LogRateLimited("livemap-animals-truncated", "实时地图动物清单被上限截断：主机 " + captured + " 只 → 只发前 " + sent + " 只（上限 " + animalCap
                + "）；本次丢弃 " + dropped + "，累计 animalsTruncated=" + m_animalsTruncated + "（重建房间 / 会话结束后清零）", 5000);
        }

        /// <summary>同一个键在 <paramref name="intervalMs"/> 毫秒内只记一次日志。</summary>
        private void LogRateLimited(string key, string message, int intervalMs)
        {
            long now = (long)(global::Engine.Time.RealTime * 1000.0);
            // Each key has its own timestamp, and the first message for a key is always logged.
            // With 5000 ms, a log at 10000 ms mutes that key until 15000 ms. Keys that include a
            // type name or slot key get separate timers and dictionary entries.
            if (m_lastRateLimitedLogMs.TryGetValue(key, out long last) && now - last < intervalMs) { return; }
            m_lastRateLimitedLogMs[key] = now;
            Log(message);
        }

        /// <summary>
        /// 实时地图角色槽位：从联机角色视图取每个角色槽位一条条目；取不到的身份稳定键留空（不猜、不拿区块中心或玩家 id 顶替）。
        /// 玩家端的身份稳定键从 <see cref="TerrainSyncHost.GetSnapshot"/> 取得。
        /// </summary>
        private void BuildLiveMapPlayers(LiveMapSnapshot snapshot)
        {
            snapshot.Players.Clear();
            // Without the avatar link the players list stays empty and the logged signature is
            // left unchanged.
            if (m_avatarLink == null)
            {
                LogRateLimited("livemap-players-no-link", "实时地图：没有接上联机角色视图（IAvatarTerrainLink）→ 本次不给逐角色槽位清单（不拿身份清单顶替）", 5000);
                return;
            }
            int count = m_avatarLink.CaptureLiveMapPlayers(m_liveMapPlayerScratch, out string reason);
            // A count of zero with no reason is treated as simply no players and is not logged.
            // Clearing the signature makes the next non-empty list log its slots again.
            if (count == 0)
            {
                if (!string.IsNullOrEmpty(reason))
                    LogRateLimited("livemap-players-unavailable", "实时地图：读不到角色槽位（" + reason + "）→ 本快照 players=0（不猜、不拿区块中心顶替）", 5000);
                m_liveMapPlayerSignature = string.Empty;
                return;
            }
            // 主机端已跟踪的玩家端身份：clientId → 身份稳定键（StableKey）。
            System.Collections.Generic.Dictionary<int, string> stableByPeer = null;
            // The peer map is built only in the host role and only from Player-kind clients; a
            // null StableKey is stored as an empty string.
            if (m_host != null)
            {
                var hostSnapshot = m_host.GetSnapshot();
                stableByPeer = new System.Collections.Generic.Dictionary<int, string>(hostSnapshot.Clients.Count);
                for (int i = 0; i < hostSnapshot.Clients.Count; i++)
                {
                    var view = hostSnapshot.Clients[i];
                    if (view.Kind != ClientKind.Player) { continue; }
                    stableByPeer[view.Id] = view.StableKey ?? string.Empty;
                }
            }
            // Collects the slot keys in capture order, comma-joined (for example "a,b"), as the
            // signature used to detect changes.
            var Players = new System.Text.StringBuilder();
            for (int index = 0; index < count; index++)
            {
                LiveMapPlayer captured = m_liveMapPlayerScratch[index];
                string stable;
                // The host slot always gets the literal key "host". Other slots look up their
                // ClientId, and a missing or empty key leaves StableKey empty with a rate-limited
                // log for each slot key.
                if (captured.IsHost)
                {
                    stable = "host";
                }
                else if (stableByPeer != null && stableByPeer.TryGetValue(captured.ClientId, out string peerStable) && !string.IsNullOrEmpty(peerStable))
                {
                    stable = peerStable;
                }
                else
                {
                    stable = string.Empty;
                    LogRateLimited("livemap-players-nostable:" + captured.Key,
                        "实时地图：角色槽位 " + captured.Key + " 的身份稳定键暂时取不到（重连/会话记录未就绪）→ 本条 stableKey 留空（工具按 id 显式回退，不伪造身份）", 5000);
                }
                // A new entry is built instead of reusing the scratch object. CellReason is never
                // set to null because Google.Protobuf string fields reject null.
                snapshot.Players.Add(new LiveMapPlayer
                {
                    ClientId = captured.ClientId,
                    Slot = captured.Slot,
                    Key = captured.Key,
                    StableKey = stable,
                    Name = captured.Name,
                    IsHost = captured.IsHost,
                    HasCell = captured.HasCell,
                    CellX = captured.CellX,
                    CellY = captured.CellY,
                    CellZ = captured.CellZ,
                    CellReason = captured.CellReason ?? string.Empty,
                    ChunkX = captured.ChunkX,
                    ChunkZ = captured.ChunkZ
                });
                if (index > 0) { Players.Append(','); }
                Players.Append(captured.Key);
            }
            string signature = Players.ToString();
            // The slot summary is logged only when the ordered key list changes, using an ordinal
            // comparison.
            if (!string.Equals(signature, m_liveMapPlayerSignature, StringComparison.Ordinal))
            {
                m_liveMapPlayerSignature = signature;
                int hostSlots = 0, playerSlots = 0; int noCell = 0;
                for (int i = 0; i < snapshot.Players.Count; i++)
                {
                    if (snapshot.Players[i].IsHost) { hostSlots++; } else { playerSlots++; }
                    if (!snapshot.Players[i].HasCell) { noCell++; }
                }
                Log("实时地图角色槽位：" + snapshot.Players.Count + " 个（主机 " + hostSlots + " 个槽位 / 联机化身 " + playerSlots
                    + " 个）· 键 " + signature + (noCell > 0 ? " · " + noCell + " 个暂时读不到坐标（条目照列，原因随快照下发）" : ""));
            }
        }

        private LiveMapSnapshot BuildLiveMap(bool all, bool hasCell, int cellX, int cellY, int cellZ, int centerChunkX, int centerChunkZ, int radius)
        {
            // The whole-area view sends radius 0. Without a host, the watched client fields fall
            // back to -1 and empty strings.
            var snapshot = new LiveMapSnapshot
            {
                HasViewerCell = hasCell,
                CellX = cellX,
                CellY = cellY,
                CellZ = cellZ,
                ChunkRadius = all ? 0 : radius,
                View = all ? LiveMapView.All : LiveMapView.Window,
                WatchedClientId = m_host != null ? m_host.WatchedClientId : -1,
                WatchedClientName = m_host != null ? m_host.WatchedClientName : string.Empty,
                WatchedStableKey = m_host != null ? m_host.WatchedStableKey : string.Empty
            };
            // 动物位置每次重建（不进快照缓存键）。
            BuildLiveMapAnimals(snapshot);
            BuildLiveMapPlayers(snapshot);
            // The host center is added only when the local player's cell is known, with the chunk
            // derived from that cell.
            if (hasCell)
            {
                snapshot.Centers.Add(new LiveMapCenter
                {
                    ClientId = -1,
                    StableKey = "host",
                    Name = "Host",
                    IsHost = true,
                    ChunkX = cellX >> 4,
                    ChunkZ = cellZ >> 4,
                    HasCell = true,
                    CellX = cellX,
                    CellY = cellY,
                    CellZ = cellZ
                });
            }
            if (m_host != null)
            {
                // A fresh host snapshot, taken separately from the one read in
                // BuildLiveMapPlayers.
                var hostSnapshot = m_host.GetSnapshot();
                var players = new System.Collections.Generic.List<ClientView>();
                for (int i = 0; i < hostSnapshot.Clients.Count; i++)
                {
                    if (hostSnapshot.Clients[i].Kind == ClientKind.Player) { players.Add(hostSnapshot.Clients[i]); }
                }
                // 按身份稳定键的字典序排序，不依赖文化规则。
                players.Sort(delegate (ClientView a, ClientView b) { return string.CompareOrdinal(a.StableKey, b.StableKey); });
                for (int i = 0; i < players.Count; i++)
                {
                    var client = players[i];
                    // A peer with no name is shown as "Player" plus its id, for example "Player7".
                    string name = string.IsNullOrEmpty(client.Name) ? "Player" + client.Id : client.Name;
                    // The center starts at the chunk the client reported. It is replaced below by
                    // the avatar's body position when the link can read it.
                    var center = new LiveMapCenter
                    {
                        ClientId = client.Id,
                        StableKey = client.StableKey,
                        Name = name,
                        IsHost = false,
                        ChunkX = client.Center.X,
                        ChunkZ = client.Center.Z
                    };
                    // 玩家端的真实坐标从联机角色本体取；取不到就照常给区块中心，并标明原因。
                    if (m_avatarLink == null)
                    {
                        center.CellReason = "没有接上联机角色视图（IAvatarTerrainLink）→ 读不到该角色的身体位置";
                    }
                    else if (m_avatarLink.TryGetAvatarCell(client.Id, out var avatarPos, out string avatarReason))
                    {
                        center.HasCell = true;
                        // Floor instead of a cast keeps negative coordinates in the right cell:
                        // -0.5 becomes -1, not 0. The chunk is then derived from that cell.
                        center.CellX = (int)System.Math.Floor(avatarPos.X);
                        center.CellY = (int)System.Math.Floor(avatarPos.Y);
                        center.CellZ = (int)System.Math.Floor(avatarPos.Z);
                        center.ChunkX = center.CellX >> 4;
                        center.ChunkZ = center.CellZ >> 4;
                    }
                    else
                    {
                        center.CellReason = avatarReason;
                    }
                    snapshot.Centers.Add(center);
                    var peer = new LiveMapClient
                    {
                        ClientId = client.Id,
                        StableKey = client.StableKey,
                        Name = name,
                        ReportedChunkCount = client.ReportedLoaded.Count,
                        CurrentLoadedChunkCount = client.MemoryChunks.Count
                    };
                    snapshot.Clients.Add(peer);
                    // 逐块送出玩家端内存区块及其在主机上的核对状态，供管理端网格按行渲染。
                    for (int m = 0; m < client.MemoryChunks.Count; m++)
                    {
                        // One entry for each chunk held in the peer's memory, with its
                        // verification state looked up by that peer's stable key.
                        var mc = client.MemoryChunks[m];
                        snapshot.ClientChunks.Add(new LiveMapClientChunk
                        {
                            ClientId = client.Id,
                            StableKey = client.StableKey,
                            X = mc.X,
                            Z = mc.Z,
                            State = m_host == null ? (byte)0 : (byte)m_host.VerifyStateOf(client.StableKey, mc)
                        });
                    }
                }
            }
            if (all)
            {
                // Whole-area path: every allocated chunk is sorted by X, then Z, so the output
                // order stays the same between rebuilds.
                var chunks = m_bridge.EnumerateAllocatedChunks();
                chunks.Sort(delegate (ChunkKey a, ChunkKey b)
                { if (a.X == b.X) { return a.Z.CompareTo(b.Z); } return a.X.CompareTo(b.X); });
                int skippedEmpty = 0;
                for (int i = 0; i < chunks.Count; i++)
                {
                    var chunk = m_bridge.BuildLiveMapChunk(chunks[i]);
                    // Chunks with no blocks are counted and left out, both to keep batches small
                    // and for the verbose log.
                    if (chunk.IsEmpty()) { skippedEmpty++; continue; }
                    // State and pending-client count come from the host; without a host both stay
                    // 0.
                    chunk.State = m_host == null ? (byte)0 : (byte)m_host.VerifyStateOf(chunks[i]);
                    chunk.PendingClients = m_host != null ? m_host.PendingClientCount(chunks[i]) : 0;
                    snapshot.Chunks.Add(chunk);
                }
                if (m_verbose) { Log("实时地图：引擎已分配 " + chunks.Count + " 块，其中 " + skippedEmpty + " 块没有方块被跳过"); }
                return snapshot;
            }
            // Window path: a square of (2r+1)² chunks, for example 25 for r=2. Chunks without
            // contents are skipped before any chunk data is built.
            for (int x = centerChunkX - radius; x <= centerChunkX + radius; x++)
            {
                for (int z = centerChunkZ - radius; z <= centerChunkZ + radius; z++)
                {
                    var key = new ChunkKey(x, z);
                    if (!m_bridge.HasContents(key)) { continue; }
                    var chunk = m_bridge.BuildLiveMapChunk(key);
                    if (chunk.IsEmpty()) { continue; }
                    chunk.State = m_host == null ? (byte)0 : (byte)m_host.VerifyStateOf(key);
                    chunk.PendingClients = m_host != null ? m_host.PendingClientCount(key) : 0;
                    snapshot.Chunks.Add(chunk);
                }
            }
            return snapshot;
        }

        /// <summary>经当前连接发送消息；地形类消息走附属地形通道。</summary>
        internal bool SendThroughChannel(MessageType type, byte[] payload)
        {
            // Terrain messages use only the side terrain connection, never the main one. The host
            // sends to m_hostClientId without retargeting, and a client sends only while its
            // terrain side is attached.
            if (IsTerrainMessage(type))
            {
                if (m_server != null)
                {
                    if (!IsClientSendable(m_hostClientId)) { return false; }
                    return m_server.TrySendTerrain(m_hostClientId, type, payload);
                }
                return m_terrainClient != null && m_terrainClient.IsTerrainAttached &&
                       m_terrainClient.TrySendTerrain(type, payload);
            }
            // If the current target cannot be sent to, the host switches to the first usable
            // player and keeps that choice in m_hostClientId.
            if (m_server != null)
            {
                if (!IsClientSendable(m_hostClientId))
                {
                    int retarget = PickSendableClient();
                    // PickSendableClient returns 0 when no player qualifies; ids of 0 or below
                    // mean there is no target.
                    if (retarget <= 0) { return false; }
                    m_hostClientId = retarget;
                }
                // While the target downloads the world, only allowed types pass; each blocked
                // message adds to m_pausedBroadcastDrops.
                if (IsClientDownloading(m_hostClientId) && !AllowedDuringWorldDownload(type))
                {
                    m_pausedBroadcastDrops++;
                    return false;
                }
                return m_server.TrySend(m_hostClientId, type, payload);
            }
            // Client role: a send is attempted only on a live main connection.
            return m_client != null && m_client.IsAlive && m_client.TrySend(type, payload);
        }

        private bool IsClientSendable(int clientId)
        {
            if (clientId <= 0 || m_server == null) { return false; }
            ChannelState state = m_server.StateOf(clientId);
            // Backpressured still counts as sendable; the transport decides whether TrySend
            // accepts the payload.
            return state == ChannelState.Connected || state == ChannelState.Backpressured;
        }

        private bool TrySendPeerMessage(int clientId, MessageType type, byte[] payload)
        {
            // Unlike SendThroughChannelTo, this has no world-download check, so live map replies
            // sent by SendLiveMap are not held back while the target downloads.
            if (m_server == null || !IsClientSendable(clientId)) { return false; }
            if (!IsTerrainMessage(type)) { return m_server.TrySend(clientId, type, payload); }
            return m_server.TrySendTerrain(clientId, type, payload);
        }

        /// <summary>
        /// 主机定向发送给指定客户端；目标下载世界期间只放行允许的消息，其余计入丢弃数。
        /// </summary>
        internal bool SendThroughChannelTo(int clientId, MessageType type, byte[] payload)
        {
            if (m_server == null) { return false; }
            if (!IsClientSendable(clientId)) { return false; }
            // The same download rule as SendThroughChannel, applied to an explicit target without
            // retargeting.
            if (IsClientDownloading(clientId) && !AllowedDuringWorldDownload(type))
            {
                m_pausedBroadcastDrops++;
                return false;
            }
            if (!IsTerrainMessage(type)) { return m_server.TrySend(clientId, type, payload); }
            return m_server.TrySendTerrain(clientId, type, payload);
        }

        /// <summary>
        /// 收敛：当前指向客户端不可发时换到任一仍可发的玩家端；没有则返回 0。
        /// 只挑 Player 类型，不会选中调试端。
        /// </summary>
        private int PickSendableClient()
        {
            if (m_server == null) { return 0; }
            PeerInfo[] peers = m_server.ListPeers();
            for (int i = 0; i < peers.Length; i++)
            {
                // Stricter than IsClientSendable: the peer must be alive and exactly Connected
                // (not Backpressured) and of kind Player. The first match in ListPeers order wins.
                if (peers[i].Alive && peers[i].State == ChannelState.Connected && peers[i].Kind == ClientKind.Player)
                    return peers[i].Id;
            }
            return 0;
        }

        internal bool ChannelConnected
        {
            // In the host role the channel counts as connected whenever the server exists, even
            // with no peers.
            get { return m_server != null || (m_client != null && m_client.IsAlive); }
        }

        internal string ChannelStateText
        {
            get
            {
                if (m_server != null) { return "host-listening"; }
                return m_client != null ? m_client.State.ToString() : "none";
            }
        }

        private void HandleHostClientJoined(int clientId, string name, string identity)
        {
            // 仅玩家端入口继续分发；调试端不触发。
            if (!IsPlayerPeer(clientId)) { return; }
            // 默认发送目标只跟随加入的玩家端；调试端不会成为它。
            m_hostClientId = clientId;
            // The rejoin flag is available only in the host role; otherwise every join is reported
            // as a first join.
            bool rejoin = m_host != null && m_host.WasRejoin(clientId);
            Log("player-peer-joined clientId=" + clientId + " name=" + (name ?? string.Empty)
                + " mode=" + (rejoin ? "rejoin" : "first-join"));
            // identity = 玩家端的身份稳定键；rejoin = 这次身份是熟面孔。
            m_clientJoined?.Invoke(clientId, name, identity ?? string.Empty, rejoin);
        }

        /// <summary>
        /// 主侧退场：给还能听到的对端发 HostShutdown。幂等：只发一次。
        /// </summary>
        internal void NotifyHostShuttingDown(string reason)
        {
            if (m_hostShutdownSent) { return; }
            var host = m_host;
            if (host == null) { return; }
            // The flag is set before broadcasting, so a broadcast that throws is not retried on a
            // later call.
            m_hostShutdownSent = true;
            try { host.BroadcastHostShutdown(reason); }
            catch (Exception e) { LogWarning("广播 HostShutdown 失败（" + e.GetType().Name + " " + e.Message + "）→ 客户端只能等重连窗口耗尽后退出（仍会退出，只是慢）"); }
        }

        private void HandleHostClientLost(int clientId, string reason)
        {
            // 玩家端链路真掉了：断开它的附属电路/地形连接，并清掉电路登记（幂等；没附着过就是 no-op）。
            if (m_server != null)
            {
                // Side channels are cut first, then circuit bookkeeping is cleared, and only then
                // are subscribers told the client left.
                m_server.DisconnectCircuitClient(clientId, reason ?? "primary-peer-lost");
                m_server.DisconnectTerrainClient(clientId, reason ?? "primary-peer-lost");
            }
            HandleCircuitPeerDetached(clientId, reason ?? "primary-peer-lost");
            LogWarning("玩家端 clientId=" + clientId + " 的通道已失效：" + reason
                + " → 清理它的联机角色（角色不再更新位置）并停止把它算作在线客户端；对端若重连，会作为新连接重新握手并重建角色");
            m_clientLeft?.Invoke(clientId, reason ?? string.Empty);
        }

        private void HandleCircuitFrame(int primaryClientId, ReceivedFrame frame)
        {
            m_circuitFrameArrived?.Invoke(primaryClientId, frame);
        }

        private void HandleClientCircuitFrame(ReceivedFrame frame)
        {
            // A client has a single primary connection, so its circuit frames are raised with
            // primary id 0.
            m_circuitFrameArrived?.Invoke(0, frame);
        }

        private void HandleCircuitPeerAttached(int clientId)
        {
            if (clientId <= 0) { return; }
            // HashSet.Add returns false for a known id, so the attach event fires only once for
            // each attach.
            if (m_circuitPeerIds.Add(clientId)) { m_circuitPeerAttached?.Invoke(clientId); }
        }

        private void HandleCircuitPeerDetached(int clientId, string reason)
        {
            if (clientId <= 0) { return; }
            // The detach event fires only for ids that were attached, which makes the
            // unconditional call from HandleHostClientLost harmless.
            if (m_circuitPeerIds.Remove(clientId)) { m_circuitPeerDetached?.Invoke(clientId, reason ?? string.Empty); }
        }

        private void HandleClientCircuitAttachCompleted(bool accepted, string reason)
        {
            if (accepted)
            {
                // Clearing the request state stops UpdateCircuitClientConnection from waiting on
                // or timing out a ticket that has already been used.
                m_circuitTicketRequested = false;
                m_circuitTicketRequestSentMs = 0;
                Log("附属电路 TCP 已通过 ticket 绑定到本机玩家连接");
                return;
            }
            LogWarning("附属电路 TCP 被主机拒绝（" + (string.IsNullOrEmpty(reason) ? "未说明原因" : reason) + "）→ 请求新 ticket 后重连");
            DisposeCircuitClient("attach-rejected:" + reason);
            // A connect time of 0 lets the next update connect as soon as a fresh ticket arrives.
            m_nextCircuitConnectMs = 0;
            RequestFreshCircuitTicket((long)(global::Engine.Time.RealTime * 1000.0));
        }

        private void HandleClientTerrainAttachCompleted(bool accepted, string reason)
        {
            if (accepted)
            {
                Log("附属地形 TCP 已通过 ticket 绑定；地形同步已从主连接分流");
                if (m_clientSync != null)
                {
                    // 地形通道建立后补一份兴趣申报，并重新核对常驻区块。
                    if (m_hasCenter) { SendInterest(m_lastCenter, m_lastRadius, m_interestVisibilitySent); }
                    m_clientSync.ArmResidentRequeue("附属地形 TCP attach 完成，重发兴趣并核对常驻区块");
                }
                return;
            }
            LogWarning("附属地形 TCP 被主机拒绝（" + (string.IsNullOrEmpty(reason) ? "未说明原因" : reason) + ") → 请求新 ticket 后重连");
            DisposeTerrainClient("attach-rejected:" + reason);
            m_nextTerrainConnectMs = 0;
            // After a rejected attach the next connect time is 0, so reconnecting waits only for
            // the new ticket.
            m_clientSync?.RequestTerrainTicket();
        }

        private void HandleCircuitTicketProblem(string reason)
        {
            LogWarning(reason ?? "电路 ticket 处理失败");
        }

        private void UpdateCircuitClientConnection(double now)
        {
            // The side circuit needs a live, handshaken primary connection. If that is missing,
            // any circuit client is disposed and the ticket state is reset, so each start begins
            // from scratch.
            if (m_client == null || m_clientSync == null || !m_client.IsAlive || !m_clientSync.Handshaken)
            {
                if (m_circuitClient != null) { DisposeCircuitClient("primary-not-ready"); }
                m_circuitTicketRequested = false;
                m_circuitTicketRequestSentMs = 0;
                return;
            }
            long nowMs = (long)(now * 1000.0);
            // A dead circuit link is disposed and a new ticket is requested at once, because the
            // old ticket is not reused.
            if (m_circuitClient != null && !m_circuitClient.IsAlive)
            {
                string state = m_circuitClient.State + " (" + m_circuitClient.StateDetail + ")";
                DisposeCircuitClient("circuit-link-lost:" + state);
                LogWarning("附属电路 TCP 失效（" + state + "）→ 通过主连接申请新 ticket 并重连");
                m_nextCircuitConnectMs = nowMs;
                RequestFreshCircuitTicket(nowMs);
                return;
            }
            if (m_circuitClient != null) { return; }

            // While a request is pending: a 32-byte ticket ends the wait and falls through to
            // connect; a reported error backs off 5 s; no answer 5 s after sending backs off 1 s.
            if (m_circuitTicketRequested)
            {
                if (m_clientSync.CircuitTicket.Length == 32)
                {
                    m_circuitTicketRequested = false;
                    m_circuitTicketRequestSentMs = 0;
                }
                else
                {
                    if (m_clientSync.CircuitTicketError.Length > 0)
                    {
                        LogWarning("主机没有提供可用电路 ticket（" + m_clientSync.CircuitTicketError + "）");
                        m_circuitTicketRequested = false;
                        m_circuitTicketRequestSentMs = 0;
                        m_nextCircuitConnectMs = nowMs + 5000;
                        return;
                    }
                    // The timeout applies only when a send time was recorded; a zero time means
                    // wait with no limit.
                    if (m_circuitTicketRequestSentMs > 0 && nowMs - m_circuitTicketRequestSentMs >= 5000)
                    {
                        m_circuitTicketRequested = false;
                        m_circuitTicketRequestSentMs = 0;
                        m_nextCircuitConnectMs = nowMs + 1000;
                        return;
                    }
                    return;
                }
            }

            // Backoff gate shared by every retry path above and below.
            if (nowMs < m_nextCircuitConnectMs) { return; }
            byte[] ticket = m_clientSync.CircuitTicket;
            // Only a ticket of exactly 32 bytes is used. If there is none and no error, one is
            // requested; if the host reported an error, it is logged once and checked again after
            // 5 s.
            if (ticket == null || ticket.Length != 32)
            {
                // 没有 ticket 就不猜附属端口：先申请 ticket；主机已说明无法签发则 5s 后再看。
                if (string.IsNullOrEmpty(m_clientSync.CircuitTicketError)) { RequestFreshCircuitTicket(nowMs); }
                else { LogOnce("circuit-ticket-missing", "主机的 HelloAck 没有签发电路连接 ticket → 电路同步不可用（不改走主连接）"); }
                if (!string.IsNullOrEmpty(m_clientSync.CircuitTicketError)) { m_nextCircuitConnectMs = nowMs + 5000; }
                return;
            }

            // Handlers are subscribed before ConnectCircuit, so events raised during the connect
            // reach this module.
            var candidate = new TcpTerrainClient(m_wantHost, m_wantPort, 256);
            candidate.CircuitFrameReceived += HandleClientCircuitFrame;
            candidate.CircuitAttachCompleted += HandleClientCircuitAttachCompleted;
            if (!candidate.ConnectCircuit(m_clientSync.LocalClientId, ticket, 3000))
            {
                string state = candidate.State + " (" + candidate.StateDetail + ")";
                // On failure the handlers are removed before disposal, so the discarded candidate
                // cannot raise events into the module.
                candidate.CircuitFrameReceived -= HandleClientCircuitFrame;
                candidate.CircuitAttachCompleted -= HandleClientCircuitAttachCompleted;
                candidate.Dispose();
                m_nextCircuitConnectMs = nowMs + 1000;
                LogWarning("附属电路 TCP 连接失败（" + state + "）→ 通过主连接申请新 ticket 后重试");
                m_nextCircuitConnectMs = nowMs; RequestFreshCircuitTicket(nowMs);
                return;
            }

            // The candidate is kept only after ConnectCircuit succeeds; later loss is caught by
            // the IsAlive check above.
            m_circuitClient = candidate;
            m_nextCircuitConnectMs = nowMs + 1000;
            // TCP 成功 ≠ Attach 成功：ticket 过期/已消费仍会由主机拒绝；结果进入 AttachCompleted 回调。
        }
    }
}
