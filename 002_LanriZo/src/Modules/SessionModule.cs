/*
 * Runs one device's side of a multiplayer room: hosting, finding other rooms and the client join
 * flow. CreateRoom starts the transport host server and a RoomBeaconHost on the same port, and
 * IsHostingRoom is true exactly while that beacon host exists. SetListVisible starts or stops
 * discovery. RoomBeaconClient replies arrive through HandleRoomFound, ServerCatalog results are
 * drained in Tick, and both upsert into the shared RoomDirectory. TryBeginJoin connects through
 * the transport port and JoinFlow tracks the stages, with Tick moving Connecting to Connected once
 * the channel runs. Attach must run before hosting or joining, because it supplies the transport
 * port both need.
 */
using System;
using System.Collections.Generic;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Session;

namespace LanriZo.Modules
{
    // Room session: room discovery, creating/closing a hosted room and the
    // client-side join flow. Room list = RoomDirectory; join stages as
    // data = JoinFlow.
    //
    // HOST: a ROOM = port + own name/world/state. CreateRoom claims a free
    // port from [PortRangeStart..+PortRangeCount), starts the transport host
    // server there and answers discovery probes on the same UDP port.
    //
    // CLIENT discovery: UDP probes (RoomBeaconClient) and the ServerCatalog
    // endpoint inbox both feed RoomDirectory, which the Play screen shows as
    // a "World" list. Discovery runs only while that list is visible and
    // stops while hosting.
    public sealed class SessionModule : IMultiplayerModule, IRoomBrowsePort
    {
        private readonly ModuleDescriptor m_descriptor;
        private readonly SyncConfig m_config;
        private readonly LocalPlayerProfileStore m_profileStore;
        private readonly Func<RoomWorldDetails> m_worldDetails;
        private ServerCatalog m_serverCatalog;
        private IModuleContext m_context;
        private ITransportControlPort m_transportControl;
        private RoomBeaconHost m_beaconHost;
        private RoomBeaconClient m_beaconClient;
        private readonly RoomDirectory m_directory = new RoomDirectory();
        private readonly JoinFlow m_join = new JoinFlow();
        /// <summary>
        /// Tick time of the last room-count log line; together with m_lastLoggedCount it limits
        /// count logging to changes spaced more than 3 s apart.
        /// </summary>
        private long m_lastListLogMs;
        /// <summary>
        /// -1 never equals a real count, so the next count check treats any directory size as a
        /// change; StopDiscovery resets it for the same reason.
        /// </summary>
        private int m_lastLoggedCount = -1;
        /// <summary>
        /// Set once TryBeginJoin's connect call succeeds and cleared by leave, reject and cancel;
        /// IsClientInRoom counts it as in-room even before the channel reports running.
        /// </summary>
        private bool m_joinAnnounced;
        /// <summary>
        /// One-shot flag set by PreserveJoinOnNextPlayEnter and cleared by
        /// ConsumePreserveJoinOnNextPlayEnter or by any new join, leave, reject or cancel.
        /// </summary>
        private bool m_preserveJoinOnNextPlayEnter;
        /// <summary>
        /// Mirrors the Play screen list visibility; StartDiscovery refuses to run while it is
        /// false.
        /// </summary>
        private bool m_listVisible;
        /// <summary>
        /// World and mode of the hosted room, advertised in each beacon reply and reset to empty by
        /// CloseRoom.
        /// </summary>
        private string m_roomWorldName = string.Empty;
        private string m_roomGameMode = string.Empty;
        /// <summary>
        /// Port shared by the TCP host server and the UDP beacon; 0 when not hosting.
        /// </summary>
        private int m_hostPort;
        /// <summary>
        /// Probe-measured RTT of the room picked in TryBeginJoin, -1 when unknown; JoinPingSuffix
        /// falls back to it until the live channel reports a round trip.
        /// </summary>
        private int m_joinPingMs = -1;

        public SessionModule(
            SyncConfig config,
            LocalPlayerProfileStore profileStore = null,
            Func<RoomWorldDetails> worldDetails = null)
        {
            // A null config falls back to defaults, so m_config is never null afterwards.
            m_config = config ?? new SyncConfig();
            m_profileStore = profileStore;
            m_worldDetails = worldDetails;
            m_descriptor = new ModuleDescriptor(
                "session",
                "房间会话")
            {
                ProvidesCapabilities = new[] { "session.rooms" },
                HotPluggable = true
            };
        }

