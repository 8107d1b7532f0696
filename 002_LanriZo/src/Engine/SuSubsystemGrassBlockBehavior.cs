/*
 * This lets the native grass behavior run only where the gate allows grass mutations, and after
 * each native call it asks the gate to rescue evolution cells. Where the gate refuses, callbacks
 * return without effect and the update empties the private pending-update table instead.
 */
using Game;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Replica gate for grass spread: poll, neighbour, explosion and update logic run only where the
    /// gate allows grass mutations; elsewhere the pending update table is cleared.
    /// </summary>
    public sealed class SuSubsystemGrassBlockBehavior : SubsystemGrassBlockBehavior, IUpdateable
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Grass))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            // The rescue runs only after a permitted base call, never on the refused path.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Grass))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnExplosion(int value, int x, int y, int z, float damage)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Grass))
            {
                return;
            }
            base.OnExplosion(value, x, y, z, damage);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        void IUpdateable.Update(float dt)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Grass))
            {
                // Unlike the fire and explosives tables, this clear is not throttled; it runs on
                // every refused update.
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toUpdate", typeof(SubsystemGrassBlockBehavior));
                return;
            }
            base.Update(dt);
            // The rescue follows the native update in the same call, just as it does for the
            // callbacks.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }
}
