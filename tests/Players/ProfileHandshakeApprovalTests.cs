using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Terrain;
using Xunit;

namespace Tests.Players;

/// <summary>The host's join approval: the approval kept for the profile handshake is used up on its own connection, so
/// the player's next connection goes back through the decider.</summary>
public sealed class ProfileHandshakeApprovalTests
{
    private sealed class EmptyWorld : ITerrainWorld
    {
        public bool HasContents(ChunkKey key) => false;
        public ChunkCellSource GetCellSource(ChunkKey key) => null!;
        public void ApplyCells(ChunkKey key, IReadOnlyList<CellEdit> edits) { }
        public bool TryRequestSingleChunkLoad(ChunkKey key, out string reason) { reason = "none"; return false; }
        public void ReleaseSingleChunkLoad(ChunkKey key) { }
        public IEnumerable<ChunkKey> MemoryChunks => Array.Empty<ChunkKey>();
        public IEnumerable<ChunkKey> LoadedChunks => Array.Empty<ChunkKey>();
    }

    private sealed class SilentServer : TcpTerrainServer
    {
        public SilentServer() : base(256) { }
        public override bool TrySend(int clientId, MessageType type, byte[] payload) => true;
        public override ChannelState StateOf(int clientId) => ChannelState.Connected;
        public override void SetPeerIdentity(int clientId, ClientKind kind, string name) { }
    }

    /// <summary>The host's dialog: each request is recorded and answered by the test.</summary>
    private sealed class Decider : IJoinApprovalDecider
    {
        public readonly List<Action<bool, string>> Requests = new();
        public bool AutoApprove => false;
        public void RequestDecision(int clientId, string name, string identity, Action<bool, string> decided) => Requests.Add(decided);
    }

    /// <summary>The first hello has no character yet; every later one has.</summary>
    private sealed class Gate : IHelloProfileGate
    {
        private int m_calls;
        public HelloProfileDecision AcceptHello(int clientId, string identity, string name, PlayerProfileSnapshot claimedProfile, bool rejoin)
            => new HelloProfileDecision { ProfileRequired = m_calls++ == 0, Reason = "create a character" };
        public bool TryGetHostProfile(out PlayerProfileSnapshot profile, out string reason) { profile = null!; reason = "none"; return false; }
    }

    [Fact]
    public void ProfileHandshakeApprovalIsUsedUpOnTheConnectionThatCreatedTheCharacter()
    {
        var host = new TerrainSyncHost(new EmptyWorld(), new SilentServer(), new TerrainSyncOptions(), attachToChannel: false)
        {
            MultiplayerModVersion = "2.3.0",
            MultiplayerProtocolVersion = 1u,
            MultiplayerProtocolHash = MultiplayerModCompatibility.ProtocolHash,
            MultiplayerBuildFingerprint = MultiplayerModCompatibility.BuildFingerprint,
        };
        var decider = new Decider();
        host.JoinApproval = decider;
        host.ProfileGate = new Gate();
        long sequence = 0;
        void Hello(int clientId) => host.ProcessFrame(new ReceivedFrame(clientId, ++sequence, MessageType.Hello, new Hello
        {
            Name = "Bob",
            Identity = "bob-id",
            MultiplayerModVersion = "2.3.0",
            MultiplayerProtocolVersion = 1u,
            MultiplayerProtocolHash = MultiplayerModCompatibility.ProtocolHash,
            MultiplayerBuildFingerprint = MultiplayerModCompatibility.BuildFingerprint,
        }.ToByteArray()));

        Hello(1);                        // first join: the host is asked and allows; a character must be made first
        Assert.Single(decider.Requests);
        decider.Requests[0](true, "allow");
        Hello(1);                        // the re-hello after the character is created, on the same connection

        Hello(2);                        // the player comes back on a new connection
        Assert.Equal(2, decider.Requests.Count);
    }
}