        public ModuleDescriptor Descriptor
        {
            get { return m_descriptor; }
        }

        public RoomDirectory Directory
        {
            get { return m_directory; }
        }

        public JoinFlow Join
        {
            get { return m_join; }
        }

        public string SelectedAddress { get; private set; }

        public int SelectedPort { get; private set; }

        public void Attach(IModuleContext context)
        {
            m_context = context;

            // Without the transport port, CreateRoom, TryBeginJoin and TryKickClient fail with a
            // reason and the channel stop calls are skipped; the module still attaches.
            if (!context.TryGetPort<ITransportControlPort>(out m_transportControl))
            {
                Log("没有拿到传输控制端口（地形模块缺失）→ 建房/加入都无法进行");
            }

            // Logs each JoinFlow stage transition together with its detail text.
            m_join.StageChanged += delegate(JoinStage from, JoinStage to, string detail)
            {
                Log("加入流程 " + from + " → " + to + "：" + detail);
            };
        }

        // --- listening ---------------------------------------------------

        // Starts the room-discovery listener (UDP + Server catalog) if idle.
        // Called when the client enters a world LIST (IsListVisible → true).
        private void StartDiscovery(string why)
        {
            // No-op when a beacon client already exists (even one whose Start failed) or when this
            // device hosts a room.
            if (m_beaconClient != null || IsHostingRoom)
            {
                return;
            }

            if (!m_listVisible)
            {
                Log("暂不寻找房间（Play 屏不可见；进入地图列表时才开始探测）");
                return;
            }

            // The catalog starts before the beacon client and keeps running even if the beacon
            // client fails to start; Tick drains it either way.
            m_serverCatalog = new ServerCatalog(m_config.PortRangeStart, m_config.PortRangeCount, m_config.ServerDirectoryUrls, m_config.DohResolverUrls);
            m_serverCatalog.Start();

            m_beaconClient = new RoomBeaconClient(m_config.PortRangeStart, m_config.PortRangeCount, m_config.DiscoveryAddress);
            m_beaconClient.RoomFound += HandleRoomFound;

            bool started = m_beaconClient.Start();
            if (started)
            {
                Log(
                    "开始寻找房间（" + why + "）：端口段 " + DescribePortRange()
                    + " · 每 " + m_beaconClient.ProbeIntervalMs + " ms 广播一次（发现的房间会进入 Play 屏世界列表）");
                // Only a successful start moves JoinFlow into its discovering stage.
                m_join.Discover(Environment.TickCount64);
            }
            else
            {
                Log("房间发现启动失败（可能被系统禁止广播）→ Play 屏不会出现局域网房间");
            }
        }

        // Stops room discovery (host opened / left / room closed) and
        // clears the foreign directory (its LAN entries are gone).
        private void StopDiscovery(string why)
        {
            // Dispose failures are swallowed so teardown still reaches the beacon client and the
            // directory clear.
            try { if (m_serverCatalog != null) m_serverCatalog.Dispose(); }
            catch (Exception) { }
            m_serverCatalog = null;

            if (m_beaconClient != null)
            {
                // Unsubscribe before disposing so no further replies reach HandleRoomFound.
                m_beaconClient.RoomFound -= HandleRoomFound;
                try
                {
                    m_beaconClient.Dispose();
                }
                catch (Exception)
                {
                }
                m_beaconClient = null;
            }

            // Clears every entry, catalog and personal rows included, not only LAN replies;
            // resetting the logged count makes the next list size log as a change.
            m_directory.Clear();
            m_lastLoggedCount = -1;
            Log("停止寻找房间（" + why + "）");
        }

        private string DescribePortRange()
        {
            // Renders the inclusive range: start 40000 with count 8 gives 40000..40007, followed
            // by the slot count.
            return m_config.PortRangeStart.ToString() + ".." + (m_config.PortRangeStart + m_config.PortRangeCount - 1) + "（" + m_config.PortRangeCount + " 个槽位）";
        }

        // Beacon on the game port number (UDP next to TCP).
        private bool TryStartBeaconOn(int port, out string reason)
        {
            reason = null;
            // A leftover beacon host from an earlier attempt is disposed before the new one
            // replaces it.
            if (m_beaconHost != null) m_beaconHost.Dispose();
            // Hands BuildRoomInfo over as a delegate rather than a snapshot of the room facts.
            m_beaconHost = new RoomBeaconHost(port, BuildRoomInfo);
            if (m_beaconHost.Start()) return true;
            // On a bind failure the host is disposed and nulled, which keeps IsHostingRoom false.
            m_beaconHost.Dispose();
            m_beaconHost = null;
            reason = "发现端口(UDP) " + port + " 绑定失败 → 该槽位不可用（房间端口需要 TCP 与 UDP 同号）";
            return false;
        }

