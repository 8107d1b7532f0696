/*
 * Plays a client whose PlayerAvatarModule first learns the host's profile from the join-time
 * handshake and later receives an AvatarRoster after the host has renamed itself. The fake
 * handshake port names the host alice, and the downloaded-world port accepts any world. The first
 * tick seeds PlayerKey.Host from the handshake. The roster that follows names the host Alicia, and
 * after one more tick the known profile must carry the new name rather than the handshake's. The
 * finally block detaches the module and closes the engine world whatever happens.
 */
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using SuAPI;
using TemplatesDatabase;
using Tests.Engine;
using Xunit;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;
using PlayerPlacement = LanriZo.Players.PlayerPlacement;

namespace Tests.Modules;

/// <summary>A client's view of the host's player: the host renames itself in a running room.</summary>
[Collection("Host")]
public sealed class HostRenameTests
{
    /// <summary>
    /// Treats every directory as a downloaded world with session s at base sequence 0; cleanup
    /// always succeeds.
    /// </summary>
    private sealed class DownloadedWorlds : IDownloadedWorldPort
    {
        public bool TryCleanup(out string note) { note = null!; return true; }
        public bool IsDownloadedWorld(string worldDirectory) => true;
        public bool TryGetWorldSession(string worldDirectory, out string sessionId, out long baseSequence) { sessionId = "s"; baseSequence = 0; return true; }
        public void ForgetWorldSession(string worldDirectory) { }
    }

    /// <summary>The join-time HelloAck: the host's profile as it was then.</summary>
    private sealed class Handshake : IPlayerProfileHandshakePort
    {
        /// <summary>
        /// Created once per instance, so every read returns the same alice profile.
        /// </summary>
        public PlayerProfileSnapshot HostProfile { get; } = Profile("alice");
        /// <summary>
        /// Every other member reports nothing assigned or required, and reconnect and hello
        /// requests fail.
        /// </summary>
        public PlayerProfileSnapshot AssignedProfile => null!;
        public bool ProfileRequired => false;
        public string ProfileRequiredReason => "";
        public bool AssignedSkinAssetPresent => false;
        public bool HasAssignedPlacement => false;
        public PlayerPlacement AssignedPosition => default!;
        public PlayerPlacement AssignedSpawnPosition => default!;
        public bool HasAssignedState => false;
        public bool AssignedIsFlying => false;
        public bool AssignedIsCrouching => false;
        public bool ReconnectClient(string reason) => false;
        public bool SendProfileHello() => false;
    }

    /// <summary>
    /// Male with the Male skin and empty clothes; only the name differs between the handshake and
    /// the roster.
    /// </summary>
    private static PlayerProfileSnapshot Profile(string name) => new()
    {
        Name = name,
        Appearance = new PlayerAppearance { Sex = PlayerSex.Male, SkinName = "Male", Clothes = PlayerAppearance.CreateEmptyClothes() }
    };

    [Fact]
    public void HostsLaterRenameIsNotOverwrittenByTheJoinTimeProfile()
    {
        var diagnostics = new EngineTestWorld.Diagnostics();
        // A client transport that knows its own id as 1.
        var net = new FakeNet { Hosting = false, LocalClientId = 1 };
        // Both ports are added before Attach, so they are present whenever the module looks them
        // up.
        net.Ports[typeof(IDownloadedWorldPort)] = new DownloadedWorlds();
        net.Ports[typeof(IPlayerProfileHandshakePort)] = new Handshake();
        var gameInfo = new SubsystemGameInfo();
        EngineTestWorld.Open(gameInfo);
        // Gives the game info a world directory through reflection; the downloaded-world fake
        // accepts any directory.
        typeof(SubsystemGameInfo).GetProperty(nameof(SubsystemGameInfo.DirectoryName))!.SetValue(gameInfo, "data:/Worlds/World");
        var module = new PlayerAvatarModule(new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test"), new LanriZoPlayersXml("test", diagnostics));
        try
        {
            module.Attach(net);
            // After this first tick the host's profile must be known from the handshake.
            module.Tick(new ModuleTickContext(1, 1.0, 0.016f, false, true));
            Assert.True(module.TryGetKnownProfile(PlayerKey.Host, out PlayerProfileSnapshot seeded));
            Assert.Equal("alice", seeded.Name);

            var roster = new LanriZo.Protocol.AvatarRoster();
            // The roster entry is encoded for PlayerKey.Host with the transport's host identity.
            roster.Avatars.Add(PlayerProfileCodec.ToMessage(PlayerKey.Host, net.HostIdentity, Profile("Alicia"), true, true));
            net.Receive(0, MessageType.AvatarRoster, roster);            // the host's broadcast after its rename
            // A later tick, which must not restore the handshake's alice over the roster's name.
            module.Tick(new ModuleTickContext(2, 2.0, 0.016f, false, true));

            Assert.True(module.TryGetKnownProfile(PlayerKey.Host, out PlayerProfileSnapshot renamed));
            Assert.Equal("Alicia", renamed.Name);
        }
        finally
        {
            module.Detach(ModuleDetachReason.HostShutdown);
            EngineTestWorld.Close();
        }
    }
}
