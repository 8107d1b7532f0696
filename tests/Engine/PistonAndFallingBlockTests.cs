using System.Net;
using System.Net.Sockets;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Plug;
using Xunit;

namespace Tests.Engine;

/// <summary>The start with part 002 on one host peer, in the world of "play" (the player at 21.5, 67, 0.5).</summary>
internal static class HostPeerWorld
{
    public static Project Play()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        string data = Path.Combine(Path.GetTempPath(), "job-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "Mods"));
        File.WriteAllText(Path.Combine(data, "Mods", "LanriZo.json"),
            "{ \"PortRangeStart\": " + port + ", \"PortRangeCount\": 1, \"DiscoveryAddress\": \"127.0.0.1\", \"ServerDirectoryUrls\": \"\" }");
        Program.Start(new[] { typeof(LanriZoMod).Assembly.Location }, data, "host");
        Program.Execute("play");
        Frames(5);
        return GameManager.Project!;
    }

    /// <summary>Runs frames at about 60 a second until the condition holds (at most the given number).</summary>
    public static bool Frames(int max, Func<bool>? until = null)
    {
        for (int i = 0; i < max; i++)
        {
            if (until != null && until()) return true;
            Thread.Sleep(16);
            Program.RunFrame();
        }
        return until?.Invoke() ?? true;
    }
}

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

    public void Dispose() => Program.Stop();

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
