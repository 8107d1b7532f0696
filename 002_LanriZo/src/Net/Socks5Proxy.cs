/*
 * Acts as a SOCKS5 client over a TCP control connection to the proxy named by ProxySettings.
 * OpenControl connects within a timeout and negotiates the no-authentication method. Request then
 * sends one command with an encoded target address and parses the reply, returning the bound
 * address and port. Connect uses these two steps to return a tunnel socket. TryUdpProbe asks for a
 * UDP relay, wraps one datagram in the SOCKS5 UDP header, and strips that header from the reply.
 * ReadExact loops until a fixed count of bytes arrives, and treats a closed stream as a reset.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LanriZo.Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// SOCKS5 client (RFC 1928, no authentication) for the proxy in <see cref="ProxySettings"/>:
    /// CONNECT for the TCP link, UDP ASSOCIATE for one beacon probe. Failures come back as
    /// <c>null</c>/<c>false</c> plus an error text; nothing throws.
    /// </summary>
    public static class Socks5Proxy
    {
        private const byte Version = 5;
        private const byte CommandConnect = 1;
        private const byte CommandUdpAssociate = 3;
        /// <summary>
        /// ATYP values, shared by requests, replies and UDP headers.
        /// </summary>
        private const byte AddressIPv4 = 1;
        private const byte AddressDomain = 3;
        private const byte AddressIPv6 = 4;

        /// <summary>
        /// Opens a tunnel to host:port through the proxy. The returned socket is connected to the
        /// target and has no read/write timeouts left on it.
        /// </summary>
        public static Socket Connect(string host, int port, int timeoutMs, out string error)
        {
            // On success the greeting is done and the per-operation timeouts are still set, so a
            // silent proxy makes the request fail instead of hanging.
            Socket socket = OpenControl(timeoutMs, out error);
            if (socket == null) return null;
            try
            {
                if (!Request(socket, CommandConnect, host, port, out _, out _, out error))
                {
                    socket.Close();
                    return null;
                }
                // Zero means no timeout, so reads on the established tunnel may wait indefinitely.
                socket.ReceiveTimeout = 0;
                socket.SendTimeout = 0;
                return socket;
            }
            catch (Exception e)
            {
                error = "SOCKS5 CONNECT 失败：" + e.GetType().Name + " " + e.Message;
                socket.Close();
                return null;
            }
        }

        /// <summary>
        /// Sends one datagram to host:port through a UDP association and waits for the first reply
        /// from that association.
        /// </summary>
        public static bool TryUdpProbe(string host, int port, byte[] datagram, int timeoutMs, out byte[] reply, out string error)
        {
            reply = null;
            if (datagram == null) { error = "datagram-null"; return false; }
            Socket control = OpenControl(timeoutMs, out error);
            if (control == null) return false;
            try
            {
                // The association lives as long as the control connection, so it stays open
                // until the reply has been read.
                if (!Request(control, CommandUdpAssociate, "0.0.0.0", 0, out IPAddress relayAddress, out int relayPort, out error))
                    return false;
                // A relay bound to the unspecified address sits on the proxy host itself.
                if (relayAddress.Equals(IPAddress.Any) || relayAddress.Equals(IPAddress.IPv6Any))
                    relayAddress = ((IPEndPoint)control.RemoteEndPoint).Address;
                // The control socket is dual-mode, so an IPv4 proxy shows up as ::ffff:a.b.c.d.
                if (relayAddress.IsIPv4MappedToIPv6) relayAddress = relayAddress.MapToIPv4();
                // The UDP socket's address family follows the relay address, so the unmapping
                // above decides between IPv4 and IPv6.
                using (Socket udp = new Socket(relayAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    // A missing reply surfaces as a SocketException from Receive, which the catch
                    // reports.
                    udp.ReceiveTimeout = timeoutMs;
                    byte[] header = EncodeAddress(host, port);
                    // Three leading zero bytes, then the target's ATYP, address and port, then the
                    // payload; for example, an IPv4 target puts 3 + 7 bytes before the data.
                    byte[] packet = new byte[3 + header.Length + datagram.Length];
                    // RSV(2) = 0, FRAG = 0: the datagram is sent whole.
                    Buffer.BlockCopy(header, 0, packet, 3, header.Length);
                    Buffer.BlockCopy(datagram, 0, packet, 3 + header.Length, datagram.Length);
                    udp.SendTo(packet, new IPEndPoint(relayAddress, relayPort));
                    // 65535 bytes is enough to hold any UDP datagram.
                    byte[] buffer = new byte[65535];
                    int received = udp.Receive(buffer);
                    int offset = 3;
                    // Rejects a reply that is shorter than four bytes, has a nonzero fragment
                    // byte, or has an address field running past the received length; after the
                    // check, offset points at the payload.
                    if (received < 4 || buffer[2] != 0 || !TrySkipAddress(buffer, received, ref offset))
                    {
                        error = "SOCKS5 UDP 回包格式非法（" + received + " 字节）";
                        return false;
                    }
                    reply = new byte[received - offset];
                    Buffer.BlockCopy(buffer, offset, reply, 0, reply.Length);
                    error = null;
                    return true;
                }
            }
            catch (Exception e)
            {
                error = "SOCKS5 UDP 探测失败：" + e.GetType().Name + " " + e.Message;
                return false;
            }
            finally { control.Close(); }
        }

        /// <summary>Connects to the configured proxy and completes the no-auth greeting.</summary>
        private static Socket OpenControl(int timeoutMs, out string error)
        {
            error = null;
            string proxyHost = ProxySettings.Host;
            int proxyPort = ProxySettings.Port;
            // This constructor creates the dual-mode socket whose mapped remote addresses
            // TryUdpProbe later unmaps.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // ConnectAsync resolves the proxy host name itself. Wait returns false on timeout,
                // and throws an AggregateException if the attempt fails.
                Task connect = socket.ConnectAsync(proxyHost, proxyPort);
                if (!connect.Wait(timeoutMs))
                {
                    error = "代理 " + proxyHost + ":" + proxyPort + " 连接超时（" + timeoutMs + " ms）";
                    socket.Close();
                    return null;
                }
                // These timeouts bound every handshake read and write; Connect clears them once
                // the tunnel is open.
                socket.ReceiveTimeout = timeoutMs;
                socket.SendTimeout = timeoutMs;
                // Greeting: version 5, one method offered, and that method is 0 (no
                // authentication).
                socket.Send(new byte[] { Version, 1, 0 });
                byte[] answer = ReadExact(socket, 2);
                // The proxy must echo version 5 and pick method 0; 0xFF (no acceptable method) or
                // any other choice ends the attempt here.
                if (answer[0] != Version || answer[1] != 0)
                {
                    error = "代理 " + proxyHost + ":" + proxyPort + " 不接受免认证 SOCKS5（" + answer[0] + "/" + answer[1] + "）";
                    socket.Close();
                    return null;
                }
                return socket;
            }
            catch (Exception e)
            {
                // Unwraps the exception that Task.Wait wrapped, so the message names the real
                // socket error.
                Exception inner = e is AggregateException aggregate && aggregate.InnerException != null ? aggregate.InnerException : e;
                error = "代理 " + proxyHost + ":" + proxyPort + " 不可用：" + inner.GetType().Name + " " + inner.Message;
                socket.Close();
                return null;
            }
        }

        private static bool Request(Socket socket, byte command, string host, int port,
            out IPAddress boundAddress, out int boundPort, out string error)
        {
            // These defaults hold on every failure return, and a domain-typed reply leaves
            // boundAddress as IPAddress.Any.
            boundAddress = IPAddress.Any; boundPort = 0; error = null;
            byte[] address = EncodeAddress(host, port);
            byte[] request = new byte[3 + address.Length];
            request[0] = Version; request[1] = command; request[2] = 0;
            Buffer.BlockCopy(address, 0, request, 3, address.Length);
            socket.Send(request);

            // The reply head is VER, REP, RSV, ATYP, and the length of the bound address that
            // follows depends on ATYP.
            byte[] head = ReadExact(socket, 4);
            if (head[0] != Version) { error = "SOCKS5 回复版本非法 " + head[0]; return false; }
            if (head[1] != 0) { error = "SOCKS5 请求被拒绝：" + DescribeReply(head[1]); return false; }
            byte[] bound;
            if (head[3] == AddressIPv4) bound = ReadExact(socket, 4);
            else if (head[3] == AddressIPv6) bound = ReadExact(socket, 16);
            else if (head[3] == AddressDomain) { bound = null; ReadExact(socket, ReadExact(socket, 1)[0]); }
            else { error = "SOCKS5 回复地址类型非法 " + head[3]; return false; }
            byte[] portBytes = ReadExact(socket, 2);
            if (bound != null) boundAddress = new IPAddress(bound);
            // The port is big-endian: the bytes 0x1F 0x90 give 8080.
            boundPort = (portBytes[0] << 8) | portBytes[1];
            return true;
        }

        /// <summary>ATYP + address + port (network order), as used by requests and UDP headers.</summary>
        private static byte[] EncodeAddress(string host, int port)
        {
            byte[] body;
            byte type;
            // Literal IPs are sent as raw 4- or 16-byte addresses; anything else is sent as a
            // domain for the proxy to resolve.
            if (IPAddress.TryParse(host, out IPAddress literal))
            {
                type = literal.AddressFamily == AddressFamily.InterNetworkV6 ? AddressIPv6 : AddressIPv4;
                body = literal.GetAddressBytes();
            }
            else
            {
                byte[] name = Encoding.ASCII.GetBytes(host ?? string.Empty);
                // The length prefix is one byte, so names of 1 to 255 bytes fit; the
                // ArgumentException is caught by the callers' catch blocks.
                if (name.Length == 0 || name.Length > 255) throw new ArgumentException("SOCKS5 目标主机名长度非法：" + name.Length);
                type = AddressDomain;
                body = new byte[1 + name.Length];
                body[0] = (byte)name.Length;
                Buffer.BlockCopy(name, 0, body, 1, name.Length);
            }
            byte[] result = new byte[1 + body.Length + 2];
            result[0] = type;
            Buffer.BlockCopy(body, 0, result, 1, body.Length);
            // The port fills the last two bytes, high byte first; for example, 443 becomes 0x01
            // 0xBB.
            result[result.Length - 2] = (byte)(port >> 8);
            result[result.Length - 1] = (byte)port;
            return result;
        }

        private static bool TrySkipAddress(byte[] buffer, int length, ref int offset)
        {
            int size;
            // offset starts at the ATYP byte and ends just past the port, which is where the
            // payload begins.
            byte type = buffer[offset++];
            if (type == AddressIPv4) size = 4;
            else if (type == AddressIPv6) size = 16;
            else if (type == AddressDomain) { if (offset >= length) return false; size = 1 + buffer[offset]; }
            else return false;
            offset += size + 2;
            // Example: an IPv4 header starting at offset 3 moves offset to 3 + 1 + 4 + 2 = 10.
            return offset <= length;
        }

        private static byte[] ReadExact(Socket socket, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = socket.Receive(buffer, offset, count - offset, SocketFlags.None);
                // Zero bytes means the peer closed the connection; it is raised as a reset so
                // callers handle it like any other socket failure.
                if (read <= 0) throw new SocketException((int)SocketError.ConnectionReset);
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Texts for reply codes 1 through 8 as defined by RFC 1928; any other code is shown as its
        /// number.
        /// </summary>
        private static string DescribeReply(byte code)
        {
            switch (code)
            {
                case 1: return "一般性失败";
                case 2: return "规则不允许";
                case 3: return "网络不可达";
                case 4: return "主机不可达";
                case 5: return "连接被拒绝";
                case 6: return "TTL 过期";
                case 7: return "命令不支持";
                case 8: return "地址类型不支持";
                default: return "代码 " + code;
            }
        }
    }
}
