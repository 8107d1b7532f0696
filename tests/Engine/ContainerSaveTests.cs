/*
 * Checks that a chest the host creates for a client's use keeps its items across leaving the world
 * and opening it again. The test uses the running host world and builds the avatar spawner,
 * component extensions and ContainerReplicaEngine. It spawns client 1's avatar, places a chest
 * with a console command and has the client interact with it, so the host makes the chest's block
 * entity. It then fills slot 0, goes to the menu and plays again.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class ContainerSaveTests : IDisposable
{
    /// <summary>
    /// This is the project before the reload; after "menu" and "play" the test reads
    /// GameManager.Project instead.
    /// </summary>
    private readonly Project m_project = HostPeerWorld.Play();

    public void Dispose() => HostPeerWorld.Stop();

    /// <summary>A chest the host made for a client's use keeps its items when the host leaves its world and opens it again.</summary>
    [Fact]
    public void ChestItemsSurviveSaveAndReopen()
    {
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        var components = new MultiplayerComponentExtensions(spawner, new ModParentField(), () => true, _ => { }, _ => { });
        var engine = new ContainerReplicaEngine(spawner, new ModParentField(), new ModParentMethod(), diagnostics, "test", new InteractionReachGate(InteractionReachGate.DefaultServerMaxMeters), components);
        // The engine is pumped once before any use request is sent.
        engine.Pump();
        // The avatar stands at (23.5, 67, 1.5), one and a half cells short of the chest's cell
        // (23,67,3) along z.
        Assert.True(spawner.TryCreate(1, "bob", "bob", new NetworkPlayerRecord { Name = "bob", Position = new Vector3(23.5f, 67f, 1.5f), HasReceivedInitialItems = false }, true, out string reason), reason);
        Program.Execute("place 23 67 3 " + ChestBlock.Index);
        // Client 1 interacts with face 4 of the chest cell. The eye point is above the avatar's
        // position and the view direction points along +z and downward toward the chest.
        var use = new BlockUseRequestData(1, 23, 67, 3, 4, ChestBlock.Index, (int)LanriZo.Protocol.BlockUseAction.Interact, 23.5f, 68.6f, 1.5f, 0f, -0.5f, 1f, true, 5f);
        Assert.True(engine.TryExecuteUse(1, in use, out _, out reason), reason);
        // Puts 7 items of value 4 into slot 0 of the chest the interaction created; the final
        // assertion expects exactly this pair.
        m_project.FindSubsystem<SubsystemBlockEntities>()!.GetBlockEntity(23, 67, 3).Entity.FindComponent<ComponentChest>(true).AddSlotItems(0, 4, 7);

        Program.Execute("menu");
        Program.Execute("play");

        // GameManager.Project is read here because the world was closed and opened again by the
        // two commands above.
        ComponentChest chest = GameManager.Project.FindSubsystem<SubsystemBlockEntities>()!.GetBlockEntity(23, 67, 3).Entity.FindComponent<ComponentChest>(true);
        Assert.Equal((4, 7), (chest.GetSlotValue(0), chest.GetSlotCount(0)));
    }
}
