/*
 * Defines the immutable data that describes moving-block events: a kind, a source cell, per-block
 * offsets and values, and the motion parameters of each move. Start and end batches carry an event
 * id and server tick. MovingBlockKinds maps wire integers to kinds and names, and MovingBlockKey
 * combines kind and cell so that moves of different kinds at one cell stay distinct. Constructors
 * replace null arrays and strings with empty ones, and the Describe methods produce one-line text
 * for diagnostics.
 */
using System;
using Engine;

namespace LanriZo.Net
{
    public static class MovingBlockKinds
    {
        public static bool TryNormalizeWire(int wireValue, out MovingBlockKind kind, out string reason)
        {
            // Wire values 0 and 1 both normalize to Piston and 2 to Collapsing. Any other value
            // fails with reason kind-N, such as kind-7 for 7, and sets kind to Unspecified.
            switch (wireValue)
            {
                case 0:
                case 1:
                    kind = MovingBlockKind.Piston;
                    reason = null;
                    return true;
                case 2:
                    kind = MovingBlockKind.Collapsing;
                    reason = null;
                    return true;
                default:
                    kind = MovingBlockKind.Unspecified;
                    reason = "kind-" + wireValue;
                    return false;
            }
        }

        public static bool IsEncodable(MovingBlockKind kind)
        {
            // Only the two kinds TryNormalizeWire can produce are encodable; Unspecified and any
            // other enum value are not.
            return kind == MovingBlockKind.Piston || kind == MovingBlockKind.Collapsing;
        }

        public static string Name(MovingBlockKind kind)
        {
            switch (kind)
            {
                case MovingBlockKind.Piston:
                    return "piston";
                case MovingBlockKind.Collapsing:
                    return "collapsing";
                default:
                    // Unspecified and any unnamed enum value share this name.
                    return "unspecified";
            }
        }
    }

