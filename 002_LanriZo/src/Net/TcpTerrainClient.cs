/*
 * Wraps one TCP connection that carries frames made of a 16-byte header plus payload; each
 * successful connect starts a receive loop and a send loop in the background. Senders encode a
 * frame into a pooled buffer and add it to a bounded queue under a lock, and the send loop writes
 * queued frames to the stream one at a time. When the queue is full the state becomes
 * Backpressured, and it returns to Connected once a write leaves the queue below capacity. The
 * receive loop raises FrameReceived directly for a plain channel. Once the channel is attached as
 * a circuit or terrain secondary channel, it queues callbacks for PumpEvents instead. A generation
 * counter lets loops from an earlier connection stop without touching the state of a newer one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Protocol;
using LanriZo.Protocol.Terrain;
using MessageType = LanriZo.Protocol.MessageType;

namespace LanriZo.Net
{
    /// <summary>
    /// 单条 TCP 长连接的封装：接收环 + 发送有界队列 + 显式背压。
    /// 发送线程从单队列取帧写流，杜绝多线程交错 WriteAsync。
    /// </summary>
    public class TcpTerrainClient : IDisposable
    {
        /// <summary>
        /// Besides holding pending frames, this queue is the lock object for every enqueue,
        /// dequeue, count check and the Backpressured-to-Connected transition. Each frame's rented
        /// buffer belongs to the queue until the send loop writes it or DrainSendQueue returns it.
        /// </summary>
        private readonly Queue<SendFrame> m_sendQueue = new Queue<SendFrame>();
        /// <summary>
        /// Released once per enqueued frame and decremented without blocking when the send loop
        /// dequeues one, so its count roughly follows the queue length. Dispose releases it once
        /// more to wake a waiting send loop.
        /// </summary>
        private readonly SemaphoreSlim m_sendWake = new SemaphoreSlim(0, int.MaxValue);
        private readonly string m_host;
        private readonly int m_port;
        /// <summary>
        /// Never below 8, because the constructor clamps it.
        /// </summary>
        private readonly int m_queueCapacity;
        private const int KeepAliveTimeSeconds = 30;
        private const int KeepAliveIntervalSeconds = 5;
        private const int KeepAliveRetryCount = 3;
        private TcpClient m_tcp;
        private NetworkStream m_stream;
        /// <summary>
        /// Atomically incremented before each frame is encoded, so the first frame carries 1. It is
        /// not reset on reconnect, and a frame that is later rejected still uses up its number.
        /// </summary>
        private long m_sendSequence;
        /// <summary>
        /// Bumped at the start of every connect attempt. Each loop captures the value it started
        /// with and stops, without setting state, once the value has moved on.
        /// </summary>
        private int m_connectionGeneration;
        private volatile bool m_running;
        /// <summary>
        /// This flag and m_socketCounted keep the TransportDiagnostics open/close counts paired: a
        /// close is reported only while the matching flag is set, and the flag is cleared first.
        /// </summary>
        private bool m_connectionCounted;
        private bool m_socketCounted;
        /// <summary>
        /// While true, the receive loop enforces the attach handshake and TrySend accepts only the
        /// attach request.
        /// </summary>
        private volatile bool m_circuitMode;
        private volatile SecondaryChannelKind m_secondaryKind;
        private volatile bool m_circuitAttached;
        /// <summary>
        /// The primary id that the server's CircuitAttached reply must echo, or the connection
        /// fails. It is 0 on a plain connection.
        /// </summary>
        private int m_circuitPrimaryClientId;
        private string m_circuitAttachReason = string.Empty;
        /// <summary>
        /// Attach results and secondary-channel frames are queued here from the receive loop. They
        /// reach subscribers only when PumpEvents runs, on the caller's thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> m_callbacks = new ConcurrentQueue<Action>();

        /// <summary>
        /// This counts a socket as opened before any TcpClient exists. The CloseSocket call at the
        /// start of the first connect attempt reports the matching close.
        /// </summary>
        public TcpTerrainClient(string host, int port, int queueCapacity = 256)
            : this(queueCapacity)
        {
            m_host = host;
            m_port = port;
            TransportDiagnostics.OnSocketOpened();
            m_socketCounted = true;
        }

        /// <summary>
        /// Leaves host and port empty and counts no socket, so it suits derived types that override
        /// the connect and send members.
        /// </summary>
        protected TcpTerrainClient(int queueCapacity)
        {
            m_queueCapacity = Math.Max(8, queueCapacity);
            m_host = string.Empty;
            m_port = 0;
        }

        public virtual ChannelState State { get; protected set; }

        public ChannelStats Stats { get; } = new ChannelStats();

        public virtual string StateDetail { get; protected set; } = string.Empty;

        // 连接失败的具体原因（含 socket 错误码），供调用方向用户/日志展示「为何失败」。
        // 每次连接开始时清空，直连失败（错误码或超时）时写入具体原因；
        // 为空表示经代理失败或其它异常。
        public string LastConnectFailureKind { get; private set; } = string.Empty;

        /// <summary>
        /// Backpressured still counts as alive, so callers keep trying to send while the queue is
        /// full; TrySend then returns false until the queue has room.
        /// </summary>
        public virtual bool IsAlive => m_running &&
            (State == ChannelState.Connected || State == ChannelState.Backpressured);

        /// <summary>
        /// True only after the server accepted the attach and while the connection is still alive.
        /// Refusal, failure or Dispose turns it false.
        /// </summary>
        public bool IsCircuitAttached => m_circuitAttached && IsAlive;

        public bool IsTerrainAttached => m_circuitAttached && m_secondaryKind == SecondaryChannelKind.Terrain && IsAlive;

        public string CircuitAttachReason => m_circuitAttachReason;

        /// <summary>接收线程线程触发，遍历时须先复制。</summary>
        public event Action<ReceivedFrame> FrameReceived;

        public event Action<ReceivedFrame> CircuitFrameReceived;

        public event Action<ReceivedFrame> TerrainFrameReceived;

        public event Action<ChannelState, string> StateChanged;

        public event Action<bool, string> CircuitAttachCompleted;

        public event Action<bool, string> TerrainAttachCompleted;

        protected void RaiseFrameReceived(ReceivedFrame frame)
        {
            FrameReceived?.Invoke(frame);
        }

        protected void RaiseStateChanged(ChannelState state, string detail)
        {
            StateChanged?.Invoke(state, detail);
        }

        /// <summary>
        /// Plain connection: circuit mode stays off, so every received frame is raised through
        /// FrameReceived on the receive thread.
        /// </summary>
        public virtual bool Connect(int timeoutMs = 3000)
        {
            return ConnectInternal(timeoutMs, false, 0, SecondaryChannelKind.Circuit);
        }

        /// <summary>
        /// Resets all attach state, invalidates loops of any previous connection, connects directly
        /// or through the SOCKS5 proxy, then enables keep-alive and starts both loops. Circuit mode
        /// is switched on only after the socket is up. Every failure path closes the socket, sets
        /// Failed and returns false.
        /// </summary>
        private bool ConnectInternal(int timeoutMs, bool circuitMode, int primaryClientId, SecondaryChannelKind secondaryKind)
        {
            LastConnectFailureKind = string.Empty;
            m_circuitMode = false; // 连接阶段先按直连处理，握手成功后再切换。
            m_secondaryKind = secondaryKind;
            m_circuitAttached = false;
            m_circuitPrimaryClientId = circuitMode ? primaryClientId : 0;
            m_circuitAttachReason = string.Empty;
            try
            {
                // 重连前先关掉旧套接字，否则多次重试会泄漏连接
                Interlocked.Increment(ref m_connectionGeneration);
                CloseSocket();
                // A previous successful connection that was never disposed is reported closed
                // here. Otherwise the connection counter would only ever grow across retries.
                if (m_connectionCounted)
                {
                    m_connectionCounted = false;
                    TransportDiagnostics.OnConnectionClosed();
                }
                // 代理路由（ProxyRouter）决定是否经代理；路由判定成功时把决策落日志。
                bool viaProxy = false;
                string proxyReason = null;
                // The log line is written only when the router returns true. The route itself
                // depends only on viaProxy.
                if (ProxyRouter.TryChooseTcp(m_host, m_port, out viaProxy, out proxyReason))
                {
                    ModLog.Info("[ZalneRex][proxy] Join route: " + m_host + ":" + m_port + " → " + (viaProxy ? "代理" : "直连") + "（" + proxyReason + "）");
                }
                if (viaProxy)
                {
                    // 经 SOCKS5 代理连接
                    string socketError;
                    // On proxy failure LastConnectFailureKind stays empty, which is how callers
                    // can tell a proxy failure from a direct one.
                    Socket proxySocket = Socks5Proxy.Connect(m_host, m_port, timeoutMs, out socketError);
                    if (proxySocket == null)
                    {
                        CloseSocket();
                        SetState(ChannelState.Failed, "代理连接失败：" + (socketError ?? "未知"));
                        return false;
                    }
                    m_tcp = new TcpClient { NoDelay = true };
                    // The already-connected proxy socket is placed inside the TcpClient, so
                    // GetStream and keep-alive below work the same as on a direct connection.
                    m_tcp.Client = proxySocket;
                    TransportDiagnostics.OnSocketOpened();
                    m_socketCounted = true;
                }
                else
                {
                    m_tcp = new TcpClient { NoDelay = true };
                    TransportDiagnostics.OnSocketOpened();
                    m_socketCounted = true;

                    Task connectTask = m_tcp.ConnectAsync(m_host, m_port);
                    bool connected;
                    try
                    {
                        // Blocks the caller for at most timeoutMs. A false result means a timeout,
                        // while a failed connect task surfaces as the AggregateException handled
                        // below.
                        connected = connectTask.Wait(timeoutMs);
                    }
                    catch (AggregateException aggregate)
                    {
                        // 连接任务以 SocketException 失败时，捞出具体错误码落到状态文案。
                        CloseSocket();
                        string reason = DescribeConnectFailure(FindSocketException(aggregate));
                        LastConnectFailureKind = reason;
                        SetState(ChannelState.Failed, reason);
                        return false;
                    }
                    if (!connected)
                    {
                        CloseSocket();
                        // With the default 3000 ms the reason reads "连接超时（3000 ms 内未建立）".
                        // CloseSocket above has already dropped the client the pending connect
                        // task belongs to.
                        LastConnectFailureKind = "连接超时（" + timeoutMs + " ms 内未建立）";
                        SetState(ChannelState.Failed, LastConnectFailureKind);
                        return false;
                    }
                }
                m_stream = m_tcp.GetStream();
                EnableTcpKeepAlive(m_tcp.Client, "client-connect");
                // Set before the loops start, so the receive loop applies the attach rules from
                // the very first frame.
                m_circuitMode = circuitMode;
                m_running = true;
                TransportDiagnostics.OnConnectionCreated();
                m_connectionCounted = true;
                SetState(ChannelState.Connected, "已连接");
                // Both loops run fire-and-forget. Their failures surface only as state changes to
                // Failed.
                _ = ReceiveLoopAsync();
                _ = SendLoopAsync();
                return true;
            }
            catch (Exception e)
            {
                // On an unexpected exception only the exception type name is recorded, and
                // LastConnectFailureKind stays empty.
                CloseSocket();
                SetState(ChannelState.Failed, e.GetType().Name);
                return false;
            }
        }

        private static SocketException FindSocketException(AggregateException aggregate)
        {
            if (aggregate == null)
            {
                return null;
            }
            // Flatten unwraps nested aggregates, so a SocketException wrapped at any depth is
            // found; the first one wins.
            foreach (Exception inner in aggregate.Flatten().InnerExceptions)
            {
                SocketException socketError = inner as SocketException;
                if (socketError != null)
                {
                    return socketError;
                }
            }
            return aggregate.InnerException as SocketException;
        }

        // 按套接字错误码归类：网络/主机不可达类与超时归为「网络不可达」，拒绝连接单列，其余为一般失败。
        private static string DescribeConnectFailure(SocketException socketError)
        {
            if (socketError == null)
            {
                return "连接失败（无底层错误码）";
            }
            // For example, a refused port yields the fixed ConnectionRefused text. HostUnreachable
            // yields "网络不可达 HostUnreachable", and AddressAlreadyInUse falls to "连接失败
            // AddressAlreadyInUse".
            switch (socketError.SocketErrorCode)
            {
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.TimedOut:
                case SocketError.HostDown:
                case SocketError.HostUnreachable:
                case SocketError.TryAgain:
                    return "网络不可达 " + socketError.SocketErrorCode;
                case SocketError.ConnectionRefused:
                    return "连接被拒绝 ConnectionRefused（目标端口无人监听）";
                default:
                    return "连接失败 " + socketError.SocketErrorCode;
            }
        }

        /// <summary>
        /// Returns true once the attach request is queued, not when the server accepts it.
        /// Acceptance or refusal arrives later through CircuitAttachCompleted, raised only from
        /// PumpEvents. If the request cannot be queued, the whole connection is disposed.
        /// </summary>
        public virtual bool ConnectCircuit(int primaryClientId, byte[] ticket, int timeoutMs = 3000)
        {
            if (primaryClientId <= 0 || ticket == null || ticket.Length == 0)
            {
                m_circuitAttachReason = "invalid-primary-or-ticket";
                return false;
            }
            if (!ConnectInternal(timeoutMs, true, primaryClientId, SecondaryChannelKind.Circuit))
            {
                return false;
            }
            if (!AttachCircuit(primaryClientId, ticket))
            {
                m_circuitAttachReason = "attach-send-failed";
                Dispose();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as ConnectCircuit, but for a terrain channel. The outcome is reported
        /// through TerrainAttachCompleted.
        /// </summary>
        public virtual bool ConnectTerrain(int primaryClientId, byte[] ticket, int timeoutMs = 3000)
        {
            if (primaryClientId <= 0 || ticket == null || ticket.Length == 0)
            {
                m_circuitAttachReason = "invalid-primary-or-ticket";
                return false;
            }
            if (!ConnectInternal(timeoutMs, true, primaryClientId, SecondaryChannelKind.Terrain))
            {
                return false;
            }
            if (!AttachTerrain(primaryClientId, ticket))
            {
                m_circuitAttachReason = "attach-send-failed";
                Dispose();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Also upgrades an already connected plain channel: it turns on circuit mode and clears
        /// any earlier acceptance. It does not reset m_secondaryKind, so the kind set by the last
        /// connect stays in force.
        /// </summary>
        public virtual bool AttachCircuit(int primaryClientId, byte[] ticket)
        {
            if (!IsAlive || primaryClientId <= 0 || ticket == null || ticket.Length == 0)
            {
                m_circuitAttachReason = "not-connected-or-invalid-attach";
                return false;
            }
            m_circuitMode = true;
            m_circuitPrimaryClientId = primaryClientId;
            m_circuitAttached = false;
            m_circuitAttachReason = string.Empty;
            // ChannelKind 0 requests a circuit channel. The reply must carry a kind other than 1
            // to match it.
            CircuitAttach attach = new CircuitAttach
            {
                PrimaryClientId = primaryClientId,
                Ticket = ByteString.CopyFrom(ticket),
                ChannelKind = 0u
            };
            return TrySend(MessageType.CircuitAttach, attach.ToByteArray());
        }

        /// <summary>
        /// Like AttachCircuit, but it also switches the expected kind to Terrain and asks for
        /// ChannelKind 1.
        /// </summary>
        public virtual bool AttachTerrain(int primaryClientId, byte[] ticket)
        {
            if (!IsAlive || primaryClientId <= 0 || ticket == null || ticket.Length == 0)
            {
                m_circuitAttachReason = "not-connected-or-invalid-attach";
                return false;
            }
            m_circuitMode = true;
            m_secondaryKind = SecondaryChannelKind.Terrain;
            m_circuitPrimaryClientId = primaryClientId;
            m_circuitAttached = false;
            m_circuitAttachReason = string.Empty;
            CircuitAttach attach = new CircuitAttach
            {
                PrimaryClientId = primaryClientId,
                Ticket = ByteString.CopyFrom(ticket),
                ChannelKind = 1u
            };
            return TrySend(MessageType.CircuitAttach, attach.ToByteArray());
        }

        /// <summary>
        /// Runs every queued callback on the calling thread, including ones the receive loop adds
        /// while pumping is under way. If a handler throws, the rest stay queued for the next call.
        /// </summary>
        public void PumpEvents()
        {
            Action next;
            while (m_callbacks.TryDequeue(out next))
            {
                next();
            }
        }

        /// <summary>
        /// Safe to call repeatedly: the second call finds m_tcp null and the flag cleared, so the
        /// close count is not reported twice.
        /// </summary>
        private void CloseSocket()
        {
            try { m_tcp?.Close(); }
            catch (Exception) { /* 套接字析构阶段任何异常都可忽略 */ }
            m_tcp = null;
            m_stream = null;
            if (m_socketCounted)
            {
                m_socketCounted = false;
                TransportDiagnostics.OnSocketClosed();
            }
        }

        private async Task ReceiveLoopAsync()
        {
            // The header buffer is rented once per loop and returned in the finally block. Payload
            // buffers are allocated fresh because they are handed to subscribers.
            byte[] header = TransportDiagnostics.RentBuffer(16);
            int generation = Volatile.Read(ref m_connectionGeneration);
            // The stream is captured once, so a reconnect that replaces m_stream cannot redirect
            // this loop. The generation check then ends the old loop.
            NetworkStream stream = m_stream;
            try
            {
                while (m_running && generation == Volatile.Read(ref m_connectionGeneration))
                {
                    if (!await ReadExactAsync(stream, header, 16).ConfigureAwait(false))
                    {
                        // A close or truncation is reported only if no newer connection has
                        // started. Otherwise the old loop exits silently.
                        if (generation == Volatile.Read(ref m_connectionGeneration)) { SetState(ChannelState.Failed, "对端关闭"); }
                        return;
                    }
                    int logicalLength;
                    long seq;
                    MessageType type;
                    // A header that TerrainFrame rejects ends the connection, because the stream
                    // can no longer be trusted to stay in step with frame boundaries.
                    if (!TerrainFrame.TryReadHeader(header, 0, out logicalLength, out seq, out type))
                    {
                        Stats.RecordProtocolViolation();
                        SetState(ChannelState.Failed, "协议违规");
                        return;
                    }
                    byte[] payload = logicalLength == 0 ? Array.Empty<byte>() : new byte[logicalLength];
                    bool payloadOk = true;
                    if (logicalLength > 0)
                    {
                        payloadOk = await ReadExactAsync(stream, payload, logicalLength).ConfigureAwait(false);
                    }
                    if (!payloadOk)
                    {
                        if (generation == Volatile.Read(ref m_connectionGeneration)) { SetState(ChannelState.Failed, "负载截断"); }
                        return;
                    }
                    // Counts the full frame size. For example, a 100-byte payload records 116
                    // bytes.
                    Stats.RecordReceived(type, 16 + logicalLength);
                    if (m_circuitMode)
                    {
                        if (type == MessageType.CircuitAttached)
                        {
                            // A malformed reply throws here. The outer catch then fails the
                            // connection with the exception type name.
                            CircuitAttached attached = CircuitAttached.Parser.ParseFrom(payload);
                            if (attached.PrimaryClientId != m_circuitPrimaryClientId)
                            {
                                Stats.RecordProtocolViolation();
                                m_circuitAttachReason = "attached-primary-mismatch";
                                SetState(ChannelState.Failed, m_circuitAttachReason);
                                return;
                            }
                            // Reply kind 1 must meet a Terrain channel, and any other kind must
                            // meet a Circuit channel.
                            bool serverMatchesKind = attached.ChannelKind == 1u
                                ? m_secondaryKind == SecondaryChannelKind.Terrain
                                : m_secondaryKind == SecondaryChannelKind.Circuit;
                            if (!serverMatchesKind)
                            {
                                Stats.RecordProtocolViolation();
                                m_circuitAttachReason = "attached-channel-kind-mismatch";
                                SetState(ChannelState.Failed, m_circuitAttachReason);
                                return;
                            }
                            // The outcome is copied into locals before the callback is queued, so
                            // the handler sees the values from this reply even if later frames
                            // change the fields.
                            m_circuitAttached = attached.Accepted;
                            m_circuitAttachReason = attached.Reason ?? string.Empty;
                            bool accepted = attached.Accepted;
                            string attachReason = m_circuitAttachReason;
                            if (m_secondaryKind == SecondaryChannelKind.Terrain)
                            {
                                m_callbacks.Enqueue(() => TerrainAttachCompleted?.Invoke(accepted, attachReason));
                            }
                            else
                            {
                                m_callbacks.Enqueue(() => CircuitAttachCompleted?.Invoke(accepted, attachReason));
                            }
                            // A refusal is still reported to subscribers, because the callback was
                            // queued above, but the connection is failed and the loop stops.
                            if (!attached.Accepted)
                            {
                                SetState(ChannelState.Failed, "circuit-attach-rejected:" + m_circuitAttachReason);
                                return;
                            }
                            // The attach reply itself is never forwarded as a data frame.
                            continue;
                        }
                        // Until an accepted reply arrives, any other frame is a violation. So is
                        // an attach request coming from the server at any time.
                        if (!m_circuitAttached || type == MessageType.CircuitAttach)
                        {
                            Stats.RecordProtocolViolation();
                            m_circuitAttachReason = "circuit-frame-before-accepted";
                            SetState(ChannelState.Failed, m_circuitAttachReason);
                            return;
                        }
                        // Frames from the secondary channel are queued, not raised directly, so
                        // handlers run on the thread that calls PumpEvents.
                        ReceivedFrame received = new ReceivedFrame(0, seq, type, payload);
                        if (m_secondaryKind == SecondaryChannelKind.Terrain)
                        {
                            m_callbacks.Enqueue(() => TerrainFrameReceived?.Invoke(received));
                        }
                        else
                        {
                            m_callbacks.Enqueue(() => CircuitFrameReceived?.Invoke(received));
                        }
                    }
                    else
                    {
                        // On a plain channel, handshake frames are never expected in either
                        // direction.
                        if (type == MessageType.CircuitAttach || type == MessageType.CircuitAttached)
                        {
                            Stats.RecordProtocolViolation();
                            SetState(ChannelState.Failed, "unexpected-circuit-transport-frame");
                            return;
                        }
                        // Unlike secondary-channel frames, this event fires directly on the
                        // receive thread.
                        RaiseFrameReceived(new ReceivedFrame(0, seq, type, payload));
                    }
                }
            }
            catch (Exception e)
            {
                // This also catches the exception a blocked read throws when CloseSocket runs,
                // including the one during Dispose.
                if (generation == Volatile.Read(ref m_connectionGeneration)) { SetState(ChannelState.Failed, e.GetType().Name); }
            }
            finally
            {
                TransportDiagnostics.ReturnBuffer(header);
            }
        }

        /// <summary>
        /// The only writer to the stream, so frames are never interleaved. It polls every 5 ms when
        /// idle, so a changed generation or a cleared m_running ends it even without a release.
        /// </summary>
        private async Task SendLoopAsync()
        {
            int generation = Volatile.Read(ref m_connectionGeneration);
            NetworkStream stream = m_stream;
            try
            {
                while (m_running && generation == Volatile.Read(ref m_connectionGeneration))
                {
                    SendFrame frame;
                    frame = default;
                    bool haveFrame = false;
                    lock (m_sendQueue)
                    {
                        if (m_sendQueue.Count > 0)
                        {
                            frame = m_sendQueue.Dequeue();
                            haveFrame = true;
                            // Consumes the release that matched this frame's enqueue. Otherwise
                            // the semaphore count would keep growing and the idle wait would
                            // return immediately.
                            m_sendWake.Wait(0);
                        }
                    }

                    if (!haveFrame)
                    {
                        try
                        {
                            // Dispose of the semaphore would end the loop here. A plain timeout
                            // just goes round again.
                            await m_sendWake.WaitAsync(5).ConfigureAwait(false);
                        }
                        catch (ObjectDisposedException)
                        {
                            return;
                        }
                        continue;
                    }

                    try
                    {
                        // Writes only Length bytes, because the rented buffer may be longer than
                        // the frame.
                        await stream.WriteAsync(frame.Buffer, 0, frame.Length).ConfigureAwait(false);
                        Stats.RecordSent(frame.Type, frame.Length);
                        lock (m_sendQueue)
                        {
                            // Leaves Backpressured as soon as one write makes room. With capacity
                            // 8, for example, a queue that was full at 8 drops to 7 and the state
                            // returns to Connected.
                            if (m_sendQueue.Count < m_queueCapacity &&
                                State == ChannelState.Backpressured)
                            {
                                SetState(ChannelState.Connected, "队列回落");
                            }
                        }
                    }
                    finally
                    {
                        // The buffer goes back to the pool whether or not the write succeeded. A
                        // frame that failed mid-write is not retried.
                        TransportDiagnostics.ReturnBuffer(frame.Buffer);
                    }

                    frame = default;
                }
            }
            catch (Exception e)
            {
                if (generation == Volatile.Read(ref m_connectionGeneration)) { SetState(ChannelState.Failed, e.GetType().Name); }
            }
        }

        // TCP KeepAlive 是跨平台的连接存活探测：空闲时操作系统按周期发探测包，
        // 对端还活（只是没数据）就回 ACK，套接字不会报错 → Alive 仍为 true。
        // 对端宕机/对端断网/中间 NAT 丢表则探测在多轮重传后超时失败 → 接收线程异常 → 连接断开。
        // 时间: 30s 起探、5s 一轮、3 轮无应答判定断开 ⇒ 最坏约 30 + 5*3 = 45s 检出死链。
        private static void EnableTcpKeepAlive(Socket socket, string role)
        {
            if (socket == null) { return; }
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch (Exception e)
            {
                // 启用 KeepAlive 本身失败（罕见，如平台不支持）：记日志后放弃保活设置。
                ModLog.Warn("[ZalneRex][net] Failed to enable TCP KeepAlive (" + role + "）：" + e.GetType().Name + " " + e.Message + " → 空闲连接可能被中间设备回收");
                return;
            }
            // 细粒度参数（保活首探时间 / 探测间隔 / 探测次数）逐项尝试，互不牵连：
            // 某平台不认个别参数 ≠ 整条保活失效。
            bool tuned = TrySetKeepAliveOption(socket, SocketOptionName.TcpKeepAliveTime, KeepAliveTimeSeconds);
            tuned = TrySetKeepAliveOption(socket, SocketOptionName.BlockSource, KeepAliveIntervalSeconds) && tuned;
            tuned = TrySetKeepAliveOption(socket, SocketOptionName.DontRoute, KeepAliveRetryCount) && tuned;
            if (!tuned)
            {
                // 细粒度参数未全设 ⇒ 死链检出会退回平台默认探测节奏。记 INFO。
                ModLog.Info("[ZalneRex][net] TCP KeepAlive enabled, but the platform does not support fine-grained parameters（" + role + "）→ 使用系统默认探测节奏；连接不会被无限期挂住");
            }
        }

        // 尝试设一项细粒度 TCP 保活参数，成功返 true。参数非法（平台不支持/值越界）返 false 但不抛出。
        private static bool TrySetKeepAliveOption(Socket socket, SocketOptionName option, int value)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Tcp, option, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 精确读满 count 字节，读满返回 true，对端关闭返回 false。
        private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int n = await stream.ReadAsync(buffer, offset, count - offset)
                    .ConfigureAwait(false);
                // A zero-byte read means the peer closed its side. Any bytes already read into the
                // buffer are discarded by the caller.
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
            }
            return true;
        }

        /// <summary>
        /// In circuit mode this accepts only the attach request, and only before acceptance. After
        /// that, data must go through TrySendCircuit or TrySendTerrain. Returns false when the
        /// queue is full rather than blocking.
        /// </summary>
        public virtual bool TrySend(MessageType type, byte[] payload)
        {
            if (!IsAlive || (m_circuitMode && (type != MessageType.CircuitAttach || m_circuitAttached)))
            {
                return false;
            }
            payload = payload ?? Array.Empty<byte>();
            // The sequence number is taken before validation, so a frame that is then rejected or
            // refused still uses one up.
            long sequence = Interlocked.Increment(ref m_sendSequence);
            // Validation runs before any buffer is rented, so if it throws nothing needs
            // returning.
            TerrainFrame.Validate(type, payload);
            int frameLength = 16 + payload.Length;
            byte[] encoded = TransportDiagnostics.RentBuffer(frameLength);
            bool ownershipTransferred = false;
            try
            {
                TerrainFrame.EncodeTo(encoded, sequence, type, payload);
                bool queueFull = false;
                lock (m_sendQueue)
                {
                    // Checked under the lock that Dispose's drain also takes, so a frame cannot
                    // slip into the queue after Dispose stopped the channel.
                    if (!m_running)
                    {
                        return false;
                    }
                    Stats.ObserveSendQueue(m_sendQueue.Count);
                    // A full queue refuses the new frame instead of evicting an older one. The
                    // caller decides whether to retry.
                    if (m_sendQueue.Count >= m_queueCapacity)
                    {
                        queueFull = true;
                    }
                    else
                    {
                        m_sendQueue.Enqueue(new SendFrame(encoded, frameLength, type));
                        Stats.ObserveSendQueue(m_sendQueue.Count);
                        m_sendWake.Release();
                        ownershipTransferred = true;
                    }
                }
                if (queueFull)
                {
                    Stats.RecordBackpressure();
                    SetState(ChannelState.Backpressured, "发送队列已满（显式背压）");
                    return false;
                }
                return true;
            }
            finally
            {
                // Every path where the queue did not take the buffer, including an early return or
                // an exception from encoding, gives it back to the pool here.
                if (!ownershipTransferred)
                {
                    TransportDiagnostics.ReturnBuffer(encoded);
                }
            }
        }

        /// <summary>
        /// Allowed only on an accepted circuit-kind channel. Handshake message types are refused so
        /// the peer never sees a second attach exchange.
        /// </summary>
        public virtual bool TrySendCircuit(MessageType type, byte[] payload)
        {
            if (!IsCircuitAttached || m_secondaryKind != SecondaryChannelKind.Circuit ||
                type == MessageType.CircuitAttach || type == MessageType.CircuitAttached)
            {
                return false;
            }
            return TrySendCore(type, payload);
        }

        /// <summary>
        /// Allowed only on an accepted terrain channel, with the same exclusion of handshake types.
        /// </summary>
        public virtual bool TrySendTerrain(MessageType type, byte[] payload)
        {
            if (!IsTerrainAttached ||
                type == MessageType.CircuitAttach || type == MessageType.CircuitAttached)
            {
                return false;
            }
            return TrySendCore(type, payload);
        }

        /// <summary>
        /// The shared enqueue path for secondary channels. It skips TrySend's circuit-mode filter,
        /// because its callers have already checked the attach.
        /// </summary>
        private bool TrySendCore(MessageType type, byte[] payload)
        {
            if (!IsAlive)
            {
                return false;
            }
            payload = payload ?? Array.Empty<byte>();
            long sequence = Interlocked.Increment(ref m_sendSequence);
            TerrainFrame.Validate(type, payload);
            int frameLength = 16 + payload.Length;
            byte[] encoded = TransportDiagnostics.RentBuffer(frameLength);
            bool ownershipTransferred = false;
            try
            {
                TerrainFrame.EncodeTo(encoded, sequence, type, payload);
                bool queueFull = false;
                lock (m_sendQueue)
                {
                    if (!m_running)
                    {
                        return false;
                    }
                    Stats.ObserveSendQueue(m_sendQueue.Count);
                    if (m_sendQueue.Count >= m_queueCapacity)
                    {
                        queueFull = true;
                    }
                    else
                    {
                        m_sendQueue.Enqueue(new SendFrame(encoded, frameLength, type));
                        Stats.ObserveSendQueue(m_sendQueue.Count);
                        m_sendWake.Release();
                        ownershipTransferred = true;
                    }
                }
                if (queueFull)
                {
                    Stats.RecordBackpressure();
                    SetState(ChannelState.Backpressured, "发送队列已满（显式背压）");
                    return false;
                }
                return true;
            }
            finally
            {
                if (!ownershipTransferred)
                {
                    TransportDiagnostics.ReturnBuffer(encoded);
                }
            }
        }

        /// <summary>
        /// A repeated state is ignored, so the first reason for Failed is the one kept. An empty
        /// detail leaves the previous StateDetail in place, but the event still passes the empty
        /// value. Events fire on whichever thread calls this.
        /// </summary>
        protected virtual void SetState(ChannelState state, string detail)
        {
            if (State == state)
            {
                return;
            }
            State = state;
            if (!string.IsNullOrEmpty(detail))
            {
                StateDetail = detail;
            }
            RaiseStateChanged(state, detail);
        }

        /// <summary>
        /// Polls every 2 ms and counts by 2 rather than by measured time. Drained means the queue
        /// is empty, so the last frame may still be mid-write when this returns true. Zero or a
        /// negative timeout returns false without checking.
        /// </summary>
        public virtual bool WaitDrained(int timeoutMs)
        {
            int waited = 0;
            while (waited < timeoutMs)
            {
                lock (m_sendQueue)
                {
                    if (m_sendQueue.Count == 0)
                    {
                        return true;
                    }
                }
                Thread.Sleep(2);
                waited += 2;
            }
            return false;
        }

        public virtual void Dispose()
        {
            // Cleared first, so any concurrent TrySend rejects its frame inside the lock instead
            // of adding to a queue that is about to be drained.
            m_running = false;
            m_circuitAttached = false;
            CloseSocket(); // 令阻塞的 ReadAsync 抛出并退出
            // Wakes a send loop waiting on the semaphore so it sees m_running is false and exits.
            m_sendWake.Release();
            DrainSendQueue();
            if (m_connectionCounted)
            {
                m_connectionCounted = false;
                TransportDiagnostics.OnConnectionClosed();
            }
            SetState(ChannelState.Disconnected, "已关闭");
        }

        /// <summary>
        /// Returns the pooled buffer of every frame still queued. The lock is held only per
        /// dequeue, so buffers are returned outside it.
        /// </summary>
        private void DrainSendQueue()
        {
            while (true)
            {
                SendFrame frame;
                lock (m_sendQueue)
                {
                    if (m_sendQueue.Count == 0)
                    {
                        break;
                    }
                    frame = m_sendQueue.Dequeue();
                }
                TransportDiagnostics.ReturnBuffer(frame.Buffer);
            }
        }

        /// <summary>
        /// Holds one encoded frame. Length is the bytes to write, which can be less than the rented
        /// buffer's size.
        /// </summary>
        private readonly struct SendFrame
        {
            public SendFrame(byte[] buffer, int length, MessageType type)
            {
                Buffer = buffer;
                Length = length;
                Type = type;
            }

            public byte[] Buffer { get; }

            public int Length { get; }

            public MessageType Type { get; }
        }
    }
}
