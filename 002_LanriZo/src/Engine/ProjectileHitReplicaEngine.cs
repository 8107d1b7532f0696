/*
 * Hit relay for projectiles in both roles. On a host, BeginHostHitCapture and EndHostHitCapture
 * bracket a frame: Begin records which living body each fast projectile's path crosses and that
 * body's health. End turns any health drop into damage and raises HostProjectileHit with a
 * ProjectileHitData. On a client replica, Present turns such data into a floating damage number
 * near the listener. Pump must run to follow the current project, claim the projectile subsystem's
 * HitSink and refresh the client-replica flag that decides which role is active. Counters feed
 * Describe, and warnings are limited per key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameEntitySystem;
using Engine;
using Game;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine
{
    public sealed class ProjectileHitReplicaEngine : IProjectileHitPort, IProjectileHitHostSink
    {
        /// <summary>
        /// Minimum real-time gap, in milliseconds, between two LogProblem warnings with the same
        /// key.
        /// </summary>
        const int ProblemLogMs = 10000;
        /// <summary>
        /// Squared speed threshold: projectiles slower than 10 units per second are ignored.
        /// </summary>
        const float MinProjectileSpeedSquared = 100f;
        const float BodyInflateAmount = 0.2f;
        const float HitMarkerDirectionOffset = 0.75f;

        readonly NetworkAvatarSpawner m_spawner;
        readonly IModuleDiagnostics m_diagnostics;
        readonly string m_ownerId;

        Project m_project;
        SuSubsystemProjectiles m_projectiles;
        bool m_clientReplica;
        bool m_windowOpen;
        /// <summary>
        /// Kept as a long but handed out as uint by NextEventId, which skips zero.
        /// </summary>
        long m_nextEventId;
        /// <summary>
        /// Last tick handed out, so CurrentTick never goes backwards.
        /// </summary>
        long m_lastEmittedTick;
        readonly List<HitCandidate> m_candidates = new List<HitCandidate>();
        readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// Diagnostic counters, only ever incremented and read by Describe. Neither a project
        /// change nor Shutdown clears them.
        /// </summary>
        long m_captureWindows;
        long m_captureIdle;
        long m_captureEmpty;
        long m_captureRejects;
        long m_captureOverlap;
        long m_captureCandidates;
        long m_hitsEmitted;
        long m_damageBelowThreshold;
        long m_hostDropped;
        long m_emitWithoutListener;
        long m_emitFailures;
        long m_presentCalls;
        long m_presented;
        long m_skippedDistance;
        long m_skippedChunk;
        long m_noListener;
        long m_particleFaults;
        long m_resets;

        public ProjectileHitReplicaEngine(NetworkAvatarSpawner spawner, IModuleDiagnostics diagnostics, string ownerId)
        {
            m_spawner = spawner;
            m_diagnostics = diagnostics;
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "projectile-hit" : ownerId;
        }

        public bool IsClientReplica => m_clientReplica;
        /// <summary>
        /// Set from outside. While false, Begin counts an idle window and captures nothing.
        /// </summary>
        public bool WantHostCapture { get; set; }

        public event Action<ProjectileHitData> HostProjectileHit;

        /// <summary>
        /// Re-syncs with GameManager.Project on every call. A new project or projectile subsystem
        /// first detaches from the old one, so it no longer reports to this sink. HitSink is
        /// reassigned on every pump, so the current subsystem stays pointed here.
        /// </summary>
        public void Pump()
        {
            Project project = GameManager.Project;
            if (project != m_project)
            {
                DetachShell();
                m_project = project;
                m_resets++;
            }
            if (project == null)
            {
                m_clientReplica = false;
                return;
            }
            SuSubsystemProjectiles projectiles = project.FindSubsystem<SubsystemProjectiles>(false) as SuSubsystemProjectiles;
            if (projectiles != m_projectiles)
            {
                DetachShell();
                m_projectiles = projectiles;
            }
            if (m_projectiles != null)
            {
                m_projectiles.HitSink = this;
            }
            SubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false);
            // Only the subclass terrain can mark a client replica. With a plain terrain subsystem
            // this instance acts as a host.
            m_clientReplica = terrain is SuSubsystemTerrain su && su.ClientReplica;
        }

        /// <summary>
        /// HitSink is cleared only if it still refers to this instance, so a sink installed by
        /// someone else is left alone.
        /// </summary>
        void DetachShell()
        {
            if (m_projectiles != null && ReferenceEquals(m_projectiles.HitSink, this))
            {
                m_projectiles.HitSink = null;
            }
            m_projectiles = null;
        }

        public void Shutdown()
        {
            DetachShell();
            m_project = null;
            m_clientReplica = false;
            m_windowOpen = false;
            m_candidates.Clear();
        }

        /// <summary>
        /// Opens this frame's capture window on the host: every projectile fast enough to hurt
        /// (speed above 10) whose path this frame crosses a body's box, inflated by 0.2, becomes a
        /// candidate with the body's health read before the engine resolves the hit. A window left
        /// open by a missing End is dropped first.
        /// </summary>
        public void BeginHostHitCapture(float deltaTime)
        {
            if (m_windowOpen)
            {
                m_captureOverlap++;
                m_windowOpen = false;
                m_candidates.Clear();
            }
            // Clients, idle hosts and hosts without a projectile subsystem or project capture
            // nothing, and m_windowOpen stays false, so End returns at once.
            if (m_clientReplica || !WantHostCapture || m_projectiles == null || m_project == null)
            {
                m_captureIdle++;
                return;
            }
            // Written as !(> 0) so a NaN step is rejected too.
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
            {
                m_captureRejects++;
                return;
            }
            m_captureWindows++;
            m_candidates.Clear();
            SubsystemBodies bodies = m_project.FindSubsystem<SubsystemBodies>(false);
            if (bodies != null)
            {
                foreach (Projectile projectile in m_projectiles.Projectiles)
                {
                    if (projectile == null || projectile.ToRemove
                        || projectile.Velocity.LengthSquared() < MinProjectileSpeedSquared)
                    {
                        continue;
                    }
                    Vector3 start = projectile.Position;
                    Vector3 step = projectile.Velocity * deltaTime;
                    ComponentBody owner = projectile.Owner?.ComponentBody;
                    foreach (ComponentBody body in bodies.Bodies)
                    {
                        // A projectile never hits its own owner's body.
                        if (body == null || ReferenceEquals(body, owner))
                        {
                            continue;
                        }
                        ComponentHealth health = body.Entity?.FindComponent<ComponentHealth>();
                        // Bodies without health or already at zero are skipped, so a later body on
                        // the same path can still be chosen.
                        if (health == null || health.Health <= 0f)
                        {
                            continue;
                        }
                        BoundingBox box = body.BoundingBox;
                        Vector3 inflate = new Vector3(BodyInflateAmount);
                        // Example: start (0,1,0), step (10,0,0), box (4,0,-1)..(5,2,1) inflated to
                        // (3.8,-0.2,-1.2)..(5.2,2.2,1.2). X gives t0 0.38 and t1 0.52, and Y and Z
                        // hold still inside, so t is 0.38 and the hit point is (3.8,1,0).
                        float? t = SegmentEntry(start, step, box.Min - inflate, box.Max + inflate);
                        if (!t.HasValue)
                        {
                            continue;
                        }
                        // The Health reference is kept, so End can read the value after the engine
                        // update and compare it with HealthBefore.
                        m_candidates.Add(new HitCandidate
                        {
                            Health = health,
                            HealthBefore = health.Health,
                            HitPoint = start + step * t.Value,
                            Direction = Vector3.Normalize(projectile.Velocity),
                            AttackerVelocity = projectile.Velocity,
                        });
                        m_captureCandidates++;
                        // One projectile hits at most one body in a frame.
                        break;
                    }
                }
            }
            m_windowOpen = true;
        }

        /// <summary>
        /// Where along start + t * step (t in 0..1) the segment enters the box, or null when it
        /// misses. A start inside the box enters at 0.
        /// </summary>
        static float? SegmentEntry(Vector3 start, Vector3 step, Vector3 min, Vector3 max)
        {
            float enter = 0f;
            float exit = 1f;
            float[] s = { start.X, start.Y, start.Z };
            float[] d = { step.X, step.Y, step.Z };
            float[] lo = { min.X, min.Y, min.Z };
            float[] hi = { max.X, max.Y, max.Z };
            for (int axis = 0; axis < 3; axis++)
            {
                // A still axis either stays inside its slab for the whole step or misses the box
                // entirely.
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (s[axis] < lo[axis] || s[axis] > hi[axis])
                    {
                        return null;
                    }
                    continue;
                }
                // Entry and exit parameters for this axis's slab. Swapping them handles negative
                // motion.
                float t0 = (lo[axis] - s[axis]) / d[axis];
                float t1 = (hi[axis] - s[axis]) / d[axis];
                if (t0 > t1)
                {
                    (t0, t1) = (t1, t0);
                }
                enter = Math.Max(enter, t0);
                exit = Math.Min(exit, t1);
                // The latest entry is past the earliest exit, so the slabs never overlap within
                // 0..1.
                if (enter > exit)
                {
                    return null;
                }
            }
            return enter;
        }

        /// <summary>
        /// Closes the window. For each candidate, damage is the health drop times AttackResilience:
        /// 1.0 falling to 0.75 with resilience 20 gives 5. Candidates are then emitted in order to
        /// the event.
        /// </summary>
        public void EndHostHitCapture()
        {
            if (!m_windowOpen)
            {
                return;
            }
            m_windowOpen = false;
            if (m_candidates.Count == 0)
            {
                m_captureEmpty++;
                return;
            }
            // The cap applies to positions in the candidate list. Candidates skipped earlier still
            // take up places, and those at index 32 or beyond are counted as dropped.
            int emitCount = m_candidates.Count < 32 ? m_candidates.Count : 32;
            for (int i = 0; i < m_candidates.Count; i++)
            {
                HitCandidate candidate = m_candidates[i];
                if (candidate.Health == null)
                {
                    continue;
                }
                float dmg = (candidate.HealthBefore - candidate.Health.Health) * candidate.Health.AttackResilience;
                // Also rejects NaN, since the comparison with NaN is false.
                if (!(dmg > 0.0001f))
                {
                    m_damageBelowThreshold++;
                    continue;
                }
                if (i >= emitCount)
                {
                    m_hostDropped++;
                    LogProblem("capture-limit", "一次 Update 内投射物命中超过 "
                        + 32.ToString()
                        + " 条 → 多出的不中继（累计 projectileHitDropped="
                        + m_hostDropped.ToString() + "）");
                    continue;
                }
                // The handler is copied once per candidate, so a listener that unsubscribes
                // mid-loop does not cause a null call.
                Action<ProjectileHitData> handler = HostProjectileHit;
                if (handler == null)
                {
                    m_emitWithoutListener++;
                    LogOnce("no-listener",
                        "投射物命中没有监听者（命中反馈模块未装配）→ 只计数，不广播（累计 "
                        + m_emitWithoutListener.ToString() + " 条）");
                    continue;
                }
                // A tick and an event id are used only when a listener exists. Ids therefore
                // follow emit attempts, including attempts whose handler throws.
                ProjectileHitData data = new ProjectileHitData(CurrentTick(), NextEventId(),
                    candidate.HitPoint, candidate.Direction, candidate.AttackerVelocity, dmg);
                try
                {
                    handler(data);
                    m_hitsEmitted++;
                }
                catch (Exception ex)
                {
                    // A throwing handler is counted and logged, and the loop moves on to the next
                    // candidate.
                    m_emitFailures++;
                    LogProblem("emit:" + ex.GetType().Name, "投射物命中广播处理器异常（"
                        + data.Describe() + "）：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            m_candidates.Clear();
        }

        /// <summary>
        /// Client-side display. The checks run in order, and the first failure sets reason and
        /// returns false. Only a replica with particles, terrain, sky and a listener, a hit within
        /// view and a loaded chunk shows the number.
        /// </summary>
        public bool Present(in ProjectileHitData data, out string reason)
        {
            reason = null;
            m_presentCalls++;
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "no-project";
                return false;
            }
            if (project != m_project)
            {
                // A changed project is picked up here, so the replica flag is current before it is
                // checked.
                Pump();
            }
            if (!m_clientReplica)
            {
                reason = "not-client-replica";
                return false;
            }
            SubsystemParticles particles = project.FindSubsystem<SubsystemParticles>(false);
            if (particles == null)
            {
                reason = "no-particles-subsystem";
                return false;
            }
            SubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false);
            if (terrain == null)
            {
                reason = "no-terrain-subsystem";
                return false;
            }
            SubsystemSky sky = project.FindSubsystem<SubsystemSky>(false);
            if (sky == null)
            {
                reason = "no-sky-subsystem";
                return false;
            }
            Vector3 listener;
            if (!TryGetListenerPosition(project, out listener, out reason))
            {
                m_noListener++;
                return false;
            }
            float distance;
            if (!ProjectileHitViewPolicy.IsWithinClientView(data.Position, listener, sky.VisibilityRange, out distance))
            {
                m_skippedDistance++;
                reason = "distance";
                return false;
            }
            // The chunk is looked up from the floored X and Z, so an X of -0.5 uses cell -1.
            int cx = (int)Math.Floor(data.Position.X);
            int cz = (int)Math.Floor(data.Position.Z);
            TerrainChunk chunk = terrain.Terrain.GetChunkAtCell(cx, cz);
            // Relies on the enum order: any state up to and including InvalidContents4 counts as
            // not ready.
            if (chunk == null || chunk.State <= TerrainChunkState.InvalidContents4)
            {
                m_skippedChunk++;
                reason = "chunk-not-ready";
                return false;
            }
            try
            {
                // The number appears 0.75 along the hit direction, and its drift vector is the
                // direction plus the attacker's velocity.
                Vector3 particlePos = data.Position + HitMarkerDirectionOffset * data.Direction;
                Vector3 gravity = data.Direction + data.Velocity;
                Color color = Color.White;
                // Shown negated and rounded to a whole number with invariant culture, so a damage
                // of 5.6 reads "-6".
                float negDamage = -data.Damage;
                HitValueParticleSystem ps = new HitValueParticleSystem(particlePos, gravity, color,
                    negDamage.ToString("0", CultureInfo.InvariantCulture));
                particles.AddParticleSystem(ps);
            }
            catch (Exception ex)
            {
                m_particleFaults++;
                reason = "particle-" + ex.GetType().Name;
                LogProblem("particle:" + ex.GetType().Name,
                    "客户端创建伤害数字失败（" + data.Describe() + "）："
                    + ex.GetType().Name + " " + ex.Message + "（累计 projectileHitParticleFaults="
                    + m_particleFaults.ToString() + "）");
                return false;
            }
            m_presented++;
            return true;
        }

        /// <summary>
        /// Uses the first audio listener if there is one, then falls back to the local player's
        /// body position from the spawner, and otherwise fails with "no-listener".
        /// </summary>
        bool TryGetListenerPosition(Project project, out Vector3 position, out string reason)
        {
            position = Vector3.Zero;
            reason = null;
            SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);
            if (audio != null)
            {
                ReadOnlyList<Vector3> listeners = audio.ListenerPositions;
                if (listeners.Count > 0)
                {
                    position = listeners[0];
                    return true;
                }
            }
            if (m_spawner != null
                && m_spawner.TryGetLocalPlayer(project, out PlayerData player, out _)
                && player?.ComponentPlayer?.ComponentBody != null)
            {
                position = player.ComponentPlayer.ComponentBody.Position;
                return true;
            }
            reason = "no-listener";
            return false;
        }

        uint NextEventId()
        {
            // The cast wraps every 2^32 increments. A counter of 4294967296 casts to 0, so it
            // advances again and returns 1.
            uint value = (uint)++m_nextEventId;
            if (value == 0)
            {
                value = (uint)++m_nextEventId; // 回绕到 0 时再取一次，避免和默认值撞上
            }
            return value;
        }

        /// <summary>
        /// Milliseconds of game time, never below the last value returned. If the last was 5000 and
        /// game time now gives 4990, 5000 is returned. Without game info the raw value is 0, which
        /// the same clamp raises.
        /// </summary>
        long CurrentTick()
        {
            SubsystemGameInfo info = m_project?.FindSubsystem<SubsystemGameInfo>(false);
            long ms = info == null ? 0L : (long)(info.TotalElapsedGameTime * 1000.0);
            if (ms < m_lastEmittedTick)
            {
                ms = m_lastEmittedTick;
            }
            m_lastEmittedTick = ms;
            return ms;
        }

        public string Describe()
        {
            return "hitCaptureWindows=" + m_captureWindows.ToString()
                + " hitCaptureIdle=" + m_captureIdle.ToString()
                + " hitCaptureCandidates=" + m_captureCandidates.ToString()
                + " hitCaptureEmpty=" + m_captureEmpty.ToString()
                + " hitCaptureRejected=" + m_captureRejects.ToString()
                + " hitDamageBelowThreshold=" + m_damageBelowThreshold.ToString()
                + " hitDropped=" + m_hostDropped.ToString()
                + " hitEmitted=" + m_hitsEmitted.ToString()
                + " hitEmitWithoutListener=" + m_emitWithoutListener.ToString()
                + " hitEmitFailures=" + m_emitFailures.ToString()
                + " · hitPresentCalls=" + m_presentCalls.ToString()
                + " hitPresented=" + m_presented.ToString()
                + " hitSkippedDistance=" + m_skippedDistance.ToString()
                + " hitSkippedChunk=" + m_skippedChunk.ToString()
                + " hitNoListener=" + m_noListener.ToString()
                + " hitParticleFaults=" + m_particleFaults.ToString()
                + " hitResets=" + m_resets.ToString();
        }

        /// <summary>
        /// Warns at most once per key for the instance's lifetime.
        /// </summary>
        void LogOnce(string key, string message)
        {
            if (!m_loggedOnce.Add(key))
            {
                return;
            }
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Warns at most once per key every 10 seconds of real time. A key logged at 1000 ms is
        /// suppressed at 8000 ms and logged again at 11000 ms.
        /// </summary>
        void LogProblem(string key, string message)
        {
            long nowMs = (long)(Time.RealTime * 1000.0);
            if (m_lastProblemMs.TryGetValue(key, out long last) && nowMs - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        bool IProjectileHitPort.Present(in ProjectileHitData data, out string reason)
            => Present(in data, out reason);

        /// <summary>
        /// One possible hit found in Begin and resolved in End, holding the pre-update health and
        /// the hit geometry to relay.
        /// </summary>
        struct HitCandidate
        {
            public ComponentHealth Health;
            public float HealthBefore;
            public Vector3 HitPoint;
            public Vector3 Direction;
            public Vector3 AttackerVelocity;
        }
    }
}
