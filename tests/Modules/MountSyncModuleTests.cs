/*
 * Runs MountSyncModule between two peers, each with its own world, FakeNet transport and mount
 * engine, and checks that mount requests and mount states cross between them. Peer bundles one
 * side, and MakePeer builds it, registering the GUI extensions on that peer's own event bus.
 * Because GameManager.Project is process-wide, each peer points it at its own project before
 * acting. Messages cross by parsing what one FakeNet recorded and passing the result to the other
 * peer's Receive. The Host collection keeps these tests from running in parallel with others in
 * that collection.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Creatures;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Protocol;
using LanriZo.Protocol.Mount;
using SuAPI;
using TemplatesDatabase;
using Tests.Engine;
using Xunit;

namespace Tests.Modules;

[Collection("Host")]
public class MountSyncModuleTests : IDisposable
{
    /// <summary>
    /// One field-access helper shared by both peers' spawner and engine and by the test's own
    /// writes into private fields.
    /// </summary>
    private readonly ModParentField m_fields = new();
    /// <summary>
    /// Each peer's component extensions are added here and disposed in Dispose, which then closes
    /// the engine test world.
    /// </summary>
    private readonly List<IDisposable> m_disposables = new();

    public MountSyncModuleTests()
    {
        // The templates must be registered before AddPlayer and AddHorse can create entities by
        // template name.
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
        DatabaseManager.RegisterEntityTemplate("Horse", GameManager.CreatureComponentTypes.ToArray());
    }

    public void Dispose()
    {
        foreach (IDisposable disposable in m_disposables) disposable.Dispose();
        EngineTestWorld.Close();
    }

    /// <summary>One peer's world, transport, mount engine and module (the GUI extensions registered on its own bus).</summary>
    private sealed class Peer
    {
        public Project Project = null!;
        public FakeNet Net = null!;
        public ModEventBus Bus = new();
        public CreatureWorldAdapter Creatures = new();
        public MultiplayerComponentExtensions Components = null!;
        public MountReplicaEngine Engine = null!;
        public MountSyncModule Module = null!;

        /// <summary>
        /// Sets GameManager.Project through reflection so engine code that reads the global project
        /// sees this peer's world; the helpers that touch the world call it first.
        /// </summary>
        public void MakeCurrent() => typeof(GameManager).GetProperty(nameof(GameManager.Project))!.SetValue(null, Project);

        public void Tick()
        {
            MakeCurrent();
            // The Hosting flag of the peer's transport tells the module which role to tick in.
            Module.Tick(new ModuleTickContext(0, 1.0, 0.02f, Net.Hosting, true));
        }

        public ComponentPlayer AddPlayer(Vector3 position)
        {
            MakeCurrent();
            // The player data is added to SubsystemPlayers before the entity is created, and its
            // index goes into the entity's values so the new player is tied to that data.
            var data = new PlayerData(Project);
            Project.FindSubsystem<SubsystemPlayers>(true).AddPlayerData(data);
            var values = new ValuesDictionary { { "Player", new ValuesDictionary { { "PlayerIndex", data.PlayerIndex } } } };
            Entity entity = DatabaseManager.CreateEntity(Project, data.GetEntityTemplateName(), values, true);
            entity.FindComponent<ComponentBody>(true).Position = position;
            Project.AddEntity(entity);
            return entity.FindComponent<ComponentPlayer>(true);
        }

        public Entity AddHorse(Vector3 position)
        {
            // Unlike the other helpers, this one does not call MakeCurrent; each test calls it
            // right after AddPlayer on the same peer, which already did.
            Entity entity = DatabaseManager.CreateEntity(Project, "Horse", true);
            entity.FindComponent<ComponentBody>(true).Position = position;
            Project.AddEntity(entity);
            return entity;
        }

        /// <summary>A replica of the host's creature with that key.</summary>
        public Entity AddReplica(int key, Vector3 position)
        {
            MakeCurrent();
            // A tick is begun on the adapter before the replica is created, and both steps must
            // succeed for the test to go on.
            Assert.True(Creatures.BeginTick(false, true, 0, out _));
            Assert.True(Creatures.TryCreateReplica(new CreatureStateRecord { Key = key, TemplateName = "Horse", Position = position, Health = 1f }, out string reason), reason);
            return Creatures.GetReplicaEntity(key);
        }
    }

    private Peer MakePeer(bool hosting)
    {
        var diagnostics = new EngineTestWorld.Diagnostics();
        // Each peer opens a fresh test world holding only the game-info and players subsystems.
        var peer = new Peer { Project = EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemPlayers()), Net = new FakeNet { Hosting = hosting } };
        var spawner = new NetworkAvatarSpawner(m_fields, new ModParentMethod(), diagnostics, "test");
        peer.Components = new MultiplayerComponentExtensions(spawner, m_fields, () => true, _ => { }, _ => { });
        peer.Components.Register(peer.Bus);
        m_disposables.Add(peer.Components);
        peer.Engine = new MountReplicaEngine(m_fields, peer.Creatures, diagnostics, "test", peer.Components);
        peer.Module = new MountSyncModule(peer.Engine);
        peer.Module.Attach(peer.Net);
        return peer;
    }

    [Fact]
    public void ClientMountButtonBecomesARequestAndTheHostMountsTheNamedCreature()
    {
        Peer host = MakePeer(true);
        ComponentPlayer avatar = host.AddPlayer(new Vector3(0f, 64f, 0f));
        Entity nearest = host.AddHorse(new Vector3(0.5f, 64f, 0f));
        Entity named = host.AddHorse(new Vector3(2f, 64f, 0f));
        // Only transport id 1 resolves to the host's avatar, so a request from client 1 mounts
        // that player.
        host.Engine.AvatarRiderResolver = id => id == 1 ? avatar : null!;
        // Keys 6 and 7 name the two horses, and the nearer one gets 6, so the test can tell
        // whether the host mounts by key or by distance.
        host.Engine.HostKeyResolver = entity => entity == nearest ? 6 : entity == named ? 7 : 0;
        host.Tick();

        Peer client = MakePeer(false);
        ComponentPlayer player = client.AddPlayer(new Vector3(0f, 64f, 0f));
        // The client holds only a replica with key 7, placed where the named horse stands on the
        // host.
        client.AddReplica(7, new Vector3(2f, 64f, 0f));
        client.Tick();
        // Writes the private player input so the next GUI update sees the mount toggle pressed.
        m_fields.ModifyParentField(player.ComponentInput, "m_playerInput", new PlayerInput { ToggleMount = true }, typeof(ComponentInput));
        // Running the GUI update through the bus fires the registered extensions, which turn the
        // toggle into a request.
        client.Bus.UpdateHost(player.ComponentGui, 0.02f, player.ComponentGui.Update);

        // The client does not mount locally; it only sends the request.
        Assert.Null(player.ComponentRider.Mount);
        var sent = Assert.Single(client.Net.Sent, s => s.Type == MessageType.MountRequest);
        MountRequest request = MountRequest.Parser.ParseFrom(sent.Payload);
        Assert.True(request.Mount);
        Assert.Equal(7, request.MountKey);

        host.MakeCurrent();
        host.Net.Receive(1, MessageType.MountRequest, request);
        // The host mounts the horse with key 7 even though the one with key 6 is closer to the
        // avatar.
        Assert.Same(named, avatar.ComponentRider.Mount?.Entity);
        MountState state = MountState.Parser.ParseFrom(Assert.Single(host.Net.Broadcasts, b => b.Type == MessageType.MountState).Payload);
        Assert.Equal(1, state.RiderClientId);
        Assert.Equal(7, state.MountKey);
    }

    [Fact]
    public void HostPlayerMountingIsBroadcastAndTheClientSeesItsAvatarRide()
    {
        Peer host = MakePeer(true);
        ComponentPlayer hostPlayer = host.AddPlayer(new Vector3(0f, 64f, 0f));
        Entity horse = host.AddHorse(new Vector3(1f, 64f, 0f));
        host.Engine.HostKeyResolver = entity => entity == horse ? 7 : 0;
        // The host's rider starts mounting directly; the test then ticks twice and still expects a
        // single MountState broadcast.
        hostPlayer.ComponentRider.StartMounting(horse.FindComponent<ComponentMount>(true));
        host.Tick();
        host.Tick();

        MountState state = MountState.Parser.ParseFrom(Assert.Single(host.Net.Broadcasts, b => b.Type == MessageType.MountState).Payload);
        // Rider id 0 is the host's own player.
        Assert.Equal(0, state.RiderClientId);
        Assert.Equal(7, state.MountKey);

        Peer client = MakePeer(false);
        ComponentPlayer hostAvatar = client.AddPlayer(new Vector3(0f, 64f, 0f));
        Entity replica = client.AddReplica(7, new Vector3(1f, 64f, 0f));
        // On the client, id 0 resolves to the avatar built for the host.
        client.Engine.AvatarRiderResolver = id => id == 0 ? hostAvatar : null!;
        client.Net.Receive(0, MessageType.MountState, state);
        Assert.Same(replica, hostAvatar.ComponentRider.Mount?.Entity);
    }

    /// <summary>A client gets another client's mounting before it has built that client's avatar: its own player does not
    /// mount for it; its own mounting (its transport id) still mounts its player.</summary>
    [Fact]
    public void AnotherClientsMountingBeforeItsAvatarDoesNotMountTheLocalPlayer()
    {
        Peer client = MakePeer(false);
        client.Net.LocalClientId = 1;
        ComponentPlayer player = client.AddPlayer(new Vector3(0f, 64f, 0f));
        Entity replica = client.AddReplica(7, new Vector3(1f, 64f, 0f));
        // No avatar resolves for any id, so only IsLocalRider can route a state to the local
        // player.
        client.Engine.AvatarRiderResolver = _ => null!;
        client.Engine.IsLocalRider = id => id == client.Net.LocalClientId;

        // The only difference from the next message is that the first and third arguments are
        // swapped; this one must not mount the local player, whose id is 1.
        client.Net.Receive(0, MessageType.MountState, MountState.Parser.ParseFrom(LanriZo.Net.MountNetCodec.EncodeState(
            new LanriZo.Net.MountStateData(2, 1, 1, 1, 7, new Vector3(1f, 64f, 0f), Quaternion.Identity))));
        Assert.Null(player.ComponentRider.Mount);

        // Here the first argument is 1, this peer's transport id, so the local player mounts the
        // replica with key 7.
        client.Net.Receive(0, MessageType.MountState, MountState.Parser.ParseFrom(LanriZo.Net.MountNetCodec.EncodeState(
            new LanriZo.Net.MountStateData(1, 1, 2, 1, 7, new Vector3(1f, 64f, 0f), Quaternion.Identity))));
        Assert.Same(replica, player.ComponentRider.Mount?.Entity);
    }

}
