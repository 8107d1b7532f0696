/*
 * Adapts the network avatar spawner into a creature region source: the client ids and each
 * client's position come straight from the spawner's current avatars, so every client with an
 * avatar gets a region at its avatar's cell.
 */
using System.Collections.Generic;
using LanriZo.Creatures;
using LanriZo.Engine;

namespace LanriZo.Plug
{
    /// <summary>The clients whose creature regions the host fills: every client with a network avatar, at the avatar's position.</summary>
    public sealed class AvatarCreatureRegions : ICreatureRegionSource
    {
        private readonly NetworkAvatarSpawner m_spawner;
        private readonly List<int> m_clientIds = new List<int>();

        public AvatarCreatureRegions(NetworkAvatarSpawner spawner)
        {
            m_spawner = spawner;
        }

        public IReadOnlyList<int> ClientIds
        {
            get
            {
                // Each read refills and returns the same list, so an earlier result changes under
                // a caller that still holds it.
                m_clientIds.Clear();
                m_clientIds.AddRange(m_spawner.ClientIds);
                return m_clientIds;
            }
        }

        public bool TryGetClientPosition(int clientId, out global::Engine.Vector3 position, out string reason)
        {
            return m_spawner.TryGetAvatarCell(clientId, out position, out reason);
        }
    }
}
