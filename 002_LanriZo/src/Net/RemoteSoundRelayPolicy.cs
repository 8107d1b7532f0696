/*
 * Chooses which connected clients receive one remote sound event. Plan walks the peer list once
 * and keeps the requester. It drops the host, and it drops peers with no position, repeated ids,
 * or a distance from the anchor greater than the given limit. It returns the chosen ids together
 * with per-reason counts in a RemoteSoundRecipientPlan.
 */
using System.Collections.Generic;
using Engine;
using MathUtils = Engine.MathUtils;

namespace LanriZo.Net
{
    /// <summary>One connected client's position for the conservative relay policy.</summary>
    public readonly struct RemoteSoundPeer
    {
        public RemoteSoundPeer(int clientId, bool hasPosition, Vector3 position)
        {
            ClientId = clientId;
            HasPosition = hasPosition;
            Position = position;
        }

        public int ClientId { get; }
        public bool HasPosition { get; }
        public Vector3 Position { get; }
    }

    /// <summary>Pure recipient set for one already-validated host-decided event.</summary>
    public sealed class RemoteSoundRecipientPlan
    {
        /// <summary>
        /// A null recipients array becomes empty. Plan passes only 0 or 1 for requesterIncluded,
        /// and the skip counts are for diagnostics.
        /// </summary>
        public RemoteSoundRecipientPlan(int[] recipients, int requesterIncluded,
                                        int skippedDistance, int skippedNoPosition,
                                        int duplicatePeers)
        {
            Recipients = recipients ?? System.Array.Empty<int>();
            RequesterIncluded = requesterIncluded;
            SkippedDistance = skippedDistance;
            SkippedNoPosition = skippedNoPosition;
            DuplicatePeers = duplicatePeers;
        }

        public int[] Recipients { get; }
        public int RequesterIncluded { get; }
        public int SkippedDistance { get; }
        public int SkippedNoPosition { get; }
        public int DuplicatePeers { get; }
    }

    /// <summary>
    /// Conservative relay rules: peers with a non-positive id (the host) are
    /// never recipients; the requesting client always keeps its own event; all
    /// other peers must have a known position within the given distance of
    /// the anchor.
    /// </summary>
    public static class RemoteSoundRelayPolicy
    {
        public static RemoteSoundRecipientPlan Plan(int requesterClientId,
            System.Collections.Generic.IReadOnlyList<RemoteSoundPeer> peers,
            Vector3 anchor, float maxDistance)
        {
            // A capacity of Count + 1 leaves room to insert the requester even when it is absent
            // from peers.
            List<int> recipients = new List<int>(peers == null ? 1 : peers.Count + 1);
            int requesterIncluded = 0;
            int skippedDistance = 0, skippedNoPosition = 0, duplicatePeers = 0;
            // Distances are compared squared. For example, a limit of 48 compares against 2304, so
            // a peer exactly 48 away is still included.
            float maxDistanceSquared = maxDistance * maxDistance;
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    RemoteSoundPeer peer = peers[i];
                    // Ids of 0 or below are skipped silently and are not counted anywhere.
                    if (peer.ClientId <= 0) continue;
                    // The requester is added at its list position with no position or distance
                    // test. A second entry with its id only increments duplicatePeers.
                    if (peer.ClientId == requesterClientId)
                    {
                        if (requesterIncluded == 0)
                        {
                            requesterIncluded = 1;
                            recipients.Add(peer.ClientId);
                        }
                        else duplicatePeers++;
                        continue;
                    }
                    // Only ids already added count as duplicates. A repeat of a peer that was
                    // skipped for position or distance is tested again and counted again under
                    // that skip reason.
                    if (recipients.Contains(peer.ClientId)) { duplicatePeers++; continue; }
                    if (!peer.HasPosition) { skippedNoPosition++; continue; }
                    if (Vector3.DistanceSquared(peer.Position, anchor) > maxDistanceSquared)
                    { skippedDistance++; continue; }
                    recipients.Add(peer.ClientId);
                }
            }
            // A positive requester id missing from peers is still placed first in the list. A
            // requester id of 0 or below is never added.
            if (requesterClientId > 0 && requesterIncluded == 0)
            {
                requesterIncluded = 1;
                recipients.Insert(0, requesterClientId);
            }
            return new RemoteSoundRecipientPlan(recipients.ToArray(), requesterIncluded,
                skippedDistance, skippedNoPosition, duplicatePeers);
        }
    }
}
