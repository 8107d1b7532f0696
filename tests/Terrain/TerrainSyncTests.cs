/*
 * Drives terrain sync between a host and a client without sockets. Each side gets an in-memory
 * world and a transport subclass that only enqueues, and a Pair carries the queued frames across
 * by hand while ticking both ends. The tests check that a client chunk differing from the host's
 * is repaired, that a host cell change reaches a subscribed client, and that a client with another
 * build fingerprint is refused and left unrepaired. A last test checks that an on-demand chunk
 * load with a single attempt is served when its contents arrive late rather than timed out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Terrain;
using Xunit;

namespace Tests.Terrain;

public sealed class TerrainSyncTests
{
    /// <summary>A terrain of whole 16×16×256 chunks held in memory (cell index y + 256·x + 4096·z).</summary>
    private sealed class MemoryWorld : ITerrainWorld, IPackedTerrainWorld, ITopLayerTerrainWorld
    {
        /// <summary>
        /// Each chunk is a flat array of 65,536 packed cells indexed y + 256·x + 4096·z, so y
        /// varies fastest. For example, (3, 64, 4) sits at 64 + 768 + 16384 = 17216.
        /// </summary>
        public readonly Dictionary<ChunkKey, int[]> Cells = new();

        public void Fill(ChunkKey key, int groundContents, int height)
        {
            // For y below height, each column gets contents 3, except groundContents at y = height
            // − 1; everything above stays 0. The CellEdit is built at (0,0,0) for every cell, and
            // only its Packed value is kept.
            var cells = new int[65536];
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                    for (int y = 0; y < height; y++)
                        cells[y + 256 * x + 4096 * z] = new CellEdit(0, 0, 0, y == height - 1 ? groundContents : 3, 0).Packed;
            Cells[key] = cells;
        }

        public int Get(ChunkKey key, int x, int y, int z) => Cells[key][y + 256 * x + 4096 * z];
        /// <summary>
        /// Replaces the whole packed value at the cell, with data 0.
        /// </summary>
        public void Set(ChunkKey key, int x, int y, int z, int contents) => Cells[key][y + 256 * x + 4096 * z] = new CellEdit(x, y, z, contents, 0).Packed;

        public bool HasContents(ChunkKey key) => Cells.ContainsKey(key);

        public ChunkCellSource GetCellSource(ChunkKey key)
        {
            int[] cells = Cells[key];
            // The delegate captures the chunk's array itself, so reads see any later Set or
            // ApplyCells writes to that chunk.
            return (int x, int y, int z, out int contents, out int data) =>
            {
                CellEdit cell = CellEdit.FromPacked(x, y, z, cells[y + 256 * x + 4096 * z]);
                contents = cell.Contents;
                data = cell.Data;
            };
        }

        public void ApplyCells(ChunkKey key, IReadOnlyList<CellEdit> edits)
        {
            foreach (CellEdit edit in edits) Cells[key][edit.Y + 256 * edit.X + 4096 * edit.Z] = edit.Packed;
        }

        /// <summary>
        /// Succeeds only for chunks already present; the reason is always "loaded".
        /// </summary>
        public bool TryRequestSingleChunkLoad(ChunkKey key, out string reason) { reason = "loaded"; return HasContents(key); }
        public void ReleaseSingleChunkLoad(ChunkKey key) { }
        public IEnumerable<ChunkKey> MemoryChunks => Cells.Keys;
        /// <summary>
        /// Every chunk held is reported both as in memory and as loaded.
        /// </summary>
        public IEnumerable<ChunkKey> LoadedChunks => Cells.Keys;

        public ChunkPackedValueSource GetPackedCellSource(ChunkKey key)
        {
            int[] cells = Cells[key];
            return index => cells[index];
        }

        /// <summary>
        /// Besides the cell array, builds per-column top heights: for each x, z, the highest y with
        /// a nonzero packed value goes in index x + 16·z. A column with no such cell keeps 0, and
        /// an unknown chunk returns false with null shafts.
        /// </summary>
        public bool TryGetChunkArrays(ChunkKey key, out int[] cells, out int[] shafts)
        {
            shafts = null;
            if (!Cells.TryGetValue(key, out cells)) return false;
            shafts = new int[256];
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                    for (int y = 255; y >= 0; y--)
                        if (cells[y + 256 * x + 4096 * z] != 0) { shafts[x + 16 * z] = y; break; }
            return true;
        }
    }

    /// <summary>The two ends of one connection, carried by hand between host and client.</summary>
    private sealed class LoopServer : TcpTerrainServer
    {
        /// <summary>
        /// Frames the host sends wait here until PumpUntil hands them to the client.
        /// </summary>
        public readonly Queue<(MessageType, byte[])> ToClient = new();
        public LoopServer() : base(256) { }
        /// <summary>
        /// Sends always succeed, whatever the client id.
        /// </summary>
        public override bool TrySend(int clientId, MessageType type, byte[] payload) { ToClient.Enqueue((type, payload)); return true; }
        public override ChannelState StateOf(int clientId) => ChannelState.Connected;
        public override void SetPeerIdentity(int clientId, ClientKind kind, string name) { }
    }

    private sealed class LoopClient : TcpTerrainClient
    {
        /// <summary>
        /// Frames the client sends wait here until PumpUntil hands them to the host.
        /// </summary>
        public readonly Queue<(MessageType, byte[])> ToHost = new();
        public LoopClient() : base(256) { }
        /// <summary>
        /// Reports the link as alive even though no socket stands behind it.
        /// </summary>
        public override bool IsAlive => true;
        public override bool TrySend(MessageType type, byte[] payload) { ToHost.Enqueue((type, payload)); return true; }
    }

    /// <summary>A host and a client joined through the loop, both with the same build lock.</summary>
    private sealed class Pair
    {
        public readonly ChunkKey Key = new ChunkKey(0, 0);
        public readonly MemoryWorld HostWorld = new();
        public readonly MemoryWorld ClientWorld = new();
        public readonly LoopServer Server = new();
        public readonly LoopClient Channel = new();
        public readonly TerrainSyncHost Host;
        public readonly TerrainSyncClient Client;
        private long m_sequence;

        /// <summary>
        /// Both worlds start identical, with ground contents 2 at y 63 over contents 3 below. Both
        /// sides share one options object and the same mod version, protocol version and hash; only
        /// the client's build fingerprint can be overridden.
        /// </summary>
        public Pair(string clientBuild = null)
        {
            HostWorld.Fill(Key, 2, 64);
            ClientWorld.Fill(Key, 2, 64);
            var options = new TerrainSyncOptions();
            Host = new TerrainSyncHost(HostWorld, Server, options, attachToChannel: false);
            Client = new TerrainSyncClient(ClientWorld, Channel, options, attachToChannel: false);
            Host.MultiplayerModVersion = Client.MultiplayerModVersion = "2.3.0";
            Host.MultiplayerProtocolVersion = Client.MultiplayerProtocolVersion = 1u;
            Host.MultiplayerProtocolHash = Client.MultiplayerProtocolHash = MultiplayerModCompatibility.ProtocolHash;
            Host.MultiplayerBuildFingerprint = MultiplayerModCompatibility.BuildFingerprint;
            Client.MultiplayerBuildFingerprint = clientBuild ?? MultiplayerModCompatibility.BuildFingerprint;
        }

        public void Join()
        {
            // Queues the Hello and the chunk interest, then reports the chunk as allocated and
            // loaded on the client; nothing reaches the host until PumpUntil carries it.
            Client.SendHello("Bob", "bob-id");
            Client.SendInterest(Key, 1);
            Client.OnMemoryChunkAllocated(Key);
            Client.OnChunkLoaded(Key);
        }

        /// <summary>Carries frames both ways and ticks both sides until done or the time is up.</summary>
        public bool PumpUntil(Func<bool> done, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            // Each round moves all host-bound frames, ticks the host, moves all client-bound
            // frames, then ticks the client, so a reply made in a host tick reaches the client in
            // the same round. Frames reaching the host carry client id 1 and those reaching the
            // client carry id 0; one sequence counter numbers both directions.
            while (!done() && watch.ElapsedMilliseconds < timeoutMs)
            {
                while (Channel.ToHost.Count > 0)
                {
                    var (type, payload) = Channel.ToHost.Dequeue();
                    Host.ProcessFrame(new ReceivedFrame(1, ++m_sequence, type, payload));
                }
                Host.Tick();
                while (Server.ToClient.Count > 0)
                {
                    var (type, payload) = Server.ToClient.Dequeue();
                    Client.ProcessFrame(new ReceivedFrame(0, ++m_sequence, type, payload));
                }
                Client.Tick();
                Thread.Sleep(5); // digests are computed on the pool's threads
            }
            // Done is checked once more after the loop, so a condition met in the final round
            // still counts.
            return done();
        }

        /// <summary>
        /// Compares the packed arrays of the shared chunk cell for cell.
        /// </summary>
        public bool InLine() => HostWorld.Cells[Key].AsSpan().SequenceEqual(ClientWorld.Cells[Key]);
    }

    [Fact]
    public void DifferingClientChunkIsBroughtBackInLine()
    {
        var pair = new Pair();
        // (5,20,9) lies far below the top cell at y 63.
        pair.ClientWorld.Set(pair.Key, 5, 20, 9, 0); // a hole below the surface the host does not have
        Assert.False(pair.InLine());

        pair.Join();

        Assert.True(pair.PumpUntil(pair.InLine));
    }

    [Fact]
    public void HostCellChangeReachesTheJoinedClient()
    {
        var pair = new Pair();
        pair.Join();
        // The broadcast is made only after the host reports a subscriber for the chunk.
        Assert.True(pair.PumpUntil(() => pair.Host.SubscriberCount(pair.Key) > 0));

        pair.HostWorld.Set(pair.Key, 3, 64, 4, 7); // the host places a block
        // The edit is rebuilt from the host's stored packed value at that cell, which is what
        // InLine compares against.
        pair.Host.BroadcastCellChange(pair.Key, CellEdit.FromPacked(3, 64, 4, pair.HostWorld.Get(pair.Key, 3, 64, 4)));

        Assert.True(pair.PumpUntil(pair.InLine));
    }

    [Fact]
    public void ClientOfAnotherBuildIsRefusedAndNotRepaired()
    {
        var pair = new Pair(clientBuild: "other-build");
        pair.ClientWorld.Set(pair.Key, 5, 20, 9, 0);
        string refusal = null;
        pair.Client.JoinRejected += (_, reason) => refusal = reason;

        pair.Join();

        // Waits until the client's JoinRejected event delivers a reason.
        Assert.True(pair.PumpUntil(() => refusal != null));
        // A further pump limited to one second must end with the chunks still different: the
        // refused client's hole is never repaired.
        Assert.False(pair.PumpUntil(pair.InLine, timeoutMs: 1000));
    }

    /// <summary>Grants every single-chunk load; the contents arrive only when a test says so.</summary>
    private sealed class SlowLoadWorld : ITerrainWorld
    {
        /// <summary>
        /// HasContents stays false for a key until a test adds it here.
        /// </summary>
        public readonly HashSet<ChunkKey> Loaded = new();
        public bool HasContents(ChunkKey key) => Loaded.Contains(key);
        public ChunkCellSource GetCellSource(ChunkKey key) => null;
        public void ApplyCells(ChunkKey key, IReadOnlyList<CellEdit> edits) { }
        public bool TryRequestSingleChunkLoad(ChunkKey key, out string reason) { reason = null; return true; }
        public void ReleaseSingleChunkLoad(ChunkKey key) { }
        public IEnumerable<ChunkKey> MemoryChunks => Loaded;
        public IEnumerable<ChunkKey> LoadedChunks => Loaded;
    }

    [Fact]
    public void LastOnDemandLoadRequestGetsItsBackoffBeforeTimingOut()
    {
        var world = new SlowLoadWorld();
        // Allows one attempt with a retry base of 1000. The request below is made at time 0 and
        // the ticks run at 20 and 500.
        var loads = new OnDemandChunkLoads(world, new OnDemandLoadOptions { MaxAttempts = 1, RetryBaseMs = 1000 });
        var key = new ChunkKey(2, 3);
        var served = new List<ChunkKey>();
        var timedOut = new List<ChunkKey>();
        Assert.True(loads.Request(key, "player", 0, out _)); // issues the one allowed request

        // At 20 the single attempt is already used, yet nothing is reported as timed out.
        loads.Tick(20, null, served, timedOut);
        Assert.Empty(timedOut);

        world.Loaded.Add(key);
        loads.Tick(500, k => true, served, timedOut);
        // Once the chunk has contents, the tick at 500 serves it, so the last attempt was still
        // waiting out its backoff rather than timed out.
        Assert.Equal(new[] { key }, served);
    }
}
