/*
 * Implements UDP room discovery: a static codec builds and parses tab-separated probe and reply
 * packets, a host object answers probes on one bound port, and a client object probes a range of
 * ports and raises RoomFound for each decoded reply. The client stamps every probe with its own
 * TickCount64 as a nonce. The host echoes that nonce in field 8 of its reply, and the client
 * subtracts it from the current tick to get the ping. Host and client each run one background
 * thread over their own UdpClient, and Dispose stops it by clearing m_running and closing the
 * socket.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LanriZo.Net
{
    /// <summary>
    /// Both packet kinds are UTF-8 text with fields separated by Sep; field 0 is the token that
    /// tells probe from reply.
    /// </summary>
    public static class RoomBeaconCodec
    {
        /// <summary>
        /// The probe token must stay ASCII: IsProbe decodes exactly ProbeToken.Length bytes and
        /// compares them to this string.
        /// </summary>
        public const string ProbeToken = "ZALNEREX?";
        public const string ReplyToken = "ZALNEREX1";

        private const char Sep = '\t';

        /// <summary>
        /// Uses the current TickCount64 as the nonce, so the value is positive on any running
        /// system.
        /// </summary>
        public static byte[] EncodeProbe()
        {
            return EncodeProbe(Environment.TickCount64);
        }

        /// <summary>
        /// Produces three fields: token, the literal "1", then the nonce; for example nonce 12345
        /// gives "ZALNEREX?\t1\t12345".
        /// </summary>
        public static byte[] EncodeProbe(long nonce)
        {
            string text = ProbeToken + Sep + "1" + Sep
                + nonce.ToString(CultureInfo.InvariantCulture);
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Reads field 2 of a probe; null, empty, short or non-numeric input all give 0, which
        /// ComputePingMs on the client treats as unknown.
        /// </summary>
        public static long ParseProbeNonce(byte[] data, int length)
        {
            if (data == null || length <= 0) return 0L;
            string text = Encoding.UTF8.GetString(data, 0, length);
            string[] f = text.Split(Sep);
            if (f.Length < 3) return 0L;
            if (!long.TryParse(f[2], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long n)) return 0L;
            return n;
        }

        /// <summary>
        /// Only the leading token bytes are checked, so a packet that is just the token with no
        /// nonce still counts as a probe and gets a reply with nonce 0.
        /// </summary>
        public static bool IsProbe(byte[] data, int length)
        {
            if (data == null || length < ProbeToken.Length) return false;
            string head = Encoding.UTF8.GetString(data, 0, ProbeToken.Length);
            return head == ProbeToken;
        }

        /// <summary>
        /// The nonce sits in field 8 of a reply (see EncodeReply); any malformed reply yields 0.
        /// </summary>
        public static long ParseReplyNonce(byte[] data, int length)
        {
            if (data == null || length <= 0) return 0L;
            string text = Encoding.UTF8.GetString(data, 0, length);
            string[] f = text.Split(Sep);
            if (f.Length < 9) return 0L;
            if (!long.TryParse(f[8], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long n)) return 0L;
            return n;
        }

        /// <summary>
        /// Sends nonce 0, which a receiving client turns into PingMs -1.
        /// </summary>
        public static byte[] EncodeReply(RoomBeaconInfo info)
        {
            return EncodeReply(info, 0L);
        }

        /// <summary>
        /// Field order is fixed and TryDecodeReply reads by index: 0 token, 1 room, 2 host, 3 port,
        /// 4 players, 5 max players, 6 world, 7 mode, 8 nonce, 9 world size, 10 save ticks, 11
        /// environment mode, 12 serialization version. A null info is replaced by a default
        /// RoomBeaconInfo so the method never throws on null.
        /// </summary>
        public static byte[] EncodeReply(RoomBeaconInfo info, long nonce)
        {
            if (info == null) info = new RoomBeaconInfo();
            string text = ReplyToken + Sep
                + info.RoomName + Sep
                + info.HostName + Sep
                + info.Port.ToString() + Sep
                + info.Players.ToString() + Sep
                + info.MaxPlayers.ToString() + Sep
                + info.WorldName + Sep
                + info.GameMode + Sep
                + nonce.ToString(CultureInfo.InvariantCulture) + Sep
                + info.WorldSizeBytes.ToString(CultureInfo.InvariantCulture) + Sep
                + (info.LastSaveTimeUtc == DateTime.MinValue ? "0"
                    : info.LastSaveTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)) + Sep
                + (info.EnvironmentMode ?? string.Empty) + Sep
                + (info.SerializationVersion ?? string.Empty);
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Accepts any reply with at least 6 fields, so shorter replies without fields 6 to 12
        /// still decode; a bad port is the only numeric field that makes decoding fail.
        /// </summary>
        public static bool TryDecodeReply(byte[] data, int length,
            out RoomBeaconInfo info, out string address)
        {
            info = null;
            address = null;
            if (data == null || length <= 0) return false;
            string text = Encoding.UTF8.GetString(data, 0, length);
            string[] f = text.Split(Sep);
            if (f.Length < 6) return false;
            if (f[0] != ReplyToken) return false;
            if (!int.TryParse(f[3], out int port)) return false;
            // An unparsable player count leaves players at 0, because int.TryParse sets its out
            // value to 0 on failure.
            int players = 0; int.TryParse(f[4], out players);
            // An unparsable max-player field falls back to 8 rather than 0.
            int maxPlayers = int.TryParse(f[5], out int parsedMax) ? parsedMax : 8;
            info = new RoomBeaconInfo
            {
                RoomName = f[1],
                HostName = f[2],
                Port = port,
                Players = players,
                MaxPlayers = maxPlayers,
                WorldName = f.Length > 6 ? f[6] : string.Empty,
                GameMode = f.Length > 7 ? f[7] : string.Empty
            };
            // A negative size is clamped to 0; a missing or bad field leaves whatever
            // WorldSizeBytes the new RoomBeaconInfo starts with.
            if (f.Length > 9 && long.TryParse(f[9], out long sizeBytes))
                info.WorldSizeBytes = Math.Max(0, sizeBytes);
            // Encoders write "0" for an unset DateTime.MinValue save time, so only positive tick
            // counts are turned back into a UTC time.
            if (f.Length > 10 && long.TryParse(f[10], out long saveTicks) && saveTicks > 0L)
                info.LastSaveTimeUtc = new DateTime(saveTicks, DateTimeKind.Utc);
            if (f.Length > 11) info.EnvironmentMode = f[11];
            if (f.Length > 12) info.SerializationVersion = f[12];
            // The codec cannot know the round trip; -1 marks it unknown until the client fills it
            // in.
            info.PingMs = -1;
            return true;
        }
    }

    /// <summary>
    /// UDP 广播发现 Host。Host 在绑定的端口上监听 ZALNEREX? 探针，并回复房间信息。
    /// </summary>
    public sealed class RoomBeaconHost : IDisposable
    {
        /// <summary>
        /// The UDP port this host binds and listens on for probes.
        /// </summary>
        private readonly int m_port;
        /// <summary>
        /// Called once per probe to get fresh room data; may be null, in which case defaults are
        /// sent.
        /// </summary>
        private readonly Func<RoomBeaconInfo> m_infoProvider;
        private UdpClient m_socket;
        private Thread m_thread;
        private volatile bool m_running;

        /// <summary>
        /// Counts replies that were sent without throwing.
        /// </summary>
        public long ProbesAnswered { get; private set; }
        public int BoundPort { get { return m_port; } }

        public RoomBeaconHost(int discoveryPort, Func<RoomBeaconInfo> infoProvider)
        {
            m_port = discoveryPort;
            m_infoProvider = infoProvider;
        }

        /// <summary>
        /// Binds on all interfaces at m_port; if the port is taken, the bind throws, the socket is
        /// closed and false is returned with no thread started.
        /// </summary>
        public bool Start()
        {
            try
            {
                m_socket = new UdpClient();
                m_socket.Client.Bind(new IPEndPoint(IPAddress.Any, m_port));
                m_running = true;
                m_thread = new Thread(Loop) { IsBackground = true, Name = "ZalneRex-Beacon" };
                m_thread.Start();
                return true;
            }
            catch (Exception)
            {
                if (m_socket != null) m_socket.Close();
                m_socket = null;
                return false;
            }
        }

        private void Loop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (m_running)
            {
                try
                {
                    // The field is copied to a local so a concurrent Dispose that nulls it cannot
                    // cause a null dereference between the check and the Receive.
                    UdpClient socket = m_socket;
                    if (socket == null) break;
                    // Blocks until a datagram arrives; Dispose closing the socket is what unblocks
                    // it.
                    byte[] data = socket.Receive(ref remote);
                    if (!RoomBeaconCodec.IsProbe(data, data.Length)) continue;

                    // The object returned by the provider is modified in place below, so a
                    // provider that hands out a shared instance will see its HostName change.
                    RoomBeaconInfo info = (m_infoProvider != null ? m_infoProvider() : null) ?? new RoomBeaconInfo();
                    // HostName in the reply is the address the probe came from, not a value taken
                    // from the provider.
                    info.HostName = remote.Address.ToString();
                    // [1515] 把探针里的 nonce 原样回送，让客户端能算 RTT。
                    long nonce = RoomBeaconCodec.ParseProbeNonce(data, data.Length);
                    byte[] reply = RoomBeaconCodec.EncodeReply(info, nonce);
                    // Replies go straight back to the sender's endpoint, which is the client's
                    // ephemeral source port, not the discovery port.
                    socket.Send(reply, reply.Length, remote);
                    ProbesAnswered++;
                }
                catch (SocketException) { if (!m_running) break; }
                catch (ObjectDisposedException) { break; }
            }
        }

        /// <summary>
        /// Clears the flag before closing the socket so the loop's catch sees m_running false and
        /// exits instead of retrying.
        /// </summary>
        public void Dispose()
        {
            m_running = false;
            try { if (m_socket != null) m_socket.Close(); } catch (Exception) { }
            m_socket = null;
        }
    }

    /// <summary>
    /// 客户端发现器：在给定端口区间广播 UDP 探针，
    /// 聆听任何 Host 的 ZALNEREX1 回复。后台线程负责发送与接收。
    /// </summary>
    public sealed class RoomBeaconClient : IDisposable
    {
        /// <summary>发现成功后触发：info 是 Host 的房间信息，address 是 Host 的 IP 文本。</summary>
        public event Action<RoomBeaconInfo, string> RoomFound;

        /// <summary>
        /// Destination ports for broadcast probes, built once in the constructor.
        /// </summary>
        private readonly int[] m_ports;
        /// <summary>Where probes go: the broadcast address, or the address the mod's settings name.</summary>
        private readonly IPAddress m_probeAddress;
        private UdpClient m_socket;
        private Thread m_thread;
        private volatile bool m_running;
        /// <summary>
        /// Starts at 0, so the first loop pass sends probes immediately.
        /// </summary>
        private long m_lastProbeMs;
        /// <summary>
        /// Maps each broadcast round's send tick to itself; it is read and changed only on the loop
        /// thread, by the send step and by ComputePingMs.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, long> m_pendingProbes =
            new System.Collections.Generic.Dictionary<long, long>();
        /// <summary>
        /// When this many rounds are still unanswered, all of them are forgotten at once before the
        /// next one is recorded.
        /// </summary>
        private const int MaxPendingProbes = 64;

        /// <summary>广播间隔，单位毫秒；默认 1000。</summary>
        public int ProbeIntervalMs { get; set; }

        public long ProbesSent { get; private set; }
        public long RepliesReceived { get; private set; }
        /// <summary>是否至少收到过一次回复。</summary>
        public bool HasAnyReply { get { return RepliesReceived > 0L; } }

        public RoomBeaconClient(int portStart, int portCount, string probeAddress)
        {
            // An empty or unparsable address falls back to the limited broadcast address.
            m_probeAddress = IPAddress.TryParse(probeAddress ?? string.Empty, out IPAddress parsed) ? parsed : IPAddress.Broadcast;
            // Port count is clamped to 1..256; for example start 7777 with count 3 gives 7777,
            // 7778 and 7779, and a count of 0 still probes one port.
            int count = Math.Max(1, Math.Min(256, portCount));
            m_ports = new int[count];
            for (int i = 0; i < count; i++) m_ports[i] = portStart + i;
            ProbeIntervalMs = 1000;
        }

        /// <summary>
        /// Exposes the live array through a read-only interface; callers cannot write to it without
        /// a cast.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<int> Ports { get { return m_ports; } }

        public bool Start()
        {
            try
            {
                m_socket = new UdpClient();
                m_socket.EnableBroadcast = true;
                // Binds an ephemeral port on all interfaces; hosts reply to this port.
                m_socket.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                m_running = true;
                m_thread = new Thread(Loop) { IsBackground = true, Name = "ZalneRex-Probe" };
                m_thread.Start();
                return true;
            }
            catch (Exception)
            {
                if (m_socket != null) m_socket.Close();
                m_socket = null;
                return false;
            }
        }

        private void Loop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (m_running)
            {
                long now = Environment.TickCount64;
                // With the default 1000 ms interval and the 50 ms idle sleep, a new round goes out
                // about once per second.
                if (now - m_lastProbeMs >= ProbeIntervalMs)
                {
                    m_lastProbeMs = now;
                    byte[] probe = RoomBeaconCodec.EncodeProbe(now);
                    // [1515] 记下广播状态；同步清掉过期条目，避免占用无限增长。
                    for (int p = 0; p < m_ports.Length; p++)
                    {
                        try
                        {
                            IPEndPoint ep = new IPEndPoint(m_probeAddress, m_ports[p]);
                            // A failure on one port is swallowed so the remaining ports are still
                            // probed; ProbesSent counts only sends that did not throw.
                            m_socket.Send(probe, probe.Length, ep);
                            ProbesSent++;
                        }
                        catch (Exception) { }
                    }
                    if (m_pendingProbes.Count >= MaxPendingProbes) m_pendingProbes.Clear();
                    // The round is recorded once, after all ports are sent, under the same tick
                    // used as the nonce.
                    m_pendingProbes[now] = now;
                }

                try
                {
                    UdpClient socket = m_socket;
                    if (socket == null) break;
                    // Checking Available keeps Receive from blocking, so the loop keeps sending
                    // probe rounds while no replies come in.
                    if (socket.Available > 0)
                    {
                        byte[] data = socket.Receive(ref remote);
                        if (RoomBeaconCodec.TryDecodeReply(data, data.Length,
                            out RoomBeaconInfo info, out string addr))
                        {
                            RepliesReceived++;
                            long nonce = RoomBeaconCodec.ParseReplyNonce(data, data.Length);
                            // Replies to every port in a round carry the same nonce; the first one
                            // to arrive consumes it, so later replies to that round report PingMs
                            // -1.
                            info.PingMs = ComputePingMs(nonce, Environment.TickCount64);
                            // The address passed on is the packet's sender, not the HostName field
                            // inside the reply.
                            if (RoomFound != null) RoomFound(info, remote.Address.ToString());
                        }
                        // Skipping the sleep lets queued replies drain one per pass without a 50
                        // ms wait between them.
                        continue;
                    }
                }
                catch (SocketException) { if (!m_running) break; }
                catch (ObjectDisposedException) { break; }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// [1515] 用 "发探针时的 TickCount64" 作 nonce，回程再减一次。
        ///  只接受本客户端广播过、尚未用掉的 nonce；
        ///  nonce 为负、时间倒流或超过 5 秒视为异常，直接标记为未知（-1）。
        /// </summary>
        private int ComputePingMs(long nonce, long nowMs)
        {
            // For example, a probe sent at tick 10000 whose reply is handled at tick 10042 gives
            // 42; a reply handled at tick 16000 gives -1.
            if (nonce <= 0L) return -1;
            // Remove both checks and consumes the nonce, so a nonce this client never recorded, or
            // one already used, yields -1.
            if (!m_pendingProbes.Remove(nonce)) return -1;
            long span = nowMs - nonce;
            if (span < 0L) return -1;
            if (span > 5000L) return -1;
            return (int)span;
        }

        /// <summary>对给定的 IP 地址发单播探针。</summary>
        public int ProbeTargets(System.Collections.Generic.IEnumerable<string> addresses)
        {
            int sent = 0;
            if (addresses == null) return 0;
            foreach (string address in addresses)
            {
                IPAddress ip;
                if (!IPAddress.TryParse(address, out ip)) continue;
                for (int p = 0; p < m_ports.Length; p++)
                {
                    try
                    {
                        byte[] probe = RoomBeaconCodec.EncodeProbe();
                        m_socket.Send(probe, probe.Length, new IPEndPoint(ip, m_ports[p]));
                        sent++;
                    }
                    catch (Exception) { }
                }
            }
            return sent;
        }

        public void Dispose()
        {
            m_running = false;
            try { if (m_socket != null) m_socket.Close(); } catch (Exception) { }
            m_socket = null;
        }
    }
}
