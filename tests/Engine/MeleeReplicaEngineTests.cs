/*
 * Tests MeleeReplicaEngine's authoritative check of a melee request. Local players are added in
 * join order and fill slots 0 and 1. A fixed request from slot 0 on avatar ref (0,1) is then
 * executed, and the refusal reasons are read from the result.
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
public class MeleeReplicaEngineTests : IDisposable
{
    private readonly SubsystemPlayers m_players = new();
    private readonly SubsystemGameInfo m_info = new();
    private readonly SubsystemTime m_time = new();
    private readonly Project m_project;
    private readonly MeleeReplicaEngine m_melee;

    public MeleeReplicaEngineTests()
    {
        m_project = EngineTestWorld.Open(m_info, new SubsystemTerrain(), m_players, m_time);
        // Friendly fire is enabled, so the world settings allow player-on-player attacks.
        m_info.WorldSettings.IsFriendlyFireEnabled = true;
        m_time.Update(1f);
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
        var diagnostics = new EngineTestWorld.Diagnostics();
        var spawner = new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), diagnostics, "test");
        var creatureWorld = new CreatureWorldAdapter();
        var components = new MultiplayerComponentExtensions(spawner, new ModParentField(), () => true, _ => { }, _ => { });
        // The combat random source is seeded with the constant 42, so repeated runs roll the same
        // values.
        m_melee = new MeleeReplicaEngine(spawner, new CreatureSpawnModule(creatureWorld, null), creatureWorld, new ModParentField(), diagnostics, null, 16f, "test", components)
        {
            CombatRngHost = new CombatRngHostState(() => 42UL)
        };
    }

    public void Dispose() => EngineTestWorld.Close();

    /// <summary>A local player (slot by join order) standing at the position.</summary>
    private void AddPlayer(Vector3 position)
    {
        // Each call appends player data, so the first call gets slot 0 and the second gets slot 1.
        var data = new PlayerData(m_project);
        m_players.AddPlayerData(data);
        var values = new ValuesDictionary { { "Player", new ValuesDictionary { { "PlayerIndex", data.PlayerIndex } } } };
        Entity entity = DatabaseManager.CreateEntity(m_project, data.GetEntityTemplateName(), values, true);
        entity.FindComponent<ComponentBody>(true).Position = position;
        m_project.AddEntity(entity);
    }

    private MeleeAttackResultData Attack(Vector3 eye)
    {
        // The request aims along +X from the given eye and targets avatar ref (0,1).
        var request = new MeleeAttackRequestData(1, 0, 0, MeleeTargetRef.Avatar(0, 1), eye, new Vector3(1f, 0f, 0f), true, 5f);
        // TryExecuteAuthoritative returns true even for a refused attack. The refusal shows in the
        // result's Accepted and Reason.
        Assert.True(m_melee.TryExecuteAuthoritative(0, in request, out MeleeAttackResultData result, out string reason), reason);
        return result;
    }

    [Fact]
    public void HostRefusesAMeleeHitOnAPlayerBeyondReach()
    {
        AddPlayer(new Vector3(0f, 64f, 0f));
        // The target stands 10 units along +X, past the reach, so the result is "out-of-reach".
        AddPlayer(new Vector3(10f, 64f, 0f));

        MeleeAttackResultData result = Attack(new Vector3(0f, 65.6f, 0f));

        Assert.False(result.Accepted);
        Assert.Equal("out-of-reach", result.Reason);
    }

    [Fact]
    public void HostRefusesAnAttackFromASlotWithoutAPlayer()
    {
        // No players were added, so slot 0 has no player and the attack is refused as
        // "attacker-unknown".
        Assert.Equal("attacker-unknown", Attack(new Vector3(0f, 65.6f, 0f)).Reason);
    }
}
