/*
 * Drives a host and a client CreatureSpawnModule through two projects in the test world, relaying
 * the host's CreatureState frames into the client's fake transport by hand. The nested Replicate
 * helper makes the host project current and ticks the host once. It then hands over the creature
 * frames, ticks the client for one simulated second and returns the client's entities. Calls at 1,
 * 3, 5 and 7 seconds check that a horse appears on the client, follows a move, shares its health
 * after an injury and is gone after removal. GameManager.Project is static, so each module is
 * ticked only after its own project has been made current.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Creatures;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Protocol;
using LanriZo.Protocol.Creature;
using TemplatesDatabase;
using Tests.Engine;
using Xunit;

namespace Tests.Modules;

/// <summary>
/// Shares the "Host" xUnit collection with the other tests that touch static game state, so these
/// tests never run in parallel with each other.
/// </summary>
[Collection("Host")]
public class CreatureSpawnModuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so
    /// EngineTestWorld.Close runs even when an assertion fails.
    /// </summary>
    public void Dispose() => EngineTestWorld.Close();

    /// <summary>Client 1's avatar stands at Position.</summary>
    private sealed class Regions : ICreatureRegionSource
    {
        public Vector3 Position;
        /// <summary>
        /// Only client id 1 is listed.
        /// </summary>
        public IReadOnlyList<int> ClientIds => new[] { 1 };
        /// <summary>
        /// Succeeds for any client id and reports Position: at x 12, two units from the host horse
        /// at x 10.
        /// </summary>
        public bool TryGetClientPosition(int clientId, out Vector3 position, out string reason)
        {
            position = Position;
            reason = null!;
            return true;
        }
    }

    /// <summary>
    /// Writes the static GameManager.Project through reflection, so code that reads the current
    /// project sees the host or the client as the test chooses.
    /// </summary>
    private static void MakeCurrent(Project project) => typeof(GameManager).GetProperty(nameof(GameManager.Project))!.SetValue(null, project);

    [Fact]
    public void HostCreatureReachesTheClientMovesThereAndGoesWhenItDies()
    {
        // The Horse template is built from the creature component types; the test later finds
        // ComponentBody and ComponentHealth on entities made from it.
        DatabaseManager.RegisterEntityTemplate("Horse", GameManager.CreatureComponentTypes.ToArray());
        Project client = EngineTestWorld.Open(new SubsystemGameInfo());
        Project host = EngineTestWorld.Open(new SubsystemGameInfo());
        Entity horse = DatabaseManager.CreateEntity(host, "Horse", true);
        ComponentBody body = horse.FindComponent<ComponentBody>(true);
        // x 10 against the client's x 12 set for the region source below.
        body.Position = new Vector3(10f, 64f, 10f);
        host.AddEntity(horse);

        var hostNet = new FakeNet();
        // Hosting false makes IsHosting report a client on this transport.
        var clientNet = new FakeNet { Hosting = false };
        var hostModule = new CreatureSpawnModule(new CreatureWorldAdapter(), new Regions { Position = new Vector3(12f, 64f, 10f) });
        // The client module gets no region source.
        var clientModule = new CreatureSpawnModule(new CreatureWorldAdapter(), null!);
        hostModule.Attach(hostNet);
        clientModule.Attach(clientNet);

        // One host pump, its creature frames handed to the client, and client frames until the time given.
        List<Entity> Replicate(double now)
        {
            MakeCurrent(host);
            hostModule.Tick(new ModuleTickContext(0, now, 0.02f, true, true));
            MakeCurrent(client);
            // Only CreatureState frames are relayed; each payload is parsed back into a message
            // because FakeNet.Receive serializes the message it is given.
            foreach (var sent in hostNet.Sent.Where(s => s.Type == MessageType.CreatureState))
                clientNet.Receive(0, sent.Type, CreatureState.Parser.ParseFrom(sent.Payload));
            // Clearing the host's send log keeps the next Replicate from relaying the same frames
            // twice.
            hostNet.Sent.Clear();
            // Client ticks 0.02 s apart, from now to just under now + 1, give the client module
            // about fifty ticks to act on what arrived.
            for (double t = now; t < now + 1.0; t += 0.02) clientModule.Tick(new ModuleTickContext(0, t, 0.02f, false, true));
            return client.Entities.ToList();
        }

        MakeCurrent(client);
        // One client tick at 0.5 s, before the host has ticked at all.
        clientModule.Tick(new ModuleTickContext(0, 0.5, 0.02f, false, true));
        // The host ticks for the first time at 1 s; exactly one replica must exist on the client
        // afterwards.
        Entity replica = Assert.Single(Replicate(1.0));
        // The replica must come from the same Horse template as the host's entity.
        Assert.Equal("Horse", replica.ValuesDictionary.DatabaseObject.Name);
        // Compared to one decimal place against the host's x of 10.
        Assert.Equal(10f, replica.FindComponent<ComponentBody>(true).Position.X, 1);

        body.Position = new Vector3(11f, 64f, 10f);
        // Assert.Same requires the existing replica to be updated in place rather than replaced by
        // a new entity.
        Assert.Same(replica, Assert.Single(Replicate(3.0)));
        Assert.Equal(11f, replica.FindComponent<ComponentBody>(true).Position.X, 1);

        // After this injury the test expects the replica's health to read 0 once the next frames
        // arrive.
        horse.FindComponent<ComponentHealth>(true).Injure(1f, null!, false, "test");
        Replicate(5.0);
        Assert.Equal(0f, replica.FindComponent<ComponentHealth>(true).Health);

        // Removing the horse from the host project must leave the client with no entities.
        host.RemoveEntity(horse, true);
        Assert.Empty(Replicate(7.0));
    }
}
