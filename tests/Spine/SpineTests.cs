using System.Net;
using System.Net.Sockets;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Plug;
using Xunit;

namespace Tests.Spine;

[Collection("Host")]
public sealed class SpineTests
{
    /// <summary>The start's whole chain on one peer: the mod loads, its modules resolve on the transport it provides
    /// (the status line says all are Active), its frame drives the room HUD, and CR opens a room that a browser on
    /// 127.0.0.1 finds.</summary>
    [Fact]
    public void HostClicksCr_TheRoomOfItsWorldIsFoundOnLoopback()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        string data = Path.Combine(Path.GetTempPath(), "spine-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "Mods"));
        File.WriteAllText(Path.Combine(data, "Mods", "LanriZo.json"),
            "{ \"PortRangeStart\": " + port + ", \"PortRangeCount\": 1, \"DiscoveryAddress\": \"127.0.0.1\", \"ServerDirectoryUrls\": \"\", \"verbose\": true }");
        Program.Start(new[] { typeof(LanriZoMod).Assembly.Location }, data, "host");
        var browser = new SessionModule(new SyncConfig { PortRangeStart = port, PortRangeCount = 1, DiscoveryAddress = "127.0.0.1", ServerDirectoryUrls = string.Empty });
        try
        {
            Program.Execute("play");
            for (int i = 0; i < 5; i++) Program.RunFrame();
            Program.Execute("click LanriZoRoomButton");
            Program.RunFrame();

            browser.SetListVisible(true);
            Assert.True(SpinWait.SpinUntil(() => browser.Rooms.Count > 0, 5000));
            Assert.Equal(GameManager.WorldInfo.WorldSettings.Name, browser.Rooms[0].WorldName);
            Assert.Equal(port, browser.Rooms[0].Port);
            string status = Directory.GetFiles(Path.Combine(data, "Logs"), "*.log", SearchOption.AllDirectories)
                .SelectMany(File.ReadAllLines).Last(line => line.Contains("[LanriZo] 模块状态"));
            Assert.EndsWith("34/34 Active", status);
        }
        finally
        {
            browser.SetListVisible(false);
            Program.Stop();
        }
    }
}
