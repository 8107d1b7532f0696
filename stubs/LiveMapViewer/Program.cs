// Stand-in for the live-map viewer (a separate program): connects to a running room as a read-only debug client, asks for the live map and prints what comes back.
// Start: LiveMapViewer --port <room port> [--host 127.0.0.1] [--radius 2] [--requests 3]
using System.Collections.Concurrent;
using System.Globalization;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Telemetry;
using LanriZo.Terrain;

namespace LiveMapViewer;

public static class Program
{
    public static int Main(string[] args)
    {
        string host = "127.0.0.1";
        int port = 0, radius = 2, requests = 3;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--host": host = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--radius": radius = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--requests": requests = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                default: Console.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        if (port <= 0) { Console.WriteLine("usage: LiveMapViewer --port <room port> [--host 127.0.0.1] [--radius 2] [--requests 3]"); return 2; }

        // The room's main connection: a Hello of the debug kind; the host's HelloAck gives the client id and the terrain channel's ticket.
        var frames = new BlockingCollection<ReceivedFrame>();
        using var primary = new TcpTerrainClient(host, port);
        primary.FrameReceived += frames.Add;
        if (!primary.Connect()) { Console.WriteLine("viewer: cannot connect to " + host + ":" + port + " (" + primary.StateDetail + ")"); return 1; }
        Console.WriteLine("viewer: connected to " + host + ":" + port);
        primary.TrySend(MessageType.Hello, new Hello { Kind = (uint)ClientKind.Debug, Name = "LiveMapViewer", ProtocolVersion = 1, ProtocolRevision = 1 }.ToByteArray());
        HelloAck? ack = null;
        while (ack == null && frames.TryTake(out ReceivedFrame frame, 10000))
        {
            if (frame.Type == MessageType.HelloAck) ack = HelloAck.Parser.ParseFrom(frame.Payload);
        }
        if (ack == null) { Console.WriteLine("viewer: no HelloAck from the host"); return 1; }
        Console.WriteLine("viewer: debug client " + ack.ClientId + " in room " + ack.Room + " (host " + ack.HostName + ")");
        if (ack.TerrainTicket.IsEmpty) { Console.WriteLine("viewer: the host gave no terrain ticket"); return 1; }

        // The live map travels on the terrain channel, attached to the main connection with the ticket.
        using var terrain = new TcpTerrainClient(host, port);
        terrain.TerrainFrameReceived += frames.Add;
        bool? attached = null;
        terrain.TerrainAttachCompleted += (ok, reason) => { attached = ok; Console.WriteLine("viewer: terrain channel " + (ok ? "attached" : "refused: " + reason)); };
        if (!terrain.ConnectTerrain(ack.ClientId, ack.TerrainTicket.ToByteArray())) { Console.WriteLine("viewer: terrain channel failed (" + terrain.CircuitAttachReason + ")"); return 1; }
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (attached == null && DateTime.UtcNow < deadline) { terrain.PumpEvents(); Thread.Sleep(20); }
        if (attached != true) return 1;

        for (int request = 1; request <= requests; request++)
        {
            terrain.TrySendTerrain(MessageType.MapRequest, LiveMapCodec.EncodeRequest(radius, false, false, 0, 0));
            Console.WriteLine("viewer: map request " + request + " (radius " + radius + ")");
            int batches = -1, received = 0;
            deadline = DateTime.UtcNow.AddSeconds(5);
            while ((batches < 0 || received < batches) && DateTime.UtcNow < deadline)
            {
                terrain.PumpEvents();
                if (!frames.TryTake(out ReceivedFrame frame, 50)) continue;
                if (frame.Type == MessageType.LiveMapTelemetry) PrintTelemetry(LiveTelemetry.Parser.ParseFrom(frame.Payload));
                else if (frame.Type == MessageType.MapState && LiveMapCodec.TryDecodeBatch(frame.Payload, out LiveMapBatch batch))
                {
                    if (batch.BatchIndex == 0) PrintHeader(batch);
                    foreach (LiveMapChunk chunk in batch.Chunks) PrintChunk(chunk);
                    batches = batch.BatchCount;
                    received++;
                }
            }
            Thread.Sleep(1000);
        }
        Console.WriteLine("viewer: done");
        return 0;
    }

    private static void PrintTelemetry(LiveTelemetry telemetry)
    {
        Console.WriteLine($"telemetry {telemetry.SampleId}: live-map requests {telemetry.LiveMapRequests}, {telemetry.LiveMapChunks} chunks in {telemetry.LiveMapBatches} batches, peers {telemetry.Peers.Count}");
        foreach (PeerSample peer in telemetry.Peers) Console.WriteLine($"  peer {peer.ClientId} {peer.Name} ({peer.Key}) primary {peer.Primary?.State}");
    }

    private static void PrintHeader(LiveMapBatch batch)
    {
        LiveMapSnapshot header = batch.Header;
        Console.WriteLine($"map snapshot {batch.SnapshotId}: {batch.BatchCount} batches, radius {header.ChunkRadius}, players {header.Players.Count}, animals {header.Animals.Count}, clients {header.Clients.Count}");
        foreach (LiveMapPlayer player in header.Players)
            Console.WriteLine($"  player {player.Name}{(player.IsHost ? " (host)" : "")} client {player.ClientId} " + (player.HasCell ? $"at {player.CellX},{player.CellY},{player.CellZ}" : "cell unknown: " + player.CellReason) + $" chunk {player.ChunkX},{player.ChunkZ}");
        foreach (LiveMapAnimal animal in header.Animals) Console.WriteLine($"  animal {animal.Key} at {animal.X:F1},{animal.Y:F1},{animal.Z:F1}");
    }

    private static void PrintChunk(LiveMapChunk chunk)
    {
        var contents = chunk.Contents.Where(c => c != 0).GroupBy(c => c).OrderByDescending(g => g.Count()).Take(3).Select(g => g.Key + "x" + g.Count());
        Console.WriteLine($"  tile {chunk.X},{chunk.Z} state {chunk.State} top {chunk.Top.Min()}..{chunk.Top.Max()} contents {string.Join(" ", contents)}");
    }
}
