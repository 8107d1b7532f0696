/*
 * Converts piston and collapsing-block move batches between the engine-side batch structs and the
 * Protocol.Piston wire messages, and checks each move against fixed geometry and range limits.
 * Encoding validates the whole batch first and builds a message only when every move passes, so a
 * failed encode never hands back a partly filled message. Decoding checks the header, copies each
 * entry into engine types and then runs the same per-move validation the encoder uses. Each
 * failure returns false with a short reason token such as "moves-empty" or "move-2:speed-0", and
 * the Encode* wrappers turn that token into an InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Net
{
    /// <summary>
    /// Transport-free PistonMoveEvent protocol helpers for piston and
    /// decorative CollapsingBlock moves.
    /// </summary>
    public static class PistonMoveCodec
    {
        /// <summary>
        /// Runs TryValidateStart on the complete batch before any wire object is created, then
        /// copies each move and its blocks field by field into a new PistonMoveEvent.
        /// </summary>
        public static bool TryEncodeStart(in PistonMoveStartBatch batch,
            out Protocol.Piston.PistonMoveEvent message, out string reason)
        {
            // Leaves the out message null on every failure path; it is assigned only after the
            // copy loop has finished.
            message = null;
            if (!TryValidateStart(in batch, out reason)) return false;
            var msg = new Protocol.Piston.PistonMoveEvent
            {
                EventId = batch.EventId,
                ServerTick = batch.ServerTick
            };
            for (int i = 0; i < batch.Moves.Length; i++)
            {
                var move = batch.Moves[i];
                // Start, Target and Smoothness are split into plain floats for the wire, and Kind
                // is passed through as its numeric value.
                var item = new Protocol.Piston.PistonMove
                {
                    X = move.X,
                    Y = move.Y,
                    Z = move.Z,
                    PistonValue = move.PistonValue,
                    Mode = move.Mode,
                    Face = move.Face,
                    Start = new Protocol.Piston.Float3
                    {
                        X = move.Start.X,
                        Y = move.Start.Y,
                        Z = move.Start.Z
                    },
                    Target = new Protocol.Piston.Float3
                    {
                        X = move.Target.X,
                        Y = move.Target.Y,
                        Z = move.Target.Z
                    },
                    Speed = move.Speed,
                    Acceleration = move.Acceleration,
                    Drag = move.Drag,
                    SmoothnessX = move.Smoothness.X,
                    SmoothnessY = move.Smoothness.Y,
                    Kind = (Protocol.Piston.MovingBlockKind)move.Kind
                };
                // Block offsets stay relative to the piston cell (move.X, move.Y, move.Z); they
                // are not converted to world coordinates.
                for (int b = 0; b < move.Blocks.Length; b++)
                {
                    var block = move.Blocks[b];
                    item.Blocks.Add(new Protocol.Piston.PistonBlock
                    {
                        X = block.Offset.X,
                        Y = block.Offset.Y,
                        Z = block.Offset.Z,
                        Value = block.Value
                    });
                }
                msg.Moves.Add(item);
            }
            message = msg;
            reason = null;
            return true;
        }

        /// <summary>
        /// Throwing counterpart of TryEncodeStart for callers that treat an invalid batch as a
        /// programming error; the exception text ends with the reason token.
        /// </summary>
        public static Protocol.Piston.PistonMoveEvent EncodeStart(in PistonMoveStartBatch batch)
        {
            Protocol.Piston.PistonMoveEvent message;
            string reason;
            if (!TryEncodeStart(in batch, out message, out reason))
                throw new InvalidOperationException("PistonMoveEvent 无法编码：" + reason);
            return message;
        }

        /// <summary>
        /// Header checks mirror TryValidateStart, and the move count is bounded by
        /// PistonMovePolicy.MaxMovesPerMessage before the moves array is allocated. Each entry is
        /// then checked for null and for a repeated cell, converted by TryDecodeMove, and validated
        /// by TryValidateMove.
        /// </summary>
        public static bool TryDecodeStart(Protocol.Piston.PistonMoveEvent message,
            out PistonMoveStartBatch batch, out string reason)
        {
            batch = default(PistonMoveStartBatch);
            if (message == null) { reason = "null"; return false; }
            if (message.EventId == 0) { reason = "event-id-zero"; return false; }
            if (message.ServerTick < 0) { reason = "server-tick-negative"; return false; }
            int count = message.Moves.Count;
            if (count == 0) { reason = "moves-empty"; return false; }
            if (count > PistonMovePolicy.MaxMovesPerMessage) { reason = "moves-count-" + count; return false; }

            var moves = new PistonMoveData[count];
            // The duplicate check runs before TryDecodeMove, so two entries on one cell are
            // rejected even if both would validate on their own.
            var seen = new HashSet<global::Engine.Point3>();
            for (int i = 0; i < count; i++)
            {
                var item = message.Moves[i];
                if (item == null) { reason = "move-null-" + i; return false; }
                var cell = new global::Engine.Point3(item.X, item.Y, item.Z);
                if (!seen.Add(cell))
                {
                    reason = "move-duplicate-" + item.X + "," + item.Y + "," + item.Z;
                    return false;
                }
                PistonMoveData move;
                // Per-move failures are prefixed with the entry index, so a bad speed on the
                // fourth entry is reported as "move-3:speed-…".
                if (!TryDecodeMove(item, out move, out reason))
                {
                    reason = "move-" + i + ":" + reason;
                    return false;
                }
                if (!TryValidateMove(in move, out reason))
                {
                    reason = "move-" + i + ":" + reason;
                    return false;
                }
                moves[i] = move;
            }

            // The batch is built only after every entry has passed; on any earlier return, batch
            // stays default.
            batch = new PistonMoveStartBatch(message.EventId, message.ServerTick, moves);
            reason = null;
            return true;
        }

        /// <summary>
        /// Only the kind is checked here. Null sub-objects are replaced with placeholder values so
        /// that TryValidateMove can reject them later.
        /// </summary>
        private static bool TryDecodeMove(Protocol.Piston.PistonMove item,
            out PistonMoveData move, out string reason)
        {
            MovingBlockKind kind;
            if (!MovingBlockKinds.TryNormalizeWire((int)item.Kind, out kind, out reason))
            {
                move = default(PistonMoveData);
                return false;
            }

            var blocks = new PistonBlockData[item.Blocks.Count];
            for (int b = 0; b < blocks.Length; b++)
            {
                var block = item.Blocks[b];
                // A null block becomes an offset built from int.MinValue with value 0. That offset
                // lies outside the ranges both validators accept, so the move is rejected instead
                // of the block being silently dropped.
                blocks[b] = block == null
                    ? new PistonBlockData(new global::Engine.Point3(int.MinValue), 0)
                    : new PistonBlockData(new global::Engine.Point3(block.X, block.Y, block.Z), block.Value);
            }

            // A missing Start or Target becomes Vector3.Zero. For a piston move with both missing,
            // the delta is zero, so the distance check fails. A collapsing move with no Target
            // gets Y 0, which fails the "Target.Y <= -1" rule.
            global::Engine.Vector3 start = item.Start == null
                ? global::Engine.Vector3.Zero
                : new global::Engine.Vector3(item.Start.X, item.Start.Y, item.Start.Z);
            global::Engine.Vector3 target = item.Target == null
                ? global::Engine.Vector3.Zero
                : new global::Engine.Vector3(item.Target.X, item.Target.Y, item.Target.Z);
            move = new PistonMoveData(kind, item.X, item.Y, item.Z, item.PistonValue, item.Mode, item.Face,
                start, target, item.Speed, item.Acceleration, item.Drag,
                new global::Engine.Vector2(item.SmoothnessX, item.SmoothnessY), blocks);
            reason = null;
            return true;
        }

        /// <summary>
        /// Applies the same header and duplicate-cell rules as TryDecodeStart, using the engine
        /// struct's Cell for the duplicate test. A null Moves array is reported as "moves-empty".
        /// </summary>
        private static bool TryValidateStart(in PistonMoveStartBatch batch, out string reason)
        {
            if (batch.EventId == 0) { reason = "event-id-zero"; return false; }
            if (batch.ServerTick < 0) { reason = "server-tick-negative"; return false; }
            if (batch.Moves == null || batch.Moves.Length == 0)
            {
                reason = "moves-empty";
                return false;
            }
            if (batch.Moves.Length > PistonMovePolicy.MaxMovesPerMessage)
            {
                reason = "moves-count-" + batch.Moves.Length;
                return false;
            }
            var seen = new HashSet<global::Engine.Point3>();
            for (int i = 0; i < batch.Moves.Length; i++)
            {
                var move = batch.Moves[i];
                if (!seen.Add(move.Cell))
                {
                    reason = "move-duplicate-" + move.X + "," + move.Y + "," + move.Z;
                    return false;
                }
                if (!TryValidateMove(in move, out reason))
                {
                    reason = "move-" + i + ":" + reason;
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Validates first with TryValidateEnd. A null per-move Reason is written as an empty
        /// string, because the wire field is filled unconditionally.
        /// </summary>
        public static bool TryEncodeEnd(in PistonMoveEndBatch batch,
            out Protocol.Piston.PistonMoveEnd message, out string reason)
        {
            message = null;
            if (!TryValidateEnd(in batch, out reason)) return false;
            var msg = new Protocol.Piston.PistonMoveEnd
            {
                EventId = batch.EventId,
                ServerTick = batch.ServerTick
            };
            for (int i = 0; i < batch.Moves.Length; i++)
            {
                var move = batch.Moves[i];
                var item = new Protocol.Piston.PistonMoveEndEntry
                {
                    X = move.X,
                    Y = move.Y,
                    Z = move.Z,
                    Completed = move.Completed,
                    Reason = move.Reason ?? string.Empty,
                    StartEventId = move.StartEventId,
                    Kind = (Protocol.Piston.MovingBlockKind)move.Kind
                };
                msg.Moves.Add(item);
            }
            message = msg;
            reason = null;
            return true;
        }

        /// <summary>
        /// Throwing counterpart of TryEncodeEnd; the exception message ends with the validation
        /// reason.
        /// </summary>
        public static Protocol.Piston.PistonMoveEnd EncodeEnd(in PistonMoveEndBatch batch)
        {
            Protocol.Piston.PistonMoveEnd message;
            string reason;
            if (!TryEncodeEnd(in batch, out message, out reason))
                throw new InvalidOperationException("PistonMoveEnd 无法编码：" + reason);
            return message;
        }

        /// <summary>
        /// End entries carry no geometry, so every check is done inline. Each entry needs a valid
        /// cell, a Reason of at most 64 characters, a nonzero StartEventId and a cell not already
        /// used in the message; the kind must then normalise through
        /// MovingBlockKinds.TryNormalizeWire.
        /// </summary>
        public static bool TryDecodeEnd(Protocol.Piston.PistonMoveEnd message,
            out PistonMoveEndBatch batch, out string reason)
        {
            batch = default(PistonMoveEndBatch);
            if (message == null) { reason = "null"; return false; }
            if (message.EventId == 0) { reason = "event-id-zero"; return false; }
            if (message.ServerTick < 0) { reason = "server-tick-negative"; return false; }
            int count = message.Moves.Count;
            if (count == 0) { reason = "moves-empty"; return false; }
            if (count > PistonMovePolicy.MaxMovesPerMessage) { reason = "moves-count-" + count; return false; }

            var moves = new PistonMoveEndData[count];
            var seen = new HashSet<global::Engine.Point3>();
            for (int i = 0; i < count; i++)
            {
                var item = message.Moves[i];
                if (item == null) { reason = "end-null-" + i; return false; }
                if (!IsCellValid(item.X, item.Y, item.Z))
                {
                    reason = "end-cell-" + item.X + "," + item.Y + "," + item.Z;
                    return false;
                }
                if (item.Reason != null && item.Reason.Length > 64)
                {
                    reason = "end-reason-length-" + item.Reason.Length;
                    return false;
                }
                if (item.StartEventId == 0) { reason = "end-start-event-id-zero"; return false; }
                var cell = new global::Engine.Point3(item.X, item.Y, item.Z);
                if (!seen.Add(cell))
                {
                    reason = "end-duplicate-" + item.X + "," + item.Y + "," + item.Z;
                    return false;
                }
                MovingBlockKind kind;
                // Unlike the start path, a kind failure returns TryNormalizeWire's reason without
                // an index prefix.
                if (!MovingBlockKinds.TryNormalizeWire((int)item.Kind, out kind, out reason)) return false;
                // A null Reason is stored as an empty string, so decoded end data never carries a
                // null reason.
                moves[i] = new PistonMoveEndData(kind, item.X, item.Y, item.Z,
                    item.Completed, item.Reason ?? string.Empty, item.StartEventId);
            }
            batch = new PistonMoveEndBatch(message.EventId, message.ServerTick, moves);
            reason = null;
            return true;
        }

        /// <summary>
        /// Mirrors the TryDecodeEnd checks. It also rejects any kind for which
        /// MovingBlockKinds.IsEncodable is false, because the encoder casts Kind straight to the
        /// wire enum.
        /// </summary>
        private static bool TryValidateEnd(in PistonMoveEndBatch batch, out string reason)
        {
            if (batch.EventId == 0) { reason = "event-id-zero"; return false; }
            if (batch.ServerTick < 0) { reason = "server-tick-negative"; return false; }
            if (batch.Moves == null || batch.Moves.Length == 0)
            {
                reason = "moves-empty";
                return false;
            }
            if (batch.Moves.Length > PistonMovePolicy.MaxMovesPerMessage)
            {
                reason = "moves-count-" + batch.Moves.Length;
                return false;
            }
            var seen = new HashSet<global::Engine.Point3>();
            for (int i = 0; i < batch.Moves.Length; i++)
            {
                var move = batch.Moves[i];
                if (!IsCellValid(move.X, move.Y, move.Z))
                {
                    reason = "end-cell-" + move.X + "," + move.Y + "," + move.Z;
                    return false;
                }
                if (!MovingBlockKinds.IsEncodable(move.Kind))
                {
                    reason = "end-kind-" + (int)move.Kind;
                    return false;
                }
                if (move.Reason != null && move.Reason.Length > 64)
                {
                    reason = "end-reason-length-" + move.Reason.Length;
                    return false;
                }
                if (move.StartEventId == 0) { reason = "end-start-event-id-zero"; return false; }
                if (!seen.Add(move.Cell))
                {
                    reason = "end-duplicate-" + move.X + "," + move.Y + "," + move.Z;
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>Server-side geometry validation for one authored move.</summary>
        public static bool TryValidateMove(in PistonMoveData move, out string reason)
        {
            // Dispatches on Kind. Any value other than Piston or Collapsing fails as
            // "kind-unspecified", so a move is never accepted without kind-specific checks.
            switch (move.Kind)
            {
                case MovingBlockKind.Piston:
                    return TryValidatePistonMove(in move, out reason);
                case MovingBlockKind.Collapsing:
                    return TryValidateCollapsingMove(in move, out reason);
                default:
                    reason = "kind-unspecified";
                    return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: cell, piston contents, mode/face agreement with the
        /// piston's data bits, motion parameters, start/target positions, travel direction and
        /// distance, then each pushed block. Exactly one reason is reported: the first rule that
        /// fails.
        /// </summary>
        private static bool TryValidatePistonMove(in PistonMoveData move, out string reason)
        {
            if (!IsCellValid(move.X, move.Y, move.Z))
            {
                reason = "cell-" + move.X + "," + move.Y + "," + move.Z;
                return false;
            }
            // The piston value itself must carry PistonMovePolicy.PistonContents; a move authored
            // for any other block is rejected here.
            if (PistonMovePolicy.ContentsOf(move.PistonValue) != PistonMovePolicy.PistonContents)
            {
                reason = "piston-contents-" + PistonMovePolicy.ContentsOf(move.PistonValue);
                return false;
            }

            // Mode and face are derived from the data bits of PistonValue, and the explicit Mode
            // and Face fields must match them exactly.
            int pistonData = PistonMovePolicy.DataOf(move.PistonValue);
            int expectedMode = PistonMovePolicy.PistonModeOfData(pistonData);
            int expectedFace = PistonMovePolicy.PistonFaceOfData(pistonData);
            if (move.Mode != expectedMode)
            {
                reason = "mode-mismatch-" + move.Mode + "-" + expectedMode;
                return false;
            }
            if (move.Face != expectedFace)
            {
                reason = "face-mismatch-" + move.Face + "-" + expectedFace;
                return false;
            }
            // Since equality was checked just above, these bounds also cap move.Mode at 2 and
            // move.Face at 5.
            if (expectedMode > 2) { reason = "mode-" + expectedMode; return false; }
            if (expectedFace > 5) { reason = "face-" + expectedFace; return false; }
            // Piston speed must lie in (0, 6]. Zero is rejected here, unlike in the collapsing
            // rules.
            if (!IsFinite(move.Speed) || move.Speed <= 0f || move.Speed > 6f)
            {
                reason = "speed-" + move.Speed;
                return false;
            }
            if (!IsFinite(move.Acceleration) || Math.Abs(move.Acceleration) > PistonMovePolicy.MaxAcceleration)
            {
                reason = "acceleration-" + move.Acceleration;
                return false;
            }
            // Drag is limited to [0, 1); a value of 1 or more is rejected.
            if (!IsFinite(move.Drag) || move.Drag < 0f || move.Drag >= 1f)
            {
                reason = "drag-" + move.Drag;
                return false;
            }
            // Both smoothness components must be finite and lie within [0, 2].
            if (!IsFinite(move.Smoothness.X) || !IsFinite(move.Smoothness.Y)
                || move.Smoothness.X < 0f || move.Smoothness.Y < 0f
                || move.Smoothness.X > 2f || move.Smoothness.Y > 2f)
            {
                reason = "smoothness-" + move.Smoothness.X + "," + move.Smoothness.Y;
                return false;
            }
            if (!IsPositionValid(move.Start) || !IsPositionValid(move.Target))
            {
                reason = "position-(" + move.Start.X + "," + move.Start.Y + "," + move.Start.Z
                    + ")-(" + move.Target.X + "," + move.Target.Y + "," + move.Target.Z + ")";
                return false;
            }

            // Projects the travel vector onto the face offset and measures what is left over. For
            // offset (0,1,0), Start (3,10,5) and Target (3,11,5), delta is (0,1,0), along is 1 and
            // the residual is zero, so the move passes. A Target of (4,11,5) leaves a residual of
            // (1,0,0) and fails "not-along-face".
            global::Engine.Point3 offset = PistonMovePolicy.FaceToOffset(move.Face);
            global::Engine.Vector3 delta = move.Target - move.Start;
            float along = global::Engine.Vector3.Dot(delta, new global::Engine.Vector3(offset.X, offset.Y, offset.Z));
            global::Engine.Vector3 residual = delta - new global::Engine.Vector3(offset.X, offset.Y, offset.Z) * along;
            if (residual.Length() > PistonMovePolicy.DirectionEpsilon)
            {
                reason = "not-along-face";
                return false;
            }
            // along may be negative (travel against the face, as in retraction), so only its
            // magnitude is bounded: from 0.001 up to PistonMovePolicy.MaxMoveDistance.
            if (Math.Abs(along) < 0.001f || Math.Abs(along) > PistonMovePolicy.MaxMoveDistance)
            {
                reason = "distance-" + along;
                return false;
            }

            PistonBlockData[] blocks = move.Blocks;
            if (blocks == null || blocks.Length == 0) { reason = "blocks-empty"; return false; }
            // A piston move carries between 1 and 17 blocks.
            if (blocks.Length > 17) { reason = "blocks-count-" + blocks.Length; return false; }
            var seen = new HashSet<global::Engine.Point3>();
            bool foundForwardHead = false;
            for (int i = 0; i < blocks.Length; i++)
            {
                PistonBlockData block = blocks[i];
                global::Engine.Point3 offsetFromPiston = block.Offset;
                // Each block offset is limited to -9..9 on every axis before the projection below,
                // which keeps the integer products small.
                if (offsetFromPiston.X < -9 || offsetFromPiston.X > 9
                    || offsetFromPiston.Y < -9 || offsetFromPiston.Y > 9
                    || offsetFromPiston.Z < -9 || offsetFromPiston.Z > 9)
                {
                    reason = "block-offset-" + offsetFromPiston.X + "," + offsetFromPiston.Y
                        + "," + offsetFromPiston.Z;
                    return false;
                }
                // Applies the same projection in integers. With face offset (1,0,0), block (2,0,0)
                // gives distance 2 and no residual, so it is accepted. Block (2,1,0) leaves
                // residual Y 1 and is rejected. Block (-1,0,0) has distance -1 and is rejected as
                // behind the piston.
                int distance = offsetFromPiston.X * offset.X
                    + offsetFromPiston.Y * offset.Y
                    + offsetFromPiston.Z * offset.Z;
                int residualX = offsetFromPiston.X - offset.X * distance;
                int residualY = offsetFromPiston.Y - offset.Y * distance;
                int residualZ = offsetFromPiston.Z - offset.Z * distance;
                if (residualX != 0 || residualY != 0 || residualZ != 0)
                {
                    reason = "block-not-along-face-" + offsetFromPiston.X + ","
                        + offsetFromPiston.Y + "," + offsetFromPiston.Z;
                    return false;
                }
                if (distance < 0)
                {
                    reason = "block-behind-piston-" + offsetFromPiston.X + ","
                        + offsetFromPiston.Y + "," + offsetFromPiston.Z;
                    return false;
                }
                if (!seen.Add(offsetFromPiston))
                {
                    reason = "block-duplicate-" + offsetFromPiston.X + "," + offsetFromPiston.Y
                        + "," + offsetFromPiston.Z;
                    return false;
                }
                int contents = PistonMovePolicy.ContentsOf(block.Value);
                // Block contents must be in 1..1023, so air (0) cannot be listed as a moved block.
                if (contents <= 0 || contents > 1023)
                {
                    reason = "block-contents-" + contents;
                    return false;
                }
                // The block's absolute Y (piston Y plus offset Y) must stay within the 0..255
                // world height.
                if (move.Y + offsetFromPiston.Y < 0 || move.Y + offsetFromPiston.Y > 255)
                {
                    reason = "block-y-" + (move.Y + offsetFromPiston.Y);
                    return false;
                }
                // Any piston-head block must have the same face and mode as the move. At least one
                // head is required, checked after the loop.
                if (contents == PistonMovePolicy.PistonHeadContents)
                {
                    int id = PistonMovePolicy.DataOf(block.Value);
                    int headMode = PistonMovePolicy.HeadModeOfData(id);
                    int headFace = PistonMovePolicy.HeadFaceOfData(id);
                    if (headFace != move.Face || headMode != move.Mode)
                    {
                        reason = "head-face-mode-" + headFace + "-" + headMode;
                        return false;
                    }
                    foundForwardHead = true;
                }
            }
            if (!foundForwardHead)
            {
                reason = "no-piston-head";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// A collapsing move is a vertical column of collapsible blocks that starts exactly at its
        /// cell and ends at a target below the world.
        /// </summary>
        private static bool TryValidateCollapsingMove(in PistonMoveData move, out string reason)
        {
            if (!IsCellValid(move.X, move.Y, move.Z))
            {
                reason = "cell-" + move.X + "," + move.Y + "," + move.Z;
                return false;
            }
            // The origin must be at Y 1 or above; Y 0 is a valid cell but is refused here.
            if (move.Y < 1)
            {
                reason = "collapsing-origin-y-" + move.Y;
                return false;
            }
            // Start must equal the integer cell coordinates within 0.0001 on every axis.
            if (!IsFinite(move.Start.X) || !IsFinite(move.Start.Y) || !IsFinite(move.Start.Z)
                || Math.Abs(move.Start.X - move.X) > 0.0001f
                || Math.Abs(move.Start.Y - move.Y) > 0.0001f
                || Math.Abs(move.Start.Z - move.Z) > 0.0001f)
            {
                reason = "start-not-cell-(" + move.Start.X + "," + move.Start.Y + "," + move.Start.Z + ")";
                return false;
            }
            // Unlike a piston move, speed 0 is allowed here, so the range is [0, 6].
            if (!IsFinite(move.Speed) || move.Speed < 0f || move.Speed > 6f)
            {
                reason = "speed-" + move.Speed;
                return false;
            }
            if (!IsFinite(move.Acceleration) || Math.Abs(move.Acceleration) > PistonMovePolicy.MaxAcceleration)
            {
                reason = "acceleration-" + move.Acceleration;
                return false;
            }
            if (!IsFinite(move.Drag) || move.Drag < 0f || move.Drag >= 1f)
            {
                reason = "drag-" + move.Drag;
                return false;
            }
            if (!IsFinite(move.Smoothness.X) || !IsFinite(move.Smoothness.Y)
                || move.Smoothness.X < 0f || move.Smoothness.Y < 0f
                || move.Smoothness.X > 2f || move.Smoothness.Y > 2f)
            {
                reason = "smoothness-" + move.Smoothness.X + "," + move.Smoothness.Y;
                return false;
            }

            PistonBlockData[] blocks = move.Blocks;
            if (blocks == null || blocks.Length == 0) { reason = "blocks-empty"; return false; }
            // A column may hold between 1 and 256 blocks.
            if (blocks.Length > 256) { reason = "blocks-count-" + blocks.Length; return false; }
            var seen = new HashSet<global::Engine.Point3>();
            for (int i = 0; i < blocks.Length; i++)
            {
                PistonBlockData block = blocks[i];
                global::Engine.Point3 offset = block.Offset;
                // Every block sits directly above the origin, so X and Z offsets must be 0.
                if (offset.X != 0 || offset.Z != 0)
                {
                    reason = "block-offset-" + offset.X + "," + offset.Y + "," + offset.Z;
                    return false;
                }
                if (offset.Y < 0 || offset.Y > 255) { reason = "block-offset-y-" + offset.Y; return false; }
                // Each Y offset must be below the block count, and the duplicate check below
                // forbids repeats. Together these force n blocks to use exactly the offsets
                // 0..n-1, leaving no gaps in the column.
                if (offset.Y >= blocks.Length) { reason = "block-column-gap-" + offset.Y + "-" + blocks.Length; return false; }
                if (move.Y + offset.Y > 255) { reason = "block-y-" + (move.Y + offset.Y); return false; }
                if (!seen.Add(offset))
                {
                    reason = "block-duplicate-" + offset.X + "," + offset.Y + "," + offset.Z;
                    return false;
                }
                int contents = PistonMovePolicy.ContentsOf(block.Value);
                if (!PistonMovePolicy.IsCollapsibleContents(contents))
                {
                    reason = "block-contents-" + contents;
                    return false;
                }
            }
            // The target must lie below the world, with Y between -30000000 and -1 inclusive, and
            // must share the origin's X and Z within 0.0001.
            if (!IsFinite(move.Target.X) || !IsFinite(move.Target.Y) || !IsFinite(move.Target.Z)
                || move.Target.Y > -1f || move.Target.Y < -30000000f)
            {
                reason = "target-position-(" + move.Target.X + "," + move.Target.Y
                    + "," + move.Target.Z + ")";
                return false;
            }
            if (Math.Abs(move.Target.X - move.X) > 0.0001f
                || Math.Abs(move.Target.Z - move.Z) > 0.0001f)
            {
                reason = "target-not-column-(" + move.Target.X + "," + move.Target.Z + ")";
                return false;
            }
            // The target Y is tied to the column height. With 3 blocks the expected Y is -3 - 1 =
            // -4, and any other value fails "target-y".
            float expectedTargetY = -blocks.Length - 1f;
            if (Math.Abs(move.Target.Y - expectedTargetY) > 0.0001f)
            {
                reason = "target-y-" + move.Target.Y + "-" + expectedTargetY;
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Integer cell bounds are inclusive: Y from 0 to 255, and X and Z from -30000000 to
        /// 30000000.
        /// </summary>
        private static bool IsCellValid(int x, int y, int z)
        {
            return y >= 0 && y <= 255
                && x >= -30000000 && x <= 30000000
                && z >= -30000000 && z <= 30000000;
        }

        /// <summary>
        /// Float bounds are exclusive and looser vertically than cells: Y must lie strictly between
        /// -32 and 288. NaN and infinities are rejected first.
        /// </summary>
        private static bool IsPositionValid(global::Engine.Vector3 position)
        {
            return IsFinite(position.X) && IsFinite(position.Y) && IsFinite(position.Z)
                && position.Y > -32f && position.Y < 288f
                && position.X > -30000000f && position.X < 30000000f
                && position.Z > -30000000f && position.Z < 30000000f;
        }

        /// <summary>
        /// Rejects NaN and both infinities. A plain range comparison alone would let NaN through,
        /// because every comparison with NaN is false.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
