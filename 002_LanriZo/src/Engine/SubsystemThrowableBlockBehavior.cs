using System;
using Engine;
using Game;
using GameEntitySystem;
using TemplatesDatabase;

namespace LanriZo.Engine
{
    /// <summary>
    /// Multiplayer customization of block throwing:
    /// - When this machine is a client replica, a completed aim does not throw locally: explosives submit an explosion request to the host,
    ///   other aimable blocks submit a projectile fire intent (the host is authoritative, avoiding double shots);
    /// - Everything else (single machine/host) reverts to vanilla base.OnAim.
    /// </summary>
    public sealed class SuSubsystemThrowableBlockBehavior : SubsystemThrowableBlockBehavior
    {
        private bool m_warnedNoReplica;
        private bool m_warnedNoProjectileReplica;

        public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
        {
            // Only a completed aim on a client replica is intercepted. Aiming in progress, the
            // host and single player all go to vanilla.
            if (!IsClientReplica || state != AimState.Completed)
            {
                return base.OnAim(aim, componentMiner, state);
            }

            if (componentMiner?.Inventory == null)
            {
                return false;
            }

            int activeSlot = componentMiner.Inventory.ActiveSlotIndex;
            int value = componentMiner.Inventory.GetSlotValue(activeSlot);
            if (componentMiner.Inventory.GetSlotCount(activeSlot) <= 0)
            {
                return false;
            }

            int contents = Game.Terrain.ExtractContents(value);
            // Contents 0 or outside the block table are rejected without throwing anything.
            if (contents <= 0 || BlocksManager.Blocks == null || contents >= BlocksManager.Blocks.Length)
            {
                return false;
            }

            Block block = BlocksManager.Blocks[contents];
            // Non-explosives take the projectile-intent path instead of an explosion request.
            if (!(block is BombBlock) && !(block is IncendiaryBombBlock) && !(block is FireworksBlock))
            {
                return SubmitProjectileFire(aim, componentMiner, block, value, activeSlot);
            }

            // Explosive (bomb/incendiary bomb/firework): submit an explosion request, the host consumes and executes it.
            var replica = GetReplica();
            if (replica == null)
            {
                // This warns once per behavior instance. Later attempts fail without a log.
                if (!m_warnedNoReplica)
                {
                    m_warnedNoReplica = true;
                    ModLog.Warn("[ZalneRex] Client threw an explosive without the explosion-sync adapter -> the request will not be sent, 本机也不放幽灵投掷物（检查爆炸同步模块是否 Active）");
                }

                return false;
            }

            var eye = componentMiner.ComponentCreature.ComponentCreatureModel.EyePosition;
            // A kind 2 request from the eye along the raw aim direction. The host rejects a
            // direction shorter than 0.5 and normalizes it.
            var data = new Net.ExplosionRequestData(
                0L, 2, eye, aim.Direction,
                value, activeSlot, true, EngineReach.LocalReach());
            return replica.SubmitClientRequest(in data, out var reason);
        }

        private bool SubmitProjectileFire(Ray3 aim, ComponentMiner componentMiner, Block block, int value, int slot)
        {
            // Non-aimable or zero-speed blocks fall back to vanilla, even on a client replica.
            if (!block.IsAimable || block.ProjectileSpeed <= 0f)
            {
                return base.OnAim(aim, componentMiner, AimState.Completed);
            }

            var replica = GetProjectileReplica();
            if (replica == null)
            {
                if (!m_warnedNoProjectileReplica)
                {
                    m_warnedNoProjectileReplica = true;
                    ModLog.Warn("[ZalneRex] Client threw without the entity-replication adapter -> the request will not be sent, 本机也不生成幽灵投掷物（检查实体复制模块是否 Active）");
                }
                return false;
            }

            var origin = componentMiner.ComponentCreature.ComponentCreatureModel.EyePosition;
            // The origin is offset 0.4 to the body's right of the eye. The same point is sent to
            // the host and used for the local throw sound.
            var actualOrigin = origin + componentMiner.ComponentCreature.ComponentBody.Matrix.Right * 0.4f;
            // The client only reports the intended cast parameters; speed and randomness are applied by the host.
            var data = new Net.ProjectileFireIntent(
                1, value, slot, actualOrigin, Vector3.Normalize(aim.Direction), 0);
            if (!replica.SubmitClientProjectileFire(in data, out var reason))
            {
                return false;
            }

            // After a successful submission play the throw sound and swing locally.
            ProjectileFirePresentation.PlayThrow(Project, componentMiner, actualOrigin);
            return true;
        }

