using System.Net;
using System.Net.Sockets;
using Game;
using GameEntitySystem;
using LanriZo.Plug;

namespace Tests.Engine;

/// <summary>The start with part 002 on one host peer, in the world of "play" (the player at 21.5, 67, 0.5).</summary>
internal static class HostPeerWorld
{
    private static string? s_data;

    /// <summary>The port of the peer's range (one port): the room's port.</summary>
    public static int Port { get; private set; }

    public static Project Play()
    {
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) Port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        s_data = Path.Combine(Path.GetTempPath(), "job-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(s_data, "Mods"));
        File.WriteAllText(Path.Combine(s_data, "Mods", "LanriZo.json"),
            "{ \"PortRangeStart\": " + Port + ", \"PortRangeCount\": 1, \"DiscoveryAddress\": \"127.0.0.1\", \"ServerDirectoryUrls\": \"\" }");
        Program.Start(new[] { typeof(LanriZoMod).Assembly.Location }, s_data, "host");
        Program.Execute("play");
        Frames(5);
        return GameManager.Project!;
    }

    /// <summary>Stops the program and deletes the peer's folder.</summary>
    public static void Stop()
    {
        Program.Stop();
        if (s_data != null) Directory.Delete(s_data, true);
        s_data = null;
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
