/*
 * Keeps the host's and the client's per-chunk view of circuit topology in step and frames full
 * circuit snapshots for peers. On the host, chunks flagged as topology-changed are recaptured and
 * their circuit membership updated. Each attached peer whose pending terrain scope holds such a
 * chunk then gets a snapshot, plus a scope membership message when a chunk gains or loses
 * circuits. On the client, dirty chunks are recaptured to rebuild the desired circuit scope, and a
 * change forces a fresh scope request. Per-peer full-snapshot and repair queues keep one
 * highest-priority reason per chunk. The shared scratch list m_states is refilled by every
 * topology capture, so its contents are only valid until the next capture call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Engine;
using Game;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    public sealed partial class CircuitSyncModule : IMultiplayerModule
    {
        /// <summary>
        /// Returns the edited chunk plus every ready neighbour whose shared edge or corner the
        /// edited cell lies on, judged by local coordinates 0 and 15. For example, an edit at X=0,
        /// Z=15 adds the west chunk, the Z+1 chunk and the diagonal (X-1, Z+1). An edit at X=7, Z=7
        /// yields a set holding only the edited key.
        /// </summary>
        private HashSet<ChunkKey> CollectCircuitNeighborhood(ChunkKey key, CellEdit edit)
        {
            var chunks = new HashSet<ChunkKey>
            {
                key
            };

            AddNeighbor(chunks, new ChunkKey(key.X - 1, key.Z), edit.X == 0);
            AddNeighbor(chunks, new ChunkKey(key.X + 1, key.Z), edit.X == 15);
            AddNeighbor(chunks, new ChunkKey(key.X, key.Z - 1), edit.Z == 0);
            AddNeighbor(chunks, new ChunkKey(key.X, key.Z + 1), edit.Z == 15);
            AddNeighbor(chunks, new ChunkKey(key.X - 1, key.Z - 1), edit.X == 0 && edit.Z == 0);
            AddNeighbor(chunks, new ChunkKey(key.X - 1, key.Z + 1), edit.X == 0 && edit.Z == 15);
            AddNeighbor(chunks, new ChunkKey(key.X + 1, key.Z - 1), edit.X == 15 && edit.Z == 0);
            AddNeighbor(chunks, new ChunkKey(key.X + 1, key.Z + 1), edit.X == 15 && edit.Z == 15);
            return chunks;
        }

        /// <summary>
        /// Because the target is a set, repeated calls for the same key add it only once.
        /// </summary>
        private void AddNeighbor(HashSet<ChunkKey> chunks, ChunkKey key, bool touchesBoundary)
        {
            // Include boundary neighbours whose topology could be exposed across the edited edge.
            if (touchesBoundary && m_world.IsChunkReady(key))
                chunks.Add(key);
        }

        /// <summary>
        /// Builds an "x:y:z" key using the ints' default formatting, so (3, -2, 7) becomes
        /// "3:-2:7".
        /// </summary>
        private static string CircuitCellKey(int x, int y, int z)
        {
            return x.ToString() + ":" + y.ToString() + ":" + z.ToString();
        }

        /// <summary>
        /// Replaces the target's entry for the chunk with a fresh ordinal-keyed map filled by the
        /// world capture.
        /// </summary>
        private void CaptureCircuitCellValues(
            ChunkKey key,
            IList<CircuitElementState> states,
            Dictionary<ChunkKey, Dictionary<string, int>> target)
        {
            var values = new Dictionary<string, int>(StringComparer.Ordinal);
            // On failure only a warning is logged, and the entry is still overwritten at the next
            // step with whatever the capture left in the map.
            if (!m_world.TryCaptureChunkTopologyValues(key, values, out string error))
            {
                Warn("Circuit topology baseline capture failed for " + key.ToString() + ": " + error);
            }

            target[key] = values;
        }

        /// <summary>
        /// Host side: recaptures every topology-changed chunk, updates circuit membership and
        /// cell-value baselines, then pushes snapshots and, if membership flipped, a scope update
        /// to each attached peer that has the chunk in its pending terrain scope.
        /// </summary>
        private void ReconcileHostTopologyChanges()
        {
            var reconciledChunks = new List<ChunkKey>();
            var materialityChangedChunks = new HashSet<ChunkKey>();
            var capturedStates = new Dictionary<ChunkKey, List<CircuitElementState>>();
            // Iterates over a copy because keys are removed from the set inside the loop; chunks
            // whose capture fails stay queued and are retried on a later call.
            foreach (ChunkKey key in m_hostTopologyChangedChunks.ToArray())
            {
                if (!m_world.TryCaptureChunkTopology(key, m_states, out string topologyError))
                {
                    Warn("Host topology capture failed for " + key.ToString() + ": " + topologyError);
                    continue;
                }

                // m_states now holds this chunk's captured elements; any element at all makes the
                // chunk a circuit chunk.
                bool hasCircuit = m_states.Count > 0;
                bool wasCircuitChunk = m_hostCircuitChunks.Contains(key);
                if (hasCircuit)
                    m_hostCircuitChunks.Add(key);
                else
                    m_hostCircuitChunks.Remove(key);

                CaptureCircuitCellValues(key, m_states, m_hostCircuitCellValues);
                m_hostTopologyChangedChunks.Remove(key);
                reconciledChunks.Add(key);
                // Only chunks that flipped between having and not having circuits need a
                // membership message to peers.
                if (hasCircuit != wasCircuitChunk)
                    materialityChangedChunks.Add(key);
                // The states are cloned because m_states is overwritten by the next chunk's
                // capture and all peers need this chunk's copy later.
                capturedStates[key] = m_states.Select(state => state.Clone()).ToList();
            }

            if (reconciledChunks.Count == 0)
                return;

            // Refreshes m_peers with the attached peer ids before fanning the reconciled chunks
            // out to them.
            m_transport.CopyAttachedPeerIds(m_peers);
            foreach (int clientId in m_peers)
            {
                // Peers not attached to the host circuit, or with no tracked state, are skipped
                // entirely.
                if (!m_transport.IsHostCircuitAttached(clientId) || !m_peerStates.TryGetValue(clientId, out PeerState peer))
                    continue;

                bool sendMembershipSnapshot = false;
                foreach (ChunkKey key in reconciledChunks)
                {
                    // Chunks outside the peer's pending terrain scope are not sent to that peer.
                    if (!peer.PendingScopeTerrainChunks.Contains(key))
                        continue;

                    bool hasCircuit = m_hostCircuitChunks.Contains(key);
                    bool isInScope = peer.CircuitScope.Contains(key);
                    // A chunk that gained circuits joins the peer's scope and is also queued for a
                    // TopologyChange full snapshot.
                    if (hasCircuit && !isInScope)
                    {
                        peer.CircuitScope.Add(key);
                        MarkNeedsFullSnapshot(peer, key, SnapshotReason.TopologyChange);
                    }
                    // When circuit ownership is lost, send an empty baseline for a chunk that is
                    // still inside the client's terrain scope before removing it from the circuit scope.
                    bool requiresSnapshot = hasCircuit || isInScope;
                    // A chunk with no circuits that was not in scope has nothing the peer needs to
                    // hear about.
                    if (!requiresSnapshot)
                        continue;

                    List<CircuitElementState> states = capturedStates[key];
                    ulong snapshotId;
                    // Snapshot metadata comes from the host's stored generation and terrain
                    // sequence, both 0 when nothing is stored for the chunk.
                    long topologyGeneration = CurrentHostTopologyGeneration(key);
                    if (!SendSnapshot(clientId, peer, key, m_lastCircuitStep,
                        CurrentHostTopologyTerrainSequence(key), topologyGeneration, states,
                        SnapshotReason.TopologyChange, out snapshotId))
                    {
                        // On a send failure the chunk is queued with SendFailureRecovery, the
                        // highest priority. Its scope entry is left unchanged, so a lost-circuit
                        // chunk stays in scope until an empty baseline actually goes out.
                        MarkNeedsFullSnapshot(peer, key, SnapshotReason.SendFailureRecovery);
                        continue;
                    }

                    RememberStates(peer, key, states);
                    // The clock value is scaled by 1000 and truncated, so a clock of 12.3456 gives
                    // 12345.
                    TrackPauseBarrierSnapshot(peer, key, m_lastCircuitStep, snapshotId, (long)(m_clock() * 1000d));
                    // Scope removal and forgetting the peer's per-chunk data happen only after the
                    // empty baseline was queued.
                    if (!hasCircuit)
                    {
                        peer.CircuitScope.Remove(key);
                        ForgetPeerChunk(peer, key);
                    }

                    if (materialityChangedChunks.Contains(key))
                        sendMembershipSnapshot = true;
                }

                if (sendMembershipSnapshot)
                {
                    // RequiredTerrainSequence is the largest host terrain sequence over the peer's
                    // circuit scope, or 0 when the scope is empty.
                    var scope = new CircuitScopeSnapshot
                    {
                        Epoch = m_epoch,
                        RequiredTerrainSequence = peer.CircuitScope.Count == 0
                            ? 0L
                            : peer.CircuitScope.Max(CurrentHostTopologyTerrainSequence)
                    };

                    // Topologies lists every pending terrain chunk with its HasCircuit flag, while
                    // Chunks lists only those in the circuit scope.
                    foreach (ChunkKey key in peer.PendingScopeTerrainChunks)
                    {
                        bool hasCircuit = peer.CircuitScope.Contains(key);
                        scope.Topologies.Add(new CircuitChunkTopology
                        {
                            Key = new CircuitChunkKey { X = key.X, Z = key.Z },
                            Generation = CurrentHostTopologyGeneration(key),
                            TerrainSequence = CurrentHostTopologyTerrainSequence(key),
                            HasCircuit = hasCircuit
                        });
                        if (hasCircuit)
                        {
                            scope.Chunks.Add(new CircuitChunkKey { X = key.X, Z = key.Z });
                        }
                    }

                    var batch = new CircuitSyncBatch
                    {
                        Epoch = m_epoch,
                        HostCircuitStep = m_lastCircuitStep
                    };
                    AddPayload(batch, MessageType.CircuitScopeSnapshot, scope);
                    // A failed queue is only logged here; nothing in this method retries the
                    // membership update.
                    if (!SendBatch(clientId, batch))
                        Warn("Circuit scope membership update could not be queued for client " + clientId.ToString() + ".");
                }
            }
        }

        /// <summary>
        /// Client side: recaptures dirty chunks, stores their cell-value baselines and terrain
        /// sequences, and rebuilds the desired circuit scope. Any chunk that starts or stops
        /// holding circuits invalidates the acknowledged scope.
        /// </summary>
        private void ReconcileClientTopologyChanges()
        {
            bool desiredScopeChanged = false;
            // These probe fields record what triggered the pass and how many chunks it covers.
            m_probeTrigger = "terrain-topology-change";
            m_probeScopeChunks = m_clientTopologyDirtyChunks.Count;
            // Iterates over a copy because reconciled keys are removed from the dirty set; chunks
            // whose capture fails stay dirty for a later call.
            foreach (ChunkKey key in m_clientTopologyDirtyChunks.ToArray())
            {
                long captureBegin = m_probe.Start();
                if (!m_world.TryCaptureChunkTopology(key, m_states, out string topologyError))
                {
                    RecordProbe("topology-capture", captureBegin);
                    Warn("Client topology capture failed for " + key.ToString() + ": " + topologyError);
                    continue;
                }
                m_probePendingStates += m_states.Count;
                RecordProbe("topology-capture", captureBegin);

                CaptureCircuitCellValues(key, m_states, m_clientCircuitCellValues);

                bool wasDesired = m_clientDesiredCircuitScope.Contains(key);
                bool isDesired = m_states.Count > 0;
                if (isDesired)
                    m_clientDesiredCircuitScope.Add(key);
                else
                    m_clientDesiredCircuitScope.Remove(key);

                // Accumulates with |=, so a single flipped chunk anywhere in the pass is enough to
                // trigger a scope refresh.
                desiredScopeChanged |= wasDesired != isDesired;
                // Records the transport's terrain sequence for the chunk as of this capture.
                m_clientTopologyTerrainSequences[key] = m_transport.TerrainSequenceForChunk(key);
                m_clientTopologyDirtyChunks.Remove(key);
            }

            if (desiredScopeChanged)
            {
                // Topology changes within the terrain scope alter circuit ownership.
                // Request a complete acknowledged replacement.
                m_clientScopeAcknowledged = false;
                // Clearing both flags and zeroing the refresh time puts the scope back into the
                // not-requested, not-acknowledged state. A refresh time of 0 is not later than any
                // nonnegative millisecond clock.
                m_clientScopeRequested = false;
                m_nextClientScopeRefreshMs = 0L;
            }
        }

        /// <summary>
        /// Builds a topology record from the host's stored generation and terrain sequence, each
        /// defaulting to 0 when absent. HasCircuit is left at the protobuf default of false.
        /// </summary>
        private CircuitChunkTopology CreateHostTopologyBoundary(ChunkKey key)
        {
            long generation = m_hostTopologyGenerations.TryGetValue(key, out long storedGeneration)
                ? storedGeneration
                : 0L;
            long terrainSequence = m_hostTopologyTerrainSequences.TryGetValue(key, out long storedSequence)
                ? storedSequence
                : 0L;
            return new CircuitChunkTopology
            {
                Key = new CircuitChunkKey { X = key.X, Z = key.Z },
                Generation = generation,
                TerrainSequence = terrainSequence
            };
        }

        private long CurrentHostTopologyGeneration(ChunkKey key)
        {
            return m_hostTopologyGenerations.TryGetValue(key, out long generation) ? generation : 0L;
        }

        private long CurrentHostTopologyTerrainSequence(ChunkKey key)
        {
            return m_hostTopologyTerrainSequences.TryGetValue(key, out long sequence) ? sequence : 0L;
        }

        private uint GetHostChunkCommittedEventSequence(ChunkKey key)
        {
            return m_hostChunkCommittedEventSequences.TryGetValue(key, out uint sequence) ? sequence : 0u;
        }

        /// <summary>
        /// Clamps the host sequence at zero, so -5 becomes 0 and 12 stays 12.
        /// </summary>
        private long RequiredClientTerrainSequence(long hostSequence)
        {
            return Math.Max(0L, hostSequence);
        }

        private long CurrentClientTopologyGeneration(ChunkKey key)
        {
            return m_clientTopologyGenerations.TryGetValue(key, out long generation) ? generation : 0L;
        }

        private long CurrentClientTopologyTerrainSequence(ChunkKey key)
        {
            return m_clientTopologyTerrainSequences.TryGetValue(key, out long sequence) ? sequence : 0L;
        }

        /// <summary>
        /// Increments the chunk's generation, treating an absent entry as 0, so the first bump
        /// yields 1. At long.MaxValue it wraps to 1 rather than overflowing. Starting from an
        /// absent or nonnegative value, a bump therefore never produces 0, the value the lookups
        /// return for an absent entry. Example: 41 becomes 42.
        /// </summary>
        private static long BumpTopologyGeneration(Dictionary<ChunkKey, long> generations, ChunkKey key)
        {
            generations.TryGetValue(key, out long generation);
            generation = generation == long.MaxValue ? 1L : generation + 1L;
            generations[key] = generation;
            return generation;
        }

        private static long CurrentGeneration(Dictionary<ChunkKey, long> generations, ChunkKey key)
        {
            return generations.TryGetValue(key, out long generation) ? generation : 0L;
        }

        /// <summary>
        /// Formats a one-line log entry for a generation bump. The packed old and new cell values
        /// are split into contents and data through Game.Terrain. The old value is printed as
        /// "unknown" when it was not known beforehand.
        /// </summary>
        private static string DescribeTopologyBump(
            ChunkKey affected,
            int x,
            int y,
            int z,
            int oldValue,
            int newValue,
            bool wasKnown,
            long terrainSequence,
            long previousGeneration,
            long generation)
        {
            int oldContents = Game.Terrain.ExtractContents(oldValue);
            int newContents = Game.Terrain.ExtractContents(newValue);
            int oldData = Game.Terrain.ExtractData(oldValue);
            int newData = Game.Terrain.ExtractData(newValue);
            string oldValueText = wasKnown
                ? oldContents.ToString() + ":" + oldData.ToString()
                : "unknown";
            return affected.ToString()
                + " cell=(" + x.ToString() + "," + y.ToString() + "," + z.ToString() + ")"
                + " known=" + wasKnown.ToString()
                + " value=" + oldValueText + "->" + newContents.ToString() + ":" + newData.ToString()
                + " terrain=" + terrainSequence.ToString()
                + " generation=" + previousGeneration.ToString() + "->" + generation.ToString();
        }

        /// <summary>
        /// Recaptures the chunk into m_states and compares it with the expected host list by
        /// position, mounting face and element type only; element values are ignored. The first
        /// difference found is recorded in mismatch and m_lastTopologyMismatch, which is set to
        /// "none" on a match.
        /// </summary>
        private bool SnapshotTopologyMatches(ChunkKey key, IList<CircuitElementState> expected, out string mismatch)
        {
            mismatch = null;
            if (!m_world.TryCaptureChunkTopology(key, m_states, out string error))
            {
                mismatch = "capture-error=" + error;
                m_lastTopologyMismatch = key.ToString() + " " + mismatch;
                return false;
            }

            var remaining = new HashSet<(int X, int Y, int Z, uint Face, uint Type)>();
            foreach (CircuitElementState state in expected)
            {
                // A duplicate key in the host list fails immediately, since set semantics could
                // not tell it apart from a single entry.
                if (!remaining.Add((state.X, state.Y, state.Z, state.MountingFace, state.ElementType)))
                {
                    mismatch = "duplicate-host=" + DescribeTopologyState(state);
                    m_lastTopologyMismatch = key.ToString() + " " + mismatch;
                    return false;
                }
            }

            foreach (CircuitElementState state in m_states)
            {
                var actual = (state.X, state.Y, state.Z, state.MountingFace, state.ElementType);
                // Each client element must consume one host key, so a client element absent from
                // the host list, or a second client copy of one key, is reported as extra.
                if (!remaining.Remove(actual))
                {
                    mismatch = "extra-client=" + DescribeTopologyState(state) +
                        " hostCount=" + expected.Count.ToString() +
                        " clientCount=" + m_states.Count.ToString();
                    m_lastTopologyMismatch = key.ToString() + " " + mismatch;
                    return false;
                }
            }

            if (remaining.Count > 0)
            {
                // Only one leftover host key is reported, and which one is picked follows the
                // HashSet's enumeration order.
                var missing = remaining.First();
                mismatch = "missing-client=(" + missing.X.ToString() + "," + missing.Y.ToString() + "," + missing.Z.ToString() + ")" +
                    " face=" + missing.Face.ToString() +
                    " type=0x" + missing.Type.ToString("X8", CultureInfo.InvariantCulture) +
                    " hostCount=" + expected.Count.ToString() +
                    " clientCount=" + m_states.Count.ToString();
                m_lastTopologyMismatch = key.ToString() + " " + mismatch;
                return false;
            }

            m_lastTopologyMismatch = "none";
            return true;
        }

        private static string DescribeTopologyState(CircuitElementState state)
        {
            return "(" + state.X.ToString() + "," + state.Y.ToString() + "," + state.Z.ToString() + ")" +
                " face=" + state.MountingFace.ToString() +
                " type=0x" + state.ElementType.ToString("X8", CultureInfo.InvariantCulture);
        }

        private string DescribeLocalCircuitStep()
        {
            // Reports only the step from the local clock, or "unavailable" when the world cannot
            // supply one.
            return m_world.TryGetClock(out int step, out _, out _, out _, out _)
                ? step.ToString(CultureInfo.InvariantCulture)
                : "unavailable";
        }

        /// <summary>
        /// Entries from index m_activePeerSyncScopeCount onward are reset but left in the list, so
        /// their Chunks lists can be reused.
        /// </summary>
        private void ClearInactivePeerSyncScopes()
        {
            // Preserve scratch-list allocations across updates while preventing stale continuation state.
            for (int i = m_activePeerSyncScopeCount; i < m_peerSyncScopes.Count; i++)
            {
                m_peerSyncScopes[i].Peer = null;
                m_peerSyncScopes[i].Chunks.Clear();
            }
        }

        /// <summary>
        /// Returns the non-display elements whose serialized payload differs from, or is missing
        /// in, the peer's last sent baseline. When the element set's structure changed, it queues a
        /// full snapshot instead and returns an empty list. An empty result therefore means either
        /// no change or a queued full snapshot; NeedsFullSnapshot tells the two apart.
        /// </summary>
        private List<CircuitElementState> FindChangedStates(
            PeerState peer,
            ChunkKey chunk,
            List<CircuitElementState> current)
        {
            // With no baseline for the chunk, no delta can be formed, so full recovery is queued.
            if (!peer.LastStates.TryGetValue(chunk, out Dictionary<string, byte[]> old))
            {
                MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.NeedsFullRecovery);
                return new List<CircuitElementState>();
            }

            var changed = new List<CircuitElementState>();
            var currentKeys = new HashSet<string>(StringComparer.Ordinal);
            // Without a stored type map, the element-type check below matches nothing and is
            // skipped for every element.
            if (!peer.LastElementTypes.TryGetValue(chunk, out Dictionary<string, uint> oldTypes))
                oldTypes = new Dictionary<string, uint>(StringComparer.Ordinal);

            foreach (CircuitElementState state in current)
            {
                string key = ElementKey(state);
                currentKeys.Add(key);
                // Any element-type change at a known key aborts the delta and discards changes
                // collected so far.
                if (oldTypes.TryGetValue(key, out uint oldType) && oldType != state.ElementType)
                {
                    // A known cell now belongs to another element; retire the old baseline
                    // before treating the byte payload as a value-only update.
                    MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.TopologyChange);
                    return new List<CircuitElementState>();
                }
                if (CircuitStateCodec.IsDisplayElementType(state.ElementType))
                {
                    // Display occupancy is part of the topology key; its values are not compared.
                    if (!old.ContainsKey(key))
                        MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.TopologyChange);
                    continue;
                }
                byte[] payload = state.ToByteArray();
                // A non-display key absent from the baseline is returned as a changed element, not
                // treated as a topology change.
                if (!old.TryGetValue(key, out byte[] oldPayload) || !ByteArraysEqual(payload, oldPayload))
                {
                    changed.Add(state);
                }
            }

            // Any baselined key that has disappeared means an element was removed, which a delta
            // cannot express.
            if (old.Keys.Any(key => !currentKeys.Contains(key)))
            {
                MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.TopologyChange);
                return new List<CircuitElementState>();
            }
            return changed;
        }

        private uint ComputeCircuitSyncHash(IList<CircuitElementState> states)
        {
            // Reuse the captured host and client state lists to avoid per-chunk hash list copies.
            return m_world.ComputeCapturedHash(states);
        }

        /// <summary>
        /// Adds the chunk to the peer's full-snapshot queue and keeps the highest-priority reason
        /// seen. For example, HashMismatch (1) followed by TopologyChange (5) stores
        /// TopologyChange, and a later ClientRequest (3) leaves it unchanged. The repair-epoch
        /// counters grow only when the chunk is newly queued.
        /// </summary>
        private void MarkNeedsFullSnapshot(PeerState peer, ChunkKey chunk, SnapshotReason reason)
        {
            bool newChunk = peer.NeedsFullSnapshot.Add(chunk);
            if (newChunk)
            {
                // Distinct chunks, not repeated scan requests, measure work added to this repair epoch.
                m_hostNeedsFullSnapshotChunksQueued++;
            }
            if (newChunk && reason == SnapshotReason.RepairAckMismatch)
                m_hostRepairAckChunksQueued++;
            // A reason is written whenever none is stored, which keeps the invariant that
            // TryTakeFullSnapshotReason relies on.
            if (!peer.NeedsFullSnapshotReasons.TryGetValue(chunk, out SnapshotReason current) ||
                SnapshotReasonPriority(reason) > SnapshotReasonPriority(current))
                peer.NeedsFullSnapshotReasons[chunk] = reason;
        }

        /// <summary>
        /// Clears both the queue entry and its reason, so the reason map never holds chunks that
        /// are not queued.
        /// </summary>
        private void ClearNeedsFullSnapshot(PeerState peer, ChunkKey chunk)
        {
            // Keep the explicit reason map unambiguous when a chunk is no longer queued.
            peer.NeedsFullSnapshot.Remove(chunk);
            peer.NeedsFullSnapshotReasons.Remove(chunk);
        }

        /// <summary>
        /// Same priority rule as MarkNeedsFullSnapshot, applied to the repair queue. Only the first
        /// queueing of a chunk for HashMismatch or RepairAckMismatch bumps a counter.
        /// </summary>
        private void QueueRepair(PeerState peer, ChunkKey chunk, SnapshotReason reason)
        {
            if (peer.RepairRequests.Add(chunk))
            {
                if (reason == SnapshotReason.HashMismatch)
                    m_hostHashRepairChunksQueued++;
                else if (reason == SnapshotReason.RepairAckMismatch)
                    m_hostRepairAckChunksQueued++;
            }
            if (!peer.RepairRequestReasons.TryGetValue(chunk, out SnapshotReason current) ||
                SnapshotReasonPriority(reason) > SnapshotReasonPriority(current))
                peer.RepairRequestReasons[chunk] = reason;
        }

        /// <summary>
        /// Dequeues a full-snapshot request and its reason. When the chunk is not queued, it
        /// returns false with InitialScope only as a placeholder. A queued chunk without a reason
        /// breaks the invariant kept by MarkNeedsFullSnapshot and throws.
        /// </summary>
        private bool TryTakeFullSnapshotReason(PeerState peer, ChunkKey chunk, out SnapshotReason reason)
        {
            // Remove only explicitly queued full snapshots here.
            if (!peer.NeedsFullSnapshot.Remove(chunk))
            {
                reason = SnapshotReason.InitialScope;
                return false;
            }
            if (!peer.NeedsFullSnapshotReasons.TryGetValue(chunk, out reason))
                throw new InvalidOperationException("Queued circuit snapshot has no reason for " + chunk.ToString() + ".");
            peer.NeedsFullSnapshotReasons.Remove(chunk);
            return true;
        }

        /// <summary>
        /// Repair-queue counterpart of TryTakeFullSnapshotReason, with the same placeholder and the
        /// same invariant check.
        /// </summary>
        private bool TryTakeRepairReason(PeerState peer, ChunkKey chunk, out SnapshotReason reason)
        {
            if (!peer.RepairRequests.Remove(chunk))
            {
                reason = SnapshotReason.InitialScope;
                return false;
            }
            if (!peer.RepairRequestReasons.TryGetValue(chunk, out reason))
                throw new InvalidOperationException("Queued circuit repair has no reason for " + chunk.ToString() + ".");
            peer.RepairRequestReasons.Remove(chunk);
            return true;
        }

        /// <summary>
        /// A higher number wins when reasons compete for one queued chunk, so SendFailureRecovery
        /// outranks every other reason. Unknown values throw rather than silently ranking low.
        /// </summary>
        private static int SnapshotReasonPriority(SnapshotReason reason)
        {
            switch (reason)
            {
                case SnapshotReason.InitialScope:
                    return 0;
                case SnapshotReason.HashMismatch:
                    return 1;
                case SnapshotReason.RepairAckMismatch:
                    return 2;
                case SnapshotReason.ClientRequest:
                    return 3;
                case SnapshotReason.NeedsFullRecovery:
                    return 4;
                case SnapshotReason.TopologyChange:
                    return 5;
                case SnapshotReason.PauseBarrier:
                    return 6;
                case SnapshotReason.SendFailureRecovery:
                    return 7;
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown circuit snapshot reason.");
            }
        }

        /// <summary>
        /// Replaces the peer's baseline maps for the chunk wholesale, so elements missing from
        /// states are dropped from both maps. If two states share an ElementKey, the later one
        /// wins.
        /// </summary>
        private static void RememberStates(PeerState peer, ChunkKey chunk, List<CircuitElementState> states)
        {
            // Cache the last sent payload and type per element so later deltas can be computed;
            // display elements keep only an empty payload.
            var byKey = new Dictionary<string, byte[]>(states.Count, StringComparer.Ordinal);
            var typesByKey = new Dictionary<string, uint>(states.Count, StringComparer.Ordinal);
            foreach (CircuitElementState state in states)
            {
                string key = ElementKey(state);
                typesByKey[key] = state.ElementType;
                if (!CircuitStateCodec.IsDisplayElementType(state.ElementType))
                    byKey[key] = state.ToByteArray();
                else
                    byKey[key] = System.Array.Empty<byte>();
            }
            peer.LastStates[chunk] = byKey;
            peer.LastElementTypes[chunk] = typesByKey;
        }

        /// <summary>
        /// Frames a full snapshot for one chunk into batches no larger than
        /// MaximumCircuitFrameBytes and queues them for the client. On success it registers the
        /// snapshot boundary and updates the statistics. It returns false on any framing or send
        /// failure; batches already queued before the failure are not recalled.
        /// </summary>
        private bool SendSnapshot(
            int clientId,
            PeerState peer,
            ChunkKey chunk,
            int hostStep,
            long terrainSequence,
            long topologyGeneration,
            List<CircuitElementState> states,
            SnapshotReason reason,
            out ulong snapshotId)
        {
            // The id is taken before framing, so a framing failure still consumes an id.
            snapshotId = NextSnapshotId();
            List<CircuitPayload> parts;
            try
            {
                parts = BuildStatePayloads(
                    chunk,
                    hostStep,
                    terrainSequence,
                    topologyGeneration,
                    states,
                    true,
                    snapshotId,
                    m_nextCommittedEventSequence,
                    GetHostChunkCommittedEventSequence(chunk));
            }
            catch (Exception error)
            {
                m_hostSnapshotSendFailures++;
                Warn("Circuit snapshot framing failed for " + chunk.ToString() + ": " +
                    error.GetType().Name + ": " + error.Message);
                return false;
            }

            CircuitSyncBatch current = new CircuitSyncBatch
            {
                Epoch = m_epoch,
                HostCircuitStep = hostStep
            };
            foreach (CircuitPayload part in parts)
            {
                // Parts are packed greedily: each is tried on a clone of the current batch, and
                // the grown batch is kept only while it stays within the limit.
                CircuitSyncBatch candidate = current.Clone();
                candidate.Payloads.Add(part);
                if (candidate.CalculateSize() <= MaximumCircuitFrameBytes)
                {
                    current = candidate;
                    continue;
                }

                // When a part does not fit, the batch built so far is queued first, if it holds
                // any payloads.
                if (current.Payloads.Count > 0 && !SendBatch(clientId, current))
                {
                    m_hostSnapshotSendFailures++;
                    Warn("Full circuit snapshot send failed for client " + clientId.ToString() +
                        " chunk " + chunk.ToString() + ".");
                    return false;
                }

                current = new CircuitSyncBatch
                {
                    Epoch = m_epoch,
                    HostCircuitStep = hostStep
                };
                // The overflowing part is then sent on its own. If it alone exceeds the limit, or
                // its send fails, the whole snapshot fails.
                candidate = current.Clone();
                candidate.Payloads.Add(part);
                if (candidate.CalculateSize() > MaximumCircuitFrameBytes || !SendBatch(clientId, candidate))
                {
                    m_hostSnapshotSendFailures++;
                    Warn("Circuit snapshot part exceeds the frame limit for client " +
                        clientId.ToString() + " chunk " + chunk.ToString() + ".");
                    return false;
                }
                // After sending a part on its own, a fresh batch is started for the remaining
                // parts. Example: with parts a, b and c where a+b fits but a+b+c does not, [a,b]
                // is sent, then [c] alone, and any later parts start a new batch.
                current = new CircuitSyncBatch
                {
                    Epoch = m_epoch,
                    HostCircuitStep = hostStep
                };
            }

            if (current.Payloads.Count > 0)
            {
                if (!SendBatch(clientId, current))
                {
                    m_hostSnapshotSendFailures++;
                    Warn("Full circuit snapshot send failed for client " + clientId.ToString() +
                        " chunk " + chunk.ToString() + ".");
                    return false;
                }
            }

            // The hash and boundary are registered only after every batch is queued, using the
            // same committed-event sequences passed to the payload builder.
            uint hash = ComputeCircuitSyncHash(states);
            RegisterSnapshotBoundary(peer, snapshotId, chunk, hostStep, terrainSequence, topologyGeneration, hash, true,
                m_nextCommittedEventSequence, GetHostChunkCommittedEventSequence(chunk),
                reason, states.Count);
            // Repair diagnostics are logged only for hash-driven repair reasons.
            if (reason == SnapshotReason.HashMismatch ||
                reason == SnapshotReason.RepairAckMismatch)
            {
                LogCircuitHashDiagnostic("event=repair-snapshot-sent clientId=" + clientId.ToString() +
                    " snapshotId=" + snapshotId.ToString() + " snapshotKind=full reason=" + reason.ToString() +
                    " chunk=" + chunk.ToString() + " hostStep=" + hostStep.ToString() +
                    " terrain=" + terrainSequence.ToString() + " topology=" + topologyGeneration.ToString() +
                    " committedSequence=" + m_nextCommittedEventSequence.ToString() +
                    " timeline=" + m_timelineGeneration.ToString() + " states=" + states.Count.ToString() +
                    " hostHash=" + FormatHash(hash));
            }
            m_hostSnapshotChunksSent++;
            m_hostSnapshotElementsSent += states.Count;
            // Counts the parts beyond the first, so a single-part snapshot adds nothing here.
            m_hostSnapshotPartsSent += parts.Count - 1;
            m_hostSevenSegmentStates += CircuitStateCodec.CountSevenSegmentStates(states);
            RecordSnapshotReason(reason);
            return true;
        }

        /// <summary>
        /// Bumps the per-reason snapshot counter. It runs after the snapshot was already queued, so
        /// an unknown reason throws only after sending.
        /// </summary>
        private void RecordSnapshotReason(SnapshotReason reason)
        {
            switch (reason)
            {
                case SnapshotReason.InitialScope:
                    m_hostSnapshotsInitialScope++;
                    break;
                case SnapshotReason.HashMismatch:
                    m_hostSnapshotsHashRepair++;
                    break;
                case SnapshotReason.RepairAckMismatch:
                    m_hostSnapshotsRepairAckRepair++;
                    break;
                case SnapshotReason.ClientRequest:
                    m_hostSnapshotsClientRequest++;
                    break;
                case SnapshotReason.NeedsFullRecovery:
                    m_hostSnapshotsNeedsFullRecovery++;
                    break;
                case SnapshotReason.PauseBarrier:
                    m_hostSnapshotsPauseBarrier++;
                    break;
                case SnapshotReason.TopologyChange:
                    m_hostSnapshotsTopologyChange++;
                    break;
                case SnapshotReason.SendFailureRecovery:
                    m_hostSnapshotsSendFailureRecovery++;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown circuit snapshot reason.");
            }
        }
    }
}
