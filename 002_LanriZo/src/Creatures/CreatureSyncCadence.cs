/*
 * Chooses how often a creature's state is sent and decides whether that state changed enough to
 * send. SelectTier maps activity flags and squared horizontal distance to a tier, and IntervalMs
 * and TierName turn the tier into a period and a label. ValuesDiffer compares position, velocity,
 * health and rotation against fixed tolerances. HasChangedBeyondEpsilon applies that comparison to
 * two full records.
 */
using Engine;

namespace LanriZo.Creatures;

public static class CreatureSyncCadence
{
    public const float NearRadiusMeters = 16f;
    public const float MidRadiusMeters = 40f;
    public const int IdleIntervalMs = 1000;
    public const int FarIntervalMs = 500;
    public const int MidIntervalMs = 200;
    public const int NearIntervalMs = 100;
    public const int PriorityIntervalMs = 50;
    public const int HeartbeatIntervalMs = 1000;
    public const int TierCount = 5;
    /// <summary>
    /// Any one of these flags puts a creature in the priority tier, whatever its distance.
    /// </summary>
    public const CreatureActivity PriorityActivityMask = CreatureActivity.Aggro | CreatureActivity.Attacking | CreatureActivity.Fleeing | CreatureActivity.Damaged | CreatureActivity.Ridden;
    /// <summary>
    /// Compared against squared distances: 2.5e-05 is 0.005 m of position change, and 0.0025 is
    /// 0.05 of velocity change.
    /// </summary>
    public const float PositionEpsilonSquared = 2.5e-05f;
    public const float VelocityEpsilonSquared = 0.0025f;
    public const float HealthEpsilon = 0.001f;

    public static bool HasPriority(CreatureActivity activity)
    {
        return (activity & PriorityActivityMask) != 0;
    }

    public static CreatureSyncTier SelectTier(CreatureActivity activity, float distanceSquared)
    {
        // Checks run in a fixed order: priority flags, then whether the creature is not moving,
        // then distance. A moving creature 20 m away has 400 > 256 but ≤ 1600, so it is Mid.
        if (HasPriority(activity))
        {
            return CreatureSyncTier.Priority;
        }
        if ((activity & CreatureActivity.Moving) == 0)
        {
            return CreatureSyncTier.Idle;
        }
        if (distanceSquared <= NearRadiusMeters * NearRadiusMeters)
        {
            return CreatureSyncTier.Near;
        }
        if (distanceSquared <= MidRadiusMeters * MidRadiusMeters)
        {
            return CreatureSyncTier.Mid;
        }
        return CreatureSyncTier.Far;
    }

    public static int IntervalMs(CreatureSyncTier tier)
    {
        switch (tier)
        {
            case CreatureSyncTier.Priority: return PriorityIntervalMs;
            case CreatureSyncTier.Near: return NearIntervalMs;
            case CreatureSyncTier.Mid: return MidIntervalMs;
            case CreatureSyncTier.Far: return FarIntervalMs;
            // Any tier not listed, Idle included, falls back to the one-second idle interval.
            default: return IdleIntervalMs;
        }
    }

    public static string TierName(CreatureSyncTier tier)
    {
        switch (tier)
        {
            case CreatureSyncTier.Priority: return "prio";
            case CreatureSyncTier.Near: return "near";
            case CreatureSyncTier.Mid: return "mid";
            case CreatureSyncTier.Far: return "far";
            default: return "idle";
        }
    }

    public static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
    {
        // Height is ignored, so creatures directly above or below count as nearby.
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    public static bool ValuesDiffer(Vector3 previousPosition, Quaternion previousRotation, Vector3 previousVelocity, float previousHealth, CreatureStateRecord current)
    {
        // A missing current record always counts as changed.
        if (current == null)
        {
            return true;
        }
        if (Vector3.DistanceSquared(previousPosition, current.Position) > PositionEpsilonSquared)
        {
            return true;
        }
        if (Vector3.DistanceSquared(previousVelocity, current.Velocity) > VelocityEpsilonSquared)
        {
            return true;
        }
        if (MathUtils.Abs(previousHealth - current.Health) > HealthEpsilon)
        {
            return true;
        }
        // The absolute dot treats q and -q as the same orientation. A delta of 0 means identical,
        // and anything above 5e-05 counts as a rotation change.
        float dot = Quaternion.Dot(previousRotation, current.Rotation);
        float orientationDelta = 1f - MathUtils.Abs(dot);
        return orientationDelta > 5e-05f;
    }

    public static bool HasChangedBeyondEpsilon(CreatureStateRecord previous, CreatureStateRecord current)
    {
        // If either record is missing, the change is reported, so the first state after a gap is
        // always sent.
        if (previous == null || current == null)
        {
            return true;
        }
        return ValuesDiffer(previous.Position, previous.Rotation, previous.Velocity, previous.Health, current);
    }
}
