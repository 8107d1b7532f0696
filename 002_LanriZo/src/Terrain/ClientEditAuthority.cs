using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using LanriZo.Net;
using LanriZo.Protocol.Authority;

namespace LanriZo.Terrain
{
    /// <summary>
    /// Host validator for client cell edits (CellEditRequest → ClientEditDecision). A request is
    /// checked in order: well formed, not a repeat, from a player peer, a real block value, inside
    /// the client's range, in a chunk the host holds, within reach, furniture value allowed; then
    /// it is applied through the world. Every rejection carries the host's current value when it
    /// can be read, so the client rolls back to it; without one the client asks for the chunk.
    /// Sequences are remembered per client, so a resent request gets its first answer again and
    /// never lands twice.
    /// </summary>
    public sealed class ClientEditAuthority
    {
        /// <summary>Eye position of a client's avatar, for the reach check.</summary>
        public delegate bool ClientEditPositionResolver(int clientId, out Vector3 eyePosition);

        /// <summary>Tool level of the item the client digs with, for the host's drop decision.</summary>
        public delegate bool ClientToolLevelResolver(int clientId, out int toolLevel);

        /// <summary>Answers remembered per client for repeats; the oldest goes first.</summary>
        public const int MaxRememberedPerClient = 512;

        /// <summary>Value bits above the contents (10) and light (4) bits.</summary>
        public const int MaxData = (1 << 18) - 1;

        private readonly IEditAuthorityWorld m_world;
        private readonly Dictionary<int, ClientHistory> m_history = new Dictionary<int, ClientHistory>();
        private readonly Dictionary<string, long> m_rejected = new Dictionary<string, long>(StringComparer.Ordinal);
        private long m_requests;
        private long m_accepted;
        private long m_duplicates;
        private long m_reachUnchecked;

        public ClientEditAuthority(IEditAuthorityWorld world)
        {
            m_world = world ?? throw new ArgumentNullException(nameof(world));
        }

        public InteractionReachGate ReachGate { get; set; }
        public ClientEditPositionResolver PlayerPositions { get; set; }
        public ClientToolLevelResolver ToolLevels { get; set; }
        /// <summary>(contents, data) → whether a furniture value may be placed.</summary>
        public Func<int, int, bool> FurnitureValueValidator { get; set; }
        public EditDropLedger Drops { get; } = new EditDropLedger();
        public bool HostWorldCreative { get; set; }
        /// <summary>Number of block kinds; 0 while unknown, which skips the contents bound.</summary>
        public int BlockCount { get; set; }

        public long Requests { get { return m_requests; } }
        public long Accepted { get { return m_accepted; } }
        public long Duplicates { get { return m_duplicates; } }

        public ClientEditDecision Handle(int clientId, byte[] payload, bool isPlayerPeer,
            bool hasRange, int centerChunkX, int centerChunkZ, int radiusChunks)
        {
            if (!CellEditRequestCodec.TryDecode(payload, out long sequence, out int x, out int y, out int z,
                    out int contents, out int data, out bool hasReach, out float reach))
            {
                m_requests++;
                return Reject(new ClientEditDecision(), "malformed", false);
            }
            return Handle(clientId, sequence, x, y, z, contents, data, hasReach, reach, isPlayerPeer,
                hasRange, centerChunkX, centerChunkZ, radiusChunks);
        }

        public ClientEditDecision Handle(int clientId, CellEditRequest request, bool isPlayerPeer,
            bool hasRange, int centerChunkX, int centerChunkZ, int radiusChunks)
        {
            if (request == null || request.Sequence <= 0)
            {
                m_requests++;
                return Reject(new ClientEditDecision(), "malformed", false);
            }
            return Handle(clientId, request.Sequence, request.X, request.Y, request.Z, request.Contents, request.Data,
                request.HasReach, request.Reach, isPlayerPeer, hasRange, centerChunkX, centerChunkZ, radiusChunks);
        }

        /// <summary>
        /// The range centre arrives as the cell in the middle of the client's centre chunk (the
        /// module passes chunk * 16 + 8); the edit's chunk must lie within radiusChunks of that
        /// chunk on both axes.
        /// </summary>
        private ClientEditDecision Handle(int clientId, long sequence, int x, int y, int z, int contents, int data,
            bool hasReach, float reach, bool isPlayerPeer, bool hasRange, int centerX, int centerZ, int radiusChunks)
        {
            m_requests++;
            ClientHistory history = History(clientId);
            if (history.Decisions.TryGetValue(sequence, out ClientEditDecision earlier))
            {
                m_duplicates++;
                ClientEditDecision repeat = Copy(earlier);
                repeat.Duplicate = true;
                return repeat;
            }

            var decision = new ClientEditDecision { Sequence = sequence, X = x, Y = y, Z = z };
            if (!isPlayerPeer)
                Reject(decision, "not-player: clientId=" + clientId.ToString(CultureInfo.InvariantCulture) + " 不是玩家端", true);
            else if (contents < 0 || (BlockCount > 0 && contents >= BlockCount))
                Reject(decision, "invalid-block: contents=" + contents.ToString(CultureInfo.InvariantCulture), true);
            else if (data < 0 || data > MaxData)
                Reject(decision, "invalid-data: data=" + data.ToString(CultureInfo.InvariantCulture), true);
            else if (hasRange && !InRange(x, z, centerX, centerZ, radiusChunks))
                Reject(decision, "out-of-range: chunk=" + (x >> 4).ToString(CultureInfo.InvariantCulture) + "," + (z >> 4).ToString(CultureInfo.InvariantCulture)
                    + " center=" + (centerX >> 4).ToString(CultureInfo.InvariantCulture) + "," + (centerZ >> 4).ToString(CultureInfo.InvariantCulture)
                    + " radius=" + radiusChunks.ToString(CultureInfo.InvariantCulture), true);
            else if (!m_world.HasContents(new ChunkKey(x >> 4, z >> 4)))
                Reject(decision, "chunk-not-loaded: chunk=" + (x >> 4).ToString(CultureInfo.InvariantCulture) + "," + (z >> 4).ToString(CultureInfo.InvariantCulture), false);
            else if (!CheckReach(clientId, x, y, z, hasReach, reach, out string reachReason))
                Reject(decision, reachReason, true);
            else if (FurnitureValueValidator != null && !FurnitureValueValidator(contents, data))
                Reject(decision, "furniture-invalid: contents=" + contents.ToString(CultureInfo.InvariantCulture) + " data=" + data.ToString(CultureInfo.InvariantCulture), true);
            else
                Apply(clientId, decision, contents, data);

            history.Remember(sequence, Copy(decision));
            return decision;
        }

