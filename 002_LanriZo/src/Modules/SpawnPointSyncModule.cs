/*
 * Keeps a host-authoritative table of player spawn points and mirrors it to clients over one
 * message type. On the host, Tick captures the online characters from the provider at most every
 * 500 ms and diffs that capture against the last published table. It broadcasts the differences as
 * a delta with a bumped revision, and sends full snapshots to clients that the join handler
 * queued. On a client, incoming messages either replace the local table (full) or patch it
 * (delta). Each accepted entry stays pending until the provider applies it, and pending entries
 * are retried on every client tick. Attach must run before Tick or message handling do anything,
 * and Detach clears the tables of both roles.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 主机权威复活点表。
    /// 主机只从当前已载入的玩家角色读 Spawn/Identity；新客户端先收 full，之后全端收 delta。
    /// 客户端永远不自己算复活点。
    /// </summary>
    public sealed class SpawnPointSyncModule : IMultiplayerModule, IZalneRexMessageModule
    {
        public const string ModuleIdText = "player-spawn";
        /// <summary>
        /// Minimum gap between host captures, in milliseconds derived from m_clock() seconds. For
        /// ticks at 0.0, 0.2, 0.5 and 0.9 s, only the ticks at 0.0 and 0.5 capture.
        /// </summary>
        private const long HostCaptureIntervalMs = 500L;
        private const long ProblemLogIntervalMs = 10000L;

        private readonly ISpawnPointProvider m_provider;
        private readonly Func<double> m_clock;
        private readonly ModuleDescriptor m_descriptor;
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private IMessageRegistryPort m_messages;
        private IPeerBroadcastPort m_broadcast;
        private IWorldSnapshotInvalidatorPort m_worldInvalidator;
        private bool m_attached;

        // 主机侧：上次发布的表；本拍抓到的表；新 full 待送的客户端。
        private readonly Dictionary<PlayerKey, HostEntry> m_hostEntries = new Dictionary<PlayerKey, HostEntry>();
        private readonly Dictionary<PlayerKey, HostEntry> m_currentHostTable = new Dictionary<PlayerKey, HostEntry>();
        private readonly HashSet<int> m_pendingFullSnapshotClients = new HashSet<int>();
        /// <summary>
        /// Bumped only right before a delta broadcast, while full snapshots carry the current
        /// value. A client that takes a full snapshot at revision 3 therefore accepts the next
        /// delta at 4.
        /// </summary>
        private uint m_hostRevision;
        /// <summary>
        /// Set once a broadcast full snapshot reaches at least one peer. Until then, each capture
        /// made while player peers exist rebroadcasts the full table.
        /// </summary>
        private bool m_hostSnapshotBroadcast;
        /// <summary>
        /// A quarter of long.MinValue makes the first tick's difference far exceed 500 without
        /// overflowing the subtraction.
        /// </summary>
        private long m_lastHostCaptureMs = long.MinValue / 4;
        private long m_hostSnapshotsSent;
        private long m_hostDeltasSent;
        private long m_hostEntriesSent;

        // 客户端侧：合并 full 与 delta；PlayerCharacter 晚一帧建好时留作 pending。
        private readonly Dictionary<PlayerKey, Vector3> m_clientEntries = new Dictionary<PlayerKey, Vector3>();
        /// <summary>
        /// A key leaves this set on a successful apply, on an offline entry, or when a full
        /// snapshot arrives.
        /// </summary>
        private readonly HashSet<PlayerKey> m_clientPending = new HashSet<PlayerKey>();
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>();
        /// <summary>
        /// With int.MinValue as the start value, the first connected tick with any real id counts
        /// as a session change.
        /// </summary>
        private int m_lastLocalClientId = int.MinValue;
        private uint m_clientRevision;
        private long m_clientSnapshotsReceived;
        private long m_clientDeltasReceived;
        private long m_clientEntriesApplied;
        private long m_clientStaleDropped;
        private long m_applyFailures;

        public SpawnPointSyncModule(ISpawnPointProvider provider, Func<double> clock)
        {
            m_provider = provider ?? throw new ArgumentNullException(nameof(provider));
            m_clock = clock ?? throw new ArgumentNullException(nameof(clock));

            m_descriptor = new ModuleDescriptor(ModuleIdText, "主机权威复活点表同步");
            m_descriptor.RequiresCapabilities = new[] { "transport" };
            m_descriptor.ProvidesCapabilities = new[] { "player.spawn" };
            m_descriptor.HotPluggable = true;
        }

        public ModuleDescriptor Descriptor => m_descriptor;
        public string ModuleId => m_descriptor.Id;

        /// <summary>注册 116=PLAYER_SPAWN。</summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // Dropping this owner's earlier registrations first lets Register run again without
            // adding duplicate handlers.
            registry.UnregisterOwner(ModuleId);
            registry.Register((int)MessageType.PlayerSpawn, PlayerSpawnState.Parser,
                new DelegateMessageHandler<PlayerSpawnState>(OnPlayerSpawn), owner: ModuleId);
        }

        public void Attach(IModuleContext context)
        {
            m_context = context;
            // A missing required port is logged rather than thrown, so Attach still completes and
            // later code null-checks each port.
            if (!context.TryGetPort(out m_transport)) Error("没有拿到传输端口（transport）→ 复活点表无法收发");
            if (!context.TryGetPort(out m_messages)) Error("没有拿到消息注册表（IMessageRegistryPort）→ 无法注册 PLAYER_SPAWN（116）");
            if (!context.TryGetPort(out m_broadcast)) Error("没有拿到广播端口（IPeerBroadcastPort）→ 主机无法广播复活点表");
            // The invalidator is optional, and every later call to it goes through ?. so nothing
            // happens when it is absent.
            context.TryGetPort(out m_worldInvalidator);
            if (m_transport != null)
            {
                m_transport.ClientJoined += HandleClientJoined;
                m_transport.ClientLeft += HandleClientLeft;
            }
            if (m_messages != null) m_messages.Registry.RegisterModule(this);
            else Error("没有消息注册表 → PLAYER_SPAWN（116）收不到");

            m_attached = true;
            Info("复活点表同步就绪：主机权威表 → 新客户端 full 快照 + 全端 delta；客户端只镜像。");
        }

        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null)
            {
                // Each unsubscribe is guarded separately so that a failure in one does not skip
                // the other or the cleanup below.
                try { m_transport.ClientJoined -= HandleClientJoined; } catch (Exception) { }
                try { m_transport.ClientLeft -= HandleClientLeft; } catch (Exception) { }
            }
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleIdText); } catch (Exception) { }
                m_messages = null;
            }
            m_hostEntries.Clear(); m_currentHostTable.Clear(); m_pendingFullSnapshotClients.Clear();
            m_clientEntries.Clear(); m_clientPending.Clear();
            m_lastProblemMs.Clear();
            m_attached = false;
            Info("复活点表同步下线（" + reason + "）：" + StatusLine());
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) return;
            // A hosting instance never runs the mirror path. A non-hosting one mirrors only while
            // the transport reports a connection.
            if (m_broadcast?.IsHosting == true)
            {
                // Seconds are converted to whole milliseconds, so 12.3456 becomes 12345.
                long now = (long)(m_clock() * 1000.0);
                if (now - m_lastHostCaptureMs >= HostCaptureIntervalMs)
                {
                    m_lastHostCaptureMs = now;
                    CaptureAndPublishHostTable();
                }
            }
            else if (m_transport != null && m_transport.IsConnected)
            {
                // The session check runs first so that a changed local id resets the revision, or
                // clears the mirror when negative, before pending entries are retried.
                RefreshClientSession();
                ApplyPendingClientEntries();
            }
        }

        public string StatusLine()
        {
            return "player-spawn: role=" + (m_broadcast?.IsHosting == true ? "host" : "client")
                + " hostSnapshots=" + m_hostSnapshotsSent
                + " hostDeltas=" + m_hostDeltasSent
                + " hostEntries=" + m_hostEntriesSent
                + " clientSnapshots=" + m_clientSnapshotsReceived
                + " clientDeltas=" + m_clientDeltasReceived
                + " clientApplied=" + m_clientEntriesApplied
                + " pending=" + m_clientPending.Count
                + " staleDropped=" + m_clientStaleDropped
                + " applyFailures=" + m_applyFailures
                + " rev=" + (m_broadcast?.IsHosting == true ? m_hostRevision.ToString() : m_clientRevision.ToString());
        }

        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            if (!m_attached || m_broadcast == null || !m_broadcast.IsHosting) return;
            m_worldInvalidator?.InvalidateWorldSnapshot("新客户端加入：刷新角色记录/复活点快照");
            // The client is queued first, so a failed capture or send is retried on the next capture tick.
            m_pendingFullSnapshotClients.Add(clientId);
            if (!CaptureHostTable(out string failure))
            {
                NoteProblem("新客户端加入时抓复活点表失败（" + failure + "）→ 本次不发 full，等下一拍");
                return;
            }
            // The publish path diffs against the published table and broadcasts any delta to the
            // existing clients, then sends the queued full snapshot from the promoted table.
            CaptureAndPublishHostTable();
        }

        private void HandleClientLeft(int clientId, string reason)
        {
            if (!m_attached || m_broadcast == null || !m_broadcast.IsHosting) return;
            m_pendingFullSnapshotClients.Remove(clientId);
            m_worldInvalidator?.InvalidateWorldSnapshot("客户端离开：刷新世界快照");
        }

        private void CaptureAndPublishHostTable()
        {
            if (!CaptureHostTable(out string failure))
            {
                NoteProblem("抓主机复活点表失败（" + (failure ?? "未知") + "）→ 本拍不广播，避免把在线角色误判成离线");
                return;
            }

            // On the first full broadcast the capture is promoted before encoding, so the diff
            // below compares two equal tables and yields no delta.
            if (!m_hostSnapshotBroadcast && m_broadcast != null && m_broadcast.PlayerPeerCount > 0)
            {
                ApplyCurrentHostTable();
                int sent = m_broadcast.BroadcastToPlayers(MessageType.PlayerSpawn, Encode(full: true, m_hostRevision, null));
                if (sent > 0) { m_hostSnapshotBroadcast = true; m_hostSnapshotsSent += sent; m_hostEntriesSent += m_hostEntries.Count; }
            }

            // A published key missing from the capture is sent as offline at zero. A key whose
            // spawn moved beyond Near, or whose identity changed, is sent with its new values. A
            // newly captured key is sent as online.
            List<PlayerSpawnEntry> delta = new List<PlayerSpawnEntry>();
            foreach (KeyValuePair<PlayerKey, HostEntry> sent in m_hostEntries)
            {
                if (!m_currentHostTable.TryGetValue(sent.Key, out HostEntry current))
                    delta.Add(BuildEntry(sent.Key, Vector3.Zero, null, online: false));
                else if (!Near(sent.Value.Spawn, current.Spawn) || !string.Equals(sent.Value.Identity, current.Identity, StringComparison.Ordinal))
                    delta.Add(BuildEntry(sent.Key, current.Spawn, current.Identity, online: true));
            }
            foreach (KeyValuePair<PlayerKey, HostEntry> current in m_currentHostTable)
                if (!m_hostEntries.ContainsKey(current.Key))
                    delta.Add(BuildEntry(current.Key, current.Value.Spawn, current.Value.Identity, online: true));

            // Promotion must follow the diff, because the diff reads the previous published table.
            ApplyCurrentHostTable();
            // Any queued client gets a full snapshot of this tick's capture, after the diff above
            // runs.
            if (m_pendingFullSnapshotClients.Count > 0)
            {
                // The loop iterates a copy because a successful send removes the id from the set.
                foreach (int clientId in new List<int>(m_pendingFullSnapshotClients))
                    TrySendFullSnapshotTo(clientId, "全量快照重试");
            }
            // An empty diff neither invalidates nor bumps the revision, so revisions count only
            // real changes.
            if (delta.Count == 0 || m_broadcast == null) return;

            m_worldInvalidator?.InvalidateWorldSnapshot("在线角色复活点/角色集合变化");

            m_hostRevision++;
            if (m_broadcast.BroadcastToPlayers(MessageType.PlayerSpawn, Encode(full: false, m_hostRevision, delta)) > 0)
            {
                m_hostDeltasSent++;
                m_hostEntriesSent += delta.Count;
            }
        }

        private void ApplyCurrentHostTable()
        {
            m_hostEntries.Clear();
            foreach (KeyValuePair<PlayerKey, HostEntry> entry in m_currentHostTable)
                m_hostEntries[entry.Key] = entry.Value;
        }

        // 只有真实且已验证的表成功转成快照，才允许替换/广播 last-good 表。
        private bool CaptureHostTable(out string failure)
        {
            failure = null;
            // A failed capture leaves this table empty, but every caller returns before diffing,
            // so the published table survives as the last good one.
            m_currentHostTable.Clear();
            if (m_provider == null) { failure = "没有复活点来源端口"; return false; }
            List<OnlineSpawnPoint> players = new List<OnlineSpawnPoint>();
            string snapshotFailure;
            // A negative count marks failure. Zero or more counts as success, even when there are
            // no players.
            if (m_provider.CaptureOnlineSpawnPoints(players, out snapshotFailure) < 0)
            {
                failure = snapshotFailure ?? "世界/角色暂不可用";
                return false;
            }
            for (int index = 0; index < players.Count; index++)
            {
                OnlineSpawnPoint player = players[index];
                // The client applies the same finite and non-zero test when entries arrive.
                if (player.Key.IsValid && Finite(player.SpawnPosition) && player.SpawnPosition != Vector3.Zero)
                    m_currentHostTable[player.Key] = new HostEntry { Spawn = player.SpawnPosition, Identity = player.Identity ?? string.Empty };
            }
            return true;
        }

        /// <summary>只有队列/路径确认接收后才清 pending；否则保留，下一拍重试。</summary>
        private bool TrySendFullSnapshotTo(int clientId, string why)
        {
            if (m_transport == null) return false;
            // The payload is built from the published table, so the capture must already be
            // promoted when this is called.
            byte[] snapshot = Encode(full: true, m_hostRevision, null);
            if (!m_transport.TrySendTo(clientId, MessageType.PlayerSpawn, snapshot))
            {
                NoteProblem("给 clientId=" + clientId + " 发复活点全量快照没有入队（" + why + "）→ 保留在待发集合，下一拍重试（不会当成成功）");
                return false;
            }
            // The client leaves the retry set only after the transport accepts the send.
            m_pendingFullSnapshotClients.Remove(clientId);
            m_hostSnapshotsSent++;
            m_hostEntriesSent += m_hostEntries.Count;
            Info("已给 clientId=" + clientId + " 发复活点全量快照（" + why + " · " + m_hostEntries.Count + " 条）");
            return true;
        }

        private static PlayerSpawnEntry BuildEntry(PlayerKey key, Vector3 spawn, string identity, bool online)
        {
            return new PlayerSpawnEntry
            {
                ClientId = key.ClientId,
                Slot = (uint)key.Slot,
                Online = online,
                X = spawn.X,
                Y = spawn.Y,
                Z = spawn.Z,
                Identity = identity ?? string.Empty
            };
        }

        private byte[] Encode(bool full, uint revision, List<PlayerSpawnEntry> delta)
        {
            PlayerSpawnState message = new PlayerSpawnState { Full = full, Revision = revision };
            // A null delta produces a full snapshot of every published entry, each marked online.
            if (delta != null) message.Entries.AddRange(delta);
            else foreach (KeyValuePair<PlayerKey, HostEntry> entry in m_hostEntries)
                message.Entries.Add(BuildEntry(entry.Key, entry.Value.Spawn, entry.Value.Identity, online: true));
            return message.ToByteArray();
        }

        private void RefreshClientSession()
        {
            int clientId = m_transport?.LocalClientId ?? int.MinValue;
            if (clientId == m_lastLocalClientId) return;
            m_lastLocalClientId = clientId;
            m_clientRevision = 0u;
            // A valid new id keeps the existing entries, so a full snapshot that arrived early is
            // not lost, while the zeroed revision lets the next delta through.
            if (clientId < 0) { m_clientEntries.Clear(); m_clientPending.Clear(); return; }
            Info("客户端复活点表会话切换：本机通道编号=" + clientId + "（保留已收到的表项，等主机 full 覆盖；不再丢弃早到的快照）");
        }

        /// <summary>客户端只镜像。full 是该表新叙事起点；delta 只接受更大的本地 revision。</summary>
        private void OnPlayerSpawn(MessageContext context, PlayerSpawnState message)
        {
            if (!m_attached || message == null) return;
            if (m_broadcast != null && m_broadcast.IsHosting)
            {
                NoteProblem("主机收到反向 PLAYER_SPAWN（来源 clientId=" + context.ClientId + "）→ 丢弃（复活点只能主机→客户端）");
                return;
            }
            // A full snapshot always replaces the table and adopts its revision. A delta must be
            // newer: at client revision 5, a delta at 5 counts as stale and one at 6 is applied.
            // The only exception is revision 0 on both sides, which is accepted.
            if (message.Full) { m_clientEntries.Clear(); m_clientPending.Clear(); m_clientRevision = message.Revision; m_clientSnapshotsReceived++; }
            else if (message.Revision <= m_clientRevision && !(m_clientRevision == 0 && message.Revision == 0)) { m_clientStaleDropped++; return; }
            else { m_clientRevision = message.Revision; m_clientDeltasReceived++; }

            for (int index = 0; index < message.Entries.Count; index++)
            {
                PlayerSpawnEntry entry = message.Entries[index];
                if (!PlayerKey.TryCreate(entry.ClientId, (int)entry.Slot, out PlayerKey key, out string failure))
                {
                    NoteProblem("PLAYER_SPAWN 条目玩家键非法（" + failure + "）→ 跳过");
                    continue;
                }
                // An offline entry drops the key from both the mirror and pending, matching the
                // host's removal delta.
                if (!entry.Online) { m_clientEntries.Remove(key); m_clientPending.Remove(key); continue; }
                Vector3 spawn = new Vector3(entry.X, entry.Y, entry.Z);
                if (!Finite(spawn) || spawn == Vector3.Zero) { NoteProblem("PLAYER_SPAWN 条目 " + key + " 的复活点非法/为零 → 跳过"); continue; }
                m_clientEntries[key] = spawn;
                // An accepted entry is applied right after the loop, and if that fails it stays
                // pending for the next client tick.
                m_clientPending.Add(key);
            }
            ApplyPendingClientEntries();
        }

        private void ApplyPendingClientEntries()
        {
            if (m_clientPending.Count == 0) return;
            // The set is copied because successful applies remove keys during the loop.
            List<PlayerKey> keys = new List<PlayerKey>(m_clientPending);
            for (int index = 0; index < keys.Count; index++)
            {
                PlayerKey key = keys[index];
                if (!m_clientEntries.TryGetValue(key, out Vector3 spawn)) continue;
                if (m_provider.TryApplySpawnPoint(key, spawn, out string failure)) { m_clientPending.Remove(key); m_clientEntriesApplied++; }
                else { m_applyFailures++; NoteProblem("复活点暂不能应用到 " + key + "（" + (failure ?? "未知") + "）→ 保留 pending，角色建好后重试"); }
            }
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.X) && !float.IsInfinity(value.X)
                && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y)
                && !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            // Each axis has a tolerance of 0.001. (1, 2, 3) and (1.0005, 2, 3) count as the same
            // spawn, while (1.002, 2, 3) does not.
            return Math.Abs(a.X - b.X) < 0.001f && Math.Abs(a.Y - b.Y) < 0.001f && Math.Abs(a.Z - b.Z) < 0.001f;
        }

        private void NoteProblem(string message)
        {
            long now = (long)(m_clock() * 1000.0);
            // Messages that differ only after the first 96 characters share one window. A warning
            // logged at 1000 ms suppresses the same key until 11000 ms.
            string key = message.Length > 96 ? message.Substring(0, 96) : message;
            if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogIntervalMs) return;
            m_lastProblemMs[key] = now;
            Warn(message);
        }
        private void Error(string message) { m_context?.Diagnostics?.Error(ModuleIdText, message, null); }
        private void Warn(string message) { m_context?.Diagnostics?.Warn(ModuleIdText, message); }
        private void Info(string message) { m_context?.Diagnostics?.Info(ModuleIdText, message); }

        /// <summary>
        /// Holds one row per player. Identity comes from captures that replace null with an empty
        /// string.
        /// </summary>
        private sealed class HostEntry
        {
            public Vector3 Spawn;
            public string Identity = string.Empty;
        }
    }
}