        public int HostingPort
        {
            get { return m_hostPort; }
        }

        // --- room hosting (static-port rule) -------------------------------

        public bool CreateRoom(string worldName, string gameMode, out string reason)
        {
            // Port 0 selects the automatic scan of the configured range.
            return CreateRoom(worldName, gameMode, 0, out reason);
        }

        // requestedPort == 0 → scan the dedicated range [PortRangeStart..+Count).
        // requestedPort in 1..65535 → start ONLY on that port.
        public bool CreateRoom(string worldName, string gameMode, int requestedPort, out string reason)
        {
            reason = null;

            // Only one hosted room per device; the reason quotes the configured room name.
            if (IsHostingRoom)
            {
                reason = "Already hosting room \"" + m_config.RoomName + "\"";
                return false;
            }

            if (m_transportControl == null)
            {
                reason = "Transport module is unavailable (terrain module is not active).";
                return false;
            }

            if (string.IsNullOrWhiteSpace(worldName))
            {
                reason = "Cannot read the current world name; create a room from inside a world.";
                return false;
            }

            // First free port of the configured range. The chosen port
            // answers BOTH UDP discovery and TCP game connections; the host
            // server is stopped again if the beacon cannot bind.
            var chosenPort = 0;
            if (requestedPort == 0)
            {
                // Tries each port in order; a port counts only when both the TCP host server and
                // the UDP beacon start. Example: range 40000 with count 3, the host server fails
                // on 40000, the beacon fails on 40001 so its channel is stopped, and 40002
                // succeeds and becomes the room port. reason keeps the last failure so the final
                // message can quote it.
                for (var port = m_config.PortRangeStart; port < m_config.PortRangeStart + m_config.PortRangeCount; port++)
                {
                    string startReason;
                    if (!m_transportControl.StartHostServer(port, out startReason))
                    {
                        reason = startReason;
                        continue;
                    }

                    string beaconReason;
                    if (!TryStartBeaconOn(port, out beaconReason))
                    {
                        reason = beaconReason;
                        m_transportControl.StopChannel();
                        continue;
                    }

                    chosenPort = port;
                    reason = null;
                    break;
                }

                // 0 doubles as "nothing found". With a PortRangeCount of 0 or less the loop never
                // runs, reason is still null and the message ends without a cause.
                if (chosenPort == 0)
                {
                    reason = "Automatic port allocation failed (" + DescribePortRange() + " are all unavailable): " + reason;
                    return false;
                }
            }
            else
            {
                // Explicit ports are not held to the configured range, only to valid port numbers.
                if (requestedPort < 1 || requestedPort > 65535)
                {
                    reason = "Invalid port " + requestedPort + " (0 = automatic, 1..65535 = explicit).";
                    return false;
                }

                // The transport's own failure text becomes the caller's reason.
                if (!m_transportControl.StartHostServer(requestedPort, out reason))
                {
                    return false;
                }

                string beaconReason;
                if (!TryStartBeaconOn(requestedPort, out beaconReason))
                {
                    // Stops the just-started host server so a failed beacon leaves no TCP listener
                    // without discovery.
                    m_transportControl.StopChannel();
                    reason = beaconReason;
                    return false;
                }

                chosenPort = requestedPort;
            }

            // Room state is recorded only after both listeners are up, so failed attempts leave
            // m_hostPort at 0.
            m_hostPort = chosenPort;
            m_roomWorldName = worldName;
            m_roomGameMode = gameMode ?? string.Empty;
            Log("room-created-success source=game-world name=" + m_config.RoomName + " world=" + worldName + " mapPort=" + m_hostPort + "（TCP+UDP 同号）");
            Log("房间已创建：名称「" + m_config.RoomName + "」· 世界「" + worldName + "」· 端口 " + m_hostPort + "（TCP 游戏 + UDP 发现同号；有人探测就应答，不周期广播）");

            // This device is now the host: it must not also discover rooms.
            StopDiscovery("本机已在主持房间");
            return true;
        }

