/*
 * Turns a host name into IP addresses, looking first in a case-insensitive cache keyed by name. On
 * a miss it uses the system resolver, or it tries each configured DNS-over-HTTPS URL in order
 * until one yields addresses. For each URL, Query sends an A request and then an AAAA request,
 * each built by BuildQuery. ParseAnswers collects the addresses and lowers a shared TTL, which
 * sets how long the cache entry lives. Gate guards both the URL list and the cache.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using LanriZo.Engine;
using System.Text;

namespace LanriZo.Net
{
    /// <summary>
    /// Host-name lookup for directory endpoints. With resolver URLs configured (the mod's settings
    /// file, SyncConfig.DohResolverUrls) names are asked over DNS-over-HTTPS (RFC 8484, GET with
    /// an application/dns-message query, A and AAAA); without them the system resolver answers.
    /// Address literals are returned as they are. Answers are cached for their TTL.
    /// </summary>
    public static class DohResolver
    {
        /// <summary>
        /// Set as the HttpClient timeout, so it applies to each request sent through that client.
        /// </summary>
        private const int TimeoutMs = 3000;
        /// <summary>
        /// Cache lifetime bounds in seconds: a shorter TTL is raised to 30, and record TTLs above
        /// 3600 are cut down to it.
        /// </summary>
        private const int MinCacheSeconds = 30;
        private const int MaxCacheSeconds = 3600;
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, CacheEntry> s_cache =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static string[] s_resolverUrls = Array.Empty<string>();

        private sealed class CacheEntry { public IPAddress[] Addresses; public long ExpiresMs; }

        /// <summary>Resolver endpoints; empty means the system resolver. Setting it drops the cache.</summary>
        public static string[] ResolverUrls
        {
            get { lock (Gate) return s_resolverUrls; }
            set { lock (Gate) { s_resolverUrls = value ?? Array.Empty<string>(); s_cache.Clear(); } }
        }

        /// <summary>Addresses of <paramref name="host"/>; empty when nothing answered.</summary>
        public static IPAddress[] ResolveHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return Array.Empty<IPAddress>();
            if (IPAddress.TryParse(host, out IPAddress literal)) return new[] { literal };
            string[] urls;
            long now = Environment.TickCount64;
            lock (Gate)
            {
                urls = s_resolverUrls;
                // An unexpired hit returns the cached array itself, which is the same array every
                // other caller receives.
                if (s_cache.TryGetValue(host, out CacheEntry hit) && hit.ExpiresMs > now) return hit.Addresses;
            }
            // Answers from the system resolver are not cached, and any exception from
            // Dns.GetHostAddresses reaches the caller.
            if (urls.Length == 0) return Dns.GetHostAddresses(host);

            foreach (string url in urls)
            {
                var found = new List<IPAddress>();
                // Starts at the ceiling so that it ends up holding the smallest TTL among the
                // answers from both queries.
                int ttl = MaxCacheSeconds;
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) })
                    {
                        // Both queries share one client and one list. An exception in either,
                        // including a timeout, abandons this URL, even if A records were already
                        // found.
                        Query(http, url, host, 1, found, ref ttl);
                        Query(http, url, host, 28, found, ref ttl);
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Info("[catalog] DoH resolver unavailable: " + url + " · " + ex.Message);
                    continue;
                }
                // A URL that answered without any usable address moves on to the next URL.
                if (found.Count == 0) continue;
                IPAddress[] addresses = found.ToArray();
                lock (Gate)
                    s_cache[host] = new CacheEntry { Addresses = addresses, ExpiresMs = now + Math.Max(MinCacheSeconds, ttl) * 1000L };
                return addresses;
            }
            // When no URL gives an address, nothing is cached, so the next call asks again.
            return Array.Empty<IPAddress>();
        }

        private static void Query(HttpClient http, string url, string host, ushort type, List<IPAddress> found, ref int ttl)
        {
            // Base64url without padding, which is the form RFC 8484 requires for the dns
            // parameter.
            string query = Convert.ToBase64String(BuildQuery(host, type)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using (var request = new HttpRequestMessage(HttpMethod.Get, url + (url.IndexOf('?') >= 0 ? "&" : "?") + "dns=" + query))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
                using (HttpResponseMessage response = http.Send(request))
                {
                    response.EnsureSuccessStatusCode();
                    byte[] body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    ParseAnswers(body, found, ref ttl);
                }
            }
        }

        /// <summary>One question, recursion desired, id 0 (RFC 8484 §4.1).</summary>
        private static byte[] BuildQuery(string host, ushort type)
        {
            var bytes = new List<byte> { 0, 0, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string label in host.TrimEnd('.').Split('.'))
            {
                byte[] text = Encoding.ASCII.GetBytes(label);
                // A name with an empty label (such as a doubled dot) or a label over 63 bytes
                // throws here; ResolveHost catches this as a failed URL.
                if (text.Length == 0 || text.Length > 63) throw new ArgumentException("主机名标签长度非法：" + host);
                bytes.Add((byte)text.Length);
                bytes.AddRange(text);
            }
            bytes.Add(0);
            bytes.Add((byte)(type >> 8)); bytes.Add((byte)type);
            bytes.Add(0); bytes.Add(1);
            return bytes.ToArray();
        }

        private static void ParseAnswers(byte[] m, List<IPAddress> found, ref int ttl)
        {
            if (m == null || m.Length < 12) throw new FormatException("DNS 回复过短");
            // A nonzero response code in the low four bits of the flags yields no addresses and
            // raises no error.
            if ((m[3] & 0x0F) != 0) return;
            int questions = (m[4] << 8) | m[5];
            int answers = (m[6] << 8) | m[7];
            int p = 12;
            for (int i = 0; i < questions; i++) p = SkipName(m, p) + 4;
            for (int i = 0; i < answers; i++)
            {
                p = SkipName(m, p);
                if (p + 10 > m.Length) throw new FormatException("DNS 回复截断");
                int type = (m[p] << 8) | m[p + 1];
                // A TTL with its top bit set comes out negative and is ignored below.
                int recordTtl = (m[p + 4] << 24) | (m[p + 5] << 16) | (m[p + 6] << 8) | m[p + 7];
                int length = (m[p + 8] << 8) | m[p + 9];
                p += 10;
                if (p + length > m.Length) throw new FormatException("DNS 回复截断");
                // Only A records of 4 bytes and AAAA records of 16 bytes are kept; other records,
                // such as CNAME, are stepped over by their length.
                if ((type == 1 && length == 4) || (type == 28 && length == 16))
                {
                    byte[] address = new byte[length];
                    Buffer.BlockCopy(m, p, address, 0, length);
                    found.Add(new IPAddress(address));
                    if (recordTtl >= 0) ttl = Math.Min(ttl, Math.Min(MaxCacheSeconds, recordTtl));
                }
                p += length;
            }
        }

        /// <summary>Position after a (possibly compressed) name.</summary>
        private static int SkipName(byte[] m, int p)
        {
            while (true)
            {
                if (p >= m.Length) throw new FormatException("DNS 名称截断");
                int length = m[p];
                // A compression pointer takes two bytes and ends the name, so its target is never
                // followed.
                if ((length & 0xC0) == 0xC0) return p + 2;
                if (length == 0) return p + 1;
                p += 1 + length;
            }
        }
    }
}
