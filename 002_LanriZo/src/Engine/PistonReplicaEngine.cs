/*
 * Routes moving-block events between host and client. On the host, start and end reports from the
 * piston and collapsing shells are counted and raised again as HostPistonMoveStarted and
 * HostPistonMoveEnded; on a client replica the same reports are only counted as dropped. On the
 * client, Present turns a host start into a local moving block set stored in m_live by key.
 * Cancel, OnAuthoritativeCellsApplied, the Pump watchdog and AbortAll are the paths that take it
 * out again. m_lastSeenStart keeps the latest start event id per key so that Cancel can order each
 * end against it. The client-replica role is read from the terrain bridge on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Moving-block presentation bridge (pistons and collapsing sand/gravel) behind IPistonMovePort.
    /// Host: the piston and collapsing shells report each engine motion start and end, which are
    /// raised as port events for the module to send. Client: a host start becomes a local
    /// presentation-only moving block set ("PistonReplica" / "CollapsingBlockReplica") that never
    /// writes cells; the host's end removes it, an authoritative cell that lands in its path
    /// cancels it, and a watchdog drops one whose end never came. Final cells always come from the
    /// host's CellChange.
    /// </summary>
    public sealed class PistonReplicaEngine : IPistonMovePort
    {
        private readonly TerrainBridge m_bridge;
        /// <summary>
        /// Holds the client presentations by moving-block key, with at most one live set per key. A
        /// replacement removes the old set first.
        /// </summary>
        private readonly Dictionary<MovingBlockKey, LiveMove> m_live = new Dictionary<MovingBlockKey, LiveMove>();
        /// <summary>
        /// Holds the latest start event id seen for each key. Present writes it before any skip
        /// check, so it also covers starts that were never shown.
        /// </summary>
        private readonly Dictionary<MovingBlockKey, uint> m_lastSeenStart = new Dictionary<MovingBlockKey, uint>();
        /// <summary>
        /// Reusable key list that lets entries be removed after iterating m_live, because the
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<MovingBlockKey> m_scratch = new List<MovingBlockKey>();

        private long m_hostStarts;
        private long m_hostEnds;
        private long m_hostDroppedOnClient;
        private long m_presented;
        private long m_replaced;
        private long m_cancelled;
        private long m_cellCancelled;
        private long m_penetrationCancelled;
        private long m_watchdogAborted;
        private long m_vanished;
        private long m_allAborted;
        private long m_staleEnds;
        private long m_earlyEnds;
        private long m_removeFailures;

        public PistonReplicaEngine(TerrainBridge bridge)
        {
            m_bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public bool IsClientReplica { get { return m_bridge.ClientReplica; } }

        public event Action<PistonMoveData> HostPistonMoveStarted;
        public event Action<PistonMoveEndData> HostPistonMoveEnded;
        public event Action<MovingBlockKind, Point3, string> ClientMoveAborted;

        public int LiveCount { get { return m_live.Count; } }

        // ---------------------------------------------------------------- host

        /// <summary>Called by the piston / collapsing shells when the engine starts a motion.</summary>
        public void OnHostMoveStarted(in PistonMoveData move)
        {
            // A client shell must never report; its motions are presentations of host moves.
            if (IsClientReplica)
            {
                m_hostDroppedOnClient++;
                return;
            }
            m_hostStarts++;
            HostPistonMoveStarted?.Invoke(move);
        }

        public void OnHostMoveEnded(in PistonMoveEndData end)
        {
            if (IsClientReplica)
            {
                m_hostDroppedOnClient++;
                return;
            }
            m_hostEnds++;
            HostPistonMoveEnded?.Invoke(end);
        }

        // ---------------------------------------------------------------- client

        public void Pump()
        {
            // With no live presentations there is nothing to check, and the subsystem lookup is
            // skipped.
            if (m_live.Count == 0) return;
            SubsystemMovingBlocks moving = GameManager.Project?.FindSubsystem<SubsystemMovingBlocks>(false);
            // Back on the host, or the world is gone: local presentations have nothing to show.
            if (!IsClientReplica || moving == null)
            {
                // AbortAll removes every live set that is still in the world and also clears
                // m_lastSeenStart.
                AbortAll(moving == null ? "no-world" : "not-client", out _, out _);
                return;
            }
            long nowMs = NowMs();
            m_scratch.Clear();
            foreach (KeyValuePair<MovingBlockKey, LiveMove> pair in m_live)
            {
                if (!Contains(moving, pair.Value.Set))
                {
                    // The local set stopped and was removed (collision on a support block, chunk
                    // unload); the host's end will find nothing, which is fine.
                    m_vanished++;
                    m_scratch.Add(pair.Key);
                    continue;
                }
                // The timeout is measured in real-time milliseconds from when the set was added.
                // Example: with WatchdogMs 1500, a set added at 10000 is aborted on the first Pump
                // after 11500.
                if (nowMs - pair.Value.StartedMs > pair.Value.WatchdogMs)
                    m_scratch.Add(pair.Key);
            }
            for (int i = 0; i < m_scratch.Count; i++)
            {
                LiveMove live = m_live[m_scratch[i]];
                m_live.Remove(m_scratch[i]);
                // Sets that vanished are already gone from the world, so they are only dropped
                // from m_live, with no removal and no abort event. Only watchdog expiries go on to
                // the lines below.
                if (!Contains(moving, live.Set)) continue;
                TryRemoveSet(moving, live.Set);
                m_watchdogAborted++;
                // The event carries the move's kind and source cell.
                ClientMoveAborted?.Invoke(live.Move.Kind, live.Move.Cell, "watchdog");
            }
        }

        public PistonPresentOutcome Present(uint startEventId, in PistonMoveData move, out string reason)
        {
            reason = null;
            if (!IsClientReplica)
            {
                reason = "not-client-replica";
                return PistonPresentOutcome.Failed;
            }
            Project project = GameManager.Project;
            SubsystemMovingBlocks moving = project?.FindSubsystem<SubsystemMovingBlocks>(false);
            SubsystemTerrain terrain = project?.FindSubsystem<SubsystemTerrain>(false);
            if (moving == null || terrain?.Terrain == null)
            {
                reason = "no-moving-blocks-subsystem";
                return PistonPresentOutcome.Failed;
            }
            MovingBlockKey key = move.Key;
            // This is recorded before the viewer, distance, chunk and contents checks, so a later
            // end for a skipped start is still ordered against this id.
            m_lastSeenStart[key] = startEventId;

            if (!TryGetViewer(project, out Vector3 viewer))
            {
                reason = "no-local-player";
                return PistonPresentOutcome.SkippedNoPlayer;
            }
            // Falls back to the policy's minimum view distance when there is no sky subsystem.
            float visibility = project.FindSubsystem<SubsystemSky>(false)?.VisibilityRange ?? PistonMovePolicy.MinViewDistance;
            if (!PistonPresentationPolicy.IsWithinClientView(in move, viewer, visibility, out float distance))
            {
                reason = "distance=" + distance.ToString("0.#", CultureInfo.InvariantCulture);
                return PistonPresentOutcome.SkippedDistance;
            }
            // Chunk coordinates are the cell coordinates shifted right by 4, since a chunk is 16
            // cells wide.
            if (!m_bridge.IsChunkLoaded(move.X >> 4, move.Z >> 4))
            {
                reason = "chunk-not-loaded";
                return PistonPresentOutcome.SkippedChunk;
            }
            // The source cell must still match what the host reported: a piston for a piston move,
            // and empty or collapsible contents for a collapsing move. Otherwise nothing is shown.
            int contents = PistonMovePolicy.ContentsOf(terrain.Terrain.GetCellValue(move.X, move.Y, move.Z));
            bool cellMatches = move.Kind == MovingBlockKind.Collapsing
                // The host may already have cleared the source cell, or the sand/gravel is still there.
                ? contents == 0 || PistonMovePolicy.IsCollapsibleContents(contents)
                : contents == PistonMovePolicy.PistonContents;
            if (!cellMatches)
            {
                reason = "cell-contents=" + contents.ToString(CultureInfo.InvariantCulture);
                return PistonPresentOutcome.SkippedCellMismatch;
            }

            // The cap blocks only new keys. A replacement for a key that is already live is
            // allowed even at the cap, because it reuses that key's slot.
            bool replacing = m_live.TryGetValue(key, out LiveMove previous);
            if (!replacing && m_live.Count >= PistonMovePolicy.MaxConcurrentLocalMoves)
            {
                reason = "cap=" + PistonMovePolicy.MaxConcurrentLocalMoves.ToString(CultureInfo.InvariantCulture);
                return PistonPresentOutcome.SkippedCap;
            }
            if (replacing)
            {
                // The old entry and its set are removed before the new set is added. If the add
                // below fails, the key is left with no live set.
                m_live.Remove(key);
                TryRemoveSet(moving, previous.Set);
            }

            // Copies the host's block offsets and values into engine MovingBlock entries.
            var blocks = new List<MovingBlock>(move.Blocks.Length);
            for (int i = 0; i < move.Blocks.Length; i++)
                blocks.Add(new MovingBlock { Offset = move.Blocks[i].Offset, Value = move.Blocks[i].Value });
            IMovingBlockSet set;
            try
            {
                // The tag is the source cell, as the engine's own sets carry it, so rod updates and
                // removals by anchor find the replica too. Only collapsing sets test collisions:
                // they stop on support blocks like local falls.
                set = moving.AddMovingBlockSet(move.Start, move.Target, move.Speed, move.Acceleration, move.Drag,
                    move.Smoothness, blocks, PistonReplicaPresentation.ReplicaIdFor(move.Kind), move.Cell,
                    move.Kind == MovingBlockKind.Collapsing);
            }
            catch (Exception ex)
            {
                reason = "add-failed: " + ex.GetType().Name + " " + ex.Message;
                return PistonPresentOutcome.Failed;
            }
            if (set == null)
            {
                reason = "add-refused";
                return PistonPresentOutcome.Failed;
            }
            // The watchdog budget is the policy's estimate for this move plus EndGraceMs, which
            // gives the host's end extra time to arrive.
            m_live[key] = new LiveMove
            {
                Set = set,
                Move = move,
                StartEventId = startEventId,
                StartedMs = NowMs(),
                WatchdogMs = PistonPresentationPolicy.WatchdogMs(in move) + PistonMovePolicy.EndGraceMs
            };
            m_presented++;
            if (replacing)
            {
                m_replaced++;
                return PistonPresentOutcome.Replaced;
            }
            return PistonPresentOutcome.Presented;
        }

        public bool Cancel(in PistonMoveEndData end, out bool found, out string reason)
        {
            found = false;
            reason = null;
            MovingBlockKey key = end.Key;
            bool hasLive = m_live.TryGetValue(key, out LiveMove live);
            bool hasSeen = m_lastSeenStart.TryGetValue(key, out uint lastSeen);
            // The ordering policy compares three ids: the live set's start id (0 when there is
            // none), the last seen start id, and the end's own start id. Only the Apply result
            // removes anything.
            PistonEndDisposition disposition = PistonLocalSetOrdering.Classify(
                hasLive, hasLive ? live.StartEventId : 0u, hasSeen, lastSeen, end.StartEventId);
            switch (disposition)
            {
                case PistonEndDisposition.Apply:
                    break;
                // Every result other than Apply returns true with found left false: the end is
                // accepted but m_live is not touched.
                case PistonEndDisposition.StaleEnd:
                    m_staleEnds++;
                    reason = "stale-end";
                    return true;
                case PistonEndDisposition.EndBeforeStart:
                    m_earlyEnds++;
                    reason = "end-before-start";
                    return true;
                default:
                    reason = "no-local-set";
                    return true;
            }
            // The entry leaves m_live before the set is removed from the world, so a failed
            // removal still drops the bookkeeping. A set that is already gone counts as success.
            m_live.Remove(key);
            found = true;
            m_cancelled++;
            SubsystemMovingBlocks moving = GameManager.Project?.FindSubsystem<SubsystemMovingBlocks>(false);
            if (moving == null || !Contains(moving, live.Set)) return true;
            if (!TryRemoveSet(moving, live.Set))
            {
                reason = "remove-failed";
                // The method returns false only when RemoveMovingBlockSet throws.
                return false;
            }
            return true;
        }

        public int AbortAll(string reason, out int pistonAborted, out int collapsingAborted)
        {
            pistonAborted = 0;
            collapsingAborted = 0;
            SubsystemMovingBlocks moving = GameManager.Project?.FindSubsystem<SubsystemMovingBlocks>(false);
            // Counts by kind: any move that is not Collapsing is counted as a piston.
            foreach (LiveMove live in m_live.Values)
            {
                if (live.Move.Kind == MovingBlockKind.Collapsing) collapsingAborted++;
                else pistonAborted++;
                if (moving != null && Contains(moving, live.Set)) TryRemoveSet(moving, live.Set);
            }
            m_live.Clear();
            // Once the last-seen ids are cleared, ends that arrive later have no recorded start to
            // be ordered against.
            m_lastSeenStart.Clear();
            int total = pistonAborted + collapsingAborted;
            m_allAborted += total;
            return total;
        }

        /// <summary>
        /// Authoritative cells of one chunk were applied on the client. A live presentation whose
        /// path now holds a landed block, or whose source cell changed to something else, is
        /// cancelled; the expected start state (cleared path, extended piston) is accepted.
        /// </summary>
        public void OnAuthoritativeCellsApplied(ChunkKey chunk, IReadOnlyList<CellEdit> edits)
        {
            // Every live set is tested against the edits, and each set stops at its first
            // cancelling edit.
            if (m_live.Count == 0 || edits == null || edits.Count == 0) return;
            m_scratch.Clear();
            foreach (KeyValuePair<MovingBlockKey, LiveMove> pair in m_live)
            {
                LiveMove live = pair.Value;
                // Uses the set's current position, so the test follows where the block is now and
                // not only where it started.
                Vector3 position = live.Set.Position;
                for (int i = 0; i < edits.Count; i++)
                {
                    CellEdit edit = edits[i];
                    PistonCellChangeOutcome outcome = PistonLocalSetPolicy.Classify(in live.Move, position,
                        new Point3(edit.X, edit.Y, edit.Z), edit.Contents, out string why);
                    if (outcome != PistonCellChangeOutcome.Cancel && outcome != PistonCellChangeOutcome.CancelPenetration) continue;
                    if (outcome == PistonCellChangeOutcome.CancelPenetration) m_penetrationCancelled++;
                    else m_cellCancelled++;
                    // CancelReason is stored on the LiveMove, which is a class, so the removal
                    // loop below can read it after the enumeration ends.
                    live.CancelReason = why;
                    m_scratch.Add(pair.Key);
                    break;
                }
            }
            if (m_scratch.Count == 0) return;
            SubsystemMovingBlocks moving = GameManager.Project?.FindSubsystem<SubsystemMovingBlocks>(false);
            for (int i = 0; i < m_scratch.Count; i++)
            {
                LiveMove live = m_live[m_scratch[i]];
                m_live.Remove(m_scratch[i]);
                if (moving != null && Contains(moving, live.Set)) TryRemoveSet(moving, live.Set);
                // Uses a fixed reason when the policy gave none.
                ClientMoveAborted?.Invoke(live.Move.Kind, live.Move.Cell, live.CancelReason ?? "authoritative-cell");
            }
        }

        public string Describe()
        {
            // The ended figure counts Cancel calls that reached Apply.
            return "pistonReplica live=" + m_live.Count.ToString(CultureInfo.InvariantCulture)
                + " hostStarts=" + m_hostStarts.ToString(CultureInfo.InvariantCulture)
                + " hostEnds=" + m_hostEnds.ToString(CultureInfo.InvariantCulture)
                + " hostDroppedOnClient=" + m_hostDroppedOnClient.ToString(CultureInfo.InvariantCulture)
                + " presented=" + m_presented.ToString(CultureInfo.InvariantCulture)
                + " replaced=" + m_replaced.ToString(CultureInfo.InvariantCulture)
                + " ended=" + m_cancelled.ToString(CultureInfo.InvariantCulture)
                + " staleEnds=" + m_staleEnds.ToString(CultureInfo.InvariantCulture)
                + " earlyEnds=" + m_earlyEnds.ToString(CultureInfo.InvariantCulture)
                + " cellCancelled=" + m_cellCancelled.ToString(CultureInfo.InvariantCulture)
                + " penetrationCancelled=" + m_penetrationCancelled.ToString(CultureInfo.InvariantCulture)
                + " watchdogAborted=" + m_watchdogAborted.ToString(CultureInfo.InvariantCulture)
                + " vanished=" + m_vanished.ToString(CultureInfo.InvariantCulture)
                + " abortedAll=" + m_allAborted.ToString(CultureInfo.InvariantCulture)
                + " removeFailures=" + m_removeFailures.ToString(CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- helpers

        private static bool TryGetViewer(Project project, out Vector3 viewer)
        {
            viewer = Vector3.Zero;
            SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);
            // The first audio listener position stands for the local viewer. No listeners means
            // there is no local player to show the move to.
            if (audio == null || audio.ListenerPositions.Count == 0) return false;
            viewer = audio.ListenerPositions[0];
            return true;
        }

        private static bool Contains(SubsystemMovingBlocks moving, IMovingBlockSet set)
        {
            // Matches by reference identity, not equality, using a linear scan of the engine's set
            // list.
            for (int i = 0; i < moving.MovingBlockSets.Count; i++)
                if (ReferenceEquals(moving.MovingBlockSets[i], set)) return true;
            return false;
        }

        private bool TryRemoveSet(SubsystemMovingBlocks moving, IMovingBlockSet set)
        {
            try
            {
                moving.RemoveMovingBlockSet(set);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are counted and logged instead of rethrown, so one failing set does not
                // stop the loops in Pump, AbortAll or the cell handler.
                m_removeFailures++;
                ModLog.Warn("[ZalneRex] piston replica: 移除本地表现集合失败（" + ex.GetType().Name + " " + ex.Message + "）");
                return false;
            }
        }

        private static long NowMs()
        {
            // Time.RealTime is in seconds; for example, 2.5 s becomes 2500 ms.
            return (long)(Time.RealTime * 1000.0);
        }

        /// <summary>
        /// One client presentation: the engine set, the host move that produced it, its start event
        /// id, the time it was added, its watchdog budget, and a cancel reason that the cell
        /// handler fills in.
        /// </summary>
        private sealed class LiveMove
        {
            public IMovingBlockSet Set;
            public PistonMoveData Move;
            public uint StartEventId;
            public long StartedMs;
            public long WatchdogMs;
            public string CancelReason;
        }
    }
}
