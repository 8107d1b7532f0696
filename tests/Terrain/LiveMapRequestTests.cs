/*
 * Plays the live-map viewer against a running host peer world with its room opened. A primary
 * connection sends a debug Hello and waits for HelloAck, whose client id and terrain ticket then
 * open a second, terrain connection. A map request sent on that connection must be answered with
 * MapState batches, and the host's own player plus the chunks around it must be reported.
 */
using System.Collections.Concurrent;
using Game;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Terrain;
using Tests.Engine;
using Xunit;

namespace Tests.Terrain;

[Collection("Host")]
public sealed class LiveMapRequestTests
{
    /// <summary>A viewer in the host's room asks for the live map on the terrain channel, as the live-map viewer does; the
    /// host's answer carries its own player at its cell and the tiles around it.</summary>
    [Fact]
    public void ViewersMapRequest_TheHostAnswersWithItsPlayerAndTheTilesAroundIt()
    {
        HostPeerWorld.Play();
        try
        {
            Program.Execute("click LanriZoRoomButton");
            HostPeerWorld.Frames(2);
            var frames = new ConcurrentQueue<ReceivedFrame>();
            using var primary = new TcpTerrainClient("127.0.0.1", HostPeerWorld.Port);
            // Both connections push into one queue; each wait below filters it by message type.
            primary.FrameReceived += frames.Enqueue;
            Assert.True(primary.Connect());
            primary.TrySend(MessageType.Hello, new Hello { Kind = (uint)ClientKind.Debug, Name = "LiveMapViewer", ProtocolVersion = 1, ProtocolRevision = 1 }.ToByteArray());
            HelloAck? ack = null;
            // Each check dequeues one frame, discards anything that is not a HelloAck, and keeps
            // the first HelloAck it parses.
            Assert.True(HostPeerWorld.Frames(300, () => frames.TryDequeue(out ReceivedFrame f) && f.Type == MessageType.HelloAck && (ack = HelloAck.Parser.ParseFrom(f.Payload)) != null));

            using var terrain = new TcpTerrainClient("127.0.0.1", HostPeerWorld.Port);
            terrain.TerrainFrameReceived += frames.Enqueue;
            bool attached = false;
            terrain.TerrainAttachCompleted += (ok, _) => attached = ok;
            Assert.True(terrain.ConnectTerrain(ack!.ClientId, ack.TerrainTicket.ToByteArray()));
            // Each check pumps the terrain client's events before reading the flag set by
            // TerrainAttachCompleted.
            Assert.True(HostPeerWorld.Frames(300, () => { terrain.PumpEvents(); return attached; }));
            terrain.TrySendTerrain(MessageType.MapRequest, LiveMapCodec.EncodeRequest(1, false, false, 0, 0));
            var batches = new List<LiveMapBatch>();
            Assert.True(HostPeerWorld.Frames(300, () =>
            {
                terrain.PumpEvents();
                while (frames.TryDequeue(out ReceivedFrame f))
                    if (f.Type == MessageType.MapState && LiveMapCodec.TryDecodeBatch(f.Payload, out LiveMapBatch batch)) batches.Add(batch);
                // Done once the number of batches collected equals the BatchCount the first batch
                // announces.
                return batches.Count > 0 && batches.Count == batches[0].BatchCount;
            }));

            LiveMapPlayer host = Assert.Single(batches[0].Header.Players);
            Assert.Equal(("host", true, 21, 67, 0), (host.Name, host.IsHost, host.CellX, host.CellY, host.CellZ));
            // All batches' chunks, sorted, must form exactly the 3×3 block x 0..2, z −1..1. The
            // host's cell x 21 lies in chunk 1 (21 / 16 = 1) and z 0 in chunk 0, so its chunk (1,
            // 0) is the centre.
            Assert.Equal(new[] { (0, -1), (0, 0), (0, 1), (1, -1), (1, 0), (1, 1), (2, -1), (2, 0), (2, 1) },
                batches.SelectMany(b => b.Chunks).Select(c => (c.X, c.Z)).OrderBy(c => c));
        }
        finally
        {
            // Stopping runs even when an assertion fails, so the host world never outlives this
            // test.
            HostPeerWorld.Stop();
        }
    }
}