        private PickableReplicaEngine GetProjectileReplica()
            => (Project?.FindSubsystem<SubsystemProjectiles>(throwOnError: false) as SuSubsystemProjectiles)?.Replica;

        private bool IsClientReplica => (SubsystemTerrain as SuSubsystemTerrain)?.ClientReplica ?? false;

        private ExplosionReplicaEngine GetReplica()
            => (Project?.FindSubsystem<SubsystemExplosions>(throwOnError: false) as SuSubsystemExplosions)?.Replica;
    }

    /// <summary>
    /// Multiplayer customization of match use:
    /// On a client replica, using a match on a gunpowder keg or detonator submits a fuse-ignite request; the host checks reach, target and item and ignites.
    /// Everything else reverts to vanilla OnUse.
    /// </summary>
    public sealed class SuSubsystemMatchBlockBehavior : SubsystemMatchBlockBehavior
    {
        private bool m_warnedNoReplica;

        public override bool OnUse(Ray3 ray, ComponentMiner componentMiner)
        {
            // The host, single player, or a miner without inventory get vanilla.
            if (!IsClientReplica || componentMiner?.Inventory == null)
            {
                return base.OnUse(ray, componentMiner);
            }

            var hit = componentMiner.Raycast(ray, RaycastMode.Interaction, true, true, true);
            TerrainRaycastResult terrainHit;
            if (hit is TerrainRaycastResult)
            {
                terrainHit = (TerrainRaycastResult)hit;
            }
            else
            {
                // Only terrain explosives are handled here; everything else goes to vanilla.
                return base.OnUse(ray, componentMiner);
            }

            var cell = terrainHit.CellFace;
            int targetContents = Game.Terrain.ExtractContents(SubsystemTerrain.Terrain.GetCellValue(cell.X, cell.Y, cell.Z));
            Block dataTarget = (targetContents > 0 && BlocksManager.Blocks != null && targetContents < BlocksManager.Blocks.Length)
                ? BlocksManager.Blocks[targetContents]
                : null;
            if (!(dataTarget is GunpowderKegBlock) && !(dataTarget is DetonatorBlock))
            {
                return base.OnUse(ray, componentMiner);
            }

            var replica = GetReplica();
            if (replica == null)
            {
                if (!m_warnedNoReplica)
                {
                    m_warnedNoReplica = true;
                    ModLog.Warn("[ZalneRex] Client ignited an explosive without the explosion-sync adapter -> the request will not be sent, 本机也不点本地引信（检查爆炸同步模块是否 Active）");
                }

                return false;
            }

            // A kind 1 request targets the hit cell's centre. Direction is zero because the fuse
            // path does not read it. The item is the miner's active block value, which the host
            // requires to be a match.
            var data = new Net.ExplosionRequestData(
                0L, 1,
                new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f), Vector3.Zero,
                componentMiner.ActiveBlockValue, componentMiner.Inventory.ActiveSlotIndex,
                true, EngineReach.LocalReach());
            // A failed submission returns false, and no local fuse is lit in either case.
            return replica.SubmitClientRequest(in data, out var reason);
        }

        private bool IsClientReplica => (SubsystemTerrain as SuSubsystemTerrain)?.ClientReplica ?? false;

        private ExplosionReplicaEngine GetReplica()
            => (Project?.FindSubsystem<SubsystemExplosions>(throwOnError: false) as SuSubsystemExplosions)?.Replica;
    }
}
