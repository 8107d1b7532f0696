/*
 * Connects the game's explosion subsystem to network events, with a host side and a client side.
 * Pump is called repeatedly: it follows GameManager.Project, attaches this engine as the Replica
 * of the SuSubsystemExplosions, reads the host/client role from the terrain subsystem, and creates
 * an ExplosionReplicaHost only on the host. On the host, UpdateHostExplosions hands the frame to
 * that adapter. The internal Emit methods turn host records into events with their own ids and
 * non-decreasing ticks, and PublishHostFirework adds firework bursts to the same stream. Client
 * requests go out through SubmitClientRequest; on the host, TryExecuteRequest validates them and
 * ignites a fuse or fires a projectile, and TryConsumeRequestItem removes the used item. Incoming
 * events are shown through Present, and the counters only feed Describe.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using TemplatesDatabase;

namespace LanriZo.Engine
{
    /// <summary>
    /// Explosion synchronization adapter: on the host, explosions run by the game are published as events (with damage and firework bursts),
    /// and client requests (fuse ignition, explosive throws) are validated and executed. On a client, explosions are only presented.
    /// </summary>
    public sealed class ExplosionReplicaEngine : IExplosionReplicaPort
    {
        /// <summary>
        /// May be null; TryResolveActor and TryConsumeRequestItem then fail with "no-spawner".
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        /// <summary>
        /// Both request kinds use this gate for their distance check.
        /// </summary>
        private readonly Net.InteractionReachGate m_reachGate;
        private readonly IModParentField m_parentField;
        private readonly IModParentMethod m_parentMethod;
        private readonly IModuleDiagnostics m_diagnostics;
        private readonly string m_ownerId;

        /// <summary>Raised on the host for every published explosion.</summary>
        public event Action<Net.ExplosionEventData> HostExplosionExecuted;

        /// <summary>Raised on the host for every published player damage.</summary>
        public event Action<Net.PlayerDamageData> HostPlayerDamaged;

        /// <summary>Raised on the client when an explosion request is submitted to the host.</summary>
        public event Action<Net.ExplosionRequestData> ClientRequestSubmitted;

        /// <summary>
        /// Optional; while it is null, CoverHostExplosionSound does nothing.
        /// </summary>
        public IHostSoundCoverPort SoundCover { get; set; }

        /// <summary>
        /// Exists only while a subsystem is attached on a non-replica machine; DetachSubsystem
        /// clears it and the next host Pump creates a new one.
        /// </summary>
        private ExplosionReplicaHost m_host;
        /// <summary>
        /// Created on the first Present and kept across project switches and Shutdown.
        /// </summary>
        private ExplosionReplicaPresentation m_presentation;
        private Project m_project;
        private SuSubsystemExplosions m_subsystem;
        /// <summary>
        /// Recomputed on every Pump that has a project; Shutdown resets it to false.
        /// </summary>
        private bool m_clientReplica;
        /// <summary>
        /// Separate counters for explosion ids and damage ids, so the two id streams can hold the
        /// same numbers.
        /// </summary>
        private long m_nextEventId;
        private long m_nextDamageId;
        /// <summary>
        /// Last tick handed out, so CurrentTick never goes backwards.
        /// </summary>
        private long m_lastEmittedTick;

        /// <summary>
        /// Diagnostic counters; they are only read by Describe and are never reset.
        /// </summary>
        private long m_eventsEmitted;
        private long m_eventsWithoutListener;
        private long m_damageEmitted;
        private long m_fireworksPublished;
        private long m_requestSubmissions;
        private long m_requestsAccepted;
        private long m_itemsConsumed;
        private long m_damagePresented;
        /// <summary>
        /// Source of the random spin vector for projectiles fired by the host.
        /// </summary>
        private readonly global::Engine.Random m_random = new global::Engine.Random();
        /// <summary>
        /// Keys that have already been warned about; nothing clears this set, not even Shutdown, so
        /// each key warns at most once per engine.
        /// </summary>
        private readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);

        public ExplosionReplicaEngine(
            NetworkAvatarSpawner spawner,
            IModParentField parentField,
            IModParentMethod parentMethod,
            IModuleDiagnostics diagnostics,
            string ownerId,
            Net.InteractionReachGate reachGate)
        {
            m_spawner = spawner;
            // reachGate, parentField and parentMethod are required; spawner and diagnostics may be
            // null.
            m_reachGate = reachGate ?? throw new ArgumentNullException(nameof(reachGate));
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
            m_parentMethod = parentMethod ?? throw new ArgumentNullException(nameof(parentMethod));
            m_diagnostics = diagnostics;
            // A null or empty owner id falls back to a fixed tag, so diagnostics always carry a
            // source name.
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "explosion-sync" : ownerId;
        }

        internal NetworkAvatarSpawner Spawner => m_spawner;
        public bool IsClientReplica => m_clientReplica;

        public void Pump()
        {
            Project project = GameManager.Project;
            // Any project change, including a change to null, first detaches the old subsystem and
            // drops the host adapter, so the engine never stays hooked to a world that is gone.
            if (project != m_project)
            {
                DetachSubsystem();
                m_project = project;
            }
            if (project == null)
            {
                return;
            }

            var subsystem = project.FindSubsystem<SuSubsystemExplosions>(throwOnError: false);
            // A missing terrain subsystem, or one that is not a SuSubsystemTerrain, counts as
            // host.
            m_clientReplica = (project.FindSubsystem<SubsystemTerrain>(throwOnError: false) as SuSubsystemTerrain)?.ClientReplica ?? false;
            if (subsystem == null)
            {
                // The warning appears only once; later Pumps return here without a message until
                // the subsystem shows up.
                LogOnce("subsystem-missing", "没有找到注入后的 SuSubsystemExplosions（引擎注入可能未生效）→ 爆炸同步无法挂接（主机照常本地爆炸，客户端不会有爆炸表现）");
                return;
            }

            // Reattaches only when the instance changes; the old subsystem's Replica is cleared
            // first, so two subsystems never point at this engine.
            if (subsystem != m_subsystem)
            {
                if (m_subsystem != null)
                {
                    m_subsystem.Replica = null;
                }
                m_subsystem = subsystem;
                m_subsystem.Replica = this;
                // After a project switch m_host is already null, so this reset only matters when
                // the subsystem changes within the same project.
                m_host?.Reset();
                Log("已挂接注入后的爆炸子系统（" + (m_clientReplica ? "客户端=表现" : "主机=权威") + "）：" + subsystem.GetType().Name);
            }

            // On a client m_host stays null, which makes UpdateHostExplosions return false.
            if (!m_clientReplica && m_host == null)
            {
                m_host = new ExplosionReplicaHost(m_parentField, m_parentMethod, this);
            }
        }

        public void Shutdown()
        {
            // Only the attachment and role are reset; counters, id counters, m_presentation and
            // the warned keys stay.
            DetachSubsystem();
            m_project = null;
            m_clientReplica = false;
        }

        private void DetachSubsystem()
        {
            if (m_subsystem != null)
            {
                // Errors from the subsystem are swallowed, so detaching never throws.
                try { m_subsystem.Replica = null; } catch (Exception) { }
                m_subsystem = null;
            }
            m_host = null;
        }

        /// <summary>
        /// Runs the host explosion update. Returning true means the host adapter has taken over the update (the vanilla update must be skipped).
        /// Returns false on a client replica or when no host adapter exists, so vanilla runs as usual.
        /// </summary>
        internal bool UpdateHostExplosions(SuSubsystemExplosions subsystem, float dt)
        {
            if (m_clientReplica)
            {
                return false;
            }

            if (m_host == null)
            {
                return false;
            }

            // The host adapter decides whether it took over this frame.
            return m_host.TryUpdate(subsystem, dt);
        }

        /// <summary>Publishes a host explosion as an event. Without a listener it is only counted.</summary>
        internal void EmitHostExplosion(in HostExplosionRecord record)
        {
            // Pre-increment, then truncate to uint. When the counter reaches 4294967296 the cast
            // gives 0, so it is bumped once more to 4294967297, which becomes 1. Id 0 is never
            // published.
            uint id = unchecked((uint)++m_nextEventId);
            if (id == 0)
            {
                id = unchecked((uint)++m_nextEventId);
            }
            long tick = CurrentTick();
            var data = new Net.ExplosionEventData(id, tick, record.Position, record.Kind, record.Radius, record.BlockValue, record.CosmeticOnly, record.Pressure, record.Incendiary);

            m_eventsEmitted++;
            // The counter and the sound cover run before the listener check, so they also apply
            // when nobody listens.
            CoverHostExplosionSound(in data);

            // The delegate is copied so an unsubscribe during the call cannot null it between the
            // check and the invoke.
            var handler = HostExplosionExecuted;
            if (handler == null)
            {
                // Counted so that "published but nobody listening" shows up in the diagnostics.
                m_eventsWithoutListener++;
                return;
            }

            try
            {
                handler(data);
            }
            catch (Exception ex)
            {
                // Logged once per exception type and swallowed, so the caller continues with its
                // next explosion.
                LogOnce("emit-explosion:" + ex.GetType().Name, "爆炸事件广播处理器异常（" + data.Describe() + "）：" + ex.GetType().Name + " " + ex.Message + " → 本帧其余爆炸与本地模拟不受影响");
            }
        }

        /// <summary>
        /// Picks a sound name and an audible radius for the event and passes them to the optional
        /// cover port.
        /// </summary>
        private void CoverHostExplosionSound(in Net.ExplosionEventData data)
        {
            var cover = SoundCover;
            if (cover == null)
            {
                return;
            }

            // Cosmetic explosions and fireworks are covered with the firework pop.
            if (data.CosmeticOnly || data.Kind == 4)
            {
                cover.CoverPlayedSound("Audio/FireworksPop", data.Position, 1f, 80f, 1, "explosion");
                return;
            }

            // Kind 7 events get no cover sound.
            if (data.Kind == 7)
            {
                return;
            }

            // Pressure-based explosives: pick the sound and range by pressure.
            if (data.Pressure <= 0f)
            {
                // Events of the non-cosmetic kinds without positive pressure play no cover sound.
                return;
            }
            string proper;
            float radius;
            // The thresholds are strict: a pressure of exactly 3000 gets Explosion6 with radius
            // 45, 30 falls to Explosion1 with radius 20, and 31 gets Explosion2 with radius 23.
            if (data.Pressure > 3000f)
            {
                proper = "Audio/Explosion7";
                radius = 53f;
            }
            else if (data.Pressure > 1500f)
            {
                proper = "Audio/Explosion6";
                radius = 45f;
            }
            else if (data.Pressure > 600f)
            {
                proper = "Audio/Explosion5";
                radius = 38f;
            }
            else if (data.Pressure > 250f)
            {
                proper = "Audio/Explosion4";
                radius = 32f;
            }
            else if (data.Pressure > 100f)
            {
                proper = "Audio/Explosion3";
                radius = 27f;
            }
            else if (data.Pressure > 30f)
            {
                proper = "Audio/Explosion2";
                radius = 23f;
            }
            else
            {
                proper = "Audio/Explosion1";
                radius = 20f;
            }
            cover.CoverPlayedSound(proper, data.Position, 1f, radius, 1, "explosion");
        }

        /// <summary>Publishes host player damage as an event.</summary>
        internal void EmitHostDamage(in HostDamageRecord record)
        {
            // Uses the same wrap rule as explosion ids, so damage id 0 is never published either.
            uint id = unchecked((uint)++m_nextDamageId);
            if (id == 0)
            {
                id = unchecked((uint)++m_nextDamageId);
            }
            long tick = CurrentTick();
            var data = new Net.PlayerDamageData(id, tick, record.ClientId, record.Identity, record.Name, record.Position, record.Damage, record.HealthAfter);

            m_damageEmitted++;
            try
            {
                // Without a listener nothing happens beyond the m_damageEmitted count; no "no
                // listener" counter is kept here.
                HostPlayerDamaged?.Invoke(data);
            }
            catch (Exception ex)
            {
                LogOnce("emit-damage:" + ex.GetType().Name, "玩家伤害广播处理器异常（clientId=" + data.ClientId + "）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes a host firework burst as a cosmetic explosion event.
        /// </summary>
        public void PublishHostFirework(Vector3 position, int projectileValue)
        {
            // Clients never publish bursts; they only receive the host's.
            if (m_clientReplica)
            {
                return;
            }

            m_fireworksPublished++;
            // Bursts go out as kind 4, which the sound cover maps to the firework pop. The
            // unchecked cast keeps the bit pattern of a negative projectile value.
            var record = new HostExplosionRecord(position, 4, 0f, unchecked((uint)projectileValue), true, 0f, false);
            EmitHostExplosion(in record);
        }

        /// <summary>Client side: hands an explosion request to the listener that sends it to the host. Nothing is executed locally.</summary>
        public bool SubmitClientRequest(in Net.ExplosionRequestData request, out string reason)
        {
            // Counted before the listener check, so failed submissions are included.
            m_requestSubmissions++;
            var handler = ClientRequestSubmitted;
            if (handler == null)
            {
                // No listener: the request is dropped and nothing runs locally.
                reason = "no-request-listener";
                LogOnce("no-request-listener", "客户端提交爆炸请求 " + request.Describe() + "，但爆炸同步模块没有挂接 → 请求不会发出（不本地放爆炸）");
                return false;
            }
            try
            {
                handler(request);
            }
            catch (Exception ex)
            {
                reason = "submit-exception:" + ex.GetType().Name;
                LogOnce("submit:" + ex.GetType().Name, "提交爆炸请求 " + request.Describe() + " 异常：" + ex.GetType().Name + " " + ex.Message + " → 请求没有发出（不本地放爆炸）");
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>Host side: validates and executes a client request.
        /// Fuse ignite: the target must be a gunpowder keg or detonator within reach and the item a match.
        /// Throw: the item must be a throwable bomb, incendiary bomb or firework, the origin within reach; the host fires the projectile.</summary>
        public bool TryExecuteRequest(int clientId, in Net.ExplosionRequestData request, out Vector3 resultPosition, out string reason)
        {
            // resultPosition stays zero on every failure path.
            resultPosition = Vector3.Zero;
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "no-project";
                return false;
            }
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }

            var terrain = project.FindSubsystem<SubsystemTerrain>(throwOnError: false);
            if (terrain?.Terrain == null)
            {
                reason = "no-terrain";
                return false;
            }

            PlayerData playerData;
            ComponentPlayer player;
            Vector3 actorPosition;
            // The actor is resolved before the kind dispatch, so both kinds measure reach from
            // that player's body.
            if (!TryResolveActor(project, clientId, out playerData, out player, out actorPosition, out reason))
            {
                return false;
            }

            // Kind 1, fuse ignition. The position is snapped to a cell and reach is measured to
            // its centre; for example X = 10.7 gives cell 10 and centre 10.5.
            if (request.Kind == 1)
            {
                int x = Game.Terrain.ToCell(request.Position.X);
                int y = Game.Terrain.ToCell(request.Position.Y);
                int z = Game.Terrain.ToCell(request.Position.Z);
                var center = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
                if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(project), Vector3.Distance(actorPosition, center), out reason))
                {
                    return false;
                }

                int targetContents = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValue(x, y, z));
                // Contents 0, a missing block table or an index out of range gives null, which
                // fails the type check below.
                Block target = (targetContents > 0 && BlocksManager.Blocks != null && targetContents < BlocksManager.Blocks.Length)
                    ? BlocksManager.Blocks[targetContents]
                    : null;
                if (!(target is GunpowderKegBlock) && !(target is DetonatorBlock))
                {
                    reason = "block-illegal";
                    return false;
                }

                int itemContents = Game.Terrain.ExtractContents(request.ItemValue);
                Block item = (itemContents > 0 && BlocksManager.Blocks != null && itemContents < BlocksManager.Blocks.Length)
                    ? BlocksManager.Blocks[itemContents]
                    : null;
                if (!(item is MatchBlock))
                {
                    reason = "item-illegal";
                    return false;
                }

                var explosives = project.FindSubsystem<SubsystemExplosivesBlockBehavior>(throwOnError: false);
                if (explosives == null)
                {
                    reason = "no-explosives-behavior";
                    return false;
                }
                // The fuse is ignited only through the explosives behavior; when it reports false,
                // the request is refused and no state of this engine changes.
                if (!explosives.IgniteFuse(x, y, z))
                {
                    reason = "ignite-refused";
                    return false;
                }

                // An accepted ignition reports the cell centre, not the raw requested position.
                resultPosition = center;
                m_requestsAccepted++;
                reason = null;
                return true;
            }

            // Kind 2, throw. Only bombs, incendiary bombs and fireworks pass this branch.
            if (request.Kind == 2)
            {
                int itemContents = Game.Terrain.ExtractContents(request.ItemValue);
                Block item = (itemContents > 0 && BlocksManager.Blocks != null && itemContents < BlocksManager.Blocks.Length)
                    ? BlocksManager.Blocks[itemContents]
                    : null;
                if (!(item is BombBlock) && !(item is IncendiaryBombBlock) && !(item is FireworksBlock))
                {
                    reason = "item-illegal";
                    return false;
                }
                // An item that passes the type check must also be aimable and have a positive
                // ProjectileSpeed.
                if (!item.IsAimable || item.ProjectileSpeed <= 0f)
                {
                    reason = "item-not-throwable";
                    return false;
                }
                // Reach is measured to the reported throw origin, not to where the projectile will
                // land.
                if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(project), Vector3.Distance(actorPosition, request.Position), out reason))
                {
                    return false;
                }

                Vector3 direction = request.Direction;
                // Directions shorter than 0.5 are rejected, so a near-zero vector is never
                // normalized.
                if (direction.Length() < 0.5f)
                {
                    reason = "direction-zero";
                    return false;
                }
                direction = Vector3.Normalize(direction);

                var projectiles = project.FindSubsystem<SubsystemProjectiles>(throwOnError: false);
                if (projectiles == null)
                {
                    reason = "no-projectiles";
                    return false;
                }

                ComponentBody body = player?.ComponentBody;
                if (body == null)
                {
                    reason = "no-body";
                    return false;
                }

                // Speed and spin are decided by the host.
                float speed = item.ProjectileSpeed;
                // Strength scales speed by half its excess over 1; for example a StrengthFactor of
                // 1.4 gives 0.5 * 0.4 + 1 = 1.2, and a factor of 1 leaves the speed unchanged.
                if (player.ComponentLevel != null)
                {
                    speed *= 0.5f * (player.ComponentLevel.StrengthFactor - 1f) + 1f;
                }
                // The player's body velocity is added, so the thrown item keeps the thrower's
                // motion.
                Vector3 velocity = body.Velocity + direction * speed;
                // FireProjectile returning null means nothing was fired.
                if (projectiles.FireProjectile(request.ItemValue, request.Position, velocity, m_random.Vector3(5f, 10f), player) == null)
                {
                    reason = "projectile-blocked";
                    return false;
                }

                resultPosition = request.Position;
                m_requestsAccepted++;
                reason = null;
                return true;
            }

            // Any kind other than 1 or 2 is rejected.
            reason = "kind-unknown";
            return false;
        }

        /// <summary>
        /// Client id 0 resolves to this machine's own player through the spawner's local lookup;
        /// other ids resolve to spawned avatars. A player counts only if it has a body.
        /// </summary>
        private bool TryResolveActor(Project project, int clientId, out PlayerData playerData, out ComponentPlayer player, out Vector3 position, out string reason)
        {
            playerData = null;
            player = null;
            position = Vector3.Zero;
            if (m_spawner == null)
            {
                reason = "no-spawner";
                return false;
            }

            if (clientId == 0)
            {
                if (!m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
                {
                    return false;
                }
            }
            else if (!m_spawner.TryGet(clientId, out playerData) || playerData == null)
            {
                reason = "no-avatar";
                return false;
            }

            player = playerData.ComponentPlayer;
            if (player == null || player.ComponentBody == null)
            {
                reason = "no-player-body";
                return false;
            }

            position = player.ComponentBody.Position;
            reason = null;
            return true;
        }

        /// <summary>
        /// Exceptions from the presentation become a false result with a reason and a warning
        /// logged once per exception type.
        /// </summary>
        public bool Present(in Net.ExplosionEventData explosion, out string reason)
        {
            try
            {
                if (m_presentation == null)
                {
                    m_presentation = new ExplosionReplicaPresentation();
                }
                return m_presentation.TryPresent(in explosion, out reason);
            }
            catch (Exception ex)
            {
                reason = "present-exception:" + ex.GetType().Name;
                LogOnce("present:" + ex.GetType().Name, "客户端爆炸表现异常（" + explosion.Describe() + "）：" + ex.GetType().Name + " " + ex.Message + " → 本次不表现（明确计数，不静默）");
                return false;
            }
        }

        /// <summary>Client side: only counts received player damage; the health values are authoritative on the host.</summary>
        public bool PresentPlayerDamage(in Net.PlayerDamageData damage, out string reason)
        {
            // Only counts the damage; the health values come from the host and are not applied
            // here.
            if (GameManager.Project == null)
            {
                reason = "no-project";
                return false;
            }
            m_damagePresented++;
            reason = null;
            return true;
        }

        public string Describe()
        {
            return "clientReplica=" + m_clientReplica
                + " events=" + m_eventsEmitted + " noListener=" + m_eventsWithoutListener + " damage=" + m_damageEmitted + " fireworks=" + m_fireworksPublished
                + " requestSubmits=" + m_requestSubmissions + " accepted=" + m_requestsAccepted + " itemsConsumed=" + m_itemsConsumed
                + " damagePresented=" + m_damagePresented
                + (m_host == null ? " host=detached" : " " + m_host.Describe());
        }

        /// <summary>
        /// The "detect:" prefix keeps these keys apart from the engine's own warning keys.
        /// </summary>
        internal void LogDetectionProblemOnce(string key, string message)
        {
            LogOnce("detect:" + key, message);
        }

        private void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key that is already present, which suppresses repeat
            // warnings.
            if (!m_loggedOnce.Add(key))
            {
                return;
            }
            m_diagnostics?.Warn(m_ownerId, message);
        }

        private void Log(string message)
        {
            m_diagnostics?.Info(m_ownerId, message);
        }

        private long CurrentTick()
        {
            // Reads game time from m_project, which Pump sets, and converts it to milliseconds. It
            // falls back to 0 when no game info exists; the clamp below then keeps the previous
            // tick.
            var gameInfo = m_project?.FindSubsystem<SubsystemGameInfo>(throwOnError: false);
            long raw = gameInfo == null ? 0L : (long)(gameInfo.TotalElapsedGameTime * 1000.0);
            // Example: if the last tick was 5000 and the time now reads 4990, 5000 is returned
            // again.
            if (raw < m_lastEmittedTick)
            {
                raw = m_lastEmittedTick;
            }
            m_lastEmittedTick = raw;
            return raw;
        }

        /// <summary>
        /// The explicit interface members only forward to the public methods.
        /// </summary>
        bool IExplosionReplicaPort.TryExecuteRequest(int clientId, in Net.ExplosionRequestData request, out Vector3 resultPosition, out string reason)
        {
            return TryExecuteRequest(clientId, in request, out resultPosition, out reason);
        }

        bool IExplosionReplicaPort.TryConsumeRequestItem(in Net.ExplosionRequestData request, out string reason)
        {
            return TryConsumeRequestItem(in request, out reason);
        }

        bool IExplosionReplicaPort.Present(in Net.ExplosionEventData explosion, out string reason)
        {
            return Present(in explosion, out reason);
        }

        bool IExplosionReplicaPort.PresentPlayerDamage(in Net.PlayerDamageData damage, out string reason)
        {
            return PresentPlayerDamage(in damage, out reason);
        }

        /// <summary>Consumes one item of the request from the local player's inventory, preferring the reported slot.</summary>
        public bool TryConsumeRequestItem(in Net.ExplosionRequestData request, out string reason)
        {
            // Works on the local player's inventory, not on the requesting client's.
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "no-project";
                return false;
            }
            if (m_spawner == null)
            {
                reason = "no-spawner";
                return false;
            }
            PlayerData playerData;
            if (!m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
            {
                return false;
            }

            var miner = playerData.ComponentPlayer?.ComponentMiner;
            IInventory inventory = miner?.Inventory;
            if (inventory == null)
            {
                reason = "no-inventory";
                return false;
            }

            // The reported slot is used only if it still holds exactly the requested value with a
            // positive count.
            int slot = request.ActiveSlot;
            if (slot >= 0 && slot < inventory.SlotsCount && inventory.GetSlotValue(slot) == request.ItemValue && inventory.GetSlotCount(slot) > 0)
            {
                if (!TryConsumeSlot(miner, inventory, slot, request.Kind))
                {
                    reason = "active-slot-changed";
                    return false;
                }
                m_itemsConsumed++;
                reason = null;
                return true;
            }

            // Otherwise the first matching slot, in index order, is used.
            for (int i = 0; i < inventory.SlotsCount; i++)
            {
                if (inventory.GetSlotValue(i) == request.ItemValue && inventory.GetSlotCount(i) > 0)
                {
                    // For kind 1, a matching slot that is not the active slot fails in
                    // TryConsumeSlot; that failure is reported as active-slot-changed.
                    if (!TryConsumeSlot(miner, inventory, i, request.Kind))
                    {
                        reason = "active-slot-changed";
                        return false;
                    }
                    m_itemsConsumed++;
                    reason = null;
                    return true;
                }
            }

            reason = "item-not-in-inventory";
            return false;
        }

        /// <summary>
        /// Kind 1 removes one item through RemoveActiveTool, but only when the slot is the active
        /// one; every other kind removes one item straight from the slot.
        /// </summary>
        private static bool TryConsumeSlot(ComponentMiner miner, IInventory inventory, int slot, int kind)
        {
            if (kind == 1)
            {
                if (miner == null || miner.Inventory == null || miner.Inventory.ActiveSlotIndex != slot)
                {
                    return false;
                }
                miner.RemoveActiveTool(1);
                return true;
            }
            inventory.RemoveSlotItems(slot, 1);
            return true;
        }
    }
}
