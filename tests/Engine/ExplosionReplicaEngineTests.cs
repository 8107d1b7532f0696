/*
 * Covers both sides of the explosion replica engine. On the host side it builds a world with a
 * gunpowder keg and one player two cells away, subscribes lists to the engine's blast and
 * player-damage events, lights the fuse and steps the explosives and explosions subsystems until
 * the keg has gone off. It then expects one blast at the keg's cell centre, an emptied cell and
 * one damage record. On the client side it presents a large blast to a particle subsystem and
 * reads that subsystem's private particle systems to check that the capped set of cells spreads
 * over the whole sphere.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using TemplatesDatabase;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class ExplosionReplicaEngineTests : IDisposable
{
    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void HostPublishesAKegBlastAndTheDamageItDoesToThePlayer()
    {
        var terrain = new SubsystemTerrain();
        var players = new SubsystemPlayers();
        var explosives = new SubsystemExplosivesBlockBehavior();
        var explosions = new SuSubsystemExplosions();
        Project project = EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTime(), terrain, players, new SubsystemBodies(), explosives, explosions);
        terrain.Terrain.AllocateChunk(0, 0);
        terrain.Terrain.SetCellValueFast(3, 64, 3, GunpowderKegBlock.Index);
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
        var data = new PlayerData(project);
        players.AddPlayerData(data);
        // The entity is created from the player's template with its PlayerIndex, so it belongs to
        // the PlayerData just added.
        Entity entity = DatabaseManager.CreateEntity(project, data.GetEntityTemplateName(), new ValuesDictionary { { "Player", new ValuesDictionary { { "PlayerIndex", data.PlayerIndex } } } }, true);
        // Places the player at (1, 64, 3), two cells along x from the keg at (3, 64, 3).
        entity.FindComponent<ComponentBody>(true).Position = new Vector3(1f, 64f, 3f);
        project.AddEntity(entity);
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test");
        var engine = new ExplosionReplicaEngine(spawner, new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test", new InteractionReachGate(16f));
        var blasts = new List<ExplosionEventData>();
        var damages = new List<PlayerDamageData>();
        engine.HostExplosionExecuted += blasts.Add;
        engine.HostPlayerDamaged += damages.Add;
        engine.Pump();

        Assert.True(explosives.IgniteFuse(3, 64, 3));
        // Six one-second frames, with explosives updated before explosions in each frame, so the
        // lit fuse burns down and the queued blast runs.
        for (int frame = 0; frame < 6; frame++)
        {
            explosives.Update(1f);
            ((IUpdateable)explosions).Update(1f);
        }

        ExplosionEventData blast = Assert.Single(blasts);
        Assert.Equal(5, blast.Kind);
        // The blast centre is the keg cell (3, 64, 3) plus 0.5 on each axis.
        Assert.Equal(new Vector3(3.5f, 64.5f, 3.5f), blast.Position);
        Assert.Equal(0, terrain.Terrain.GetCellValue(3, 64, 3));
        PlayerDamageData damage = Assert.Single(damages);
        Assert.Equal(0, damage.ClientId);
        // The message prints both values when the check fails; health below 1 after positive
        // damage shows the blast reached the player.
        Assert.True(damage.Damage > 0f && damage.HealthAfter < 1f, damage.Damage + " " + damage.HealthAfter);
    }

    /// <summary>A client presents a blast of radius 10 (far more than 800 cells): the capped particle cells cover the
    /// centre and both sides of the sphere, not a slab at its negative edge.</summary>
    [Fact]
    public void LargeBlastParticlesCoverTheWholeSphereUnderTheCap()
    {
        var particles = new SubsystemParticles();
        EngineTestWorld.Open(new SubsystemGameInfo(), particles);
        var engine = new ExplosionReplicaEngine(new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test"),
            new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test", new InteractionReachGate(16f));

        // A blast of radius 10 centred on (0.5, 64.5, 0.5), so the centre cell is (0, 64, 0).
        Assert.True(engine.Present(new ExplosionEventData(1, 1, new Vector3(0.5f, 64.5f, 0.5f), 5, 10f, 0, false, 500f, false), out string reason), reason);

        // Reads the private m_particleSystems dictionary of SubsystemParticles to find the
        // explosion particle system that Present created.
        var systems = new ModParentField().GetParentField<Dictionary<ParticleSystemBase, bool>>(particles, "m_particleSystems", typeof(SubsystemParticles));
        IReadOnlyDictionary<Point3, float> cells = Assert.Single(systems.Keys.OfType<ExplosionParticleSystem>()).Cells;
        Assert.InRange(cells.Count, 600, 800);
        // At least one cell lies within one cell of the centre (0, 64, 0) on every axis.
        Assert.Contains(cells.Keys, p => MathUtils.Abs(p.X) <= 1 && MathUtils.Abs(p.Y - 64) <= 1 && MathUtils.Abs(p.Z) <= 1);
        // A cell at x 8 or more lies near the positive edge of the radius-10 sphere, so the kept
        // cells are not just a slab on the negative side.
        Assert.Contains(cells.Keys, p => p.X >= 8);
    }
}