        public bool TryKickClient(int clientId, out string reason)
        {
            if (m_transportControl == null)
            {
                reason = "Transport module is unavailable.";
                return false;
            }

            // Delegates to the transport by client id; this method does not itself check
            // IsHostingRoom.
            return m_transportControl.DisconnectClient(clientId, out reason);
        }

        public void CloseRoom()
        {
            // Disposing the beacon host is what ends IsHostingRoom. When no room is hosted, the
            // call still clears the room fields and stops the transport channel.
            if (m_beaconHost != null)
            {
                m_beaconHost.Dispose();
                m_beaconHost = null;
            }

            m_roomWorldName = string.Empty;
            m_roomGameMode = string.Empty;
            m_hostPort = 0;
            if (m_transportControl != null) { m_transportControl.StopChannel(); }
            Log("房间已关闭（发现应答与地图通道都已停）");

            // Back to client duty (list is only refreshed while visible).
            if (m_listVisible) { StartDiscovery("房间已关闭，重新寻找房间"); }
        }

        // IsListVisible → StartDiscovery / StopDiscovery: the client refreshes
        // ONLY while the Play screen world list is shown.
        public void SetListVisible(bool visible)
        {
            // Repeated calls with the same value do nothing, so discovery is neither restarted nor
            // stopped again.
            if (m_listVisible == visible)
            {
                return;
            }

            m_listVisible = visible;
            if (visible)
            {
                StartDiscovery("进入地图列表");
            }
            else
            {
                StopDiscovery("离开地图列表（停止刷新）");
            }
        }

        // Facts for a discovery reply — what the room CURRENTLY is (live
        // each probe): named room, current port, world, player count.
        private RoomBeaconInfo BuildRoomInfo()
        {
            // World details are optional; without them the reply carries size 0, DateTime.MinValue
            // and empty strings.
            var world = m_worldDetails != null ? m_worldDetails() : null;
            // Players counts the host itself plus connected clients: 2 connected clients advertise
            // 3.
            return new RoomBeaconInfo
            {
                RoomName = m_config.RoomName,
                Port = m_hostPort,
                Players = 1
                    + (m_transportControl != null ? m_transportControl.ConnectedPlayerCount : 0),
                MaxPlayers = m_config.MaxPlayers,
                WorldName = m_roomWorldName,
                GameMode = m_roomGameMode,
                WorldSizeBytes = world != null ? world.SizeBytes : 0,
                LastSaveTimeUtc = world != null ? world.LastSaveTimeUtc : DateTime.MinValue,
                EnvironmentMode = (world != null ? world.EnvironmentMode : null) ?? string.Empty,
                SerializationVersion = (world != null ? world.SerializationVersion : null) ?? string.Empty,
                Protocol = 1
            };
        }

        // --- joining -------------------------------------------------------

        public bool TryBeginJoin(RoomEntry entry, out string reason)
        {
            // The probe ping is captured before any check, so even a rejected attempt leaves it
            // for JoinPingSuffix; a null entry resets it to -1.
            m_joinPingMs = entry != null ? entry.PingMs : -1;
            reason = null;

            if (entry == null)
            {
                reason = "No room selected.";
                return false;
            }

            if (IsHostingRoom)
            {
                reason = "This device is hosting a room; close it before joining another.";
                return false;
            }

            if (m_transportControl == null)
            {
                reason = "Transport module is unavailable (terrain module is not active).";
                return false;
            }

            var now = Environment.TickCount64;

            // Same room already being joined: nothing to restart.
            if (m_join.IsActive && SelectedAddress == entry.HostAddress && SelectedPort == entry.Port)
            {
                // Returns true without reconnecting, and without clearing the profile store or the
                // preserve flag.
                return true;
            }

            // A new join drops any pending preserve request and the stored local profile before
            // connecting.
            m_preserveJoinOnNextPlayEnter = false;
            if (m_profileStore != null) { m_profileStore.Clear(); }

            // On a failed connect the previous selection and JoinFlow stage stay as they were, and
            // the transport's reason is returned.
            if (!m_transportControl.ConnectTo(entry.HostAddress, entry.Port, out reason))
            {
                return false;
            }

            // The selection feeds the same-room check above and StatusLine.
            SelectedAddress = entry.HostAddress;
            SelectedPort = entry.Port;
            m_joinAnnounced = true;
            // JoinFlow enters Connecting here; Tick advances it to Connected once the channel
            // runs.
            m_join.BeginConnect(entry.Key, now);
            Log("Joining room: connecting to " + entry.HostAddress + ":" + entry.Port);
            return true;
        }

