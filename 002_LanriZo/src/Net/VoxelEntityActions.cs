/*
 * Defines the action codes used by pickable state messages and an immutable value type holding one
 * decoded pickable state. The With methods return copies with a single field replaced. EqualsState
 * compares two states: integer fields must match exactly, while positions, velocity and rotation
 * are compared within tolerances. The stuck pose and fly-to target are skipped when their flags
 * are off. Describe renders a one-line summary.
 */
using System;
using Engine;
using LanriZo.Net;

namespace LanriZo.Net {
/// <summary>PickableState 的动作取值。</summary>
public static class EntityActions
{
    public const int Add = 0, Update = 1, Remove = 2;

    /// <summary>
    /// Only 0, 1 and 2 are known.
    /// </summary>
    public static bool IsKnown(int action) => action is >= Add and <= Remove;

    /// <summary>
    /// An unknown code still gets a readable name, for example 7 becomes "action-7".
    /// </summary>
    public static string Name(int action) => action switch
    {
        Add => "add",
        Update => "update",
        Remove => "remove",
        _ => "action-" + action,
    };
}

/// <summary>解析后的 Pickable 状态（值类型，零分配）。</summary>
public readonly struct PickableStateData
{
    public PickableStateData(int id, int action, int value, int count, Vector3 position,
        Vector3 velocity, bool hasStuckMatrix, Vector3 stuckPosition, Quaternion stuckRotation,
        bool hasFlyTo, Vector3 flyTo, int collectorClientId)
    {
        Id = id;
        Action = action;
        Value = value;
        Count = count;
        Position = position;
        Velocity = velocity;
        HasStuckMatrix = hasStuckMatrix;
        StuckPosition = stuckPosition;
        StuckRotation = stuckRotation;
        HasFlyTo = hasFlyTo;
        FlyTo = flyTo;
        CollectorClientId = collectorClientId;
    }

    public int Id { get; }
    public int Action { get; }
    public int Value { get; }
    public int Count { get; }
    public Vector3 Position { get; }
    public Vector3 Velocity { get; }
    public bool HasStuckMatrix { get; }
    public Vector3 StuckPosition { get; }
    public Quaternion StuckRotation { get; }
    public bool HasFlyTo { get; }
    public Vector3 FlyTo { get; }
    public int CollectorClientId { get; }

    public PickableStateData WithAction(int action) => new PickableStateData(
        Id, action, Value, Count, Position, Velocity, HasStuckMatrix, StuckPosition,
        StuckRotation, HasFlyTo, FlyTo, CollectorClientId);

    public PickableStateData WithCollector(int collectorClientId) => new PickableStateData(
        Id, Action, Value, Count, Position, Velocity, HasStuckMatrix, StuckPosition,
        StuckRotation, HasFlyTo, FlyTo, collectorClientId);

    /// <summary>
    /// A squared distance of 0.0009 is 0.03 units, and 0.0025 is 0.05 units for velocity. The flags
    /// must match before the stuck pose or fly-to target is compared.
    /// </summary>
    public bool EqualsState(in PickableStateData other)
    {
        return Id == other.Id && Action == other.Action && Value == other.Value && Count == other.Count &&
               CollectorClientId == other.CollectorClientId &&
               Vector3.DistanceSquared(Position, other.Position) <= 0.0009f &&
               Vector3.DistanceSquared(Velocity, other.Velocity) <= 0.0025f &&
               HasStuckMatrix == other.HasStuckMatrix &&
               (!HasStuckMatrix || (Vector3.DistanceSquared(StuckPosition, other.StuckPosition) <= 0.0009f &&
                   QuaternionsClose(StuckRotation, other.StuckRotation))) &&
               HasFlyTo == other.HasFlyTo &&
               (!HasFlyTo || Vector3.DistanceSquared(FlyTo, other.FlyTo) <= 0.0009f);
    }

    public string Describe()
    {
        // The collector appears only when its id is 0 or more.
        return "pickable id=" + Id + ' ' + EntityActions.Name(Action) + " value=" + Value +
               " count=" + Count + " pos=(" + Position.X.ToString("F2") + ',' + Position.Y.ToString("F2") +
               ',' + Position.Z.ToString("F2") + ')' + (CollectorClientId >= 0 ? " collector=" + CollectorClientId : string.Empty);
    }

    /// <summary>
    /// Takes the absolute value of the dot product, because q and -q describe the same rotation.
    /// For unit quaternions, a threshold of 0.9999 allows about 1.6 degrees of difference.
    /// </summary>
    internal static bool QuaternionsClose(Quaternion left, Quaternion right)
    {
        return MathUtils.Abs(left.X * right.X + left.Y * right.Y + left.Z * right.Z + left.W * right.W) >= 0.9999f;
    }
}
} // namespace LanriZo.Net
