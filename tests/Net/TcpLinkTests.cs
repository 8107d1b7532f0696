/*
 * Exercises the TCP link between a terrain server and client on loopback. A registered message
 * dispatched through a registry must cross each way, a peer that stops reading must be refused and
 * reported as backpressured, and a frame with an out-of-range type id must close the connection.
 * Each server is built with port 0 on the loopback address, and the tests connect to the port it
 * reports through server.Port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LanriZo.Net;
using LanriZo.Protocol;
using Xunit;

namespace Tests.Net;

public class TcpLinkTests
{
    [Fact]
    public void RegisteredMessageCrossesTheLinkEachWay()
    {
        using var server = new TcpTerrainServer(0, 256, IPAddress.Loopback);
        var hostRegistry = new MessageRegistry();
        // The host channel sends straight through server.TrySend, which takes the target client
        // id.
        var hostChannel = new MessageChannel(hostRegistry, server.TrySend, "host");
        var atHost = new BlockingCollection<(int ClientId, ulong Nonce)>();
        hostRegistry.Register(MessageType.Ping, Ping.Parser, new DelegateMessageHandler<Ping>((c, m) => atHost.Add((c.ClientId, m.Nonce))), "test");
        hostRegistry.Register(MessageType.Pong, Pong.Parser, null, "test");
        server.FrameReceived += frame => hostRegistry.Dispatch(frame);
        server.Start();

        using var client = new TcpTerrainClient("127.0.0.1", server.Port);
        var clientRegistry = new MessageRegistry();
        // The client has a single peer, so its channel's send delegate drops the id it is given.
        var clientChannel = new MessageChannel(clientRegistry, (id, type, payload) => client.TrySend(type, payload), "client");
        var atClient = new BlockingCollection<(int ClientId, ulong Nonce)>();
        clientRegistry.Register(MessageType.Pong, Pong.Parser, new DelegateMessageHandler<Pong>((c, m) => atClient.Add((c.ClientId, m.Nonce))), "test");
        clientRegistry.Register(MessageType.Ping, Ping.Parser, null, "test");
        client.FrameReceived += frame => clientRegistry.Dispatch(frame);
        Assert.True(client.Connect());

        Assert.True(clientChannel.Send(0, new Ping { Nonce = 7 }));
        Assert.True(atHost.TryTake(out var ping, 5000));
        // The first connection the server accepts is client id 1, and the handler records the id
        // carried by the dispatched frame.
        Assert.Equal((1, 7UL), ping);

        Assert.True(hostChannel.Send(ping.ClientId, new Pong { Nonce = 8 }));
        Assert.True(atClient.TryTake(out var pong, 5000));
        // On the client side, frames from the host carry id 0.
        Assert.Equal((0, 8UL), pong);
    }

    [Fact]
    public void PeerThatStopsReadingIsRefusedPastItsQueue()
    {
        using var server = new TcpTerrainServer(0, 8, IPAddress.Loopback);
        var states = new ConcurrentQueue<ChannelState>();
        server.PeerStateChanged += (id, state, detail) => states.Enqueue(state);
        server.Start();
        using var silent = new TcpClient();
        silent.Connect(IPAddress.Loopback, server.Port);
        // Polls until the server has stats for client 1, which shows the connection was registered
        // before anything is sent to it.
        Assert.True(SpinWait.SpinUntil(() => server.StatsOf(1) != null, 5000));

        // The peer never reads: once its socket buffers are full the queue stops draining.
        byte[] payload = new byte[1 << 20];
        // Sends 1 MiB payloads (1 << 20 = 1,048,576 bytes) until TrySend refuses or 256 have been
        // queued. The refusal must come after at least 8 sends and before the 256th.
        int queued = 0;
        while (queued < 256 && server.TrySend(1, MessageType.Ping, payload)) queued++;

        Assert.InRange(queued, 8, 255);
        // The refusal must also surface as a Backpressured state through PeerStateChanged and be
        // counted in the peer's read-side stats.
        Assert.Contains(ChannelState.Backpressured, states);
        Assert.True(server.StatsOf(1).ReadBackpressureEvents() >= 1);
    }

    [Fact]
    public void FrameWithATypeOutsideTheIdSpaceClosesThePeer()
    {
        using var server = new TcpTerrainServer(0, 256, IPAddress.Loopback);
        server.Start();
        using var raw = new TcpClient();
        raw.Connect(IPAddress.Loopback, server.Port);
        // The header is 16 zero bytes apart from the two type bytes, and no payload follows it.
        byte[] header = new byte[16];
        header[12] = 0xD0; header[13] = 0x07; // type id 2000, past the third-party range
        raw.GetStream().Write(header, 0, header.Length);

        // If the server never closes the socket, the timeout turns the blocking read below into a
        // failure rather than a hang.
        raw.ReceiveTimeout = 5000;
        // A read returning 0 bytes means the server closed the connection.
        Assert.Equal(0, raw.GetStream().Read(new byte[1], 0, 1));
        // The close is counted once as a protocol violation for client 1.
        Assert.Equal(1, server.StatsOf(1).ReadProtocolViolations());
    }
}