        public void LeaveRoom()
        {
            // A host that leaves closes its room first. CloseRoom may already restart discovery,
            // in which case the later StartDiscovery call returns early.
            if (IsHostingRoom)
            {
                CloseRoom();
            }

            // Sampled before the channel is stopped, so the log below reflects the state on entry.
            var wasInRoom = (m_transportControl != null && m_transportControl.IsChannelRunning) || m_joinAnnounced;
            // Unlike rejection and cancel, leaving stops the channel with a goodbye.
            if (m_transportControl != null) { m_transportControl.StopChannelWithBye("离开房间"); }
            m_joinAnnounced = false;
            m_preserveJoinOnNextPlayEnter = false;
            SelectedAddress = null;
            SelectedPort = 0;
            if (m_profileStore != null) { m_profileStore.Clear(); }
            m_join.Reset(Environment.TickCount64);
            if (wasInRoom)
            {
                Log("已离开上一个房间（通道已关闭，加入流程回到 Idle）");
            }

            // Restarts discovery only if the world list is visible and no beacon client is already
            // running.
            StartDiscovery("回到世界列表");
        }

        public void NotifyJoinRejected(string reason)
        {
            // Same teardown as LeaveRoom, except the channel is stopped without a goodbye and
            // discovery is not restarted.
            var wasRunning = (m_transportControl != null && m_transportControl.IsChannelRunning) || m_joinAnnounced;
            if (m_transportControl != null) { m_transportControl.StopChannel(); }
            m_joinAnnounced = false;
            m_preserveJoinOnNextPlayEnter = false;
            SelectedAddress = null;
            SelectedPort = 0;
            if (m_profileStore != null) { m_profileStore.Clear(); }
            m_join.Reset(Environment.TickCount64);
            Log("主机拒绝加入 → 通道已关闭，加入流程回到 Idle："
                + (string.IsNullOrEmpty(reason) ? "(主机未说明原因)" : reason)
                + (wasRunning ? string.Empty : "（当时通道未在运行）"));
        }

        // --- client discovery (the world list) -----------------------------

        // A room caught the client's UDP probe: name/World/Players/MaxPlayers
        // (RoomBeaconInfo). The client uses the SENDER's address + the
        // advertised port.
        private void HandleRoomFound(RoomBeaconInfo info, string address)
        {
            var now = Environment.TickCount64;
            // The key combines the replying address with the advertised port: address A and port
            // 40002 give lan:A:40002. Two rooms on one machine therefore stay separate, and a
            // repeat reply updates its existing entry.
            var entry = new RoomEntry
            {
                Key = "lan:" + address + ":" + info.Port,
                Name = string.IsNullOrEmpty(info.RoomName) ? "(unnamed room)" : info.RoomName,
                HostAddress = address,
                Port = info.Port,
                Source = RoomSource.Lan,
                PlayerCount = info.Players,
                MaxPlayers = info.MaxPlayers,
                WorldName = info.WorldName,
                GameMode = info.GameMode,
                WorldSizeBytes = info.WorldSizeBytes,
                LastSaveTimeUtc = info.LastSaveTimeUtc,
                EnvironmentMode = info.EnvironmentMode,
                SerializationVersion = info.SerializationVersion,
                Online = true,
                PingMs = info.PingMs,
                LastSeenMs = now
            };
            // Checked before Upsert so that only a key's first sighting is logged.
            var isNew = FindByKey(entry.Key) == null;
            m_directory.Upsert(entry, now);

            // Each newly discovered room appears in the client's Play-screen
            // World list: the player sees it and clicks to join.
            m_join.FoundRooms(m_directory.Count, now);
            if (isNew)
            {
                Log("发现房间：" + entry.Describe() + "（来源 " + address + "）→ 已加入 Play 屏列表，点它加入");
            }
        }

