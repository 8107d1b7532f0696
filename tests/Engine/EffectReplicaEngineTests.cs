/*
 * Checks two host-side effect captures. In the first, a fire placed above block value 91 burns it
 * away within four one-second fire updates, and the burn-away engine's batches include that cell
 * with Sizzle set. In the second, an item dropped toward water triggers a single splash event once
 * host capture is enabled. The splash's height falls inside the water cell.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class EffectReplicaEngineTests : IDisposable
{
    private readonly SubsystemTerrain m_terrain = new();
    /// <summary>
    /// A single spawner shared by both tests, built when the test class is created and before
    /// either test opens its world.
    /// </summary>
    private readonly NetworkAvatarSpawner m_spawner = new(new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test");

    /// <summary>
    /// Each test opens its own world with different subsystems, and Dispose clears it.
    /// </summary>
    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void HostSendsTheBlockAFireBurnsAway()
    {
        var fire = new SuSubsystemFireBlockBehavior();
        EngineTestWorld.Open(new SubsystemGameInfo(), m_terrain, fire, new SubsystemBlockBehaviors());
        m_terrain.Terrain.AllocateChunk(0, 0);
        m_terrain.Terrain.SetCellValueFast(3, 64, 3, 91);
        var engine = new BurnAwayEffectReplicaEngine(m_spawner, new EngineTestWorld.Diagnostics(), "test");
        var batches = new List<BurnAwayEffectData>();
        engine.HostBurnAwayBatch += batches.Add;
        // The engine is pumped before the fire is placed.
        engine.Pump();

        // The fire goes in the cell directly above the block at (3,64,3).
        m_terrain.ChangeCell(3, 65, 3, SubsystemFireBlockBehavior.FireIndex);
        for (int frame = 0; frame < 4; frame++) ((IUpdateable)fire).Update(1f);

        // The block has been burned away, leaving value 0.
        Assert.Equal(0, m_terrain.Terrain.GetCellValue(3, 64, 3));
        Assert.Contains(batches.SelectMany(b => b.Cells), c => c.X == 3 && c.Y == 64 && c.Z == 3 && c.Sizzle);
    }

    [Fact]
    public void HostSendsTheSplashOfAnItemThrownIntoWater()
    {
        var pickables = new SuSubsystemPickables();
        EngineTestWorld.Open(new SubsystemGameInfo(), m_terrain, new SubsystemParticles(), pickables);
        m_terrain.Terrain.AllocateChunk(0, 0);
        m_terrain.Terrain.SetCellValueFast(3, 63, 3, WaterBlock.Index);
        var engine = new WaterSplashReplicaEngine(m_spawner, new EngineTestWorld.Diagnostics(), "test");
        var splashes = new List<WaterSplashData>();
        engine.HostSplash += splashes.Add;
        engine.Pump();
        // Splash capture is switched on explicitly here, and the call must report success.
        Assert.True(engine.SetHostCaptureEnabled(true, out string reason), reason);

        // One item of value 2 starts at y 65, one cell above the top of the water cell at y 63.
        // Moving down at 4 per second, it has about a second of updates to reach the water.
        pickables.AddPickable(2, 1, new Vector3(3.5f, 65f, 3.5f), new Vector3(0f, -4f, 0f), null);
        for (int frame = 0; frame < 4; frame++) ((IUpdateable)pickables).Update(0.25f);

        WaterSplashData splash = Assert.Single(splashes);
        // The splash's y floors to 63, the water cell, not the air above it.
        Assert.Equal(63, (int)MathF.Floor(splash.Position.Y));
    }
}
