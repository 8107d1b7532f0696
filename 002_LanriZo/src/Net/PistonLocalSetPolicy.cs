/*
 * Decides which local cell changes fall inside a moving block's path and how each such change
 * relates to the move's authoritative start. A move's axis comes from its face, or points down for
 * collapses. Each block's start and target positions are rounded to cells, and the cells between
 * them along the axis form its sweep. Classify checks the move's source cell first, then each
 * block's sweep in order, and judges landing changes with IsPenetrating against the current
 * position.
 */
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 判断本地格子变化是否属于某次移动方块的覆盖范围，
    /// 并接受权威起始事实的本地实展示状态。
    /// </summary>
    public static class PistonLocalSetPolicy
    {
        /// <summary>
        /// Faces outside 0 to 5 give Point3.Zero, and callers then treat the move as covering
        /// nothing but its source cell.
        /// </summary>
        public static Point3 MovementAxis(in PistonMoveData move)
        {
            if (move.Kind == MovingBlockKind.Collapsing)
            {
                return new Point3(0, -1, 0);
            }

            return PistonMovePolicy.FaceToOffset(move.Face);
        }

        public static bool CoversCell(in PistonMoveData move, Point3 cell)
        {
            if (cell == move.Cell)
            {
                return true;
            }

            Point3 axis = MovementAxis(in move);
            if (axis == Point3.Zero)
            {
                return false;
            }

            for (int i = 0; i < move.Blocks.Length; i++)
            {
                if (CoversCellForBlock(in move, axis, move.Blocks[i].Offset, cell))
                {
                    return true;
                }
            }
            return false;
        }

        public static PistonCellChangeOutcome Classify(in PistonMoveData move,
                                                       Vector3 currentPosition,
                                                       Point3 cell,
                                                       int newContents,
                                                       out string reason)
        {
            reason = null;
            if (cell == move.Cell)
            {
                if (move.Kind == MovingBlockKind.Collapsing)
                {
                    if (newContents == 0)
                    {
                        reason = "collapsing-source-cleared";
                        return PistonCellChangeOutcome.StartStateAccepted;
                    }
                    reason = "collapsing-source-occupied-" + newContents;
                    return PistonCellChangeOutcome.Cancel;
                }

                // newContents is compared directly with PistonContents, so it must already be
                // stripped of data bits for an extended piston to be accepted.
                if (newContents == PistonMovePolicy.PistonContents)
                {
                    reason = "piston-extended-flag";
                    return PistonCellChangeOutcome.StartStateAccepted;
                }
                reason = "piston-anchor-" + newContents;
                return PistonCellChangeOutcome.Cancel;
            }

            Point3 axis = MovementAxis(in move);
            if (axis == Point3.Zero)
            {
                reason = null;
                return PistonCellChangeOutcome.Unrelated;
            }

            for (int i = 0; i < move.Blocks.Length; i++)
            {
                Point3 offset = move.Blocks[i].Offset;
                // The first block whose sweep contains the cell decides the outcome. A cleared
                // cell matches the start state. Nonzero contents cancel the move, and count as a
                // penetration when the carrier has already reached the cell.
                if (CoversCellForBlock(in move, axis, offset, cell))
                {
                    if (newContents == 0)
                    {
                        reason = "start-clear";
                        return PistonCellChangeOutcome.StartStateAccepted;
                    }

                    reason = "authoritative-landing-" + newContents;
                    if (!IsPenetrating(in move, axis, offset, currentPosition, cell))
                    {
                        return PistonCellChangeOutcome.Cancel;
                    }
                    return PistonCellChangeOutcome.CancelPenetration;
                }
            }

            reason = null;
            return PistonCellChangeOutcome.Unrelated;
        }

        public static bool IsPenetrating(in PistonMoveData move,
                                        Point3 axis,
                                        Point3 offset,
                                        Vector3 currentPosition,
                                        Point3 cell)
        {
            Point3 carrier = new Point3(
                Round(currentPosition.X) + offset.X,
                Round(currentPosition.Y) + offset.Y,
                Round(currentPosition.Z) + offset.Z);
            Point3 delta = cell - carrier;
            // The carrier is the block's current rounded cell, and a non-positive projection means
            // the cell is at or behind it along the axis. Example: on axis (1,0,0), X 11.4 rounds
            // to 11 and offset X 1 gives carrier X 12, so cell X 12 penetrates and X 13 does not.
            return delta.X * axis.X + delta.Y * axis.Y + delta.Z * axis.Z <= 0;
        }

        private static bool CoversCellForBlock(in PistonMoveData move,
                                               Point3 axis,
                                               Point3 offset,
                                               Point3 cell)
        {
            Point3 start = new Point3(
                Round(move.Start.X) + offset.X,
                Round(move.Start.Y) + offset.Y,
                Round(move.Start.Z) + offset.Z);
            Point3 target = new Point3(
                Round(move.Target.X) + offset.X,
                Round(move.Target.Y) + offset.Y,
                Round(move.Target.Z) + offset.Z);
            Point3 cellDelta = cell - start;
            // span is the cell's distance from the block's start along the axis; axis (-1,0,0)
            // with cellDelta (-2,0,0) gives 2. Rebuilding span * axis and comparing it rejects
            // cells off the line, such as cellDelta (1,1,0) on axis (1,0,0).
            int span = cellDelta.X * axis.X + cellDelta.Y * axis.Y + cellDelta.Z * axis.Z;
            Point3 reconstructed = new Point3(
                span * axis.X,
                span * axis.Y,
                span * axis.Z);
            if (cellDelta - reconstructed != Point3.Zero)
            {
                return false;
            }

            int moveSpan = (target.X - start.X) * axis.X +
                           (target.Y - start.Y) * axis.Y +
                           (target.Z - start.Z) * axis.Z;
            int lower = System.Math.Min(0, moveSpan);
            int upper = System.Math.Max(0, moveSpan);
            // Both ends are inclusive and Min and Max put the range in order. A move of span 2
            // covers spans 0, 1 and 2, and a zero-length move covers only its start cell.
            return span >= lower && span <= upper;
        }

        private static int Round(float value)
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)System.Math.Round(value);
        }
    }
}
