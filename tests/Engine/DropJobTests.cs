using System.Reflection;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class DropJobTests : IDisposable
{
    private readonly Project m_project = HostPeerWorld.Play();

    public void Dispose() => HostPeerWorld.Stop();

    /// <summary>A client's drop as the host runs it (the mod's engine, its avatar in the running world): the stack leaves the
    /// avatar's slot and is still lying there, published under the id the drop's result named, a second later.</summary>
    [Fact]
    public void ClientDropRunOnTheHostStaysInTheWorld()
    {
        PickableReplicaEngine engine = ((SuSubsystemPickables)m_project.FindSubsystem<SubsystemPickables>()!).Replica!;
        var spawner = (NetworkAvatarSpawner)typeof(PickableReplicaEngine).GetField("m_spawner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!;
        Assert.True(spawner.TryCreate(1, "bob", "bob", new NetworkPlayerRecord { Name = "bob", Position = new Vector3(25.5f, 67f, 0.5f), HasReceivedInitialItems = false }, true, out string reason), reason);
        spawner.TryGet(1, out PlayerData bob);
        IInventory inventory = bob.ComponentPlayer.ComponentMiner.Inventory;
        inventory.AddSlotItems(inventory.ActiveSlotIndex, 3, 5);
        ComponentBody body = bob.ComponentPlayer.ComponentBody;

        Assert.True(engine.TryDrop(1, new PickableDropRequestData(1, inventory.ActiveSlotIndex, 3, 5, body.Position, body.Matrix.Forward), out PickableDropOutcome drop, out reason), reason);
        HostPeerWorld.Frames(60);

        var states = new List<PickableStateData>();
        Assert.True(engine.TryCaptureHostPickables(states, out reason), reason);
        PickableStateData lying = Assert.Single(states);
        Assert.Equal((drop.PickableId, 3, 5), (lying.Id, lying.Value, lying.Count));
        Assert.Equal(0, inventory.GetSlotCount(inventory.ActiveSlotIndex));
    }
}
