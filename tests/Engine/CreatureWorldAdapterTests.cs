/*
 * Exercises CreatureWorldAdapter in its host and client roles on a bare project with a "TestWolf"
 * template. As host, after BeginTick, capturing yields one record whose token is the wolf entity
 * itself, and native spawning stays on. As client, the adapter creates a replica under key 5.
 * Trimming to {5} removes only a wolf the host never assigned, and trimming to an empty set
 * removes the replica as well.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Creatures;
using LanriZo.Engine;
using TemplatesDatabase;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class CreatureWorldAdapterTests : IDisposable
{
    private readonly Project m_project;
    private readonly CreatureWorldAdapter m_world = new();

    public CreatureWorldAdapterTests()
    {
        m_project = EngineTestWorld.Open(new SubsystemGameInfo());
        // The template has only a body, health and creature component, enough for an entity the
        // adapter can capture and replicate.
        DatabaseManager.RegisterEntityTemplate("TestWolf", typeof(ComponentBody), typeof(ComponentHealth), typeof(ComponentCreature));
    }

    public void Dispose() => EngineTestWorld.Close();

    private Entity AddWolf(Vector3 position)
    {
        // The entity is created from the template, placed at the given position and then added to
        // the project.
        Entity entity = DatabaseManager.CreateEntity(m_project, "TestWolf", true);
        entity.FindComponent<ComponentBody>(true).Position = position;
        m_project.AddEntity(entity);
        return entity;
    }

    [Fact]
    public void HostCapturesEachCreatureWithItsEntityAsToken()
    {
        Entity wolf = AddWolf(new Vector3(3f, 64f, 4f));
        // BeginTick is called here with the flags this test uses for the host role.
        Assert.True(m_world.BeginTick(true, false, 0, out _));

        var records = new List<CreatureStateRecord>();
        Assert.Equal(1, m_world.CaptureHostCreatures(records, out _));
        Assert.Same(wolf, records[0].Token);
        Assert.Equal("TestWolf", records[0].TemplateName);
        Assert.False(m_world.SuppressNativeSpawning);
    }

    [Fact]
    public void ClientKeepsOnlyTheReplicasTheHostAssigned()
    {
        Entity stray = AddWolf(Vector3.Zero);
        // BeginTick is called with the flags reversed for the client role, after a wolf already
        // exists that the host never assigned.
        Assert.True(m_world.BeginTick(false, true, 0, out _));
        Assert.True(m_world.TryCreateReplica(new CreatureStateRecord { Key = 5, TemplateName = "TestWolf", Position = new Vector3(1f, 64f, 1f) }, out string reason), reason);
        Entity replica = m_world.GetReplicaEntity(5);

        // Exactly one entity is removed: the stray wolf, since key 5 is kept and its replica
        // survives.
        Assert.Equal(1, m_world.TrimReplicasTo(new HashSet<int> { 5 }, out _));
        Assert.False(stray.IsAddedToProject);
        Assert.True(replica.IsAddedToProject);
        Assert.True(m_world.TryGetReplicaKey(replica, out int key, out _) && key == 5);
        // Suppression reads true after the client-role tick, unlike the host test, where it stays
        // false.
        Assert.True(m_world.SuppressNativeSpawning);

        // An empty key set removes the replica too, counted as 1.
        Assert.Equal(1, m_world.TrimReplicasTo(new HashSet<int>(), out _));
        Assert.False(replica.IsAddedToProject);
    }
}
