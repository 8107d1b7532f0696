using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LanriZo.Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// Client-side proxy routing — decides, PER REMOTE TARGET, whether a client
    /// connection should go through the configured SOCKS5 proxy or connect
    /// DIRECTLY.
    ///
    /// <para>Modes:</para>
    /// <list type="bullet">
    ///   <item><description><see cref="ProxyMode.Off"/> — always direct.</description></item>
    ///   <item><description><see cref="ProxyMode.On"/> — always via proxy.</description></item>
    ///   <item><description><see cref="ProxyMode.Default"/> — automatic per-target
    ///   test, converging layer by layer:</description></item>
    /// </list>
    ///
    /// <para><b>Layer 1 — deterministic pre-test.</b> A target that is itself a
    /// private/LAN/loopback address is ALWAYS direct, in every mode (there is no
    /// reason to proxy traffic that never leaves the local network, and proxying
    /// it can never work through a remote SOCKS5 box).</para>
    ///
    /// <para><b>Layers 2+3 — fast-vs-slow test.</b> Otherwise the client probes
    /// the target once (a quick TCP connect, direct, and one through the proxy)
    /// and caches the result by host:port so only the FIRST connection to a
    /// given server pays the probe and subsequent connections reuse the
    /// decision until it expires.</para>
    ///
    /// <para><b>UDP</b> has no reliable pre-test — "reachable" is not
    /// established until a PONG comes back — so it follows the TCP decision for
    /// the same target.</para>
    /// </summary>
    public static class ProxyRouter
    {
        // --- Default-mode decision cache -----------------------------------
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by "host:port" with case-insensitive matching, so each port of a server gets its
        /// own decision.
        /// </summary>
        private static readonly Dictionary<string, Decision> s_cache =
            new Dictionary<string, Decision>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Host classification results, including negative ones and failed lookups, are kept for
        /// the life of the process with no expiry.
        /// </summary>
        private static readonly Dictionary<string, bool> s_localHosts =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private sealed class Decision
        {
            public bool UseProxy;
            public string Reason;
            public long ExpiresMs;
        }

        /// <summary>
        /// This is the limit for each probe. A Default-mode miss runs two probes one after the
        /// other, so it can block for about 1.4 s plus DNS time.
        /// </summary>
        private const int MeasureTimeoutMs = 700;
        private const int DecisionTtlMs = 60000;

        // ------------------------------------------------------- public API

        /// <summary>
        /// Decide whether a TCP connection to (host,port) should proxy.
        /// <paramref name="reason"/> describes the decision for the log.
        /// Returns false only if the host/port itself is unusable;
        /// the caller should then report a clear error instead of trying.
        /// </summary>
        public static bool TryChooseTcp(string host, int port, out bool useProxy, out string reason)
        {
            useProxy = false;
            reason = null;
            // This is the only false return. It is for inputs that cannot be dialled at all, not
            // for unreachable targets.
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                reason = "目标地址非法";
                return false;
            }

            // Layer 1 — private/LAN/loopback targets are ALWAYS direct, no test.
            if (IsPrivateOrLanTarget(host))
            {
                reason = "局域网/私有地址直连";
                return true;
            }

            // The mode is read only after the LAN test, so a LAN target stays direct even in On
            // mode.
            ProxyMode mode = ProxySettings.Mode;
            if (mode == ProxyMode.Off)
            {
                reason = "代理模式 Off：强制直连";
                return true;
            }
            if (mode == ProxyMode.On)
            {
                useProxy = true;
                reason = "代理模式 On：强制代理";
                return true;
            }

            // Layers 2+3 — automatic direct-vs-proxy test, cached per target so
            // repeat connections reuse the decision instead of re-probing. The
            // probe itself runs OUTSIDE the lock (it may block on DNS/TCP), so
            // the lock only guards the in-memory cache/host-decision maps.
            string key = host + ":" + port;
            // Captured before probing, so the TTL counts from when probing began rather than when
            // it ended.
            long now = Environment.TickCount64;
            lock (Gate)
            {
                // An expired entry is ignored here and replaced by the write after probing.
                if (s_cache.TryGetValue(key, out Decision hit) && hit.ExpiresMs > now)
                {
                    useProxy = hit.UseProxy;
                    reason = hit.Reason + "（缓存）";
                    return true;
                }
            }

            // Probes run outside the lock. Two callers missing the same key at once may both
            // probe, and the last write wins.
            int directMs = MeasureTcp(host, port, viaProxy: false);
            int proxyMs = MeasureTcp(host, port, viaProxy: true);

            bool proxy;
            string why;
            if (directMs >= 0 && proxyMs >= 0)
            {
                int threshold = ProxySettings.AutoTieThresholdMs;
                // The proxy wins only if it is faster by more than the threshold. Direct 200 ms,
                // proxy 120 ms: a threshold of 50 gives 170 < 200, so proxy; a threshold of 100
                // gives 220, so direct. Ties go direct.
                proxy = proxyMs + threshold < directMs;
                why = "Default：直连 " + directMs + "ms / 代理 " + proxyMs +
                      "ms（阈值 " + threshold + "ms）→ " + (proxy ? "代理" : "直连");
            }
            else if (directMs < 0 && proxyMs >= 0)
            {
                proxy = true;
                why = "Default：直连失败 / 代理 " + proxyMs + "ms → 代理";
            }
            else if (directMs >= 0 && proxyMs < 0)
            {
                proxy = false;
                why = "Default：直连 " + directMs + "ms / 代理失败 → 直连";
            }
            else
            {
                // Both probes failed (no internet at all?). Stay direct so the
                // actual connect attempt produces the specific error.
                proxy = false;
                why = "Default：直连与代理探测均失败 → 保持直连，连接阶段再明确报错";
            }

            // Every outcome is cached, including both probes failing, so a failed pair is not
            // retried for 60 s.
            lock (Gate)
            {
                s_cache[key] = new Decision
                {
                    UseProxy = proxy,
                    Reason = why,
                    ExpiresMs = now + DecisionTtlMs
                };
            }
            useProxy = proxy;
            reason = why;
            return true;
        }

        /// <summary>
        /// Decide whether a UDP channel to (host,port) should proxy. There is no
        /// reliable pre-test for UDP (a "PONG" is the only proof the route
        /// works), so LAN targets and the forced modes decide directly and
        /// Default inherits the same target's TCP decision.
        /// </summary>
        public static bool TryChooseUdp(string host, int port, out bool useProxy, out string reason)
        {
            // Layer 1 again — LAN target is direct regardless of UDP.
            if (IsPrivateOrLanTarget(host))
            {
                useProxy = false;
                reason = "局域网/私有地址直连";
                return true;
            }

            ProxyMode mode = ProxySettings.Mode;
            if (mode == ProxyMode.Off)
            {
                useProxy = false;
                reason = "代理模式 Off：UDP 强制直连";
                return true;
            }
            if (mode == ProxyMode.On)
            {
                useProxy = true;
                reason = "代理模式 On：UDP 强制代理";
                return true;
            }

            // Default: follow the per-target TCP decision, since TCP
            // reachability is what the proxy test measures for this server.
            bool tcpUseProxy;
            string tcpReason;
            // This may block on the TCP probes. Blank hosts were already sent direct above, so a
            // false return here comes only from a non-positive port.
            if (TryChooseTcp(host, port, out tcpUseProxy, out tcpReason))
            {
                useProxy = tcpUseProxy;
                reason = "Default：沿用同目标 TCP 决策（" + tcpReason + "）";
                return true;
            }
            useProxy = false;
            reason = "Default：无 UDP 决策，直连";
            return true;
        }

        // -------------------------------------------------- LAN/private test

        /// <summary>
        /// Layer 1: is <paramref name="host"/> itself a private/LAN/loopback
        /// address (always direct, no test)? A host name that resolves to any
        /// private address is treated as private too. Cached by host string
        /// for the rest of the session.
        ///
        /// <para>Private here means loopback, unspecified, 0/8, RFC1918 (10/8,
        /// 172.16/12, 192.168/16), link-local (169.254/16) and IPv6
        /// link-local/site-local/unique-local. Names "localhost", "*.local"
        /// and "*.lan" also count.</para>
        /// </summary>
        public static bool IsPrivateOrLanTarget(string host)
        {
            // A blank host counts as local, so the routing callers keep it direct.
            if (string.IsNullOrWhiteSpace(host)) return true;

            lock (Gate)
            {
                // The lock is released before DNS so that a slow lookup never holds up other
                // callers. Concurrent misses may resolve the same name twice.
                if (s_localHosts.TryGetValue(host, out bool cached)) return cached;
            }

            bool isLocal = false;
            try
            {
                if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase))
                {
                    isLocal = true;
                }
                else if (IPAddress.TryParse(host, out IPAddress literal))
                {
                    isLocal = IsPrivateAddress(literal);
                }
                else
                {
                    // Resolve the name; any private address marks it as LAN.
                    IPAddress[] addrs = System.Net.Dns.GetHostAddresses(host);
                    // A single private address among the resolved ones is enough to treat the
                    // whole name as LAN.
                    foreach (IPAddress a in addrs)
                    {
                        if (IsPrivateAddress(a))
                        {
                            isLocal = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Unresolvable host → not treated as LAN.
                isLocal = false;
            }

            lock (Gate)
            {
                s_localHosts[host] = isLocal;
            }
            return isLocal;
        }

        private static bool IsPrivateAddress(IPAddress address)
        {
            // A null address counts as private.
            if (address == null) return true;
            // IPv4-mapped IPv6 addresses (::ffff:a.b.c.d) are unwrapped so the IPv4 range tests
            // below apply to them.
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

            if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) ||
                address.Equals(IPAddress.IPv6Any))
            {
                return true;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // link-local (fe80::/10), site-local (fec0::/10) and unique
                // local (fc00::/7) all count as private here.
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
            }

            // Only IPv4 reaches this point, so there are exactly four bytes.
            byte[] b = address.GetAddressBytes();
            if (b[0] == 10) return true;                                  // 10.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;     // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 168) return true;                  // 192.168.0.0/16
            if (b[0] == 169 && b[1] == 254) return true;                  // link-local inside v4
            if (b[0] == 127) return true;                                 // loopback range
            if (b[0] == 0) return true;                                   // unspecified/invalid-ish
            return false;
        }

        // -------------------------------------------------------- TCP probes

        /// <summary>
        /// Time a single TCP connect to (host,port) — through the SOCKS5 proxy
        /// when <paramref name="viaProxy"/> is true, else a plain socket —
        /// returning elapsed milliseconds, or -1 when that route cannot reach
        /// the target within the timeout. Blocking.
        /// </summary>
        private static int MeasureTcp(string host, int port, bool viaProxy)
        {
            // The timing includes name resolution done inside the connect.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (!viaProxy)
                {
                    using (TcpClient tc = new TcpClient { NoDelay = true })
                    {
                        // A timeout gives -1. A refused or failed connect makes Wait throw, which
                        // the catch also turns into -1.
                        if (!tc.ConnectAsync(host, port).Wait(MeasureTimeoutMs))
                        {
                            return -1;
                        }
                        sw.Stop();
                        // The result is never negative, so -1 always means the route failed.
                        return (int)Math.Max(0, sw.ElapsedMilliseconds);
                    }
                }

                string why;
                using (Socket s = Socks5Proxy.Connect(host, port, MeasureTimeoutMs, out why))
                {
                    if (s == null) return -1;
                    s.Close();
                    sw.Stop();
                    return (int)Math.Max(0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
