/*
 * Lets only the host run firework projectiles. On a client replica, both the per-frame update and
 * OnFiredAsProjectile return at once. On the host, firing adds a trail, a whoosh and noise, then
 * queues a delayed burst through SubsystemTime. When the burst runs, it removes the projectile,
 * explodes it, and publishes it through the explosion engine, but only if CanBurst was true. Load
 * caches the subsystems, and any of them may be null.
 */
using Engine;
using Game;
using GameEntitySystem;
using TemplatesDatabase;

namespace LanriZo.Engine
{
    /// <summary>
    /// Multiplayer customization of the firework projectile behavior: on a client replica the firework is neither updated nor burst locally;
    /// the host bursts it and publishes the burst through the explosion-sync adapter.
    /// </summary>
    public sealed class SuSubsystemFireworksBlockBehavior : SubsystemFireworksBlockBehavior, IUpdateable
    {
        private readonly global::Engine.Random m_random = new global::Engine.Random();
        private SubsystemProjectiles m_projectiles;
        private SubsystemAudio m_audio;
        private SubsystemNoise m_noise;
        private SubsystemTime m_time;

        protected override void Load(ValuesDictionary valuesDictionary)
        {
            base.Load(valuesDictionary);
            m_projectiles = Project.FindSubsystem<SubsystemProjectiles>(throwOnError: false);
            m_audio = Project.FindSubsystem<SubsystemAudio>(throwOnError: false);
            m_noise = Project.FindSubsystem<SubsystemNoise>(throwOnError: false);
            m_time = Project.FindSubsystem<SubsystemTime>(throwOnError: false);
        }

        void IUpdateable.Update(float dt)
        {
            if (IsClientReplica)
            {
                return;
            }

            base.Update(dt);
        }

        public override void OnFiredAsProjectile(Projectile projectile)
        {
            if (IsClientReplica)
            {
                return;
            }

            int data = Game.Terrain.ExtractData(projectile.Value);
            // A firework with altitude 0 bursts after 0.8 seconds; any other altitude waits 1.3
            // seconds.
            float burstDelay = ((FireworksBlock.GetAltitude(data) == 0) ? 0.8f : 1.3f);
            m_projectiles?.AddTrail(projectile, Vector3.Zero, new FireworksTrailParticleSystem());
            m_audio?.PlayRandomSound("Audio/FireworksWhoosh", 1f, m_random.Float(-0.2f, 0.2f), projectile.Position, 8f, true);
            m_noise?.MakeNoise(projectile.Position, 1f, 10f);
            // Without SubsystemTime no burst is queued, even though the trail and sound have
            // already started.
            if (m_time == null)
            {
                ModLog.Warn("[ZalneRex] Firework behavior is missing SubsystemTime: firework bursts will not sync (explicit failure)");
                return;
            }

            m_time.QueueGameTimeDelayedExecution(m_time.GameTime + (double)burstDelay, () =>
            {
                // Skips the burst when the projectile was already marked for removal before the
                // delay ran out.
                if (projectile.ToRemove)
                {
                    return;
                }

                projectile.ToRemove = true;
                // CanBurst is checked before the local explosion, and its result only decides
                // whether the burst is published.
                bool canBurst = CanBurst(projectile.Position);
                ExplodeFireworks(projectile.Position, data);
                if (canBurst)
                {
                    GetReplica()?.PublishHostFirework(projectile.Position, projectile.Value);
                }
            });
        }

        private bool CanBurst(Vector3 position)
        {
            if (SubsystemTerrain == null)
            {
                return false;
            }

            // Three random rays run 15 units down, each shifted sideways by up to 3 units on X and
            // Z; any terrain hit stops the publish.
            for (int i = 0; i < 3; i++)
            {
                Vector3 direction = new Vector3(m_random.Float(-3f, 3f), -15f, m_random.Float(-3f, 3f));
                if (SubsystemTerrain.Raycast(position, position + direction, false, true, null) != null)
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsClientReplica => (SubsystemTerrain as SuSubsystemTerrain)?.ClientReplica ?? false;

        private ExplosionReplicaEngine GetReplica()
            => (Project?.FindSubsystem<SubsystemExplosions>(throwOnError: false) as SuSubsystemExplosions)?.Replica;
    }
}
