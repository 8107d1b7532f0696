/*
 * Accepts TCP connections and gives each one a positive id, a receive loop and a send loop, with
 * every message framed as a 16-byte header plus payload. Frames on primary connections raise
 * FrameReceived at once on the receive loop's thread. A connection whose first frame is a valid
 * attach request, carrying a one-time ticket issued for a live primary, becomes that primary's
 * circuit or terrain channel. Its frames, attach, detach and state events are queued and reach
 * handlers only when PumpCircuitEvents or PumpTerrainEvents runs. The peer list, tickets and
 * channel maps are guarded by m_gate, and each peer's send queue by a lock on the queue itself.
 * When a primary fails, its secondary channels are closed and its unused tickets are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Protocol;
using PT = LanriZo.Protocol.Terrain;

namespace LanriZo.Net
{
    /// <summary>
    /// The protected constructor leaves m_listener null, so a server built through it can only
    /// Start or report Port if a subclass overrides those members.
    /// </summary>
    public class TcpTerrainServer : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly int m_queueCapacity;
        private readonly List<Peer> m_peers = new List<Peer>();
        private readonly object m_gate = new object();
        /// <summary>
        /// Holds tickets of both kinds, keyed by the Base64 form of their 32 random bytes; ordinal
        /// comparison is right because keys must match byte for byte.
        /// </summary>
        private readonly Dictionary<string, CircuitTicket> m_circuitTickets =
            new Dictionary<string, CircuitTicket>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a primary's id to its attached circuit peer; TryAttachCircuitAsync refuses a second
        /// circuit for the same primary, so each primary has at most one.
        /// </summary>
        private readonly Dictionary<int, Peer> m_circuitPeers = new Dictionary<int, Peer>();
        /// <summary>
        /// Same as m_circuitPeers but for terrain channels, with at most one per primary.
        /// </summary>
        private readonly Dictionary<int, Peer> m_terrainPeers = new Dictionary<int, Peer>();
        /// <summary>
        /// Filled from network threads and emptied only by PumpCircuitEvents, so circuit handlers
        /// run on whichever thread pumps.
        /// </summary>
        private readonly ConcurrentQueue<Action> m_circuitCallbacks = new ConcurrentQueue<Action>();
        private readonly ConcurrentQueue<Action> m_terrainCallbacks = new ConcurrentQueue<Action>();
        /// <summary>
        /// Volatile because the accept, receive and send loops read it without a lock while Dispose
        /// clears it.
        /// </summary>
        private volatile bool m_running;
        /// <summary>
        /// Interlocked.Increment(...) - 1 hands out 1, 2, 3…, so ids are never zero or negative;
        /// attach and kick treat ids of zero or less as invalid.
        /// </summary>
        private int m_nextClientId = 1;
        /// <summary>
        /// One counter shared by all peers, so the sequences one peer sees increase but can skip
        /// numbers used for other peers.
        /// </summary>
        private long m_sendSequence;
        /// <summary>
        /// Makes Dispose report the listener socket closed only once, even if Dispose is called
        /// again.
        /// </summary>
        private bool m_listenerClosed;
        /// <summary>
        /// Keepalive probing starts after 30 s idle, repeats every 5 s, and gives up after 3
        /// misses, roughly 45 s on platforms that accept these options.
        /// </summary>
        private const int KeepAliveTimeSeconds = 30;
        private const int KeepAliveIntervalSeconds = 5;
        private const int KeepAliveRetryCount = 3;

        protected TcpTerrainServer(int queueCapacity)
        {
            // Floors the capacity at 8: a request for 0 or 5 gives 8, and 256 stays 256.
            m_queueCapacity = Math.Max(8, queueCapacity);
        }

        public TcpTerrainServer(int port, int queueCapacity = 256, IPAddress bindAddress = null)
            : this(queueCapacity)
        {
            // A null bindAddress listens on all interfaces.
            m_listener = new TcpListener(bindAddress ?? IPAddress.Any, port);
            // These counters are matched by OnSocketClosed in Dispose.
            TransportDiagnostics.OnListenerOpened();
            TransportDiagnostics.OnSocketOpened();
        }

        public virtual int Port
        {
            // With port 0, after Start this reports the port the operating system chose.
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public virtual int QueueCapacity
        {
            get { return m_queueCapacity; }
        }

        /// <summary>
        /// Raised directly on the receive loop's thread, unlike the secondary channel events, which
        /// wait for a pump.
        /// </summary>
        public event Action<ReceivedFrame> FrameReceived;
        public event Action<int, ChannelState, string> PeerStateChanged;
        public event Action<int, ReceivedFrame> CircuitFrameReceived;
        public event Action<int> CircuitPeerAttached;
        public event Action<int, string> CircuitPeerDetached;
        public event Action<int, ChannelState, string> CircuitPeerStateChanged;
        public event Action<int, ReceivedFrame> TerrainFrameReceived;
        public event Action<int> TerrainPeerAttached;
        public event Action<int, string> TerrainPeerDetached;
        public event Action<int, ChannelState, string> TerrainPeerStateChanged;

        protected void RaiseFrameReceived(ReceivedFrame frame) { FrameReceived?.Invoke(frame); }
        protected void RaisePeerStateChanged(int clientId, ChannelState state, string detail) { PeerStateChanged?.Invoke(clientId, state, detail); }

        /// <summary>
        /// m_running is set before the accept loop starts, because the loop exits as soon as it
        /// reads false; the loop is not awaited and runs in the background.
        /// </summary>
        public virtual void Start()
        {
            m_listener.Start();
            m_running = true;
            AcceptLoopAsync();
        }

        private async Task AcceptLoopAsync()
        {
            while (m_running)
            {
                TcpClient client;
                // SocketException and ObjectDisposedException are what a stopped listener raises
                // after Dispose, so they end the loop quietly; any other error is logged first.
                try { client = await m_listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception e) { ReportProblem("accept 失败", e); break; }

                // Dispose can run while an accept is pending; a client accepted after that is
                // closed instead of registered.
                if (!m_running) { try { client.Close(); } catch (Exception) { } break; }

                try
                {
                    // Turns off Nagle batching so small frames go out without delay.
                    client.NoDelay = true;
                    EnableTcpKeepAlive(client.Client, "server-accept");
                    Peer peer = new Peer
                    {
                        Id = Interlocked.Increment(ref m_nextClientId) - 1,
                        Tcp = client,
                        Stream = client.GetStream(),
                    };
                    // The peer is listed before its loops start, so Find and ticket checks can see
                    // it as soon as frames arrive.
                    lock (m_gate) { m_peers.Add(peer); }
                    TransportDiagnostics.OnConnectionCreated();
                    // Both loops are started without awaiting and run until the peer fails or the
                    // server stops.
                    ReceiveLoopAsync(peer);
                    SendLoopAsync(peer);
                }
                catch (Exception e)
                {
                    ReportProblem("登记新连接失败", e);
                    try { client.Close(); } catch (Exception) { }
                }
            }
        }

        private async Task ReceiveLoopAsync(Peer peer)
        {
            // One rented 16-byte header buffer is reused for every frame on this connection and
            // returned when the loop ends.
            byte[] header = TransportDiagnostics.RentBuffer(16);
            try
            {
                while (m_running && peer.Alive)
                {
                    // False means the stream ended before a full header arrived, which counts as
                    // the peer closing.
                    if (!await ReadExactAsync(peer.Stream, header, 16).ConfigureAwait(false))
                    { Fail(peer, "对端关闭"); return; }

                    int len;
                    long seq;
                    MessageType type;
                    if (!TerrainFrame.TryReadHeader(header, 0, out len, out seq, out type))
                    { peer.Stats.RecordProtocolViolation(); Fail(peer, "协议违规（帧头非法）"); return; }

                    // Payloads get a new array rather than a rented one because the array is
                    // handed to event handlers, which may keep it.
                    byte[] payload = len == 0 ? Array.Empty<byte>() : new byte[len];
                    if (len > 0 && !await ReadExactAsync(peer.Stream, payload, len).ConfigureAwait(false))
                    { Fail(peer, "负载截断"); return; }

                    // Counts header and payload together: a 100-byte payload records 116 bytes.
                    peer.Stats.RecordReceived(type, 16 + len);
                    peer.LastReceivedSequence = seq;
                    // Once a connection is a secondary channel, every frame except a repeated
                    // handshake is queued for the pump instead of raised.
                    if (peer.IsCircuit || peer.IsTerrain)
                    {
                        if (type == MessageType.CircuitAttach || type == MessageType.CircuitAttached)
                        {
                            peer.Stats.RecordProtocolViolation();
                            Fail(peer, "附属电路通道握手帧重复");
                            return;
                        }
                        int primaryClientId = peer.PrimaryClientId;
                        // The frame carries the primary's id, not this connection's own id, so
                        // handlers see the player that owns the channel.
                        ReceivedFrame received = new ReceivedFrame(primaryClientId, seq, type, payload);
                        if (peer.IsTerrain)
                            m_terrainCallbacks.Enqueue(() => TerrainFrameReceived?.Invoke(primaryClientId, received));
                        else
                            m_circuitCallbacks.Enqueue(() => CircuitFrameReceived?.Invoke(primaryClientId, received));
                        continue;
                    }

                    // An attach request is honoured only as the connection's first frame, which is
                    // when the received-frame count is exactly 1 right after recording it.
                    if (peer.LastReceivedSequence == seq && peer.Stats.ReadFramesReceived() == 1
                        && type == MessageType.CircuitAttach)
                    {
                        // False means TryAttachCircuitAsync has already failed the peer, so the
                        // loop just ends.
                        if (!await TryAttachCircuitAsync(peer, seq, payload).ConfigureAwait(false))
                            return;
                        continue;
                    }

                    // On a primary, any handshake frame after the first is a protocol violation
                    // and closes the connection.
                    if (type == MessageType.CircuitAttach || type == MessageType.CircuitAttached)
                    {
                        peer.Stats.RecordProtocolViolation();
                        Fail(peer, "附属电路握手帧只能作为连接首帧");
                        return;
                    }

                    RaiseFrameReceived(new ReceivedFrame(peer.Id, seq, type, payload));
                }
            }
            catch (Exception e) { Fail(peer, e.GetType().Name); }
            finally { TransportDiagnostics.ReturnBuffer(header); }
        }

        /// <summary>
        /// Parses the attach payload, consumes the matching ticket and registers the connection as
        /// a secondary under m_gate. It then writes a CircuitAttached reply whether or not it
        /// accepted. It returns true only when the request was accepted and the reply was written;
        /// every false result has already failed the peer.
        /// </summary>
        private async Task<bool> TryAttachCircuitAsync(Peer peer, long sequence, byte[] payload)
        {
            int primaryClientId = 0;
            bool accepted = false;
            string reason = string.Empty;
            // Circuit is the default so a reply can still be built when the payload cannot be
            // parsed.
            SecondaryChannelKind kind = SecondaryChannelKind.Circuit;
            // Held until the reply is written, so the send loop cannot write to this stream first.
            await peer.WriteGate.WaitAsync().ConfigureAwait(false);
            try
            {
                PT.CircuitAttach attach = PT.CircuitAttach.Parser.ParseFrom(payload ?? Array.Empty<byte>());
                primaryClientId = attach.PrimaryClientId;
                // Any channel kind other than the terrain value is treated as a circuit request.
                kind = attach.ChannelKind == (uint)SecondaryChannelKind.Terrain
                    ? SecondaryChannelKind.Terrain
                    : SecondaryChannelKind.Circuit;
                if (primaryClientId <= 0 || attach.Ticket == null || attach.Ticket.IsEmpty)
                    reason = "invalid-attach";
                else
                {
                    // Encoded the same way as in CreateSecondaryTicket, so the presented bytes
                    // find the issued ticket only on an exact match.
                    string key = Convert.ToBase64String(attach.Ticket.ToByteArray());
                    lock (m_gate)
                    {
                        // Expired tickets are pruned first, so an expired ticket is reported as
                        // invalid rather than used.
                        RemoveExpiredCircuitTicketsLocked(Environment.TickCount64);
                        CircuitTicket ticket;
                        if (!m_circuitTickets.TryGetValue(key, out ticket))
                            reason = "ticket-invalid-or-expired";
                        else
                        {
                            // The ticket is removed as soon as it is found, even if a later check
                            // rejects the request, so each ticket can be tried only once.
                            m_circuitTickets.Remove(key);
                            Peer primary = FindLocked(primaryClientId);
                            // The ticket must have been issued for the same primary and channel
                            // kind that the request names.
                            if (ticket.PrimaryClientId != primaryClientId || ticket.Kind != kind)
                                reason = "ticket-client-mismatch";
                            else if (primary == null || !primary.Alive || primary.IsCircuit || primary.IsTerrain
                                || (primary.Kind != ClientKind.Player && (kind != SecondaryChannelKind.Terrain || primary.Kind != ClientKind.Debug)))
                                reason = "primary-player-unavailable";
                            else if (kind == SecondaryChannelKind.Circuit && m_circuitPeers.ContainsKey(primaryClientId))
                                reason = "circuit-channel-already-attached";
                            else if (kind == SecondaryChannelKind.Terrain && m_terrainPeers.ContainsKey(primaryClientId))
                                reason = "terrain-channel-already-attached";
                            else
                            {
                                accepted = true;
                                // The flags and the map entry are set together under m_gate, so
                                // Fail later finds and removes exactly this peer.
                                peer.IsCircuit = kind == SecondaryChannelKind.Circuit;
                                peer.IsTerrain = kind == SecondaryChannelKind.Terrain;
                                peer.PrimaryClientId = primaryClientId;
                                if (kind == SecondaryChannelKind.Circuit) m_circuitPeers.Add(primaryClientId, peer);
                                else m_terrainPeers.Add(primaryClientId, peer);
                            }
                        }
                    }
                }
            }
            catch (Exception exception) { reason = "attach-malformed:" + exception.GetType().Name; }

            try
            {
                byte[] attachedPayload = new PT.CircuitAttached
                {
                    PrimaryClientId = primaryClientId,
                    Accepted = accepted,
                    Reason = reason,
                    ChannelKind = (uint)kind
                }.ToByteArray();
                // The reply reuses the request's sequence number so the client can match it to its
                // request.
                byte[] frame = TerrainFrame.Encode(sequence, MessageType.CircuitAttached, attachedPayload);
                // The reply is written straight to the stream, not through the send queue. The
                // write gate taken above keeps the send loop from writing until this reply is done.
                await peer.Stream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
                peer.Stats.RecordSent(MessageType.CircuitAttached, frame.Length);
            }
            catch (Exception exception)
            {
                Fail(peer, "附属 TCP 握手回执发送失败:" + exception.GetType().Name); return false;
            }
            finally { peer.WriteGate.Release(); }
            // A rejected peer is failed only after the reply is written, so the client can read
            // the reason before the connection closes.
            if (!accepted) { Fail(peer, "附属 TCP 握手拒绝:" + reason); return false; }
            // The attached event is queued only after a successful reply, so handlers never see a
            // channel whose client was not told it was accepted.
            if (kind == SecondaryChannelKind.Circuit) m_circuitCallbacks.Enqueue(() => CircuitPeerAttached?.Invoke(primaryClientId));
            else m_terrainCallbacks.Enqueue(() => TerrainPeerAttached?.Invoke(primaryClientId));
            return true;
        }

        /// <summary>
        /// Takes one frame at a time from the peer's queue under its lock, writes it under
        /// WriteGate and returns its buffer. When the queue is empty it waits briefly on
        /// SendSignal. A write failure fails the peer.
        /// </summary>
        private async Task SendLoopAsync(Peer peer)
        {
            try
            {
                while (m_running && peer.Alive)
                {
                    SendFrame frame = default(SendFrame);
                    bool hasFrame = false;
                    lock (peer.SendQueue)
                    {
                        if (peer.SendQueue.Count > 0)
                        {
                            frame = peer.SendQueue.Dequeue();
                            hasFrame = true;
                            // Consumes one permit for the frame just taken without blocking, so
                            // the semaphore count keeps tracking the number of queued frames.
                            peer.SendSignal.Wait(0);
                        }
                    }
                    if (!hasFrame)
                    {
                        // The 5 ms timeout makes the loop recheck m_running and Alive even when no
                        // signal comes; Fail also releases the signal to wake it sooner.
                        try { await peer.SendSignal.WaitAsync(5).ConfigureAwait(false); }
                        catch (ObjectDisposedException) { return; }
                        continue;
                    }
                    try
                    {
                        // WriteGate is shared with TryAttachCircuitAsync, so an attach reply and
                        // queued frames are never interleaved on the stream.
                        await peer.WriteGate.WaitAsync().ConfigureAwait(false);
                        try { await peer.Stream.WriteAsync(frame.Buffer, 0, frame.Length).ConfigureAwait(false); }
                        finally { peer.WriteGate.Release(); }
                        peer.Stats.RecordSent(frame.Type, frame.Length);
                        // Only Kicked frames carry a completion; true here lets KickPrimaryClient
                        // stop waiting once the notice is written.
                        frame.Completion?.TrySetResult(true);
                        lock (peer.SendQueue)
                        {
                            // Drops back to Connected as soon as a send leaves the queue below
                            // capacity, for example 255 frames left with a capacity of 256.
                            if (peer.SendQueue.Count < m_queueCapacity && peer.State == ChannelState.Backpressured)
                                SetPeerState(peer, ChannelState.Connected, "队列回落");
                        }
                    }
                    finally
                    {
                        // TrySetResult(false) does nothing if true was already set; it only tells
                        // waiters that a failed write was not delivered. The buffer goes back to
                        // the pool in every case.
                        frame.Completion?.TrySetResult(false);
                        TransportDiagnostics.ReturnBuffer(frame.Buffer);
                    }
                }
            }
            catch (Exception e) { Fail(peer, e.GetType().Name); }
        }

        /// <summary>
        /// Looks the peer up by its own id, so a secondary connection can also be reached here. The
        /// frame is encoded into a rented buffer outside the lock and queued only if the peer is
        /// alive and the queue is below capacity. Returns false when the peer is missing, dead or
        /// full, and a full queue marks the peer Backpressured.
        /// </summary>
        public virtual bool TrySend(int clientId, MessageType type, byte[] payload)
        {
            Peer peer = Find(clientId);
            if (peer == null || !peer.Alive) { return false; }
            payload = payload ?? Array.Empty<byte>();
            long seq = Interlocked.Increment(ref m_sendSequence);
            TerrainFrame.Validate(type, payload);
            // The frame is the 16-byte header plus the payload: a 40-byte payload needs 56 bytes.
            int frameLength = 16 + payload.Length;
            byte[] buffer = TransportDiagnostics.RentBuffer(frameLength);
            bool enqueued = false;
            try
            {
                TerrainFrame.EncodeTo(buffer, seq, type, payload);
                bool dead, full;
                lock (peer.SendQueue)
                {
                    // Alive is checked again under the queue lock because Fail can run after the
                    // first check. Fail clears Alive before DrainSendQueue takes this lock, so any
                    // frame queued here is either drained or sent.
                    dead = !peer.Alive; full = !dead && peer.SendQueue.Count >= m_queueCapacity;
                    if (!dead && !full)
                    {
                        peer.SendQueue.Enqueue(new SendFrame(buffer, frameLength, type));
                        // One permit per queued frame wakes the send loop.
                        peer.Stats.ObserveSendQueue(peer.SendQueue.Count); peer.SendSignal.Release();
                        enqueued = true;
                    }
                }
                if (dead) return false;
                if (full)
                {
                    lock (peer.SendQueue) { peer.Stats.RecordBackpressure(); peer.Stats.ObserveSendQueue(peer.SendQueue.Count); }
                    // SetPeerState does nothing when the state is unchanged, so repeated sends to
                    // a full queue raise the Backpressured change only once.
                    SetPeerState(peer, ChannelState.Backpressured, "发送队列已满（显式背压）");
                    return false;
                }
                return true;
            }
            finally { if (!enqueued) TransportDiagnostics.ReturnBuffer(buffer); }
        }

        public virtual byte[] CreateCircuitTicket(int primaryClientId)
        {
            return CreateSecondaryTicket(primaryClientId, SecondaryChannelKind.Circuit);
        }

        public virtual byte[] CreateTerrainTicket(int primaryClientId)
        {
            return CreateSecondaryTicket(primaryClientId, SecondaryChannelKind.Terrain);
        }

        /// <summary>
        /// Issues a ticket only for a live primary that may own this kind of channel, and throws
        /// InvalidOperationException otherwise. The 32 random bytes are returned to the caller to
        /// hand to the client, and they stay valid for 30 s and one attach attempt.
        /// </summary>
        private byte[] CreateSecondaryTicket(int primaryClientId, SecondaryChannelKind kind)
        {
            lock (m_gate)
            {
                Peer primary = FindLocked(primaryClientId);
                if (primary == null || !primary.Alive || primary.IsCircuit || primary.IsTerrain
                    || (primary.Kind != ClientKind.Player && (kind != SecondaryChannelKind.Terrain || primary.Kind != ClientKind.Debug)))
                    throw new InvalidOperationException("无法为不存在或非玩家主连接签发附属 ticket");
                RemoveExpiredCircuitTicketsLocked(Environment.TickCount64);
                byte[] raw = new byte[32];
                // Ticket bytes come from the cryptographic random number generator.
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(raw);
                string key = Convert.ToBase64String(raw);
                m_circuitTickets.Add(key, new CircuitTicket
                {
                    PrimaryClientId = primaryClientId,
                    Kind = kind,
                    ExpiresAtMs = Environment.TickCount64 + 30000
                });
                return raw;
            }
        }

        /// <summary>
        /// Runs every queued circuit callback on the calling thread, including callbacks queued
        /// while the pump is running; a handler that throws stops the pump and leaves the rest
        /// queued.
        /// </summary>
        public void PumpCircuitEvents()
        {
            Action callback;
            while (m_circuitCallbacks.TryDequeue(out callback)) callback();
        }

        public void PumpTerrainEvents()
        {
            Action callback;
            while (m_terrainCallbacks.TryDequeue(out callback)) callback();
        }

        public virtual bool TrySendCircuit(int primaryClientId, MessageType type, byte[] payload)
        {
            Peer peer;
            // Looks up by the primary's id, not by the secondary connection's own id.
            lock (m_gate) m_circuitPeers.TryGetValue(primaryClientId, out peer);
            if (peer == null || !peer.Alive || !peer.IsCircuit) return false;
            return Enqueue(peer, type, payload);
        }

        public virtual bool TrySendTerrain(int primaryClientId, MessageType type, byte[] payload)
        {
            Peer peer;
            lock (m_gate) m_terrainPeers.TryGetValue(primaryClientId, out peer);
            if (peer == null || !peer.Alive || !peer.IsTerrain) return false;
            return Enqueue(peer, type, payload);
        }

        public virtual bool IsCircuitAttached(int primaryClientId)
        {
            lock (m_gate) { Peer peer; return m_circuitPeers.TryGetValue(primaryClientId, out peer) && peer.Alive && peer.IsCircuit; }
        }

        public virtual bool IsTerrainAttached(int primaryClientId)
        {
            lock (m_gate) { Peer peer; return m_terrainPeers.TryGetValue(primaryClientId, out peer) && peer.Alive && peer.IsTerrain; }
        }

        /// <summary>
        /// Removes the map entry before calling Fail, so Fail finds no matching entry and does not
        /// queue a second detached event; this method queues the only one.
        /// </summary>
        public virtual bool DisconnectCircuitClient(int primaryClientId, string reason)
        {
            Peer peer;
            lock (m_gate)
            {
                if (!m_circuitPeers.TryGetValue(primaryClientId, out peer)) return false;
                m_circuitPeers.Remove(primaryClientId);
            }
            m_circuitCallbacks.Enqueue(() => CircuitPeerDetached?.Invoke(primaryClientId, reason ?? "host-disconnected"));
            Fail(peer, reason ?? "host-disconnected");
            return true;
        }

        /// <summary>
        /// Terrain counterpart of DisconnectCircuitClient, with the same ordering so only one
        /// detached event is queued.
        /// </summary>
        public virtual bool DisconnectTerrainClient(int primaryClientId, string reason)
        {
            Peer peer;
            lock (m_gate)
            {
                if (!m_terrainPeers.TryGetValue(primaryClientId, out peer)) return false;
                m_terrainPeers.Remove(primaryClientId);
            }
            m_terrainCallbacks.Enqueue(() => TerrainPeerDetached?.Invoke(primaryClientId, reason ?? "host-disconnected"));
            Fail(peer, reason ?? "host-disconnected");
            return true;
        }

        /// <summary>踢出一个玩家主连接：
        ///   · 先经其自身发送队列尽力排入一个 `Kicked` 通知；
        ///   · 通知送达(或超时 500ms)后再关闭该客户端的附属通道与主连接。
        ///   目标已断开时直接返回；调用线程不阻塞(后台接力)。</summary>
        public virtual void KickPrimaryClient(int clientId, string reason, bool superseded)
        {
            if (clientId <= 0) return;
            Peer peer = null;
            lock (m_gate)
            {
                // Only primary connections match here, unlike Find, so a secondary connection's id
                // cannot be kicked this way.
                for (int i = 0; i < m_peers.Count; i++)
                {
                    Peer candidate = m_peers[i];
                    if (candidate.Id == clientId && !candidate.IsCircuit && !candidate.IsTerrain)
                    { peer = candidate; break; }
                }
            }
            if (peer == null || !peer.Alive) return;
            // Asynchronous continuations keep the send loop's TrySetResult from running the
            // disconnect work inline on the send loop.
            TaskCompletionSource<bool> delivered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool queued = false;
            if (peer.Alive)
            {
                try
                {
                    byte[] kickedPayload = new Kicked { Reason = reason ?? string.Empty, Superseded = superseded }.ToByteArray();
                    int frameLength = 16 + kickedPayload.Length;
                    byte[] buffer = TransportDiagnostics.RentBuffer(frameLength);
                    TerrainFrame.EncodeTo(buffer, Interlocked.Increment(ref m_sendSequence), MessageType.Kicked, kickedPayload);
                    lock (peer.SendQueue)
                    {
                        // With a full queue no Kicked notice is sent and the disconnect below
                        // proceeds without waiting.
                        if (peer.Alive && peer.SendQueue.Count < m_queueCapacity)
                        {
                            peer.SendQueue.Enqueue(new SendFrame(buffer, frameLength, MessageType.Kicked, delivered));
                            peer.SendSignal.Release();
                            queued = true;
                        }
                    }
                    // A buffer that was rented but not queued is returned here.
                    if (!queued) TransportDiagnostics.ReturnBuffer(buffer);
                }
                catch (Exception exception)
                {
                    ModLog.Info("[ZalneRex][net] Failed to send the kick signal (clientId=" + clientId + "）：" + exception.GetType().Name + " " + exception.Message + " → 仍然继续踢出（对端可能已不可达）");
                }
            }
            Task.Run(async () =>
            {
                // Waits up to 500 ms for the notice to be written; a false result or the timeout
                // both lead straight to disconnecting.
                if (queued) await Task.WhenAny(delivered.Task, Task.Delay(500)).ConfigureAwait(false);
                // The secondaries are closed first, then the primary, whose Fail finds no channels
                // left to close but still drops its tickets.
                DisconnectTerrainClient(clientId, reason ?? "host-kicked");
                DisconnectCircuitClient(clientId, reason ?? "host-kicked");
                Fail(peer, reason ?? "host-kicked");
            });
        }

        /// <summary>
        /// Queues a frame for an already-resolved peer and follows the same sequence, capacity,
        /// backpressure and buffer-ownership rules as TrySend.
        /// </summary>
        private bool Enqueue(Peer peer, MessageType type, byte[] payload)
        {
            if (peer == null || !peer.Alive) return false;
            payload = payload ?? Array.Empty<byte>();
            long seq = Interlocked.Increment(ref m_sendSequence);
            TerrainFrame.Validate(type, payload);
            int frameLength = 16 + payload.Length;
            byte[] buffer = TransportDiagnostics.RentBuffer(frameLength);
            bool enqueued = false;
            try
            {
                TerrainFrame.EncodeTo(buffer, seq, type, payload);
                bool dead, full;
                lock (peer.SendQueue)
                {
                    dead = !peer.Alive; full = !dead && peer.SendQueue.Count >= m_queueCapacity;
                    if (!dead && !full)
                    {
                        peer.SendQueue.Enqueue(new SendFrame(buffer, frameLength, type));
                        peer.Stats.ObserveSendQueue(peer.SendQueue.Count); peer.SendSignal.Release();
                        enqueued = true;
                    }
                }
                if (dead) return false;
                if (full)
                {
                    peer.Stats.RecordBackpressure(); SetPeerState(peer, ChannelState.Backpressured, "发送队列已满（显式背压）");
                    return false;
                }
                return true;
            }
            finally { if (!enqueued) TransportDiagnostics.ReturnBuffer(buffer); }
        }

        // ===== 观测 / 管理 =====
        public virtual PeerInfo[] ListPeers()
        {
            lock (m_gate)
            {
                List<PeerInfo> result = new List<PeerInfo>(m_peers.Count);
                for (int i = 0; i < m_peers.Count; i++)
                {
                    Peer p = m_peers[i];
                    if (p.IsCircuit || p.IsTerrain) continue;
                    result.Add(new PeerInfo(p.Id, p.Kind, p.Name, p.State, p.Alive, p.Stats));
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Finds any peer by its own id, secondary connections included.
        /// </summary>
        public virtual ChannelStats StatsOf(int clientId) { Peer p = Find(clientId); return p == null ? null : p.Stats; }
        public virtual ChannelStats CircuitStatsOf(int primaryClientId)
        { lock (m_gate) { Peer p; return m_circuitPeers.TryGetValue(primaryClientId, out p) && p.Alive && p.IsCircuit ? p.Stats : null; } }
        public virtual ChannelStats TerrainStatsOf(int primaryClientId)
        { lock (m_gate) { Peer p; return m_terrainPeers.TryGetValue(primaryClientId, out p) && p.Alive && p.IsTerrain ? p.Stats : null; } }
        public virtual ChannelState CircuitStateOf(int primaryClientId)
        { lock (m_gate) { Peer p; return m_circuitPeers.TryGetValue(primaryClientId, out p) && p.Alive && p.IsCircuit ? p.State : ChannelState.Disconnected; } }
        public virtual ChannelState TerrainStateOf(int primaryClientId)
        { lock (m_gate) { Peer p; return m_terrainPeers.TryGetValue(primaryClientId, out p) && p.Alive && p.IsTerrain ? p.State : ChannelState.Disconnected; } }
        public virtual ClientKind? KindOf(int clientId) { Peer p = Find(clientId); return p == null ? (ClientKind?)null : p.Kind; }
        public virtual ChannelState StateOf(int clientId) { Peer p = Find(clientId); return p == null ? ChannelState.Disconnected : p.State; }

        /// <summary>按 ClientID 踢出一个玩家主连接。
        ///   静默容错：找不到该 id 或连接已不活跃时返回 false 且 `reason` 说明缘由，不抛异常。</summary>
        public virtual bool DisconnectClient(int clientId, out string reason)
        {
            // True only means the kick was started; the disconnect finishes in the background
            // after the notice is written or 500 ms pass.
            Peer peer = Find(clientId);
            if (peer == null) { reason = "没有 clientId=" + clientId + " 的连接（可能已经断开）"; return false; }
            try
            {
                if (!peer.Alive || peer.IsCircuit || peer.IsTerrain) { reason = "Player connection is no longer active."; return false; }
                KickPrimaryClient(clientId, "You were removed by the host.", false);
                reason = null; return true;
            }
            catch (Exception exception) { reason = "关闭 clientId=" + clientId + " 失败（" + exception.GetType().Name + " " + exception.Message + "）"; return false; }
        }

        /// <summary>握手时写入对端的 Kind / 显示名(只改展示与策略，不影响连接存活)。</summary>
        public virtual void SetPeerIdentity(int clientId, ClientKind kind, string name)
        {
            // The Kind set here decides whether tickets can be issued for this connection: Player
            // for both channel kinds, Debug for terrain only.
            Peer peer = Find(clientId); if (peer == null) return;
            peer.Kind = kind; peer.Name = name ?? string.Empty;
        }

        private Peer Find(int clientId)
        {
            lock (m_gate) { for (int i = 0; i < m_peers.Count; i++) if (m_peers[i].Id == clientId) return m_peers[i]; }
            return null;
        }

        /// <summary>
        /// The caller must already hold m_gate.
        /// </summary>
        private Peer FindLocked(int clientId)
        {
            for (int i = 0; i < m_peers.Count; i++) if (m_peers[i].Id == clientId) return m_peers[i];
            return null;
        }

        /// <summary>
        /// Keys are collected first and removed afterwards because a Dictionary cannot be changed
        /// while it is enumerated; a ticket expires when the clock reaches ExpiresAtMs exactly.
        /// </summary>
        private void RemoveExpiredCircuitTicketsLocked(long nowMs)
        {
            List<string> expired = null;
            foreach (KeyValuePair<string, CircuitTicket> item in m_circuitTickets)
            {
                if (item.Value.ExpiresAtMs <= nowMs)
                {
                    if (expired == null) expired = new List<string>();
                    expired.Add(item.Key);
                }
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++) m_circuitTickets.Remove(expired[i]);
        }

        /// <summary>
        /// Unmaps the primary's channels and drops its tickets under m_gate, then queues events and
        /// fails the peers outside the lock. Because the entries are already gone, each secondary's
        /// Fail queues no second detached event.
        /// </summary>
        private void CloseCircuitForPrimary(int primaryClientId, string reason)
        {
            Peer circuit = null;
            Peer terrain = null;
            lock (m_gate)
            {
                m_circuitPeers.TryGetValue(primaryClientId, out circuit);
                if (circuit != null) m_circuitPeers.Remove(primaryClientId);
                m_terrainPeers.TryGetValue(primaryClientId, out terrain);
                if (terrain != null) m_terrainPeers.Remove(primaryClientId);
                // Dropping the tickets keeps any new channel from attaching to a primary that is
                // gone.
                RemoveTicketsForPrimaryLocked(primaryClientId);
            }
            if (circuit != null)
            {
                m_circuitCallbacks.Enqueue(() => CircuitPeerDetached?.Invoke(primaryClientId, reason));
                Fail(circuit, reason);
            }
            if (terrain != null)
            {
                m_terrainCallbacks.Enqueue(() => TerrainPeerDetached?.Invoke(primaryClientId, reason));
                Fail(terrain, reason);
            }
        }

        private void RemoveTicketsForPrimaryLocked(int primaryClientId)
        {
            List<string> matches = null;
            foreach (KeyValuePair<string, CircuitTicket> item in m_circuitTickets)
            {
                if (item.Value.PrimaryClientId != primaryClientId) continue;
                if (matches == null) matches = new List<string>();
                matches.Add(item.Key);
            }
            if (matches == null) return;
            for (int i = 0; i < matches.Count; i++) m_circuitTickets.Remove(matches[i]);
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Changes on a secondary are queued for the pump
        /// under the primary's id, and changes on a primary are raised at once on the calling
        /// thread.
        /// </summary>
        private void SetPeerState(Peer peer, ChannelState state, string detail)
        {
            if (peer.State == state) return;
            peer.State = state;
            if (peer.IsCircuit || peer.IsTerrain)
            {
                int primaryClientId = peer.PrimaryClientId;
                if (peer.IsTerrain)
                    m_terrainCallbacks.Enqueue(() => TerrainPeerStateChanged?.Invoke(primaryClientId, state, detail));
                else
                    m_circuitCallbacks.Enqueue(() => CircuitPeerStateChanged?.Invoke(primaryClientId, state, detail));
                return;
            }
            RaisePeerStateChanged(peer.Id, state, detail);
        }
        /// <summary>
        /// Returns at once for a peer already dead. Otherwise it marks the peer dead and Failed,
        /// closes the socket so the receive loop's read ends, and wakes the send loop. It then
        /// frees queued frames and counts the closure once.
        /// </summary>
        private void Fail(Peer peer, string detail)
        {
            if (!peer.Alive) return;
            peer.Alive = false; SetPeerState(peer, ChannelState.Failed, detail);
            try { peer.Tcp.Close(); } catch (Exception) { }
            peer.SendSignal.Release();
            DrainSendQueue(peer);
            if (!peer.ConnectionClosed)
            {
                peer.ConnectionClosed = true;
                TransportDiagnostics.OnConnectionClosed();
            }
            // A secondary is unmapped only if the map still points to this peer, so an entry
            // already removed by a disconnect method or replaced by another peer is left alone and
            // no duplicate detached event is queued.
            if (peer.IsCircuit || peer.IsTerrain)
            {
                bool owned;
                lock (m_gate)
                {
                    Peer existing;
                    if (peer.IsTerrain)
                    {
                        owned = m_terrainPeers.TryGetValue(peer.PrimaryClientId, out existing) && existing == peer;
                        if (owned) m_terrainPeers.Remove(peer.PrimaryClientId);
                    }
                    else
                    {
                        owned = m_circuitPeers.TryGetValue(peer.PrimaryClientId, out existing) && existing == peer;
                        if (owned) m_circuitPeers.Remove(peer.PrimaryClientId);
                    }
                }
                if (owned)
                {
                    int primaryClientId = peer.PrimaryClientId;
                    if (peer.IsTerrain)
                        m_terrainCallbacks.Enqueue(() => TerrainPeerDetached?.Invoke(primaryClientId, detail));
                    else
                        m_circuitCallbacks.Enqueue(() => CircuitPeerDetached?.Invoke(primaryClientId, detail));
                }
            }
            else CloseCircuitForPrimary(peer.Id, "primary-disconnected:" + detail);
        }

        /// <summary>
        /// Takes frames one at a time under the queue lock, then returns each buffer and marks its
        /// completion false outside the lock, so a waiting kick sees the frame as not delivered.
        /// </summary>
        private void DrainSendQueue(Peer peer)
        {
            while (true)
            {
                SendFrame queuedFrame;
                lock (peer.SendQueue)
                {
                    if (peer.SendQueue.Count == 0) break;
                    queuedFrame = peer.SendQueue.Dequeue();
                }
                TransportDiagnostics.ReturnBuffer(queuedFrame.Buffer);
                queuedFrame.Completion?.TrySetResult(false);
            }
        }

        /// <summary>
        /// When the basic keepalive option cannot be set, this logs a warning and leaves the socket
        /// as it was. Otherwise it tries each timing option and logs once if any is unsupported.
        /// </summary>
        private static void EnableTcpKeepAlive(Socket socket, string role)
        {
            if (socket == null) return;
            bool ok = true;
            try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
            catch (Exception e)
            {
                ModLog.Warn("[ZalneRex][net] Failed to enable TCP KeepAlive (" + role + "）：" + e.GetType().Name + " " + e.Message + " → 空闲连接可能被中间设备回收");
                return;
            }
            // The non-short-circuit & makes all three options be tried even after one fails.
            ok = ok & TrySetKeepAliveOption(socket, SocketOptionName.TcpKeepAliveTime, KeepAliveTimeSeconds);
            ok = ok & TrySetKeepAliveOption(socket, SocketOptionName.TcpKeepAliveInterval, KeepAliveIntervalSeconds);
            ok = ok & TrySetKeepAliveOption(socket, SocketOptionName.TcpKeepAliveRetryCount, KeepAliveRetryCount);
            if (!ok) ModLog.Info("[ZalneRex][net] TCP KeepAlive enabled, but the platform does not support fine-grained parameters（" + role + "）→ 使用系统默认探测节奏；连接不会被无限期挂住");
        }

        private static bool TrySetKeepAliveOption(Socket socket, SocketOptionName option, int value)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Tcp, option, value);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so it loops; for example, a 16-byte header
        /// can arrive as 10 bytes and then 6. A zero-byte read means the remote side closed, and
        /// the method returns false.
        /// </summary>
        private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = await stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                if (read <= 0) return false;
                offset += read;
            }
            return true;
        }

        /// <summary>同步版读满 count 字节(与异步版同逻辑)。
        /// 对端关闭时返回 false。</summary>
        internal static bool ReadExact(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) return false;
                offset += read;
            }
            return true;
        }

        private static void ReportProblem(string what, Exception e)
        {
            // Logging errors are swallowed so reporting cannot throw out of the accept loop's
            // catch block.
            try { ModLog.Warn("[ZalneRex] transport " + what + "：" + e.GetType().Name + " " + e.Message); } catch (Exception) { }
        }

        /// <summary>
        /// Stops accepting and empties the peer list, then shuts each peer down directly instead of
        /// through Fail. No Failed state change is raised and no tickets are cleaned up. Detached
        /// events for secondary channels are queued with the reason "server-disposed", and they
        /// still need a pump to reach handlers.
        /// </summary>
        public virtual void Dispose()
        {
            m_running = false;
            try { m_listener?.Stop(); } catch (Exception) { }
            if (!m_listenerClosed)
            {
                m_listenerClosed = true;
                if (m_listener != null)
                    TransportDiagnostics.OnSocketClosed();
            }
            List<Peer> snapshot;
            lock (m_gate) { snapshot = new List<Peer>(m_peers); m_peers.Clear(); }
            for (int i = 0; i < snapshot.Count; i++)
            {
                Peer peer = snapshot[i];
                peer.Alive = false;
                try { peer.Tcp.Close(); } catch (Exception) { }
                peer.SendSignal.Release();
                DrainSendQueue(peer);
                if (!peer.ConnectionClosed)
                {
                    peer.ConnectionClosed = true;
                    TransportDiagnostics.OnConnectionClosed();
                }
                if (peer.IsCircuit || peer.IsTerrain)
                {
                    int primaryClientId = peer.PrimaryClientId;
                    if (peer.IsTerrain)
                        m_terrainCallbacks.Enqueue(() => TerrainPeerDetached?.Invoke(primaryClientId, "server-disposed"));
                    else
                        m_circuitCallbacks.Enqueue(() => CircuitPeerDetached?.Invoke(primaryClientId, "server-disposed"));
                }
            }
        }

        /// <summary>
        /// A ticket records which primary it was issued for, which channel kind it opens and the
        /// clock value at which it expires.
        /// </summary>
        private sealed class CircuitTicket { public int PrimaryClientId; public SecondaryChannelKind Kind; public long ExpiresAtMs; }
        /// <summary>
        /// A queued frame: a rented buffer of which only the first Length bytes are valid, the
        /// message type used for statistics, and an optional completion that only Kicked frames
        /// carry.
        /// </summary>
        private readonly struct SendFrame
        {
            public SendFrame(byte[] buffer, int length, MessageType type, TaskCompletionSource<bool> completion = null)
            { Buffer = buffer; Length = length; Type = type; Completion = completion; }
            public byte[] Buffer { get; }
            public int Length { get; }
            public MessageType Type { get; }
            public TaskCompletionSource<bool> Completion { get; }
        }

        /// <summary>
        /// Per-connection state shared by the receive loop, the send loop and the public methods;
        /// map membership and ticket checks happen under the server's m_gate.
        /// </summary>
        private sealed class Peer
        {
            public int Id;
            public TcpClient Tcp;
            public NetworkStream Stream;
            public ClientKind Kind;
            public readonly Queue<SendFrame> SendQueue = new Queue<SendFrame>();
            /// <summary>
            /// Its count follows the number of queued frames: one release per enqueue and one
            /// non-blocking take per dequeue.
            /// </summary>
            public readonly SemaphoreSlim SendSignal = new SemaphoreSlim(0, int.MaxValue);
            /// <summary>
            /// A single permit makes the attach reply and the send loop take turns writing to the
            /// stream.
            /// </summary>
            public readonly SemaphoreSlim WriteGate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Volatile because the loops and public methods read it without holding a lock.
            /// </summary>
            public volatile bool Alive = true;
            /// <summary>
            /// Makes OnConnectionClosed count each connection once, whether Fail or Dispose closes
            /// it.
            /// </summary>
            public bool ConnectionClosed;
            public bool IsCircuit;
            public bool IsTerrain;
            /// <summary>
            /// Meaningful only when IsCircuit or IsTerrain is set, and stays 0 for primaries.
            /// </summary>
            public int PrimaryClientId;
            public ChannelState State = ChannelState.Connected;
            public string Name = string.Empty;
            public readonly ChannelStats Stats = new ChannelStats();
            /// <summary>
            /// -1 until the first frame arrives, then the sequence of the most recent frame.
            /// </summary>
            public long LastReceivedSequence = -1;
        }
    }
}
