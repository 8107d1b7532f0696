/*
 * Builds a bare world holding one real player entity and one spawned avatar, which is kept out of
 * the project's entities. It aims the player's input ray at the avatar and checks that
 * MeleeReplicaEngine accepts the click as a hit. The captured local attack must target an avatar.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Creatures;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using TemplatesDatabase;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class MeleeAvatarHitTests : IDisposable
{
    private readonly SubsystemPlayers m_players = new();
    private readonly SubsystemTime m_time = new();
    private readonly Project m_project;

    public MeleeAvatarHitTests()
    {
        m_project = EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), m_players, new SubsystemGameWidgets(), new SubsystemBodies(), m_time, new SubsystemUpdate());
        // Game time is advanced by one second before any attack is made.
        m_time.Update(1f);
        // Registers the player component template, so both the local entity and the spawner's
        // avatar can be built.
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
    }

    public void Dispose() => EngineTestWorld.Close();

    /// <summary>The host player's click on a network avatar (kept out of the entity table) is taken as a melee attack on it, not as a dig.</summary>
    [Fact]
    public void HostClicksAnAvatar_TheClickIsAMeleeAttackOnIt()
    {
        var data = new PlayerData(m_project);
        m_players.AddPlayerData(data);
        // The entity carries the new player data's PlayerIndex, which ties it to that player.
        Entity entity = DatabaseManager.CreateEntity(m_project, data.GetEntityTemplateName(), new ValuesDictionary { { "Player", new ValuesDictionary { { "PlayerIndex", data.PlayerIndex } } } }, true);
        entity.FindComponent<ComponentBody>(true).Position = new Vector3(0f, 64f, 0f);
        m_project.AddEntity(entity);
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        Assert.True(spawner.TryCreate(1, "bob", "bob", null, true, out string failure), failure);
        Assert.True(spawner.TryGet(1, out PlayerData bob));
        // The avatar stands 1.5 along +X from the player at the same height.
        bob.ComponentPlayer.ComponentBody.Position = new Vector3(1.5f, 64f, 0f);
        var creatureWorld = new CreatureWorldAdapter();
        var components = new MultiplayerComponentExtensions(spawner, new ModParentField(), () => true, _ => { }, _ => { });
        // SequenceAllocator gives every captured attack sequence number 1.
        var melee = new MeleeReplicaEngine(spawner, new CreatureSpawnModule(creatureWorld, null), creatureWorld, new ModParentField(), diagnostics, null, 16f, "test", components)
        {
            Active = true,
            SequenceAllocator = () => 1,
        };
        // Pump runs before the event is subscribed and before any hit is tried.
        melee.Pump();
        var attacks = new List<MeleeLocalAttack>();
        melee.LocalAttackCaptured += attacks.Add;
        ComponentPlayer player = data.ComponentPlayer;
        // The private m_playerInput field is bound by name and given a ray from the eye at
        // (0,65.6,0) toward (1.5,64,0), which is down and along +X at the avatar.
        new ModParentField().BindFieldRef<ComponentInput, PlayerInput>("m_playerInput")(player.ComponentInput).Hit = new Ray3(new Vector3(0f, 65.6f, 0f), Vector3.Normalize(new Vector3(1.5f, -0.6f, 0f)));

        // The click is accepted as a hit, and exactly one local attack is raised, its target an
        // avatar.
        Assert.True(melee.TryAcceptHit(player.ComponentInput, player));

        Assert.True(Assert.Single(attacks).Request.Target.IsAvatar);
    }
}
