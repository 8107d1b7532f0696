/*
 * Tests the world-transfer protocol end to end without a network. A host splits either a world
 * folder or a raw pak into pieces and sends them through a channel that only records them, and the
 * test hands each recorded message to a client by hand. Pieces are dropped or corrupted to check
 * that the client will not finish, asks for the gaps in a missing-pieces message, and completes
 * once the host resends them. The first test also unpacks the rebuilt pak and compares its files
 * byte for byte with the source folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanriZo.Protocol;
using LanriZo.Protocol.Transfer;
using LanriZo.Transfer;
using Xunit;

namespace Tests.Transfer;

public sealed class WorldTransferTests : IDisposable
{
    /// <summary>Records what one side sends; the test carries the messages across.</summary>
    private sealed class Wire : ITransferChannel
    {
        /// <summary>
        /// Each entry keeps the message type and raw payload in send order, so a test can replay
        /// them in sequence or pick one out by index.
        /// </summary>
        public readonly List<(MessageType Type, byte[] Payload)> Sent = new();
        public bool IsConnected => true;
        public string StateText => "test";
        /// <summary>
        /// Every send succeeds, so the sender never has to handle a failed send.
        /// </summary>
        public bool TrySend(MessageType type, byte[] payload) { Sent.Add((type, payload)); return true; }
    }

    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose deletes it with everything under
    /// it.
    /// </summary>
    private readonly string m_root = Path.Combine(Path.GetTempPath(), "transfer-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(m_root)) Directory.Delete(m_root, true);
    }

    private string MakeWorld()
    {
        string world = Path.Combine(m_root, "host", "World1");
        Directory.CreateDirectory(Path.Combine(world, "Chunks"));
        File.WriteAllText(Path.Combine(world, "Project.xml"), "<Project Name=\"World1\" />");
        // The fixed seed 7 makes the chunk bytes identical on every run.
        var random = new Random(7);
        byte[] chunks = new byte[20000];
        random.NextBytes(chunks); // incompressible, so the pak spans several pieces
        File.WriteAllBytes(Path.Combine(world, "Chunks", "Chunks32h.dat"), chunks);
        return world;
    }

    [Fact]
    public void ClientReassemblesWorldFolderAndAsksAgainForALostPiece()
    {
        string world = MakeWorld();
        var hostWire = new Wire();
        var clientWire = new Wire();
        var host = new WorldTransferHost(hostWire);
        var client = new WorldTransferClient(clientWire);
        // The session id, base sequence 42, random seed 5 and the weather state 99 are checked on
        // the client after the transfer, which shows they travel in the begin message.
        Assert.True(host.Prepare(world, "World1", "World1", "session-1", 42, chunkBytes: 4096,
            randomSeed: 5, randomStates: new Dictionary<string, long> { ["weather"] = 99 }));
        Assert.True(host.ChunkCount >= 3);

        host.SendBegin();
        while (host.InProgress) host.Tick();
        host.SendEnd(true, null);

        // Deliver everything but piece 1.
        foreach (var (type, payload) in hostWire.Sent)
        {
            switch (type)
            {
                case MessageType.WorldBegin: Assert.True(client.HandleBegin(WorldBegin.Parser.ParseFrom(payload))); break;
                case MessageType.WorldChunk:
                    WorldChunk chunk = WorldChunk.Parser.ParseFrom(payload);
                    if (chunk.Index != 1) client.HandleChunk(chunk);
                    break;
                // The client refuses to finish because piece 1 never arrived.
                case MessageType.WorldEnd: Assert.False(client.HandleEnd(WorldEnd.Parser.ParseFrom(payload), 0)); break;
            }
        }
        Assert.False(client.Complete);

        // The return value is the count of pieces still missing, and the request goes out as
        // exactly one WorldMissing message.
        Assert.Equal(1, client.RequestMissing(5000));
        var (missingType, missingPayload) = Assert.Single(clientWire.Sent);
        Assert.Equal(MessageType.WorldMissing, missingType);
        Assert.True(WorldTransferCodec.TryDecodeMissing(missingPayload, out int transferId, out List<int> missing));
        Assert.Equal(host.TransferId, transferId);
        Assert.Equal(new[] { 1 }, missing);

        // Clearing first makes Sent[0] the resent piece and nothing else.
        hostWire.Sent.Clear();
        Assert.Equal(1, host.Resend(missing));
        client.HandleChunk(WorldChunk.Parser.ParseFrom(hostWire.Sent[0].Payload));
        // The end message is rebuilt by hand because the host's own end message was already
        // delivered in the loop.
        Assert.True(client.HandleEnd(new WorldEnd { TransferId = client.TransferId, Ok = true }, 6000));

        Assert.Equal("session-1", client.SessionId);
        Assert.Equal(42, client.BaseSequence);
        Assert.Equal(5, client.RandomSeed);
        Assert.Equal(99, client.RandomStates["weather"]);
        string target = Path.Combine(m_root, "client", client.DirectoryName);
        // Unpack returns 2, one for each file written: Project.xml and Chunks32h.dat.
        Assert.Equal(2, WorldPack.Unpack(client.Assembled, target, out _, out string reason));
        Assert.Null(reason);
        Assert.Equal(File.ReadAllBytes(Path.Combine(world, "Chunks", "Chunks32h.dat")), File.ReadAllBytes(Path.Combine(target, "Chunks", "Chunks32h.dat")));
        Assert.Equal(File.ReadAllText(Path.Combine(world, "Project.xml")), File.ReadAllText(Path.Combine(target, "Project.xml")));
    }

    [Fact]
    public void CorruptedPieceIsRefusedAndAskedForAgain()
    {
        var hostWire = new Wire();
        var host = new WorldTransferHost(hostWire);
        var client = new WorldTransferClient(new Wire());
        byte[] pak = new byte[3000];
        new Random(3).NextBytes(pak);
        // 3000 bytes at 1024 per piece make three pieces, which matches Received being 2 once one
        // piece is refused.
        Assert.True(host.PrepareFromPak(pak, "W", "W", "s", 0, chunkBytes: 1024));
        host.SendBegin();
        host.Tick();
        client.HandleBegin(WorldBegin.Parser.ParseFrom(hostWire.Sent[0].Payload));
        // Every message after the begin at index 0 is treated as a piece, so the single Tick must
        // have sent them all.
        for (int i = 1; i < hostWire.Sent.Count; i++)
        {
            WorldChunk chunk = WorldChunk.Parser.ParseFrom(hostWire.Sent[i].Payload);
            // Piece 2 keeps its length but its bytes are zeroed, so the client can reject it only
            // by checking its content.
            if (chunk.Index == 2) chunk.Data = Google.Protobuf.ByteString.CopyFrom(new byte[chunk.Data.Length]);
            client.HandleChunk(chunk);
        }

        // The corrupted piece leaves a gap, so finishing fails, only two pieces count as received,
        // and one piece is requested again.
        Assert.False(client.HandleEnd(new WorldEnd { TransferId = client.TransferId, Ok = true }, 0));
        Assert.Equal(2, client.Received);
        Assert.Equal(1, client.RequestMissing(1000));
    }
}
