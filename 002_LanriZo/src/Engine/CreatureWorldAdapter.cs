/*
 * Connects the game's entities to the creature module, with different roles on host and client
 * replica. BeginTick runs first each tick: on a new project it drops all replica bookkeeping and
 * stored regions, and it sets client mode only when not hosting. On the host, CaptureHostCreatures
 * snapshots non-player creatures, and MaintainHostPopulation stores remote players' regions that
 * the despawn-protection and simulation-view scopes then use. On the client, replicas are created,
 * updated and removed by host key, with m_replicas and m_keyByEntity always changed together, and
 * TrimReplicasTo also clears every non-replica creature.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Creatures;
using TemplatesDatabase;

namespace LanriZo.Engine
{
    /// <summary>
    /// Game-side creature bridge behind ICreatureWorld. Host: enumerates the project's creatures
    /// (players excluded) as records whose token is the entity, and keeps native spawning running
    /// with the remote players' regions protected from despawn. Client replica: native spawning is
    /// suppressed; creatures exist only as replicas created from host records, keyed by the host's
    /// key, and every other creature is trimmed away.
    /// </summary>
    public sealed class CreatureWorldAdapter : ICreatureWorld
    {
        /// <summary>
        /// Host key to replica entity, and its reverse below; both are updated together in
        /// TryCreateReplica and TryRemoveReplica.
        /// </summary>
        private readonly Dictionary<int, Entity> m_replicas = new Dictionary<int, Entity>();
        /// <summary>
        /// Keyed by reference identity, so entities are matched as objects regardless of any
        /// equality they define.
        /// </summary>
        private readonly Dictionary<Entity, int> m_keyByEntity = new Dictionary<Entity, int>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Copied from the last MaintainHostPopulation call and read by InAnyRegion and
        /// BeginRemoteSimulationViewScope.
        /// </summary>
        private readonly List<CreatureRegion> m_regions = new List<CreatureRegion>();
        private readonly List<CreatureRegion> m_activeRemoteViews = new List<CreatureRegion>();
        private Project m_project;
        private bool m_clientReplicaMode;
        /// <summary>
        /// Fallback radius for any region whose own radius is zero or negative;
        /// ConfigureClientRegion can change it.
        /// </summary>
        private float m_clientRegionRadius = 68f;

        private long m_replicasCreated;
        private long m_replicasRemoved;
        private long m_localCreaturesTrimmed;
        private long m_despawnsPrevented;

        public bool SuppressNativeSpawning { get; private set; }

        /// <summary>
        /// Also false once GameManager.Project has moved on but BeginTick has not yet seen the new
        /// project.
        /// </summary>
        public bool HasWorld { get { return m_project != null && ReferenceEquals(GameManager.Project, m_project); } }

        /// <summary>Presentation is advanced by the module's own tick.</summary>
        public bool ExternalPresentationPump { get { return false; } }

        public Action<double, float> ReplicaPresentationPump { get; set; }

        /// <summary>The remote players' regions, while a remote simulation view scope is open.</summary>
        public IReadOnlyList<CreatureRegion> ActiveRemoteViews { get { return m_activeRemoteViews; } }

        public long ReplicasCreated { get { return m_replicasCreated; } }
        public long ReplicasRemoved { get { return m_replicasRemoved; } }
        public long LocalCreaturesTrimmed { get { return m_localCreaturesTrimmed; } }
        public long DespawnsPrevented { get { return m_despawnsPrevented; } }

        public bool BeginTick(bool isHost, bool clientReplicaMode, double now, out string reason)
        {
            reason = null;
            Project project = GameManager.Project;
            // A project change is detected by reference and drops all keys, because the old
            // entities belong to the old project.
            if (!ReferenceEquals(project, m_project))
            {
                // A new generation of the world: the old replicas went with the old project.
                m_replicas.Clear();
                m_keyByEntity.Clear();
                m_regions.Clear();
                m_project = project;
            }
            // The host never runs in replica mode, even if client replica mode is requested.
            m_clientReplicaMode = clientReplicaMode && !isHost;
            SuppressNativeSpawning = m_clientReplicaMode;
            // Mode and spawn suppression are set even when no world is loaded and this returns
            // false.
            if (project == null)
            {
                reason = "没有加载中的世界（GameManager.Project 为空）";
                return false;
            }
            return true;
        }

        public void ConfigureClientRegion(float radiusMeters)
        {
            // Zero or negative input keeps the current radius.
            if (radiusMeters > 0f) m_clientRegionRadius = radiusMeters;
        }

        public int CaptureHostCreatures(List<CreatureStateRecord> target, out string reason)
        {
            reason = null;
            // -1 means the call failed, as distinct from a successful capture of zero creatures.
            if (target == null) { reason = "target-null"; return -1; }
            target.Clear();
            if (!HasWorld) { reason = "没有世界"; return -1; }
            foreach (Entity entity in m_project.Entities)
            {
                // Players and replicas are left out, so only creatures native to this machine's
                // simulation are captured.
                if (!IsNaturalCreature(entity) || m_keyByEntity.ContainsKey(entity)) continue;
                ComponentBody body = entity.FindComponent<ComponentBody>();
                if (body == null) continue;
                ComponentHealth health = entity.FindComponent<ComponentHealth>();
                var record = new CreatureStateRecord
                {
                    Token = entity,
                    TemplateName = TemplateOf(entity),
                    Position = body.Position,
                    Rotation = body.Rotation,
                    Velocity = body.Velocity,
                    Health = health != null ? health.Health : 1f,
                };
                // Squared speed above 0.01 means a speed above 0.1.
                if (body.Velocity.LengthSquared() > 0.01f) record.Activity |= CreatureActivity.Moving;
                // Health below the full value 1 marks the creature as damaged; a creature without
                // health counts as full.
                if (health != null && health.Health < 1f) record.Activity |= CreatureActivity.Damaged;
                target.Add(record);
            }
            return target.Count;
        }

        /// <summary>
        /// The engine spawns and despawns around the host's own player only; the regions are kept
        /// so the spawn shells can run native spawning with the remote players' areas in view and
        /// protected from despawn.
        /// </summary>
        public void MaintainHostPopulation(IReadOnlyList<CreatureRegion> regions, double now, out string reason)
        {
            reason = null;
            m_regions.Clear();
            if (!HasWorld)
            {
                reason = "没有世界";
                return;
            }
            if (regions == null) return;
            for (int i = 0; i < regions.Count; i++) m_regions.Add(regions[i]);
        }

        /// <summary>
        /// Living creatures inside a remote player's region that native despawning removes during
        /// the scope are put back into the project when the scope ends (a dead one's body goes).
        /// </summary>
        public IDisposable BeginRemoteDespawnProtectionScope()
        {
            var protectedEntities = new List<Entity>();
            if (HasWorld && m_regions.Count > 0)
            {
                foreach (Entity entity in m_project.Entities)
                {
                    // Living natural creatures only; with no health component the lifted
                    // comparison null <= 0 is false, so such a creature is still kept.
                    if (!IsNaturalCreature(entity) || entity.FindComponent<ComponentHealth>()?.Health <= 0f) continue;
                    ComponentBody body = entity.FindComponent<ComponentBody>();
                    if (body != null && InAnyRegion(body.Position)) protectedEntities.Add(entity);
                }
            }
            // The project at scope start is captured so the scope's end can refuse to add entities
            // into a different world.
            Project project = m_project;
            return new Scope(() =>
            {
                for (int i = 0; i < protectedEntities.Count; i++)
                {
                    Entity entity = protectedEntities[i];
                    // Only entities that were removed during the scope are put back, and never
                    // after a world switch.
                    if (entity.IsAddedToProject || project == null || !ReferenceEquals(project, GameManager.Project)) continue;
                    try
                    {
                        project.AddEntity(entity);
                        m_despawnsPrevented++;
                    }
                    catch (Exception ex)
                    {
                        ModLog.Warn("[ZalneRex] creature: 远端玩家区域内的生物被原生消失逻辑移除后无法放回（" + ex.GetType().Name + " " + ex.Message + "）");
                    }
                }
            });
        }

        /// <summary>Native spawning sees the remote players' regions as views while the scope is open.</summary>
        public IDisposable BeginRemoteSimulationViewScope()
        {
            // The views are a copy of the regions stored by the last MaintainHostPopulation, and
            // are emptied when the scope is disposed.
            m_activeRemoteViews.Clear();
            m_activeRemoteViews.AddRange(m_regions);
            return new Scope(() => m_activeRemoteViews.Clear());
        }

        public bool TryCreateReplica(CreatureStateRecord record, out string reason)
        {
            reason = null;
            if (record == null) { reason = "record-null"; return false; }
            if (!HasWorld) { reason = "没有世界"; return false; }
            if (string.IsNullOrWhiteSpace(record.TemplateName)) { reason = "记录没有模板名"; return false; }
            // A repeated key with a live entity of the same template is just refreshed; otherwise
            // the old replica is removed and a new one created.
            if (m_replicas.TryGetValue(record.Key, out Entity existing))
            {
                // The same creature again (rejoin, repeated snapshot): only its state is refreshed.
                if (existing.IsAddedToProject && string.Equals(TemplateOf(existing), record.TemplateName, StringComparison.Ordinal))
                    return TryApplyReplicaState(record, out reason);
                TryRemoveReplica(record.Key, out _);
            }
            Entity entity;
            try
            {
                entity = DatabaseManager.CreateEntity(m_project, record.TemplateName, new ValuesDictionary(), true);
            }
            catch (Exception ex)
            {
                reason = "创建实体失败（模板 " + record.TemplateName + "）：" + ex.GetType().Name + " " + ex.Message;
                return false;
            }
            if (entity == null)
            {
                reason = "数据库找不到实体模板 " + record.TemplateName;
                return false;
            }
            ComponentBody body = entity.FindComponent<ComponentBody>();
            // With no body the new entity is neither added to the project nor recorded.
            if (body == null)
            {
                reason = "模板 " + record.TemplateName + " 没有 ComponentBody";
                return false;
            }
            // State is set before AddEntity so the replica enters the world at the host's
            // position.
            body.Position = record.Position;
            body.Rotation = record.Rotation;
            body.Velocity = record.Velocity;
            try
            {
                m_project.AddEntity(entity);
            }
            catch (Exception ex)
            {
                reason = "加入世界失败：" + ex.GetType().Name + " " + ex.Message;
                return false;
            }
            // Both maps are written only after the entity is in the project, so a failure leaves
            // no stale key.
            m_replicas[record.Key] = entity;
            m_keyByEntity[entity] = record.Key;
            m_replicasCreated++;
            // Health is set after joining the world; templates without a health component skip it.
            ApplyHealth(entity, record.Health);
            return true;
        }

        public Entity GetReplicaEntity(int key)
        {
            return m_replicas.TryGetValue(key, out Entity entity) ? entity : null;
        }

        public bool TryGetReplicaKey(Entity entity, out int key, out string reason)
        {
            reason = null;
            key = 0;
            // Only entities recorded as replicas have a key; any other entity gives 0 with a
            // reason.
            if (entity != null && m_keyByEntity.TryGetValue(entity, out key)) return true;
            reason = entity == null ? "entity-null" : "不是生物复制体";
            return false;
        }

        public bool TryApplyReplicaState(CreatureStateRecord record, out string reason)
        {
            if (record == null) { reason = "record-null"; return false; }
            // Fails when the key is unknown, the entity has left the project or it has no body.
            if (!TryGetBody(record.Key, out Entity entity, out ComponentBody body, out reason)) return false;
            body.Position = record.Position;
            body.Rotation = record.Rotation;
            body.Velocity = record.Velocity;
            ApplyHealth(entity, record.Health);
            return true;
        }

        public bool TryApplyReplicaPresentation(int key, Vector3 position, Quaternion rotation, Vector3 velocity, Vector2 lookAngles, out string reason)
        {
            if (!TryGetBody(key, out _, out ComponentBody body, out reason)) return false;
            body.Position = position;
            body.Rotation = rotation;
            body.Velocity = velocity;
            return true;
        }

        /// <summary>True when one of this machine's own players rides the replica.</summary>
        public bool IsLocalMountReplica(int key)
        {
            Entity entity = GetReplicaEntity(key);
            SubsystemPlayers players = m_project?.FindSubsystem<SubsystemPlayers>(false);
            if (entity == null || players == null) return false;
            // Each local player's mount is checked; a player with no component, rider or mount is
            // skipped.
            foreach (PlayerData playerData in players.PlayersData)
            {
                ComponentMount mount = playerData?.ComponentPlayer?.ComponentRider?.Mount;
                if (mount != null && ReferenceEquals(mount.Entity, entity)) return true;
            }
            return false;
        }

        public bool TryRemoveReplica(int key, out string reason)
        {
            reason = null;
            if (!m_replicas.TryGetValue(key, out Entity entity))
            {
                reason = "没有这个复制体";
                return false;
            }
            // Keys are dropped before the entity is removed, so a failed removal still forgets the
            // key while reporting the error.
            m_replicas.Remove(key);
            m_keyByEntity.Remove(entity);
            // An entity already out of the project counts as removed, but is not added to the
            // removed count.
            if (!entity.IsAddedToProject) return true;
            try
            {
                entity.Project.RemoveEntity(entity, true);
            }
            catch (Exception ex)
            {
                reason = "移出世界失败：" + ex.GetType().Name + " " + ex.Message;
                return false;
            }
            m_replicasRemoved++;
            return true;
        }

        /// <summary>
        /// Removes replicas outside keepKeys; on a client replica also every creature that is not
        /// a replica (the downloaded world's own creatures, anything spawned locally). -1 when no
        /// world is loaded.
        /// </summary>
        public int TrimReplicasTo(ICollection<int> keepKeys, out string reason)
        {
            reason = null;
            if (!HasWorld)
            {
                reason = "没有世界";
                return -1;
            }
            int removed = 0;
            // Keys are copied because TryRemoveReplica changes the map; a null keepKeys removes
            // every replica.
            foreach (int key in new List<int>(m_replicas.Keys))
            {
                if (keepKeys != null && keepKeys.Contains(key)) continue;
                // Failures do not stop the loop; reason keeps the last failure's text while
                // removed counts successes.
                if (TryRemoveReplica(key, out string removeReason)) removed++;
                else reason = removeReason;
            }
            // On the host only replicas are trimmed; local creatures are left alone.
            if (!m_clientReplicaMode) return removed;
            // Strays are gathered first so the project's entity collection is not changed while it
            // is being enumerated.
            var strays = new List<Entity>();
            foreach (Entity entity in m_project.Entities)
            {
                if (IsNaturalCreature(entity) && !m_keyByEntity.ContainsKey(entity)) strays.Add(entity);
            }
            for (int i = 0; i < strays.Count; i++)
            {
                try
                {
                    m_project.RemoveEntity(strays[i], true);
                    m_localCreaturesTrimmed++;
                    removed++;
                }
                catch (Exception ex)
                {
                    reason = "移除本地生物失败：" + ex.GetType().Name + " " + ex.Message;
                }
            }
            return removed;
        }

        public string Describe()
        {
            return "creatureWorld replicas=" + m_replicas.Count + " created=" + m_replicasCreated
                + " removed=" + m_replicasRemoved + " localTrimmed=" + m_localCreaturesTrimmed
                + " despawnsPrevented=" + m_despawnsPrevented + " suppressNative=" + SuppressNativeSpawning;
        }

        private bool TryGetBody(int key, out Entity entity, out ComponentBody body, out string reason)
        {
            reason = null;
            body = null;
            if (!m_replicas.TryGetValue(key, out entity) || !entity.IsAddedToProject)
            {
                reason = "没有这个复制体（key=" + key + "）";
                return false;
            }
            body = entity.FindComponent<ComponentBody>();
            if (body == null)
            {
                reason = "复制体没有 ComponentBody";
                return false;
            }
            return true;
        }

        private static void ApplyHealth(Entity entity, float health)
        {
            ComponentHealth component = entity.FindComponent<ComponentHealth>();
            if (component != null) component.Health = health;
        }

        private bool InAnyRegion(Vector3 position)
        {
            for (int i = 0; i < m_regions.Count; i++)
            {
                // Example: a region with radius 0 uses 68, so a creature 50 away is inside, since
                // 2500 is at most 4624.
                float radius = m_regions[i].Radius > 0f ? m_regions[i].Radius : m_clientRegionRadius;
                if (Vector3.DistanceSquared(position, m_regions[i].Position) <= radius * radius) return true;
            }
            return false;
        }

        private static bool IsNaturalCreature(Entity entity)
        {
            // A creature component without a player component; players are never counted as
            // creatures.
            return entity != null
                && entity.FindComponent<ComponentCreature>() != null
                && entity.FindComponent<ComponentPlayer>() == null;
        }

        private static string TemplateOf(Entity entity)
        {
            // Empty when the entity has no database object, which TryCreateReplica then treats as
            // a different template.
            return entity.ValuesDictionary?.DatabaseObject?.Name ?? string.Empty;
        }

        private sealed class Scope : IDisposable
        {
            private Action m_end;
            public Scope(Action end) { m_end = end; }
            public void Dispose()
            {
                // The action is cleared before running, so disposing a scope more than once ends
                // it only once.
                Action end = m_end;
                m_end = null;
                end?.Invoke();
            }
        }
    }
}