    /// <summary>
    /// 同一 X/Y/Z 不再足以识别移动源块。Kind 0x00 仍保持活塞兼容格式。
    /// </summary>
    public readonly struct MovingBlockKey : IEquatable<MovingBlockKey>
    {
        public MovingBlockKey(MovingBlockKind kind, Point3 cell)
        {
            Kind = kind;
            Cell = cell;
        }

        public MovingBlockKind Kind { get; }
        public Point3 Cell { get; }

        public bool Equals(MovingBlockKey other)
        {
            // Both parts must match, so a piston and a collapse recorded at the same cell are
            // different keys.
            return Kind == other.Kind && Cell == other.Cell;
        }

        public override bool Equals(object obj)
        {
            return obj is MovingBlockKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            // Multiplying the kind by 397 before the XOR makes keys that share a cell hash
            // differently per kind. Equal keys always hash equally, because both parts come from
            // the fields that Equals compares.
            return ((int)Kind * 397) ^ Cell.GetHashCode();
        }

        public override string ToString()
        {
            return MovingBlockKinds.Name(Kind) + "(" +
                   Cell.X + "," + Cell.Y + "," + Cell.Z + ")";
        }

        public static bool operator ==(MovingBlockKey left, MovingBlockKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(MovingBlockKey left, MovingBlockKey right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Pairs a block's offset from the moved source with its full cell value, from which Contents
    /// extracts the low bits.
    /// </summary>
    public readonly struct PistonBlockData
    {
        public PistonBlockData(Point3 offset, int value)
        {
            Offset = offset;
            Value = value;
        }

        public Point3 Offset { get; }
        public int Value { get; }

        public int Contents
        {
            // Only the low 10 bits of Value; the data bits are dropped.
            get { return PistonMovePolicy.ContentsOf(Value); }
        }

        public string Describe()
        {
            // X4 prints Value as at least four uppercase hex digits, so 255 appears as 00FF.
            return "off(" + Offset.X + "," + Offset.Y + "," + Offset.Z +
                   ") value=" + Value.ToString("X4");
        }
    }

    /// <summary>
    /// PistonLocalSetPolicy adds the offsets in Blocks to the rounded Start and Target positions to
    /// place each moved block.
    /// </summary>
    public readonly struct PistonMoveData
    {
        public PistonMoveData(MovingBlockKind kind,
                              int x, int y, int z,
                              int pistonValue, int mode, int face,
                              Vector3 start, Vector3 target, float speed,
                              float acceleration, float drag, Vector2 smoothness,
                              PistonBlockData[] blocks)
        {
            Kind = kind;
            X = x;
            Y = y;
            Z = z;
            PistonValue = pistonValue;
            Mode = mode;
            Face = face;
            Start = start;
            Target = target;
            Speed = speed;
            Acceleration = acceleration;
            Drag = drag;
            Smoothness = smoothness;
            // A null blocks array is replaced by an empty one, so code that iterates Blocks on a
            // constructed move needs no null check. default(PistonMoveData) skips the constructor
            // and leaves Blocks null.
            Blocks = blocks ?? Array.Empty<PistonBlockData>();
        }

        /// <summary>
        /// This overload, which takes no kind, produces a Piston move with the same fields.
        /// </summary>
        public PistonMoveData(int x, int y, int z,
                              int pistonValue, int mode, int face,
                              Vector3 start, Vector3 target, float speed,
                              float acceleration, float drag, Vector2 smoothness,
                              PistonBlockData[] blocks)
            : this(MovingBlockKind.Piston, x, y, z, pistonValue, mode, face,
                   start, target, speed, acceleration, drag, smoothness, blocks)
        {
        }

        public MovingBlockKind Kind { get; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int PistonValue { get; }
        public int Mode { get; }
        public int Face { get; }
        public Vector3 Start { get; }
        public Vector3 Target { get; }
        public float Speed { get; }
        public float Acceleration { get; }
        public float Drag { get; }
        public Vector2 Smoothness { get; }
        public PistonBlockData[] Blocks { get; }

        /// <summary>
        /// Cell is rebuilt from X, Y and Z on each access, and Key pairs it with Kind for lookups.
        /// </summary>
        public Point3 Cell
        {
            get { return new Point3(X, Y, Z); }
        }

        public MovingBlockKey Key
        {
            get { return new MovingBlockKey(Kind, Cell); }
        }

        /// <summary>
        /// Collapsing moves leave face and mode out of the text. Positions and speed are printed
        /// with two decimals.
        /// </summary>
        public string Describe()
        {
            return MovingBlockKinds.Name(Kind) + "(" + X + "," + Y + "," + Z + ")" +
                   (Kind == MovingBlockKind.Collapsing
                       ? " blocks=" + Blocks.Length
                       : " face=" + Face + " mode=" + Mode + " blocks=" + Blocks.Length) +
                   " start=(" + Start.X.ToString("F2") + "," +
                   Start.Y.ToString("F2") + "," + Start.Z.ToString("F2") +
                   ") target=(" + Target.X.ToString("F2") + "," +
                   Target.Y.ToString("F2") + "," + Target.Z.ToString("F2") +
                   ") speed=" + Speed.ToString("F2");
        }
    }

    public readonly struct PistonMoveEndData
    {
        public PistonMoveEndData(MovingBlockKind kind,
                                 int x, int y, int z,
                                 bool completed, string reason,
                                 uint startEventId)
        {
            Kind = kind;
            X = x;
            Y = y;
            Z = z;
            Completed = completed;
            // A null reason is stored as empty, so Describe leaves out the reason part.
            Reason = reason ?? string.Empty;
            StartEventId = startEventId;
        }

        /// <summary>
        /// This overload, which takes no kind, produces a Piston end.
        /// </summary>
        public PistonMoveEndData(int x, int y, int z,
                                 bool completed, string reason,
                                 uint startEventId)
            : this(MovingBlockKind.Piston, x, y, z, completed, reason, startEventId)
        {
        }

        public MovingBlockKind Kind { get; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public bool Completed { get; }
        public string Reason { get; }
        public uint StartEventId { get; }

        public Point3 Cell
        {
            get { return new Point3(X, Y, Z); }
        }

        public MovingBlockKey Key
        {
            get { return new MovingBlockKey(Kind, Cell); }
        }

        public string Describe()
        {
            return MovingBlockKinds.Name(Kind) + "(" + X + "," + Y + "," + Z + ") completed=" + Completed +
                   " startId=" + StartEventId +
                   (string.IsNullOrEmpty(Reason) ? "" : " reason=" + Reason);
        }
    }

    public readonly struct PistonMoveStartBatch
    {
        public PistonMoveStartBatch(uint eventId,
                                    long serverTick,
                                    PistonMoveData[] moves)
        {
            EventId = eventId;
            ServerTick = serverTick;
            // Both batch types replace a null moves array with an empty one, so Moves.Length in
            // Describe works for any constructed batch.
            Moves = moves ?? Array.Empty<PistonMoveData>();
        }

        public uint EventId { get; }
        public long ServerTick { get; }
        public PistonMoveData[] Moves { get; }

        public string Describe()
        {
            return "id=" + EventId + " tick=" + ServerTick +
                   " moves=" + Moves.Length;
        }
    }

    public readonly struct PistonMoveEndBatch
    {
        public PistonMoveEndBatch(uint eventId,
                                  long serverTick,
                                  PistonMoveEndData[] moves)
        {
            EventId = eventId;
            ServerTick = serverTick;
            Moves = moves ?? Array.Empty<PistonMoveEndData>();
        }

        public uint EventId { get; }
        public long ServerTick { get; }
        public PistonMoveEndData[] Moves { get; }

        public string Describe()
        {
            return "id=" + EventId + " tick=" + ServerTick +
                   " ends=" + Moves.Length;
        }
    }
}
