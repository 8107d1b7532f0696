/*
 * Checks that the host side of CampfireReplicaPresentation reports a campfire going out exactly
 * once. It opens a bare world with terrain and the campfire behaviour and places one campfire
 * block. Over two frames it pushes the cell into the behaviour's private fuel queue, then runs the
 * behaviour's update between BeginHostUpdate and EndHostUpdate and pumps the presentation. Its
 * events are gathered from HostCampfireExtinguished.
 */
using System.Reflection;
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Net;
using Xunit;

namespace Tests.Engine;

/// <summary>
/// Tests in the "Host" collection run one after another, because EngineTestWorld.Open sets the
/// static GameManager.Project that they all read.
/// </summary>
[Collection("Host")]
public class CampfireReplicaPresentationTests : IDisposable
{
    private const int Campfire = CampfirePresentationPolicy.CampfireBlockIndex;

    /// <summary>
    /// Clears GameManager.Project so the next test in the collection starts with no open world.
    /// </summary>
    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void HostRaisesOneEventWhenItsUpdatePutsACampfireOut()
    {
        var terrain = new SubsystemTerrain();
        var campfires = new SubsystemCampfireBlockBehavior();
        EngineTestWorld.Open(new SubsystemGameInfo(), terrain, campfires);
        terrain.Terrain.AllocateChunk(0, 0);
        // A campfire with light 0 and data 1 at (3,64,3), inside the chunk allocated just above.
        terrain.Terrain.SetCellValueFast(3, 64, 3, Game.Terrain.MakeBlockValue(Campfire, 0, 1));
        var presentation = new CampfireReplicaPresentation();
        var events = new List<CampfireExtinguishData>();
        presentation.HostCampfireExtinguished += events.Add;

        // The cell is queued again on the second frame, yet the test expects a single event over
        // both frames, so a repeat for the same fire must not be raised.
        for (int frame = 0; frame < 2; frame++)
        {
            // The engine's own queue of campfires whose fuel goes down this update.
            var queue = (Dictionary<Point3, bool>)typeof(SubsystemCampfireBlockBehavior)
                .GetField("m_toReduce", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(campfires)!;
            queue[new Point3(3, 64, 3)] = true;
            // Begin and End bracket only the engine's update, and Pump runs after End, before the
            // next frame queues the cell again.
            presentation.BeginHostUpdate(campfires);
            campfires.Update(0.1f);
            presentation.EndHostUpdate();
            presentation.Pump();
        }

        CampfireExtinguishData data = Assert.Single(events);
        Assert.Equal(new Point3(3, 64, 3), data.Cell);
        // Only a non-zero event id counts as a real event; its exact value is not checked.
        Assert.NotEqual(0u, data.EventId);
        Assert.False(presentation.IsClientReplica);
    }
}
