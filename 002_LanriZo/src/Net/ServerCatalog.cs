/*
 * Keeps a list of game-server endpoints gathered from a host list embedded in the assembly, from
 * remote ServerDns URLs and from the user's Personal servers, and probes each one over UDP. A
 * background loop runs about once a second: it starts a remote refresh when one is due, reapplies
 * Personal records when their revision changes, and starts a probe task for every endpoint whose
 * 5-second slot has come and that has no probe still running. Probes go through the SOCKS5 UDP
 * path when ProxyRouter picks it, and otherwise straight to an address resolved by DohResolver.
 * Every outcome, online or offline, is queued as a DirectoryProbeResult for the consumer to take
 * with TryDequeue. m_gate guards the endpoint list and the probe schedule.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanriZo.Engine;
using LanriZo.Session;

namespace LanriZo.Net
{
    /// <summary>
    /// Key identifies an endpoint across refreshes and drives probe scheduling and in-flight
    /// checks; it is "personal:" plus the record address, or "dir:host:port" or
    /// "dir:host:port-count" for directory entries.
    /// </summary>
    public sealed class DirectoryEndpoint
    {
        public string Key;
        public string Host;
        public int[] ProbePorts = Array.Empty<int>();
        public string DisplayAddress;
        public string Name;
        public RoomSource Source;
        public bool HasExplicitPort;
        public int FallbackGamePort;
    }
    /// <summary>
    /// One probe outcome; Online is set only when a reply decoded into Info, and PingMs stays -1
    /// when no round trip was measured.
    /// </summary>
    public sealed class DirectoryProbeResult { public DirectoryEndpoint Endpoint; public RoomBeaconInfo Info; public bool Online; public string TargetHost; public int Port; public int PingMs = -1; }
    /// <summary>
    /// Embedded and remote ServerDns host directory plus local Personal servers,
    /// each probed periodically over UDP.
    /// </summary>
    public sealed class ServerCatalog : IDisposable
    {
        /// <summary>
        /// Remote ServerDns sources, from the mod's settings file (SyncConfig.ServerDirectoryUrls).
        /// </summary>
        private readonly string[] RawUrls;
        private const string ContentResourceName = "LanriZo.ServerDns.txt";
        /// <summary>
        /// Remote directory responses larger than 64 KiB are ignored entirely, not truncated.
        /// </summary>
        private const int MaxDirectoryBytes = 64 * 1024;
        /// <summary>
        /// Also caps the default probe-port count and the length of any port range.
        /// </summary>
        private const int MaxHosts = 256;
        private const int ProbeIntervalMs = 5000;
        /// <summary>
        /// The next remote refresh comes 5 minutes after a round in which any source answered, and
        /// 1 minute after a round in which none did.
        /// </summary>
        private const int RefreshSuccessMs = 300000, RefreshFailureMs = 60000;

        private readonly int m_probePortStart, m_probePortCount;
        /// <summary>
        /// Returns a new array each call covering m_probePortStart through m_probePortStart +
        /// m_probePortCount - 1.
        /// </summary>
        private int[] DefaultProbePorts()
        {
            int[] p = new int[m_probePortCount];
            for (int i = 0; i < p.Length; i++) p[i] = m_probePortStart + i;
            return p;
        }
        /// <summary>
        /// Only one remote refresh runs at a time; the loop starts a new one only after this task
        /// completes.
        /// </summary>
        private Task m_refreshTask;
        private Thread m_thread;
        private volatile bool m_running;
        /// <summary>
        /// Starts at 0, so the first loop pass triggers a remote refresh.
        /// </summary>
        private long m_nextRefreshMs;
        private int m_refreshFailures;
        private readonly object m_gate = new object(), m_personalGate = new object();
        /// <summary>
        /// Holds the keys whose probe task is still running, so a slow probe (a Personal port scan
        /// can wait 1.2 s per port) is never overlapped by a second one for the same key.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> m_probesInFlight =
            new ConcurrentDictionary<string, byte>();
        private readonly List<DirectoryEndpoint> m_endpoints = new List<DirectoryEndpoint>();
        private readonly ConcurrentQueue<DirectoryProbeResult> m_results = new ConcurrentQueue<DirectoryProbeResult>();
        /// <summary>
        /// Earliest tick at which each key may be probed again; a missing key means probe on the
        /// next pass.
        /// </summary>
        private readonly Dictionary<string, long> m_nextProbe = new Dictionary<string, long>();
        /// <summary>
        /// Compared with PersonalServers.Revision so Personal endpoints are rebuilt only when the
        /// records change.
        /// </summary>
        private int m_personalRevision = -1;

        public ServerCatalog(int probePortStart, int probePortCount, string directoryUrls, string resolverUrls)
        {
            RawUrls = SplitList(directoryUrls);
            // Sets static state on DohResolver, so it applies to every lookup in the process, not
            // just this catalog.
            DohResolver.ResolverUrls = SplitList(resolverUrls);
            m_probePortStart = probePortStart;
            m_probePortCount = Math.Max(1, Math.Min(MaxHosts, probePortCount));
        }

        public void Start()
        {
            // Calling Start again while running does nothing, so at most one loop thread exists
            // per instance.
            if (m_running) return;
            m_running = true;
            m_thread = new Thread(Loop) { IsBackground = true, Name = "ZalneRex-Catalog" };
            m_thread.Start();
        }

        public bool TryDequeue(out DirectoryProbeResult result) => m_results.TryDequeue(out result);
        /// <summary>
        /// Only clears the flag; the loop notices within one 100 ms sleep slice, and probe and
        /// refresh tasks already started finish on their own.
        /// </summary>
        public void Dispose() { m_running = false; m_thread = null; }

        private void Loop()
        {
            LoadEmbeddedAndPersonal();
            while (m_running)
            {
                try
                {
                    if (Environment.TickCount64 >= m_nextRefreshMs
                        && (m_refreshTask == null || m_refreshTask.IsCompleted))
                    {
                        // MaxValue blocks a second trigger until RefreshRaw writes a real
                        // deadline.
                        m_nextRefreshMs = long.MaxValue;
                        m_refreshTask = Task.Run(RefreshRaw);
                    }

                    // Runs on every pass but returns early unless the Personal revision changed.
                    RefreshPersonal();
                    long now = Environment.TickCount64;
                    List<DirectoryEndpoint> snap;
                    // Probing iterates over a copy so the lock is not held while tasks are started
                    // and other threads can replace endpoints.
                    lock (m_gate) snap = new List<DirectoryEndpoint>(m_endpoints);
                    foreach (var endpoint in snap)
                    {
                        if (!m_running) break;
                        lock (m_gate)
                        {
                            // An endpoint probed less than ProbeIntervalMs ago is skipped;
                            // otherwise its next slot is reserved before the task starts.
                            if (m_nextProbe.TryGetValue(endpoint.Key, out long next) && next > now) continue;
                            m_nextProbe[endpoint.Key] = now + ProbeIntervalMs;
                        }
                        // If the previous probe for this key is still running, this pass skips it,
                        // and the slot reserved above still pushes the next attempt 5 s later.
                        if (!m_probesInFlight.TryAdd(endpoint.Key, 0)) continue;
                        Task.Run(() =>
                        {
                            try { Probe(endpoint); }
                            finally { m_probesInFlight.TryRemove(endpoint.Key, out byte _); }
                        });
                    }
                }
                catch (Exception ex) { ModLog.Warn("[ZalneRex][catalog] Refresh threw: " + ex.Message); }
                // The one-second wait is split into 100 ms slices so Dispose takes effect quickly.
                for (int i = 0; i < 10 && m_running; i++) Thread.Sleep(100);
            }
        }

        private void LoadEmbeddedAndPersonal()
        {
            var hosts = new List<string>();
            try
            {
                // A missing resource gives a null stream and leaves the host list empty instead of
                // throwing.
                using (var s = typeof(ServerCatalog).Assembly.GetManifestResourceStream(ContentResourceName))
                    if (s != null) using (var r = new StreamReader(s, Encoding.UTF8))
                            hosts.AddRange(ParseHosts(r.ReadToEnd()));
            }
            catch (Exception ex) { ModLog.Warn("[ZalneRex][catalog] Failed to read embedded ServerDns: " + ex.Message); }
            ApplyDirectoryHosts(hosts, "embedded");
            RefreshPersonal();
        }

        private void RefreshRaw()
        {
            // Sets a provisional deadline before the HTTP calls; it is recomputed after they
            // finish with the updated failure count.
            m_nextRefreshMs = Environment.TickCount64 + (m_refreshFailures > 0 ? RefreshFailureMs : RefreshSuccessMs);
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int ok = 0;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                foreach (string url in RawUrls)
                {
                    try
                    {
                        byte[] bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                        // Empty and oversized bodies are skipped and do not count toward ok.
                        if (bytes == null || bytes.Length == 0 || bytes.Length > MaxDirectoryBytes) continue;
                        foreach (string h in ParseHosts(Encoding.UTF8.GetString(bytes))) hosts.Add(h);
                        ok++;
                    }
                    catch (Exception ex) { ModLog.Info("[catalog] ServerDns source unavailable: " + url + " · " + ex.Message); }
                }
            // ok counts sources that answered with a usable body; when it is zero the failure
            // count grows and the next try comes after RefreshFailureMs.
            m_refreshFailures = ok == 0 ? m_refreshFailures + 1 : 0;
            m_nextRefreshMs = Environment.TickCount64 + (m_refreshFailures > 0 ? RefreshFailureMs : RefreshSuccessMs);
            // When no source yields a host, the current directory endpoints are kept instead of
            // being cleared.
            if (hosts.Count > 0) ApplyDirectoryHosts(hosts.ToList(), "raw×" + ok);
        }
        public void RefreshPersonal() { lock (m_personalGate) RefreshPersonalLocked(); }
        /// <summary>
        /// Each record rebuilds its endpoint under the same key, resets its probe slot and queues
        /// an offline placeholder result, so the entry shows up before its first probe answers.
        /// Personal endpoints whose key no longer matches any record are then removed.
        /// </summary>
        private void RefreshPersonalLocked()
        {
            PersonalServers.Load();
            int revision = PersonalServers.Revision;
            if (revision == m_personalRevision) return;
            m_personalRevision = revision;

            foreach (var record in PersonalServers.Records)
            {
                // Records whose address does not parse are skipped and get no endpoint, so they
                // also end up in the stale removal below if an older endpoint exists.
                if (!TrySplitAddress(record.Address, out string host, out int port, out int probeCount)) continue;
                // An explicit port is the only one probed; without a port, the whole default range
                // is scanned.
                int[] ports = port > 0 ? new[] { port } : DefaultProbePorts();
                var endpoint = new DirectoryEndpoint
                {
                    Key = "personal:" + record.Address,
                    Host = host,
                    ProbePorts = ports,
                    DisplayAddress = record.Address,
                    Name = record.Name,
                    Source = RoomSource.Personal,
                    HasExplicitPort = port > 0,
                    FallbackGamePort = port > 0 ? port : m_probePortStart
                };
                // Removing the key first keeps one endpoint per record when the same record is
                // applied again.
                lock (m_gate)
                    RemoveLocked(endpoint.Key);
                lock (m_gate)
                    m_endpoints.Add(endpoint);
                // Dropping the schedule entry makes the rebuilt endpoint eligible for probing on
                // the next pass.
                lock (m_gate)
                    m_nextProbe.Remove(endpoint.Key);
                m_results.Enqueue(new DirectoryProbeResult { Endpoint = endpoint, Online = false, TargetHost = host });
            }
            var stale = new List<DirectoryEndpoint>();
            // A Personal endpoint is stale when no current record produces its key.
            lock (m_gate)
                foreach (var endpoint in m_endpoints)
                    if (endpoint.Source == RoomSource.Personal && !PersonalServers.Records.Any(record =>
                            string.Equals("personal:" + record.Address, endpoint.Key, StringComparison.Ordinal)))
                        stale.Add(endpoint);
            foreach (var endpoint in stale) lock (m_gate) RemoveLocked(endpoint.Key);
        }

        private void ApplyDirectoryHosts(List<string> hosts, string source)
        {
            var endpoints = new List<DirectoryEndpoint>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in hosts)
            {
                // Stops at MaxHosts endpoints; later lines in the list are dropped.
                if (endpoints.Count >= MaxHosts) break;
                if (!TrySplitAddress(raw, out string host, out int port, out int count)) continue;
                // Deduplication is by host alone, so for "host:7777" followed by "host:8000" only
                // the first is kept.
                if (!seen.Add("dir:" + host)) continue;
                // A range spec probes every port in it, a single port probes only that port, and
                // no port probes the default range.
                int[] ports = count > 0 ? BuildPortRange(port, count) : port > 0 ? new[] { port } : DefaultProbePorts();
                endpoints.Add(new DirectoryEndpoint
                {
                    Key = "dir:" + host + ":" + (count > 0 ? port + "-" + count : port.ToString()),
                    Host = host,
                    ProbePorts = ports,
                    DisplayAddress = host,
                    Name = string.Empty,
                    Source = RoomSource.Directory,
                    HasExplicitPort = port > 0,
                    FallbackGamePort = port > 0 ? port : m_probePortStart
                });
            }
            // Replaces all directory endpoints in one locked step; probe schedules for keys that
            // survive are kept, so those endpoints are not probed early.
            lock (m_gate) { m_endpoints.RemoveAll(endpoint => endpoint.Source == RoomSource.Directory); m_endpoints.AddRange(endpoints); }
            ModLog.Info("[catalog] ServerDns merged (" + source + "）：" + endpoints.Count + " 个服务地址");
        }

        private void Probe(DirectoryEndpoint endpoint)
        {
            string host = endpoint.Host;
            int[] ports = endpoint.ProbePorts ?? Array.Empty<int>();
            // A Personal entry without a port is scanned port by port until one answers, and only
            // that answer is reported.
            bool personalScan = endpoint.Source == RoomSource.Personal && !endpoint.HasExplicitPort;
            try
            {
                foreach (int port in ports)
                {
                    long now = Environment.TickCount64;
                    byte[] probe = RoomBeaconCodec.EncodeProbe(now);
                    RoomBeaconInfo info = null;
                    int ping = -1;
                    // The SOCKS5 UDP path is used only when ProxyRouter says so; otherwise the
                    // probe goes direct.
                    if (ProxyRouter.TryChooseUdp(host, port, out bool viaUdp, out var err) && viaUdp)
                    {
                        if (Socks5Proxy.TryUdpProbe(host, port, probe, 1500, out byte[] reply, out string udpErr)
                            && RoomBeaconCodec.TryDecodeReply(reply, reply.Length, out info, out err))
                            ping = (int)(Environment.TickCount64 - now);
                        else if (!string.IsNullOrEmpty(udpErr))
                            ModLog.Info("[catalog] Proxy UDP probe failed: " + host + ":" + port + " · " + udpErr);
                    }
                    else if (!TryDirectProbe(host, port, probe, now, out info, out ping, out err))
                    {
                        if (!string.IsNullOrEmpty(err))
                            ModLog.Info("[catalog] Probe failed: " + host + ":" + port + " · " + err);
                    }

                    // Outside a Personal scan, every port produces a result; a directory range of
                    // 3 ports gives 3 results per round.
                    if (!personalScan || info != null)
                    {
                        m_results.Enqueue(new DirectoryProbeResult
                        {
                            Endpoint = endpoint,
                            Info = info,
                            PingMs = ping,
                            Online = info != null,
                            TargetHost = host,
                            Port = port
                        });
                        // The first answering port ends the scan, and no offline fallback is
                        // queued.
                        if (personalScan) return;
                    }
                }
                // If no port answered, one offline result is reported at the fallback game port.
                if (personalScan) m_results.Enqueue(new DirectoryProbeResult
                {
                    Endpoint = endpoint,
                    Online = false,
                    TargetHost = host,
                    Port = endpoint.FallbackGamePort
                });
            }
            catch (Exception ex) { ModLog.Info("[catalog] Probe threw: " + host + " · " + ex.Message); m_results.Enqueue(new DirectoryProbeResult { Endpoint = endpoint, Online = false, TargetHost = host }); }
        }

        /// <summary>
        /// Resolves the host through DohResolver and probes only the first address returned. A
        /// missing reply within 1200 ms makes Receive throw, which returns false with the exception
        /// message as error. Ping is measured from nonce, the tick taken when the probe was
        /// encoded.
        /// </summary>
        private static bool TryDirectProbe(string host, int port, byte[] probe,
            long nonce, out RoomBeaconInfo info, out int ping, out string error)
        {
            info = null; ping = -1; error = null;
            try
            {
                IPAddress[] addresses = DohResolver.ResolveHost(host);
                if (addresses == null || addresses.Length == 0) return false;
                using (var udp = new UdpClient(addresses[0].AddressFamily))
                {
                    udp.Client.ReceiveTimeout = 1200;
                    var target = new IPEndPoint(addresses[0], port);
                    udp.Send(probe, probe.Length, target);
                    // The receive endpoint must match the socket's address family, IPv4 or IPv6.
                    var remote = new IPEndPoint(addresses[0].AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork
                        ? IPAddress.Any : IPAddress.IPv6Any, 0);
                    byte[] reply = udp.Receive(ref remote);
                    if (!RoomBeaconCodec.TryDecodeReply(reply, reply.Length, out info, out error)) return false;
                    ping = (int)(Environment.TickCount64 - nonce); return true;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
        /// <summary>
        /// Callers must hold m_gate, since this changes m_endpoints.
        /// </summary>
        private void RemoveLocked(string key) => m_endpoints.RemoveAll(endpoint => string.Equals(endpoint.Key, key, StringComparison.Ordinal));

        /// <summary>
        /// Accepts one or more entries per line, separated by spaces, tabs, commas, semicolons or
        /// pipes. Lines starting with #, ; or // are skipped, text after an inline # is dropped,
        /// and surrounding quotes, parentheses and angle brackets plus a trailing dot are trimmed.
        /// For example, the line "\"a:7777\", b." yields a:7777 and b. Square brackets are kept, so
        /// bracketed IPv6 entries reach TrySplitAddress intact.
        /// </summary>
        public static IEnumerable<string> ParseHosts(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;
            foreach (string rawLine in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string line = rawLine.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("//")) continue;
                int comment = line.IndexOf('#'); if (comment >= 0) line = line.Substring(0, comment);
                foreach (string token in line.Split(new[] { ' ', '\t', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = token.Trim(new[] { '"', '\'', '(', ')', '<', '>' }).TrimEnd('.');
                    // Entries longer than 300 characters are dropped.
                    if (candidate.Length > 0 && candidate.Length <= 300) yield return candidate;
                }
            }
        }
        /// <summary>
        /// Accepts "[v6]" or "[v6]:spec", "host:spec", a bare IPv6 address and a plain host name or
        /// IP. For example, "[::1]:7777-4" gives host ::1, port 7777 and count 4, and "host:7777"
        /// gives port 7777 and count 0. port and count stay 0 when no port is given.
        /// </summary>
        private static bool TrySplitAddress(string text, out string host, out int port, out int count)
        {
            host = string.Empty; port = 0; count = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string value = text.Trim();
            if (value.StartsWith("[", StringComparison.Ordinal))
            {
                // A close bracket at index 1 means "[]", and a missing bracket gives -1; both are
                // rejected.
                int close = value.IndexOf(']'); if (close <= 1) return false;
                host = value.Substring(1, close - 1);
                // Anything after the bracket other than ":spec" is rejected; the bracketed host
                // itself is not checked as an IP address.
                if (close + 1 < value.Length) { if (value[close + 1] != ':') return false; if (!TryParsePortSpec(value.Substring(close + 2), out port, out count)) return false; }
                return true;
            }
            int firstColon = value.IndexOf(':'), lastColon = value.LastIndexOf(':');
            // Exactly one colon means "host:portspec"; several colons without brackets are taken
            // as a bare IPv6 address (without a port) below.
            if (firstColon > 0 && firstColon == lastColon)
            {
                if (!TryParsePortSpec(value.Substring(lastColon + 1), out port, out count)) return false;
                host = value.Substring(0, lastColon); return host.Length > 0;
            }
            if (firstColon >= 0)
            {
                host = value;
                return IPAddress.TryParse(host, out IPAddress v6) && v6.AddressFamily == AddressFamily.InterNetworkV6;
            }
            // With no colon, any string the Uri class accepts as a DNS name or IP address is taken
            // as the host.
            host = value; return Uri.CheckHostName(host) != UriHostNameType.Unknown || IPAddress.TryParse(host, out _);
        }
        /// <summary>
        /// "7777" gives port 7777 and count 0, and "7777-4" gives count 4. Counts are capped at
        /// MaxHosts and cut so the range ends at 65535; for example "65534-5" gives count 2. A
        /// non-positive or unparsable part rejects the whole spec.
        /// </summary>
        private static bool TryParsePortSpec(string spec, out int port, out int count)
        {
            port = 0; count = 0; if (string.IsNullOrEmpty(spec)) return false;
            int dash = spec.IndexOf('-');
            if (dash < 0) return int.TryParse(spec, out port) && port > 0 && port <= 65535;
            if (!int.TryParse(spec.Substring(0, dash), out port) || port <= 0 || port > 65535) return false;
            if (!int.TryParse(spec.Substring(dash + 1), out count) || count <= 0) return false;
            count = Math.Min(count, MaxHosts);
            if (port + count - 1 > 65535) count = 65535 - port + 1;
            return count > 0;
        }
        /// <summary>
        /// A null string gives an empty array.
        /// </summary>
        private static string[] SplitList(string text) =>
            (text ?? string.Empty).Split(new[] { ' ', '\t', ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        private static int[] BuildPortRange(int start, int count)
        { int[] ports = new int[count]; for (int i = 0; i < count; i++) ports[i] = start + i; return ports; }
    }
}
