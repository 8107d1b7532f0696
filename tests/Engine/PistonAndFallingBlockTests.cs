using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class PistonAndFallingBlockTests : IDisposable
{
    private readonly Project m_project = HostPeerWorld.Play();
    private readonly List<PistonMoveData> m_starts = new();

    public PistonAndFallingBlockTests()
    {
        var piston = (SuSubsystemPistonBlockBehavior)m_project.FindSubsystem<SubsystemPistonBlockBehavior>()!;
        piston.Replica.HostPistonMoveStarted += m => m_starts.Add(m);
    }

    public void Dispose() => HostPeerWorld.Stop();

    private int Cell(int x, int y, int z) => m_project.FindSubsystem<SubsystemTerrain>()!.Terrain.GetCellValue(x, y, z);

    /// <summary>A switch turned on pushes the piston's block a cell on, and off pulls the head back; the host reports
    /// each move as one that passes the piston codec's checks.</summary>
    [Fact]
    public void SwitchExtendsAndRetractsThePistonInMovesTheCodecAccepts()
    {
        int piston = Game.Terrain.MakeBlockValue(PistonBlock.Index, 0, 1 << 3);
        Program.Execute("walk 25.5 67 0.5");
        Program.Execute("place 27 70 3 " + piston);
        Program.Execute("place 27 70 2 " + SwitchBlock.Index);
        Program.Execute("place 28 70 3 3");
        HostPeerWorld.Frames(5);

        Program.Execute("interact 27 70 2");
        Assert.True(HostPeerWorld.Frames(120, () => Cell(29, 70, 3) == 3));
        Assert.Equal(PistonHeadBlock.Index, Game.Terrain.ExtractContents(Cell(28, 70, 3)));
        Program.Execute("interact 27 70 2");
        Assert.True(HostPeerWorld.Frames(120, () => Cell(28, 70, 3) == 0 && m_starts.Count == 2));

        Assert.Equal(piston, Cell(27, 70, 3));
        Assert.All(m_starts, m => Assert.True(PistonMoveCodec.TryValidateMove(in m, out string reason), reason));
        Assert.Equal(new[] { 28f, 26f }, m_starts.Select(m => m.Target.X));
    }

    /// <summary>Sand whose support is dug falls as a column and lands on the ground; the host reports the fall as a
    /// collapsing move that passes the codec's checks.</summary>
    [Fact]
    public void SandWithoutSupportFallsInAMoveTheCodecAccepts()
    {
        Program.Execute("place 24 72 3 3");
        Program.Execute("place 24 73 3 " + SandBlock.Index);
        Program.Execute("place 24 74 3 " + SandBlock.Index);
        HostPeerWorld.Frames(5);

        Program.Execute("dig 24 72 3");
        Assert.True(HostPeerWorld.Frames(180, () => Cell(24, 68, 3) == SandBlock.Index));

        Assert.Equal(new[] { SandBlock.Index, SandBlock.Index, 0 }, new[] { Cell(24, 67, 3), Cell(24, 68, 3), Cell(24, 69, 3) });
        PistonMoveData fall = Assert.Single(m_starts);
        Assert.Equal(MovingBlockKind.Collapsing, fall.Kind);
        Assert.True(PistonMoveCodec.TryValidateMove(in fall, out string reason), reason);
    }
}