        // ServerCatalog records: apply probe results. Personal servers are
        // listed even when they did not answer (shown offline); other
        // endpoints only when they answered.
        private void DrainServerCatalog(long nowMs)
        {
            // No catalog means discovery is off.
            if (m_serverCatalog == null)
            {
                return;
            }

            DirectoryProbeResult result;
            while (m_serverCatalog.TryDequeue(out result))
            {
                var e = result.Endpoint;
                if (e == null) continue;
                var beacon = result.Info;
                var isPersonal = e.Source == RoomSource.Personal;

                // Non-personal endpoints that gave no reply are skipped; personal ones go on with
                // empty room facts and Online false.
                if (beacon == null && !isPersonal) continue;
                // Port preference: the beacon's advertised port if positive, else the probe
                // result's port, else the endpoint's fallback. Example: beacon port 0, result port
                // 0 and fallback 40000 give 40000.
                var roomPort = beacon != null && beacon.Port > 0 ? beacon.Port : result.Port;
                if (roomPort <= 0) roomPort = e.FallbackGamePort;
                // Personal servers keep one key whatever port answers, so a reply and a silent
                // probe update the same row; other endpoints get one key per port. Name is the
                // personal server's own name, else the beacon room name, else host:port.
                // HostAddress prefers the probe's TargetHost over the endpoint host.
                var entry = new RoomEntry
                {
                    Key = isPersonal ? e.Key : e.Key + ":" + roomPort,
                    Name = isPersonal
                        ? e.Name
                        : (beacon == null || string.IsNullOrEmpty(beacon.RoomName)
                            ? (isPersonal ? e.Name + ":" + roomPort : e.Host + ":" + roomPort)
                            : beacon.RoomName),
                    HostAddress = result.TargetHost ?? e.Host,
                    Port = roomPort,
                    Source = e.Source,
                    DisplayAddress = e.DisplayAddress,
                    Online = beacon != null,
                    Persistent = isPersonal,
                    PlayerCount = beacon != null ? beacon.Players : 0,
                    MaxPlayers = beacon != null ? beacon.MaxPlayers : 0,
                    WorldName = (beacon != null ? beacon.WorldName : null) ?? string.Empty,
                    WorldSizeBytes = beacon != null ? beacon.WorldSizeBytes : 0,
                    GameMode = (beacon != null ? beacon.GameMode : null) ?? string.Empty,
                    EnvironmentMode = (beacon != null ? beacon.EnvironmentMode : null) ?? string.Empty,
                    LastSaveTimeUtc = beacon != null ? beacon.LastSaveTimeUtc : DateTime.MinValue,
                    SerializationVersion = (beacon != null ? beacon.SerializationVersion : null) ?? string.Empty,
                    PingMs = result.PingMs,
                    LastSeenMs = nowMs
                };
                var isNew = FindByKey(entry.Key) == null;
                m_directory.Upsert(entry, nowMs);

                if (isNew)
                {
                    Log("发现服务房间：" + entry.Describe() + "（来源 " + (isPersonal ? "个人服务器" : "ServerDns") + "）");
                }
            }
        }

        public bool RemovePersonalServer(RoomEntry entry)
        {
            // Only personal entries can be removed; other rows return false without logging.
            if (entry == null || entry.Source != RoomSource.Personal)
            {
                return false;
            }

            string reason;
            // The stored personal server list is keyed by DisplayAddress; the directory row is
            // dropped only after that removal succeeds.
            if (!PersonalServers.Remove(entry.DisplayAddress, out reason))
            {
                Log("删除个人服务器失败：" + reason);
                return false;
            }

            m_directory.Remove(entry.Key);
            Log("已删除个人服务器：" + entry.DisplayAddress);
            return true;
        }

        /// <summary>
        /// Linear scan of the directory's current view; the first matching key wins, and it returns
        /// null when the key is absent.
        /// </summary>
        private RoomEntry FindByKey(string key)
        {
            var list = m_directory.View;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Key == key)
                {
                    return list[i];
                }
            }

