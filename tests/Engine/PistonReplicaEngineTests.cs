/*
 * Tests PistonReplicaEngine as a client replica. A move started by the host is presented as a
 * moving-block set with id "PistonReplica". An authoritative cell landing in the move's path
 * cancels the set. Only an end carrying the live start's number removes the set, and a start whose
 * cell holds no piston is skipped.
 */
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Terrain;
using SuAPI;
using Xunit;
using CellEdit = LanriZo.Terrain.CellEdit;

namespace Tests.Engine;

[Collection("Host")]
public class PistonReplicaEngineTests : IDisposable
{
    private readonly SubsystemTerrain m_terrain = new();
    private readonly SubsystemMovingBlocks m_moving = new();
    private readonly SubsystemAudio m_audio = new();
    private readonly PistonReplicaEngine m_engine;
    private readonly List<string> m_aborted = new();

    public PistonReplicaEngineTests()
    {
        EngineTestWorld.Open(new SubsystemGameInfo(), m_terrain, m_moving, m_audio, new SubsystemSky());
        // The chunk at (0,0) is allocated and marked valid, so cells in it can be set and read.
        m_terrain.Terrain.AllocateChunk(0, 0).State = TerrainChunkState.Valid;
        // A piston at (4,64,4) pushing +X (face 1).
        m_terrain.Terrain.SetCellValueFast(4, 64, 4, Game.Terrain.MakeBlockValue(PistonBlock.Index, 0, 1 << 3));
        // The audio subsystem's private listener list is reached by field name and given one
        // position.
        new ModParentField().GetParentField<List<Vector3>>(m_audio, "m_listenerPositions").Add(new Vector3(4f, 65f, 10f));
        m_engine = new PistonReplicaEngine(new TerrainBridge { ClientReplica = true });
        // Each client abort's reason is recorded, so the tests can compare the reasons.
        m_engine.ClientMoveAborted += (kind, cell, reason) => m_aborted.Add(reason);
    }

    public void Dispose() => EngineTestWorld.Close();

    /// <summary>
    /// Move(x) is a start from the piston cell (x,64,4) that moves one block, value 3, from
    /// (5,64,4) to (6,64,4).
    /// </summary>
    private static PistonMoveData Move(int x) => new PistonMoveData(
        x, 64, 4, Game.Terrain.MakeBlockValue(PistonBlock.Index, 0, 1 << 3), 0, 1,
        new Vector3(5f, 64f, 4f), new Vector3(6f, 64f, 4f), 2f, 0f, 0f, Vector2.Zero,
        new[] { new PistonBlockData(Point3.Zero, 3) });

    [Fact]
    public void HostStartIsShownAsAPresentationSetThatALandedCellInItsPathCancels()
    {
        // The start is presented under number 7 and becomes the set "PistonReplica".
        Assert.Equal(PistonPresentOutcome.Presented, m_engine.Present(7, Move(4), out _));
        IMovingBlockSet set = Assert.Single(m_moving.MovingBlockSets);
        Assert.Equal("PistonReplica", set.Id);

        // An authoritative edit writes 3 into (6,64,4), the move's target. This removes the set
        // and records the abort reason "authoritative-landing-3".
        m_engine.OnAuthoritativeCellsApplied(new ChunkKey(0, 0), new[] { new CellEdit(6, 64, 4, 3, 0) });

        Assert.Empty(m_moving.MovingBlockSets);
        Assert.Equal(new[] { "authoritative-landing-3" }, m_aborted);
    }

    [Fact]
    public void OnlyTheEndOfTheLiveStartRemovesTheSet()
    {
        m_engine.Present(7, Move(4), out _);

        // An end numbered 6 does not match the live start 7. The out flag is false and the set
        // remains.
        Assert.True(m_engine.Cancel(new PistonMoveEndData(4, 64, 4, true, "target", 6), out bool stale, out _));
        Assert.False(stale);
        Assert.Single(m_moving.MovingBlockSets);

        // The end numbered 7 matches the live start. The out flag is true and the set is removed.
        Assert.True(m_engine.Cancel(new PistonMoveEndData(4, 64, 4, true, "target", 7), out bool found, out _));
        Assert.True(found);
        Assert.Empty(m_moving.MovingBlockSets);
    }

    [Fact]
    public void StartOnACellThatIsNoPistonHereIsSkipped()
    {
        // Cell (8,64,4) holds no piston, so the start is skipped as a cell mismatch and no set is
        // created.
        Assert.Equal(PistonPresentOutcome.SkippedCellMismatch, m_engine.Present(7, Move(8), out _));
        Assert.Empty(m_moving.MovingBlockSets);
    }
}
