/*
 * Client-side firing for the bow, crossbow and musket when the terrain subsystem reports a client
 * replica. Each overridden OnAim acts only when an aim completes: it reads the active inventory
 * slot, builds a ProjectileFireIntent with a launch point beside the eye, and submits it to the
 * PickableReplicaEngine returned by ProjectileFireClient.GetReplica. No projectile is created
 * locally. Sound and effects from ProjectileFirePresentation play only after the submit succeeds.
 * Other aim states and other items go to the base behavior, and a missing replica is warned about
 * once per behavior instance.
 */
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    /// Local feedback only, with no game-state change beyond the miner poke and musket recoil.
    /// Project, miner and each subsystem may be null, and the null-conditional calls then skip that
    /// effect. Each call creates its own Random to jitter the sound arguments.
    /// </summary>
    internal static class ProjectileFirePresentation
    {
        public static void PlayThrow(GameEntitySystem.Project project, ComponentMiner miner, Vector3 position)
        {
            global::Engine.Random random = new global::Engine.Random();
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            audio?.PlaySound("Audio/Throw", random.Float(0.2f, 0.3f),
                random.Float(-0.2f, 0.2f), position, 2f, true);
            // Apart from the sound, this is the only effect of a throw, and it is skipped when no
            // miner is passed.
            miner?.Poke(false);
        }

        public static void PlayBow(GameEntitySystem.Project project, Vector3 position, bool crossbow)
        {
            global::Engine.Random random = new global::Engine.Random();
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            audio?.PlaySound("Audio/Bow", 1f, random.Float(-0.1f, 0.1f), position, 3f, true);
            // The crossbow plays the bow sound plus a second sound, so a crossbow shot is never
            // silent where a bow shot is heard.
            if (crossbow)
            {
                audio?.PlaySound("Audio/CrossbowBoing", 1f,
                    random.Float(-0.1f, 0.1f), position, 3f, 0f);
            }
        }

        public static void PlayMusket(GameEntitySystem.Project project, ComponentMiner miner,
            Vector3 origin, Vector3 direction)
        {
            global::Engine.Random random = new global::Engine.Random();
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            SubsystemParticles particles = project?.FindSubsystem<SubsystemParticles>(false);
            SubsystemNoise noise = project?.FindSubsystem<SubsystemNoise>(false);
            SubsystemTerrain terrain = project?.FindSubsystem<SubsystemTerrain>(false);
            audio?.PlaySound("Audio/MusketFire", 1f, random.Float(-0.1f, 0.1f), origin, 10f, true);
            if (particles != null && terrain != null)
            {
                // Smoke starts 0.3 units ahead of the origin, so the direction is expected to be
                // unit length. Aiming along (0,0,1) puts it at origin + (0,0,0.3). Callers in this
                // file pass a normalized direction.
                particles.AddParticleSystem(new GunSmokeParticleSystem(terrain, origin + 0.3f * direction, direction));
            }
            noise?.MakeNoise(origin, 1f, 40f);
            // Recoil pushes the shooter against the aim: aiming along (1,0,0) applies (-4,0,0). It
            // is skipped if any link in the miner chain is null.
            miner?.ComponentCreature?.ComponentBody?.ApplyImpulse(-4f * direction);
        }

        public static void PlayMisfire(GameEntitySystem.Project project, Vector3 origin)
        {
            global::Engine.Random random = new global::Engine.Random();
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            audio?.PlaySound("Audio/MusketMisfire", 1f, random.Float(-0.1f, 0.1f), origin, 3f, true);
        }

        /// <summary>
        /// Variant driven by a misfire flag. A misfire plays only its own sound and returns. A
        /// normal shot plays the fire sound and smoke but makes no noise and gives no recoil. It
        /// normalizes the direction itself before offsetting the smoke.
        /// </summary>
        public static void PlayMusketPresentation(GameEntitySystem.Project project, Vector3 origin,
            Vector3 direction, bool misfire)
        {
            global::Engine.Random random = new global::Engine.Random();
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            if (misfire)
            {
                audio?.PlaySound("Audio/MusketMisfire", 1f, random.Float(-0.1f, 0.1f), origin, 3f, true);
                return;
            }
            audio?.PlaySound("Audio/MusketFire", 1f, random.Float(-0.1f, 0.1f), origin, 10f, true);
            SubsystemParticles particles = project?.FindSubsystem<SubsystemParticles>(false);
            SubsystemTerrain terrain = project?.FindSubsystem<SubsystemTerrain>(false);
            if (particles != null && terrain != null)
            {
                particles.AddParticleSystem(new GunSmokeParticleSystem(terrain, origin + 0.3f * Vector3.Normalize(direction), direction));
            }
        }
    }

    public sealed class SuSubsystemBowBlockBehavior : SubsystemBowBlockBehavior
    {
        /// <summary>
        /// Per-instance flag, so each behavior warns about a missing replica at most once for its
        /// lifetime.
        /// </summary>
        bool m_warnedNoReplica;

        public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
        {
            // Only the release of a completed aim on a client replica is intercepted. Hosts and
            // intermediate aim states keep the stock behavior.
            if (!IsClientReplica || state != AimState.Completed)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            IInventory inventory = componentMiner?.Inventory;
            if (inventory == null)
            {
                // Inventory problems return false without consulting the base behavior, so nothing
                // fires.
                return false;
            }
            int slot = inventory.ActiveSlotIndex;
            if (slot < 0 || slot >= inventory.SlotsCount)
            {
                return false;
            }
            int value = inventory.GetSlotValue(slot);
            if (inventory.GetSlotCount(slot) <= 0 || value == 0)
            {
                return false;
            }
            int contents = Game.Terrain.ExtractContents(value);
            if (contents != BowBlock.Index)
            {
                // Any item other than the bow goes back to the base behavior, as does a block
                // table entry of another type below.
                return base.OnAim(aim, componentMiner, state);
            }
            if (BlocksManager.Blocks[contents] as BowBlock == null)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            int data = Game.Terrain.ExtractData(value);
            if (!Game.BowBlock.GetArrowType(data).HasValue)
            {
                // The message does not stop the request. The intent is still built and submitted
                // below even with no arrow loaded.
                componentMiner.ComponentPlayer?.ComponentGui.DisplaySmallMessage("Load an arrow first", Color.White, true, false);
            }
            // Launch point: eye position, 0.3 to the body's right and 0.2 down. With the eye at
            // (0,1.6,0), right (1,0,0) and up (0,1,0), that gives (0.3,1.4,0).
            Vector3 launchPos = componentMiner.ComponentCreature.ComponentCreatureModel.EyePosition
                + componentMiner.ComponentCreature.ComponentBody.Matrix.Right * 0.3f
                - componentMiner.ComponentCreature.ComponentBody.Matrix.Up * 0.2f;
            // Draw is clamped to 0..15 before it goes into the intent, so a stored 20 is sent as
            // 15.
            int draw = MathUtils.Clamp(Game.BowBlock.GetDraw(data), 0, 15);
            // The first argument is 2 for the bow, 3 for the crossbow and 4 for the musket. The
            // slot value and slot index travel along with the launch data.
            ProjectileFireIntent intent = new ProjectileFireIntent(2, value, slot,
                launchPos, Vector3.Normalize(aim.Direction), draw);
            PickableReplicaEngine replica = ProjectileFireClient.GetReplica(Project, out string reason);
            if (replica == null)
            {
                WarnNoReplicaOnce(reason);
                return false;
            }
            // The submit's out value is discarded. A refusal returns false, so no sound plays for
            // a request that was not sent.
            if (!replica.SubmitClientProjectileFire(in intent, out _))
            {
                return false;
            }
            ProjectileFirePresentation.PlayBow(Project, launchPos, false);
            return true;
        }

        /// <summary>
        /// Read on every call, so a change in the terrain subsystem's ClientReplica flag takes
        /// effect on the next aim.
        /// </summary>
        bool IsClientReplica => SubsystemTerrain is SuSubsystemTerrain s && s.ClientReplica;

        void WarnNoReplicaOnce(string reason)
        {
            if (m_warnedNoReplica)
            {
                return;
            }
            m_warnedNoReplica = true;
            ModLog.Warn("[ZalneRex] Client drew a bow without the entity-replication adapter ("
                + reason + "）→ 请求不会发出，本机也不生成幽灵箭（检查实体复制模块是否 Active）");
        }
    }

    public sealed class SuSubsystemCrossbowBlockBehavior : SubsystemCrossbowBlockBehavior
    {
        bool m_warnedNoReplica;

        public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
        {
            if (!IsClientReplica || state != AimState.Completed)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            IInventory inventory = componentMiner?.Inventory;
            if (inventory == null)
            {
                return false;
            }
            int slot = inventory.ActiveSlotIndex;
            if (slot < 0 || slot >= inventory.SlotsCount)
            {
                return false;
            }
            int value = inventory.GetSlotValue(slot);
            if (inventory.GetSlotCount(slot) <= 0 || value == 0)
            {
                return false;
            }
            int contents = Game.Terrain.ExtractContents(value);
            if (contents != CrossbowBlock.Index)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            if (BlocksManager.Blocks[contents] as CrossbowBlock == null)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            int data = Game.Terrain.ExtractData(value);
            int draw = Game.CrossbowBlock.GetDraw(data);
            // Only a full draw of exactly 15 skips the first message, and the bolt check runs only
            // then. In every case the request is still sent.
            if (draw != 15)
            {
                componentMiner.ComponentPlayer?.ComponentGui.DisplaySmallMessage("Draw the crossbow first", Color.White, true, false);
            }
            else if (!Game.CrossbowBlock.GetArrowType(data).HasValue)
            {
                componentMiner.ComponentPlayer?.ComponentGui.DisplaySmallMessage("Load a bolt first", Color.White, true, false);
            }
            Vector3 launchPos = componentMiner.ComponentCreature.ComponentCreatureModel.EyePosition
                + componentMiner.ComponentCreature.ComponentBody.Matrix.Right * 0.3f
                - componentMiner.ComponentCreature.ComponentBody.Matrix.Up * 0.2f;
            ProjectileFireIntent intent = new ProjectileFireIntent(3, value, slot,
                launchPos, Vector3.Normalize(aim.Direction), MathUtils.Clamp(draw, 0, 15));
            PickableReplicaEngine replica = ProjectileFireClient.GetReplica(Project, out string reason);
            if (replica == null)
            {
                WarnNoReplicaOnce(reason);
                return false;
            }
            if (!replica.SubmitClientProjectileFire(in intent, out _))
            {
                return false;
            }
            ProjectileFirePresentation.PlayBow(Project, launchPos, true);
            return true;
        }

        bool IsClientReplica => SubsystemTerrain is SuSubsystemTerrain s && s.ClientReplica;

        void WarnNoReplicaOnce(string reason)
        {
            if (m_warnedNoReplica)
            {
                return;
            }
            m_warnedNoReplica = true;
            ModLog.Warn("[ZalneRex] Client drew a crossbow without the entity-replication adapter ("
                + reason + "）→ 请求不会发出，本机也不生成幽灵弩箭（检查实体复制模块是否 Active）");
        }
    }

    public sealed class SuSubsystemMusketBlockBehavior : SubsystemMusketBlockBehavior
    {
        bool m_warnedNoReplica;

        public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
        {
            if (!IsClientReplica || state != AimState.Completed)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            IInventory inventory = componentMiner?.Inventory;
            if (inventory == null)
            {
                return false;
            }
            int slot = inventory.ActiveSlotIndex;
            if (slot < 0 || slot >= inventory.SlotsCount)
            {
                return false;
            }
            int value = inventory.GetSlotValue(slot);
            if (inventory.GetSlotCount(slot) <= 0 || value == 0)
            {
                return false;
            }
            int contents = Game.Terrain.ExtractContents(value);
            if (contents != MusketBlock.Index)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            if (BlocksManager.Blocks[contents] as MusketBlock == null)
            {
                return base.OnAim(aim, componentMiner, state);
            }
            int data = Game.Terrain.ExtractData(value);
            // An uncocked hammer ends the aim with true. Nothing is submitted and the base
            // behavior is not called.
            if (!Game.MusketBlock.GetHammerState(data))
            {
                return true;
            }
            if (Game.MusketBlock.GetLoadState(data) == MusketBlock.LoadState.Empty)
            {
                componentMiner.ComponentPlayer?.ComponentGui.DisplaySmallMessage("Load gunpowder first", Color.White, true, false);
            }
            Vector3 launchPos = componentMiner.ComponentCreature.ComponentCreatureModel.EyePosition
                + componentMiner.ComponentCreature.ComponentBody.Matrix.Right * 0.3f
                - componentMiner.ComponentCreature.ComponentBody.Matrix.Up * 0.2f;
            Vector3 direction = Vector3.Normalize(aim.Direction);
            ProjectileFireIntent intent = new ProjectileFireIntent(4, value, slot,
                launchPos, direction, 1);
            PickableReplicaEngine replica = ProjectileFireClient.GetReplica(Project, out string reason);
            if (replica == null)
            {
                WarnNoReplicaOnce(reason);
                return false;
            }
            if (!replica.SubmitClientProjectileFire(in intent, out _))
            {
                return false;
            }
            // Feedback depends on how deeply the shooter's body is immersed: a factor of 0.5 plays
            // the misfire sound, while 0.4 or less plays the full shot. Both run only after a
            // successful submit.
            if (componentMiner.ComponentCreature.ComponentBody.ImmersionFactor > 0.4f)
            {
                ProjectileFirePresentation.PlayMisfire(Project, launchPos);
            }
            else
            {
                ProjectileFirePresentation.PlayMusket(Project, componentMiner, launchPos, direction);
            }
            return true;
        }

        bool IsClientReplica => SubsystemTerrain is SuSubsystemTerrain s && s.ClientReplica;

        void WarnNoReplicaOnce(string reason)
        {
            if (m_warnedNoReplica)
            {
                return;
            }
            m_warnedNoReplica = true;
            ModLog.Warn("[ZalneRex] Client fired a musket without the entity-replication adapter ("
                + reason + "）→ 请求不会发出，本机也不生成幽灵子弹（检查实体复制模块是否 Active）");
        }
    }

    /// <summary>
    /// GetReplica returns the replica only when the projectile subsystem is the
    /// SuSubsystemProjectiles subclass and its Replica is set. Otherwise it returns null with one
    /// of three reason strings that go into the once-only warnings.
    /// </summary>
    internal static class ProjectileFireClient
    {
        public static PickableReplicaEngine GetReplica(GameEntitySystem.Project project, out string reason)
        {
            reason = null;
            if (project == null)
            {
                reason = "no-project";
                return null;
            }
            if (project.FindSubsystem<SubsystemProjectiles>(false) is SuSubsystemProjectiles projectiles)
            {
                if (projectiles.Replica != null)
                {
                    return projectiles.Replica;
                }
                // The subclass is present but has no Replica assigned yet.
                reason = "replica-not-pumped";
                return null;
            }
            reason = "projectile-shell-missing";
            return null;
        }
    }
}
