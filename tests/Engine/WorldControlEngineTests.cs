/*
 * Opens a world with weather and time-of-day subsystems and checks WorldControlEngine.ExecuteHost.
 * A precipitation request is accepted and starts rain. A combined request that adds lightning with
 * zero aim values is rejected as a whole, leaving neither rain nor fog started.
 */
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class WorldControlEngineTests : IDisposable
{
    private readonly SubsystemWeather m_weather = new();
    private readonly WorldControlEngine m_engine;

    public WorldControlEngineTests()
    {
        EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), new SubsystemBlocksScanner(), m_weather, new SubsystemTimeOfDay());
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        // The component extensions get a delegate that always returns true and two callbacks that
        // do nothing.
        var components = new MultiplayerComponentExtensions(spawner, new ModParentField(), () => true, _ => { }, _ => { });
        m_engine = new WorldControlEngine(spawner, diagnostics, "test", components);
    }

    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void HostTogglesRainForAnAcceptedRequest()
    {
        WorldControlOutcome outcome = m_engine.ExecuteHost(WorldControlActions.Precipitation, false, 0, 0, 0, 0, 0, 0, 2);

        // The outcome and the weather subsystem are checked separately, so acceptance must also
        // change the world state.
        Assert.True(outcome.Accepted);
        Assert.True(m_weather.IsPrecipitationStarted);
    }

    [Fact]
    public void LightningWithoutAimIsRejectedBeforeTheWeatherChanges()
    {
        // Precipitation and fog are valid here, but the lightning flag in the same request makes
        // the engine reject all three.
        WorldControlOutcome outcome = m_engine.ExecuteHost(WorldControlActions.Precipitation | WorldControlActions.Fog | WorldControlActions.Lightning,
            false, 0, 0, 0, 0, 0, 0, 2);

        Assert.False(outcome.Accepted);
        Assert.NotNull(outcome.RejectReason);
        // Neither rain nor fog has started, so the check runs before any part of the request is
        // applied.
        Assert.False(m_weather.IsPrecipitationStarted);
        Assert.False(m_weather.IsFogStarted);
    }
}
