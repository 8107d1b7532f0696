using System.Net;
using System.Net.Sockets;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Session;
using Xunit;

namespace Tests.Net;

public class RoomDiscoveryTests
{
    [Fact]
    public void RoomAnsweringTheBeaconOnLoopbackLandsInTheRoomDirectory()
    {
        int port;
        // Binding to port 0 lets the OS pick a free UDP port. The probe is disposed at the end of
        // this statement, before the beacon takes the same port number.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var beacon = new RoomBeaconHost(port, () => new RoomBeaconInfo { RoomName = "Loop Room", Port = port, Players = 1, MaxPlayers = 4, WorldName = "World A" });
        Assert.True(beacon.Start());

        var session = new SessionModule(new SyncConfig
        {
            PortRangeStart = port,
            PortRangeCount = 1,
            DiscoveryAddress = "127.0.0.1",
            ServerDirectoryUrls = string.Empty,
        });
        session.SetListVisible(true);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => session.Rooms.Count > 0, 5000));
            RoomEntry room = session.Rooms[0];
            Assert.Equal("Loop Room", room.Name);
            Assert.Equal("World A", room.WorldName);
            Assert.Equal("127.0.0.1", room.HostAddress);
            Assert.Equal(port, room.Port);
            Assert.Equal(RoomSource.Lan, room.Source);
        }
        finally { session.SetListVisible(false); }
    }
}
