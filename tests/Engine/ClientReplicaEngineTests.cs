/*
 * Checks that when the client replica engine sees the host's rain stop, it schedules the client's
 * rain to end after the host's ramp time. Two world-info snapshots, raining then dry, are applied
 * at game time 100. The weather subsystem's private precipitation end time must then be 100 + 4 =
 * 104.
 */
using Game;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class ClientReplicaEngineTests : IDisposable
{
    private readonly SubsystemGameInfo m_info = new();
    private readonly SubsystemWeather m_weather = new();
    /// <summary>
    /// The terrain bridge is flagged as a client replica, and the reach gate is given 16.
    /// </summary>
    private readonly ClientReplicaEngine m_engine = new(new TerrainBridge { ClientReplica = true }, new InteractionReachGate(16f));

    public ClientReplicaEngineTests()
    {
        EngineTestWorld.Open(m_info, new SubsystemTerrain(), new SubsystemBlocksScanner(), m_weather, new SubsystemTimeOfDay(), new SubsystemTime(), new SubsystemSky());
        // Game time 100 matches the snapshots' TotalElapsedGameTime, so the end time is exactly
        // 100 plus the snapshot's PrecipitationRampTime of 4.
        m_info.TotalElapsedGameTime = 100.0;
    }

    public void Dispose() => EngineTestWorld.Close();

    private static WorldInfoSnapshot Snapshot(bool raining) => new WorldInfoSnapshot
    {
        TotalElapsedGameTime = 100.0, TimeFactor = 1f, PrecipitationStarted = raining, PrecipitationRampTime = 4f, FogRampTime = 3f
    };

    [Fact]
    public void HostRainStoppingEndsTheClientRainAfterTheHostRampTime()
    {
        m_engine.ApplyClient(Snapshot(true));
        m_engine.ApplyClient(Snapshot(false));

        double end = new ModParentField().GetParentField<double>(m_weather, "m_precipitationEndTime", typeof(SubsystemWeather));
        Assert.Equal(100.0 + 4.0, end);
    }
}
