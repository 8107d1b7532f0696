/*
 * This runs the native plant callbacks only where the gate allows plant mutations, and asks the
 * gate to rescue evolution cells after each native call. Refused calls do nothing at all. The
 * class does not implement IUpdateable, so no update hook or table clearing is involved here.
 */
using Game;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Replica gate for plant growth: the poll, generated and neighbour callbacks run only where the
    /// gate allows plant mutations.
    /// </summary>
    public sealed class SuSubsystemPlantBlockBehavior : SubsystemPlantBlockBehavior
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Plant))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            // The rescue happens only after a permitted base call.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Plant))
            {
                return;
            }
            // Generated plant blocks pass through the same gate, so a refused side skips the
            // native generation handler as well.
            base.OnBlockGenerated(value, x, y, z, isLoaded);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Plant))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            // A neighbour change gets the same gate-then-rescue order as polling.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }
}