        private void Apply(int clientId, ClientEditDecision decision, int contents, int data)
        {
            int toolLevel = 0;
            bool hasToolLevel = ToolLevels != null && ToolLevels(clientId, out toolLevel);
            if (!m_world.TryApplyCell(clientId, decision.X, decision.Y, decision.Z, contents, data, toolLevel, hasToolLevel,
                    out EditApplyOutcome outcome, out string reason))
            {
                Reject(decision, "apply-failed: " + (reason ?? "unknown"), true);
                return;
            }
            Drops.Note(in outcome);
            m_accepted++;
            decision.Accepted = true;
            // The answer carries what actually landed, which the engine may have adjusted.
            decision.Contents = outcome.ResultContents;
            decision.Data = outcome.ResultData;
            decision.HasValue = true;
            decision.Reason = outcome.ResultDiffersFromRequest ? "adjusted" : string.Empty;
        }

        private bool CheckReach(int clientId, int x, int y, int z, bool hasReach, float reach, out string reason)
        {
            reason = null;
            InteractionReachGate gate = ReachGate;
            Vector3 eye = Vector3.Zero;
            // Without a gate or a known avatar position there is nothing to measure from; the edit
            // is let through and counted.
            if (gate == null || PlayerPositions == null || !PlayerPositions(clientId, out eye))
            {
                m_reachUnchecked++;
                return true;
            }
            float dx = x + 0.5f - eye.X, dy = y + 0.5f - eye.Y, dz = z + 0.5f - eye.Z;
            float measured = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return gate.TryCheckDistance(hasReach, reach, HostWorldCreative, measured, out reason);
        }

        private static bool InRange(int x, int z, int centerX, int centerZ, int radiusChunks)
        {
            int dx = Math.Abs((x >> 4) - (centerX >> 4));
            int dz = Math.Abs((z >> 4) - (centerZ >> 4));
            return dx <= radiusChunks && dz <= radiusChunks;
        }

        private ClientEditDecision Reject(ClientEditDecision decision, string reason, bool withValue)
        {
            decision.Accepted = false;
            decision.Reason = reason ?? string.Empty;
            string code = InteractionReachGate.ReasonCode(decision.Reason);
            m_rejected.TryGetValue(code, out long count);
            m_rejected[code] = count + 1;
            decision.HasValue = false;
            if (withValue && decision.Sequence > 0 && m_world.TryReadCell(decision.X, decision.Y, decision.Z, out int contents, out int data))
            {
                decision.Contents = contents;
                decision.Data = data;
                decision.HasValue = true;
            }
            return decision;
        }

        public void ResetClient(int clientId)
        {
            m_history.Remove(clientId);
        }

        public string Describe()
        {
            string text = "editRequests=" + m_requests.ToString(CultureInfo.InvariantCulture)
                + " editAccepted=" + m_accepted.ToString(CultureInfo.InvariantCulture)
                + " editDuplicates=" + m_duplicates.ToString(CultureInfo.InvariantCulture)
                + " editReachUnchecked=" + m_reachUnchecked.ToString(CultureInfo.InvariantCulture);
            var codes = new List<string>(m_rejected.Keys);
            codes.Sort(StringComparer.Ordinal);
            foreach (string code in codes)
                text += " editRejected[" + code + "]=" + m_rejected[code].ToString(CultureInfo.InvariantCulture);
            if (ReachGate != null) text += " " + ReachGate.Counters.Describe();
            return text + " " + Drops.Describe();
        }

        private ClientHistory History(int clientId)
        {
            if (!m_history.TryGetValue(clientId, out ClientHistory history))
            {
                history = new ClientHistory();
                m_history[clientId] = history;
            }
            return history;
        }

        private static ClientEditDecision Copy(ClientEditDecision source)
        {
            return new ClientEditDecision
            {
                Sequence = source.Sequence,
                Accepted = source.Accepted,
                X = source.X,
                Y = source.Y,
                Z = source.Z,
                Contents = source.Contents,
                Data = source.Data,
                Duplicate = source.Duplicate,
                HasValue = source.HasValue,
                Reason = source.Reason
            };
        }

        private sealed class ClientHistory
        {
            public readonly Dictionary<long, ClientEditDecision> Decisions = new Dictionary<long, ClientEditDecision>();
            private readonly Queue<long> m_order = new Queue<long>();

            public void Remember(long sequence, ClientEditDecision decision)
            {
                Decisions[sequence] = decision;
                m_order.Enqueue(sequence);
                while (m_order.Count > MaxRememberedPerClient) Decisions.Remove(m_order.Dequeue());
            }
        }
    }
}