            return null;
        }

        private string DescribeAll()
        {
            // Builds the one-line list for the count log: name, players/max and address:port for
            // each entry.
            var list = m_directory.View;
            var parts = new List<string>(list.Count);
            for (var i = 0; i < list.Count; i++)
            {
                parts.Add("「" + list[i].Name + "」" + list[i].PlayerCount + "/" + list[i].MaxPlayers + "@" + list[i].HostAddress + ":" + list[i].Port);
            }

            return string.Join("、", parts.ToArray());
        }

        public void Tick(in ModuleTickContext tick)
        {
            var now = Environment.TickCount64;

            // Personal servers are refreshed and catalog results drained on every tick, before the
            // join check; both do nothing while discovery is off.
            if (m_serverCatalog != null) { m_serverCatalog.RefreshPersonal(); }
            DrainServerCatalog(now);

            // Connecting → once the transport channel runs, the link to the
            // room is up → Connected.
            if (m_join.Stage == JoinStage.Connecting)
            {
                // A running channel is the only signal for leaving Connecting; without a transport
                // port the stage stays Connecting.
                if (m_transportControl != null && m_transportControl.IsChannelRunning)
                {
                    m_join.Connected(now);
                }
            }

            if (m_beaconClient == null)
            {
                // Host / in-room / idle: nothing to discover.
                return;
            }

            // Entries that stop answering fade out of the World list.
            var removed = m_directory.RemoveStale(now);
            // removed counts entries whose LastSeenMs aged out; the line is logged only when it is
            // non-zero.
            if (removed > 0)
            {
                Log("房间列表移除 " + removed + " 个超时条目（现在 " + m_directory.Count + " 个）");
            }

            // Log changes only (never per-frame spam).
            if (m_directory.Count != m_lastLoggedCount && now - m_lastListLogMs > 3000)
            {
                // Logs only when the count changed and more than 3000 ms have passed since the
                // previous log. Example: the count goes from 2 to 3 one second after a log;
                // nothing is written until a tick past the 3 s mark, and only if the count still
                // differs from the last logged value.
                m_lastLoggedCount = m_directory.Count;
                m_lastListLogMs = now;
                Log("当前可加入房间 " + m_directory.Count + " 个"
                    + (m_directory.Count == 0
                        ? "（继续每 2 秒探测；若一直为 0，检查主机是否已在游戏内按了 CR、是否同一网段）"
                        : "：" + DescribeAll()));
            }

        }

        public void Detach(ModuleDetachReason reason)
        {
            // Teardown order: beacon host, discovery, transport channel, then any active join is
            // failed as user-cancelled.
            try
            {
                if (m_beaconHost != null)
                {
                    m_beaconHost.Dispose();
                }
            }
            catch (Exception)
            {
            }

            // Nulled even if Dispose threw, so IsHostingRoom reads false afterwards.
            m_beaconHost = null;
            StopDiscovery("模块下线");
            if (m_transportControl != null) { m_transportControl.StopChannel(); }
            // JoinFlow is failed only if it reports an active join.
            if (m_join.IsActive)
            {
                m_join.Fail(JoinAbortReason.UserCancelled, Environment.TickCount64, "模块下线");
            }

            Log("房间会话下线（" + reason + "）");
        }

        public IReadOnlyList<RoomEntry> Rooms
        {
            get { return m_directory.View; }
        }

        public bool IsHostingRoom
        {
            // Hosting state lives entirely in m_beaconHost; there is no separate flag.
            get { return m_beaconHost != null; }
        }

        public bool IsClientInRoom
        {
            // A host is never a client. Otherwise either the announced-join flag or a running
            // channel counts, so a client is in-room from a successful connect call onward.
            get { return !IsHostingRoom && (m_joinAnnounced || (m_transportControl != null && m_transportControl.IsChannelRunning)); }
        }

        // True while a multiplayer session is running — this device HOSTS a
        // room, is IN a room as a client, OR is mid-join. Discovering is a
        // background process with no server — not a session.
        public bool IsMultiplayerActive
        {
            // Besides hosting and being in-room, any JoinFlow stage except Idle and Discovering
            // counts as active.
            get { return IsHostingRoom || IsClientInRoom || (m_join.Stage != JoinStage.Idle && m_join.Stage != JoinStage.Discovering); }
        }

        // Role-creation screen → Play re-entry: the join connection survives.
        // On the next PlayScreen entry LeaveRoom is skipped (the one-shot
        // preserve flag is consumed there).
        public void PreserveJoinOnNextPlayEnter()
        {
            // Consumed once by ConsumePreserveJoinOnNextPlayEnter; a new join, leave, reject or
            // cancel clears it first.
            m_preserveJoinOnNextPlayEnter = true;
            Log("角色创建屏返回 Play：保留本次加入的连接（不执行 LeaveRoom），完成后会带资料重新握手");
        }

        // Play-screen one-shot: true once after PreserveJoinOnNextPlayEnter.
        public bool ConsumePreserveJoinOnNextPlayEnter()
        {
            // Returns true at most once for each PreserveJoinOnNextPlayEnter call and clears the
            // flag as it does.
            if (!m_preserveJoinOnNextPlayEnter)
            {
                return false;
            }

            m_preserveJoinOnNextPlayEnter = false;
            return true;
        }

        public string RoomSummary
        {
            get
            {
                // Non-hosts get a fixed message.
                if (!IsHostingRoom)
                {
                    return "This device is not hosting a room.";
                }

                // The player count here excludes the host, unlike BuildRoomInfo, which adds 1.
                return "Room \"" + m_config.RoomName
                    + "\" | world \"" + m_roomWorldName
                    + "\" | map port " + m_hostPort
                    + " | players " + ((m_transportControl != null) ? m_transportControl.ConnectedPlayerCount : 0)
                    + "/" + m_config.MaxPlayers
                    + " | channel " + ((m_transportControl != null) ? m_transportControl.ChannelStateText : "none");
            }
        }

        public string JoinStageText
        {
            // Raw enum name of the current stage.
            get { return m_join.Stage.ToString(); }
        }

        // One sentence for the Play screen's join box: what is happening now.
        public string JoinStatusText
        {
            get
            {
                // Requesting and AwaitingApproval share one message; stages without a case, such
                // as Idle, show the enum name.
                switch (m_join.Stage)
                {
                    case JoinStage.Discovering: return "Searching for rooms…";
                    case JoinStage.Connecting: return "Connecting to the host…";
                    case JoinStage.Requesting: return "Waiting for the host to approve your join request." + JoinPingSuffix();
                    case JoinStage.AwaitingApproval: return "Waiting for the host to approve your join request." + JoinPingSuffix();
                    case JoinStage.Downloading: return "Downloading world…" + JoinPingSuffix();
                    case JoinStage.Importing: return "Importing world…" + JoinPingSuffix();
                    case JoinStage.AwaitingBarrier: return "Syncing with the host…" + JoinPingSuffix();
                    default: return m_join.Stage.ToString();
                }
            }
        }

        // Link-quality suffix for the in-flight join status line.
        // Falls back to the probe-measured RTT before the live channel has a
        // first reading.
        private string JoinPingSuffix()
        {
            // Prefers the live channel RTT; -1 from the transport or a missing transport falls
            // back to the probe ping. Example: live -1 and probe 35 give " (Ping: 35 ms)"; both -1
            // give an empty suffix.
            var ms = m_transportControl != null ? m_transportControl.LastRoundTripMs : -1;
            var effective = ms >= 0 ? ms : m_joinPingMs;
            return effective < 0 ? string.Empty : " (Ping: " + effective + " ms)";
        }

        public void CancelJoin()
        {
            // Nothing to cancel when the flow is inactive and no channel runs. Unlike LeaveRoom,
            // cancel keeps SelectedAddress, SelectedPort and the profile store, and it does not
            // restart discovery.
            if (!m_join.IsActive && (m_transportControl == null || !m_transportControl.IsChannelRunning))
            {
                return;
            }

            if (m_transportControl != null) { m_transportControl.StopChannel(); }
            m_joinAnnounced = false;
            m_preserveJoinOnNextPlayEnter = false;
            m_join.Reset(Environment.TickCount64);
            Log("加入被本机玩家取消（Cancel）→ 通道已关闭，加入流程回 Idle（可重新加入）");
        }

        public string StatusLine()
        {
            // The host line reports beacon probes answered; otherwise the client line reports
            // probe counters, the stage and the selected target once a join is announced.
            if (IsHostingRoom)
            {
                return "session: host room=\"" + m_config.RoomName + "\" world=\"" + m_roomWorldName + "\" beacon=True answered="
                    + (m_beaconHost != null ? m_beaconHost.ProbesAnswered : 0)
                    + " players=" + ((m_transportControl != null) ? m_transportControl.ConnectedPlayerCount : 0);
            }

            return "session: rooms=" + m_directory.Count + " probes="
                + (m_beaconClient != null ? m_beaconClient.ProbesSent : 0) + " replies="
                + (m_beaconClient != null ? m_beaconClient.RepliesReceived : 0) + " stage="
                + m_join.Stage
                + (m_joinAnnounced ? " → " + SelectedAddress + ":" + SelectedPort : string.Empty);
        }

        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            // The explicit interface member forwards to the public Tick, so both call paths share
            // one body.
            this.Tick(in tick);
        }

        private void Log(string message)
        {
            // Before Attach, while the context is null, messages go to ModLog with a fixed prefix
            // instead of the module diagnostics.
            if (m_context != null)
            {
                m_context.Diagnostics.Info(m_descriptor.Id, message);
                return;
            }

            ModLog.Info("[ZalneRex] " + message);
        }
    }
}
