/*
 * Converts entity state between the game's in-memory types and the protobuf messages sent over the
 * network, and orders what arrives. Encoders in EntityCodec copy fields straight into messages and
 * leave out geometry for entries whose action value is 2. Decoders run the reverse path: they
 * reject null, unknown-action, out-of-range or non-finite input and return a short reason string
 * instead of throwing. The state and snapshot decoders call the per-entity decoders in a loop and
 * stop at the first bad entry, putting its index in the reason. EntityStateOrderer is a separate
 * stateful filter that accepts version and snapshot numbers only when they are newer than the last
 * accepted one.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Protocol.Entities;
using LanriZo.Protocol.Position;

namespace LanriZo.Net;

/// <summary>
/// Immutable projectile record produced by TryDecodeProjectile and read by EncodeProjectile;
/// rotation and angular velocity are plain three-component vectors, not quaternions.
/// </summary>
public readonly struct ProjectileStateData
{
    public ProjectileStateData(int id, int action, int value, Vector3 position, Vector3 velocity,
        Vector3 rotation, Vector3 angularVelocity, int ownerClientId, bool stuck, bool incendiary,
        Vector3 trailOffset)
    {
        Id = id;
        Action = action;
        Value = value;
        Position = position;
        Velocity = velocity;
        Rotation = rotation;
        AngularVelocity = angularVelocity;
        OwnerClientId = ownerClientId;
        Stuck = stuck;
        Incendiary = incendiary;
        TrailOffset = trailOffset;
    }

    public int Id { get; }
    public int Action { get; }
    public int Value { get; }
    public Vector3 Position { get; }
    public Vector3 Velocity { get; }
    public Vector3 Rotation { get; }
    public Vector3 AngularVelocity { get; }
    public int OwnerClientId { get; }
    public bool Stuck { get; }
    public bool Incendiary { get; }
    public Vector3 TrailOffset { get; }

    /// <summary>
    /// Copies every field and replaces only the action, because the read-only struct cannot be
    /// changed in place.
    /// </summary>
    public ProjectileStateData WithAction(int action)
    {
        return new ProjectileStateData(Id, action, Value, Position, Velocity, Rotation,
            AngularVelocity, OwnerClientId, Stuck, Incendiary, TrailOffset);
    }

    /// <summary>
    /// Compares integer and flag fields exactly but vectors within a tolerance on squared distance:
    /// 0.0009 allows about 0.03 units for position and trail offset, and 0.0025 allows about 0.05
    /// for velocity, rotation and angular velocity. For example, positions (1,0,0) and (1.02,0,0)
    /// differ by 0.0004 squared and count as equal. Because the tolerance is not transitive, this
    /// comparison cannot back Equals or GetHashCode.
    /// </summary>
    public bool EqualsState(in ProjectileStateData other)
    {
        return Id == other.Id
            && Action == other.Action
            && Value == other.Value
            && OwnerClientId == other.OwnerClientId
            && Stuck == other.Stuck
            && Incendiary == other.Incendiary
            && Vector3.DistanceSquared(Position, other.Position) <= 0.0009f
            && Vector3.DistanceSquared(Velocity, other.Velocity) <= 0.0025f
            && Vector3.DistanceSquared(Rotation, other.Rotation) <= 0.0025f
            && Vector3.DistanceSquared(AngularVelocity, other.AngularVelocity) <= 0.0025f
            && Vector3.DistanceSquared(TrailOffset, other.TrailOffset) <= 0.0009f;
    }

    /// <summary>
    /// Builds a one-line log string with position rounded to two decimals; velocity, rotation and
    /// the incendiary flag are left out, and " stuck" is appended only when that flag is set.
    /// </summary>
    public string Describe()
    {
        return "projectile id=" + Id + ' ' + EntityActions.Name(Action)
            + " value=" + Value
            + " pos=(" + Position.X.ToString("F2") + ','
            + Position.Y.ToString("F2") + ','
            + Position.Z.ToString("F2") + ") owner=" + OwnerClientId
            + (Stuck ? " stuck" : string.Empty);
    }
}

/// <summary>
/// Versioned batch of pickables and projectiles that is read by EncodeState and filled by
/// TryDecodeState; the lists start empty and have no setters.
/// </summary>
public sealed class EntityStateData
{
    public EntityStateData(uint version, long serverTick)
    {
        Version = version;
        ServerTick = serverTick;
    }

    public uint Version { get; }
    public long ServerTick { get; }
    public List<PickableStateData> Pickables { get; } = new();
    public List<ProjectileStateData> Projectiles { get; } = new();
}

/// <summary>
/// Carries the same payload as EntityStateData but is keyed by a snapshot id, with a completeness
/// flag and a state version that defaults to 0.
/// </summary>
public sealed class EntitySnapshotData
{
    public EntitySnapshotData(uint snapshotId, long serverTick, bool complete, uint stateVersion = 0)
    {
        SnapshotId = snapshotId;
        ServerTick = serverTick;
        Complete = complete;
        StateVersion = stateVersion;
    }

    public uint SnapshotId { get; }
    public long ServerTick { get; }
    public bool Complete { get; }
    public uint StateVersion { get; }
    public List<PickableStateData> Pickables { get; } = [];
    public List<ProjectileStateData> Projectiles { get; } = [];
}

/// <summary>
/// Client request to take a pickable; Reach has meaning only when HasReach is true, and
/// EncodeRequest writes it only in that case.
/// </summary>
public readonly struct PickableAcquireRequestData
{
    public PickableAcquireRequestData(long sequence, int pickableId, Vector3 position,
        bool hasReach = false, float reach = 0f)
    {
        Sequence = sequence;
        PickableId = pickableId;
        Position = position;
        HasReach = hasReach;
        Reach = reach;
    }

    public long Sequence { get; }
    public int PickableId { get; }
    public Vector3 Position { get; }
    public bool HasReach { get; }
    public float Reach { get; }

    /// <summary>
    /// Log text for the request; reach is not included.
    /// </summary>
    public string Describe()
    {
        return "seq=" + Sequence
            + " pickable=" + PickableId
            + " pos=(" + Position.X.ToString("F2") + ','
            + Position.Y.ToString("F2") + ','
            + Position.Z.ToString("F2") + ')';
    }
}

/// <summary>
/// Server answer to an acquire request, optionally carrying inventory slot changes as three
/// parallel arrays in which entry i of Indices, Values and Counts describes one slot.
/// </summary>
public readonly struct PickableAcquireResultData
{
    public PickableAcquireResultData(long sequence, int pickableId, bool accepted, string reason,
        int remainingCount, bool removed, int[] indices, int[] values, int[] counts,
        int inventoryVersion)
    {
        Sequence = sequence;
        PickableId = pickableId;
        Accepted = accepted;
        // A null reason becomes an empty string and null arrays become empty arrays, so readers
        // need no null checks; non-null arrays are stored by reference as passed.
        Reason = reason ?? string.Empty;
        RemainingCount = remainingCount;
        Removed = removed;
        Indices = indices ?? [];
        Values = values ?? [];
        Counts = counts ?? [];
        InventoryVersion = inventoryVersion;
    }

    public long Sequence { get; }
    public int PickableId { get; }
    public bool Accepted { get; }
    public string Reason { get; }
    public int RemainingCount { get; }
    public bool Removed { get; }
    public int[] Indices { get; }
    public int[] Values { get; }
    public int[] Counts { get; }
    public int InventoryVersion { get; }
    /// <summary>
    /// Only Indices is checked, so a result with empty Indices reports no inventory whatever the
    /// other two arrays hold.
    /// </summary>
    public bool HasInventory => Indices.Length != 0;

    /// <summary>
    /// Passes the caller's client id and revision, InventoryVersion and the three parallel arrays
    /// to PlayerInventoryDelta.CreateDelta.
    /// </summary>
    public PlayerInventoryDelta ToInventoryDelta(int clientId, int revision)
    {
        return PlayerInventoryDelta.CreateDelta(clientId, revision, InventoryVersion,
            -1, Indices, Values, Counts);
    }
}

/// <summary>
/// Stateless conversion and validation. Every Try method sets its out values first, so on a false
/// return the data is default or null and the reason names the failing check.
/// </summary>
public static class EntityCodec
{
    public static PickableState EncodePickable(in PickableStateData data)
    {
        PickableState message = new()
        {
            Id = data.Id,
            Action = (EntityAction)data.Action,
            Value = data.Value,
            Count = data.Count,
            CollectorClientId = data.CollectorClientId,
            HasFlyTo = data.HasFlyTo,
            HasStuckMatrix = data.HasStuckMatrix
        };
        // Entries with action value 2 are sent without position or velocity; TryDecodePickable
        // matches this by filling in zeros for that action.
        if (data.Action != 2)
        {
            message.Position = ToVec3(data.Position);
            message.Velocity = ToVec3(data.Velocity);
        }
        // Stuck position and rotation are written only when HasStuckMatrix is set, and the fly-to
        // target only when HasFlyTo is set.
        if (data.HasStuckMatrix)
        {
            message.StuckPosition = ToVec3(data.StuckPosition);
            message.StuckRotation = ToQuat(data.StuckRotation);
        }
        if (data.HasFlyTo)
            message.FlyTo = ToVec3(data.FlyTo);
        return message;
    }

    /// <summary>
    /// Checks run in a fixed order: null, known action, id in 1..1000000, then a non-negative
    /// count. An action-2 entry is then accepted early with zeroed geometry. Any other action still
    /// needs a positive value and count, followed by finite and bounded vectors. So an action-2
    /// entry may have count 0 and value 0, while every other action needs both to be at least 1.
    /// </summary>
    public static bool TryDecodePickable(PickableState message, out PickableStateData data,
        out string reason)
    {
        data = default;
        reason = null;
        if (message == null)
        {
            reason = "pickable-null";
            return false;
        }
        int action = (int)message.Action;
        if (!EntityActions.IsKnown(action))
        {
            reason = "pickable-action-" + action;
            return false;
        }
        if (!IsValidId(message.Id))
        {
            reason = "pickable-id-" + message.Id;
            return false;
        }
        if (message.Count < 0)
        {
            reason = "pickable-count-" + message.Count;
            return false;
        }
        bool hasStuck = message.HasStuckMatrix;
        // No geometry is read for this action, so missing vectors are not an error here; the stuck
        // and fly-to flags are dropped and the rotation is set to identity.
        if (action == 2)
        {
            data = new PickableStateData(message.Id, action, message.Value, message.Count,
                Vector3.Zero, Vector3.Zero, false, Vector3.Zero,
                Quaternion.Identity, false, Vector3.Zero, message.CollectorClientId);
            return true;
        }
        if (message.Value <= 0)
        {
            reason = "pickable-value-" + message.Value;
            return false;
        }
        if (message.Count <= 0)
        {
            reason = "pickable-count-" + message.Count;
            return false;
        }
        // Position and velocity are both required; a null Vec3 fails with a reason such as
        // "pickable-position-missing".
        if (!TryVector(message.Position, "pickable-position", out Vector3 position, out reason))
            return false;
        if (!TryVector(message.Velocity, "pickable-velocity", out Vector3 velocity, out reason))
            return false;
        Vector3 flyTo = Vector3.Zero;
        // Fly-to is validated only when HasFlyTo is set; otherwise it stays Vector3.Zero.
        if (message.HasFlyTo && !TryVector(message.FlyTo, "pickable-fly-to", out flyTo, out reason))
            return false;
        if (hasStuck)
        {
            if (!TryVector(message.StuckPosition, "pickable-stuck-position",
                out Vector3 stuckPosition, out reason))
                return false;
            // The sum of the rotation's squared components must be near 1, and the rotation is
            // normalised; failure reasons from this check start with "stuck-rotation" instead of
            // the pickable prefix.
            if (!TryQuaternion(message.StuckRotation, out Quaternion stuckRotation, out reason))
                return false;
            data = new PickableStateData(message.Id, action, message.Value, message.Count,
                position, velocity, true, stuckPosition, stuckRotation,
                message.HasFlyTo, flyTo, message.CollectorClientId);
            return true;
        }
        data = new PickableStateData(message.Id, action, message.Value, message.Count,
            position, velocity, false, Vector3.Zero, Quaternion.Identity,
            message.HasFlyTo, flyTo, message.CollectorClientId);
        return true;
    }

    public static ProjectileState EncodeProjectile(in ProjectileStateData data)
    {
        ProjectileState message = new()
        {
            Id = data.Id,
            Action = (EntityAction)data.Action,
            Value = data.Value,
            OwnerClientId = data.OwnerClientId,
            Stuck = data.Stuck,
            Incendiary = data.Incendiary
        };
        // Same rule as for pickables: an action-2 entry sends only ids and flags.
        if (data.Action != 2)
        {
            message.Position = ToVec3(data.Position);
            message.Velocity = ToVec3(data.Velocity);
            message.Rotation = ToVec3(data.Rotation);
            message.AngularVelocity = ToVec3(data.AngularVelocity);
            message.TrailOffset = ToVec3(data.TrailOffset);
        }
        return message;
    }

    /// <summary>
    /// Follows the same pattern as TryDecodePickable, but also bounds the owner id and has no
    /// count. For action 2 the Incendiary flag is kept while Stuck is forced to false.
    /// </summary>
    public static bool TryDecodeProjectile(ProjectileState message, out ProjectileStateData data,
        out string reason)
    {
        data = default;
        reason = null;
        if (message == null)
        {
            reason = "projectile-null";
            return false;
        }
        int action = (int)message.Action;
        if (!EntityActions.IsKnown(action))
        {
            reason = "projectile-action-" + action;
            return false;
        }
        if (!IsValidId(message.Id))
        {
            reason = "projectile-id-" + message.Id;
            return false;
        }
        // Owner ids from -1 up to 1000000 pass, so unlike entity ids, 0 and -1 are allowed.
        if (message.OwnerClientId < -1
            || message.OwnerClientId > 1000000)
        {
            reason = "projectile-owner-" + message.OwnerClientId;
            return false;
        }
        if (action == 2)
        {
            data = new ProjectileStateData(message.Id, action, message.Value, Vector3.Zero,
                Vector3.Zero, Vector3.Zero, Vector3.Zero, message.OwnerClientId,
                false, message.Incendiary, Vector3.Zero);
            return true;
        }
        if (message.Value <= 0)
        {
            reason = "projectile-value-" + message.Value;
            return false;
        }
        // The || chain stops at the first bad vector, so the reason names only that field.
        if (!TryVector(message.Position, "projectile-position", out Vector3 position, out reason)
            || !TryVector(message.Velocity, "projectile-velocity", out Vector3 velocity, out reason)
            || !TryVector(message.Rotation, "projectile-rotation", out Vector3 rotation, out reason)
            || !TryVector(message.AngularVelocity, "projectile-angular-velocity",
                out Vector3 angularVelocity, out reason)
            || !TryVector(message.TrailOffset, "projectile-trail-offset",
                out Vector3 trailOffset, out reason))
        {
            return false;
        }
        data = new ProjectileStateData(message.Id, action, message.Value, position, velocity,
            rotation, angularVelocity, message.OwnerClientId, message.Stuck, message.Incendiary,
            trailOffset);
        return true;
    }

    /// <summary>
    /// Null input throws instead of returning false, unlike the decoders; entities are encoded in
    /// list order, pickables before projectiles.
    /// </summary>
    public static EntityState EncodeState(EntityStateData data)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        EntityState message = new()
        {
            Version = data.Version,
            ServerTick = data.ServerTick
        };
        for (int i = 0; i < data.Pickables.Count; i++)
            message.Pickables.Add(EncodePickable(data.Pickables[i]));
        for (int i = 0; i < data.Projectiles.Count; i++)
            message.Projectiles.Add(EncodeProjectile(data.Projectiles[i]));
        return message;
    }

    /// <summary>
    /// Serialises the message with protobuf's ToByteArray; the count limits checked by
    /// TryDecodeState are not applied when encoding.
    /// </summary>
    public static byte[] EncodeStateBytes(EntityStateData data)
    {
        return EncodeState(data).ToByteArray();
    }

    public static bool TryDecodeState(EntityState message, out EntityStateData data, out string reason)
    {
        data = null;
        reason = null;
        if (message == null)
        {
            reason = "state-null";
            return false;
        }
        // Version 0 is rejected here; EntityStateOrderer also uses 0 to mean that no version has
        // been accepted yet.
        if (message.Version == 0)
        {
            reason = "state-version-zero";
            return false;
        }
        // The caps of 128 pickables and 64 projectiles are checked before any entity is decoded,
        // so an oversized message fails without per-entity work.
        if (message.Pickables.Count > 128)
        {
            reason = "state-pickables-" + message.Pickables.Count;
            return false;
        }
        if (message.Projectiles.Count > 64)
        {
            reason = "state-projectiles-" + message.Projectiles.Count;
            return false;
        }
        EntityStateData decoded = new(message.Version, message.ServerTick);
        for (int i = 0; i < message.Pickables.Count; i++)
        {
            if (!TryDecodePickable(message.Pickables[i], out PickableStateData pickable,
                out string entityReason))
            {
                // The entity reason is nested: a pickable at index 3 with value 0 gives
                // "state-pickable[3]-pickable-value-0", and entries decoded before it are
                // discarded.
                reason = "state-pickable[" + i + "]-" + entityReason;
                return false;
            }
            decoded.Pickables.Add(pickable);
        }
        for (int i = 0; i < message.Projectiles.Count; i++)
        {
            if (!TryDecodeProjectile(message.Projectiles[i], out ProjectileStateData projectile,
                out string entityReason))
            {
                reason = "state-projectile[" + i + "]-" + entityReason;
                return false;
            }
            decoded.Projectiles.Add(projectile);
        }
        data = decoded;
        return true;
    }

    /// <summary>
    /// Same shape as EncodeState, with the snapshot header fields in place of a version.
    /// </summary>
    public static EntitySnapshot EncodeSnapshot(EntitySnapshotData data)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        EntitySnapshot message = new()
        {
            SnapshotId = data.SnapshotId,
            ServerTick = data.ServerTick,
            Complete = data.Complete,
            StateVersion = data.StateVersion
        };
        for (int i = 0; i < data.Pickables.Count; i++)
            message.Pickables.Add(EncodePickable(data.Pickables[i]));
        for (int i = 0; i < data.Projectiles.Count; i++)
            message.Projectiles.Add(EncodeProjectile(data.Projectiles[i]));
        return message;
    }

    public static bool TryDecodeSnapshot(EntitySnapshot message, out EntitySnapshotData data,
        out string reason)
    {
        data = null;
        reason = null;
        if (message == null)
        {
            reason = "snapshot-null";
            return false;
        }
        if (message.SnapshotId == 0)
        {
            reason = "snapshot-id-zero";
            return false;
        }
        // Snapshots allow four times the state limits: 512 pickables and 256 projectiles.
        if (message.Pickables.Count > 512)
        {
            reason = "snapshot-pickables-" + message.Pickables.Count;
            return false;
        }
        if (message.Projectiles.Count > 256)
        {
            reason = "snapshot-projectiles-" + message.Projectiles.Count;
            return false;
        }
        // StateVersion is copied unchanged, and 0 is allowed here, unlike a state's Version.
        EntitySnapshotData decoded = new(message.SnapshotId, message.ServerTick,
            message.Complete, message.StateVersion);
        for (int i = 0; i < message.Pickables.Count; i++)
        {
            if (!TryDecodePickable(message.Pickables[i], out PickableStateData pickable,
                out string entityReason))
            {
                reason = "snapshot-pickable[" + i + "]-" + entityReason;
                return false;
            }
            decoded.Pickables.Add(pickable);
        }
        for (int i = 0; i < message.Projectiles.Count; i++)
        {
            if (!TryDecodeProjectile(message.Projectiles[i], out ProjectileStateData projectile,
                out string entityReason))
            {
                reason = "snapshot-projectile[" + i + "]-" + entityReason;
                return false;
            }
            decoded.Projectiles.Add(projectile);
        }
        data = decoded;
        return true;
    }

    public static PickableAcquireRequest EncodeRequest(in PickableAcquireRequestData request)
    {
        PickableAcquireRequest message = new()
        {
            Sequence = request.Sequence,
            PickableId = request.PickableId,
            Position = ToVec3(request.Position)
        };
        // Reach is set only when HasReach holds, so whether the field is present on the wire
        // follows the flag.
        if (request.HasReach)
            message.Reach = request.Reach;
        return message;
    }

    /// <summary>
    /// A request needs a positive sequence, a valid pickable id and a finite, bounded position;
    /// reach is not range-checked.
    /// </summary>
    public static bool TryDecodeRequest(PickableAcquireRequest message,
        out PickableAcquireRequestData request, out string reason)
    {
        request = default;
        reason = null;
        if (message == null)
        {
            reason = "request-null";
            return false;
        }
        if (message.Sequence <= 0)
        {
            reason = "request-sequence-" + message.Sequence;
            return false;
        }
        if (!IsValidId(message.PickableId))
        {
            reason = "request-pickable-" + message.PickableId;
            return false;
        }
        if (!TryVector(message.Position, "request-position", out Vector3 position, out reason))
            return false;
        // When reach is absent, HasReach is false and Reach reads as its default, so the pair
        // passes back through EncodeRequest unchanged.
        request = new PickableAcquireRequestData(message.Sequence, message.PickableId, position,
            message.HasReach, message.Reach);
        return true;
    }

    public static PickableAcquireResult EncodeResult(in PickableAcquireResultData result)
    {
        PickableAcquireResult message = new()
        {
            Sequence = result.Sequence,
            PickableId = result.PickableId,
            Accepted = result.Accepted,
            Reason = result.Reason ?? string.Empty,
            RemainingCount = result.RemainingCount,
            Removed = result.Removed,
            InventoryVersion = result.InventoryVersion
        };
        // Only as many slots as the shortest array holds are written; with lengths 3, 2 and 3, two
        // slots go out and the third index and count are dropped.
        int count = Math.Min(result.Indices.Length,
            Math.Min(result.Values.Length, result.Counts.Length));
        for (int i = 0; i < count; i++)
        {
            message.Inventory.Add(new InventorySlotDelta
            {
                Index = result.Indices[i],
                Value = result.Values[i],
                Count = result.Counts[i]
            });
        }
        return message;
    }

    /// <summary>
    /// Validates the header first, then each inventory slot with the same rules as
    /// TryDecodeInventorySlots, building the three parallel arrays as it goes.
    /// </summary>
    public static bool TryDecodeResult(PickableAcquireResult message,
        out PickableAcquireResultData result, out string reason)
    {
        result = default;
        reason = null;
        if (message == null)
        {
            reason = "result-null";
            return false;
        }
        // A sequence of 0 is accepted only on an accepted result; negative sequences always fail.
        if (message.Sequence < 0 || (message.Sequence == 0 && !message.Accepted))
        {
            reason = "result-sequence-" + message.Sequence;
            return false;
        }
        // An invalid pickable id passes only when both the sequence and the id are 0. For example,
        // sequence 0 with id 0 passes, while sequence 5 with id 0 fails with "result-pickable-0".
        if (!IsValidId(message.PickableId)
            && (message.Sequence != 0 || message.PickableId != 0))
        {
            reason = "result-pickable-" + message.PickableId;
            return false;
        }
        // A rejection must carry a reason, and an acceptance must carry none.
        if (!message.Accepted && string.IsNullOrEmpty(message.Reason))
        {
            reason = "rejection-without-reason";
            return false;
        }
        if (message.Accepted && !string.IsNullOrEmpty(message.Reason))
        {
            reason = "accepted-with-reason";
            return false;
        }
        if (message.RemainingCount < 0)
        {
            reason = "result-remaining-" + message.RemainingCount;
            return false;
        }
        int[] indices = new int[message.Inventory.Count];
        int[] values = new int[message.Inventory.Count];
        int[] counts = new int[message.Inventory.Count];
        for (int i = 0; i < message.Inventory.Count; i++)
        {
            InventorySlotDelta slot = message.Inventory[i];
            if (slot == null)
            {
                reason = "result-slot[" + i + "]-null";
                return false;
            }
            if (slot.Index < 0)
            {
                reason = "result-slot[" + i + "]-index-" + slot.Index;
                return false;
            }
            if (slot.Count < 0)
            {
                reason = "result-slot[" + i + "]-count-" + slot.Count;
                return false;
            }
            // Count and value must both be zero or both be non-zero: a slot with count 0 is empty
            // and must have value 0, and a slot with a count must name a value. Negative values
            // are not rejected.
            if (slot.Count > 0 && slot.Value == 0)
            {
                reason = "result-slot[" + i + "]-empty-value";
                return false;
            }
            if (slot.Count == 0 && slot.Value != 0)
            {
                reason = "result-slot[" + i + "]-value-without-count";
                return false;
            }
            indices[i] = slot.Index;
            values[i] = slot.Count == 0 ? 0 : slot.Value;
            counts[i] = slot.Count;
        }
        result = new PickableAcquireResultData(message.Sequence, message.PickableId,
            message.Accepted, message.Reason, message.RemainingCount, message.Removed,
            indices, values, counts, message.InventoryVersion);
        return true;
    }

    /// <summary>
    /// Entity and pickable ids must lie in 1..1000000; 0 and negatives fail.
    /// </summary>
    private static bool IsValidId(int id)
    {
        return id > 0 && id <= 1000000;
    }

    /// <summary>
    /// A null list counts as no slots and succeeds with three empty arrays. Otherwise the slots are
    /// checked in order, and the outputs are assigned only after all of them pass, so a failure
    /// leaves the outputs empty.
    /// </summary>
    internal static bool TryDecodeInventorySlots(IList<InventorySlotDelta> slots,
        out int[] indices, out int[] values, out int[] counts, out string reason)
    {
        indices = [];
        values = [];
        counts = [];
        reason = null;
        if (slots == null)
            return true;
        int[] decodedIndices = new int[slots.Count];
        int[] decodedValues = new int[slots.Count];
        int[] decodedCounts = new int[slots.Count];
        for (int i = 0; i < slots.Count; i++)
        {
            InventorySlotDelta slot = slots[i];
            if (slot == null)
            {
                reason = "slot[" + i + "]-null";
                return false;
            }
            if (slot.Index < 0)
            {
                reason = "slot[" + i + "]-index-" + slot.Index;
                return false;
            }
            if (slot.Count < 0)
            {
                reason = "slot[" + i + "]-count-" + slot.Count;
                return false;
            }
            if (slot.Count > 0 && slot.Value == 0)
            {
                reason = "slot[" + i + "]-empty-value";
                return false;
            }
            if (slot.Count == 0 && slot.Value != 0)
            {
                reason = "slot[" + i + "]-value-without-count";
                return false;
            }
            decodedIndices[i] = slot.Index;
            decodedValues[i] = slot.Count == 0 ? 0 : slot.Value;
            decodedCounts[i] = slot.Count;
        }
        indices = decodedIndices;
        values = decodedValues;
        counts = decodedCounts;
        return true;
    }

    /// <summary>
    /// Accepts a vector whose length is between 0.5 and 2 and returns it normalised. It compares
    /// the squared length with 0.25 and 4, so a square root is taken only for the error text. For
    /// (3,0,0) the squared length is 9, which fails with field + "-length-3.000"; (0,1.5,0) passes
    /// and becomes (0,1,0).
    /// </summary>
    internal static bool TryDirection(Vec3 value, string field,
        out Vector3 result, out string reason)
    {
        result = Vector3.Zero;
        if (!TryVector(value, field, out Vector3 direction, out reason))
            return false;
        float lengthSquared = direction.LengthSquared();
        if (lengthSquared < 0.25f || lengthSquared > 4f)
        {
            reason = field + "-length-" + MathUtils.Sqrt(lengthSquared).ToString("F3");
            return false;
        }
        result = Vector3.Normalize(direction);
        return true;
    }

    /// <summary>
    /// True for every float except NaN and the two infinities.
    /// </summary>
    public static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The four converters below are plain field copies with no validation; decoders go through
    /// TryVector and TryQuaternion instead.
    /// </summary>
    public static Vec3 ToVec3(Vector3 value)
    {
        return new Vec3 { X = value.X, Y = value.Y, Z = value.Z };
    }

    public static Quat ToQuat(Quaternion value)
    {
        return new Quat { X = value.X, Y = value.Y, Z = value.Z, W = value.W };
    }

    public static Vector3 FromVec3(Vec3 value)
    {
        return new Vector3(value.X, value.Y, value.Z);
    }

    public static Quaternion FromQuat(Quat value)
    {
        return new Quaternion(value.X, value.Y, value.Z, value.W);
    }

    /// <summary>
    /// Every decoded vector goes through this check. It fails on a missing vector, a non-finite
    /// component or a component beyond ±100000, with reasons built as field + "-missing",
    /// "-nonfinite" or "-range". For example, X = 100000 passes and X = 100000.5 fails.
    /// </summary>
    internal static bool TryVector(Vec3 value, string field, out Vector3 result,
        out string reason)
    {
        result = Vector3.Zero;
        reason = null;
        if (value == null)
        {
            reason = field + "-missing";
            return false;
        }
        if (!IsFinite(value.X) || !IsFinite(value.Y) || !IsFinite(value.Z))
        {
            reason = field + "-nonfinite";
            return false;
        }
        if (MathUtils.Abs(value.X) > 100000f
            || MathUtils.Abs(value.Y) > 100000f
            || MathUtils.Abs(value.Z) > 100000f)
        {
            reason = field + "-range";
            return false;
        }
        result = new Vector3(value.X, value.Y, value.Z);
        return true;
    }

    /// <summary>
    /// Accepts a quaternion whose squared components sum to between 0.5 and 1.5, then normalises
    /// it. For (0,0,0,0.8) the sum is 0.64, which passes and becomes (0,0,0,1), while all zeros
    /// fails with "stuck-rotation-length-0.000".
    /// </summary>
    private static bool TryQuaternion(Quat value, out Quaternion result, out string reason)
    {
        result = Quaternion.Identity;
        reason = null;
        if (value == null)
        {
            reason = "stuck-rotation-missing";
            return false;
        }
        if (!IsFinite(value.X) || !IsFinite(value.Y) || !IsFinite(value.Z) || !IsFinite(value.W))
        {
            reason = "stuck-rotation-nonfinite";
            return false;
        }
        float length = value.X * value.X + value.Y * value.Y + value.Z * value.Z
            + value.W * value.W;
        if (length < 0.5f || length > 1.5f)
        {
            reason = "stuck-rotation-length-" + length.ToString("F3");
            return false;
        }
        result = Quaternion.Normalize(new Quaternion(value.X, value.Y, value.Z, value.W));
        return true;
    }
}

/// <summary>
/// Tracks the newest state version and snapshot id seen and rejects anything not strictly newer; 0
/// in either field means nothing has been accepted yet. The counters are running totals that Reset
/// leaves untouched.
/// </summary>
public sealed class EntityStateOrderer
{
    private uint m_lastVersion;
    private uint m_lastSnapshotId;

    public long Accepted { get; private set; }
    public long Duplicates { get; private set; }
    public long OutOfOrder { get; private set; }
    public long SnapshotsAccepted { get; private set; }
    public long SnapshotsDuplicate { get; private set; }
    public uint LastStateVersion => m_lastVersion;

    public bool TryAcceptState(uint version, out string reason)
    {
        reason = null;
        if (version == 0)
        {
            reason = "version-zero";
            return false;
        }
        // An equal version counts as a duplicate and a lower one as out of order. With last
        // version 7, a 7 gives "duplicate" and a 5 gives "stale", while 8 and 100 are both
        // accepted because gaps are allowed.
        if (m_lastVersion != 0 && version == m_lastVersion)
        {
            Duplicates++;
            reason = "duplicate";
            return false;
        }
        if (m_lastVersion != 0 && version < m_lastVersion)
        {
            OutOfOrder++;
            reason = "stale";
            return false;
        }
        m_lastVersion = version;
        Accepted++;
        return true;
    }

    /// <summary>
    /// Unlike states, snapshots count equal and older ids together under SnapshotsDuplicate; with
    /// last id 10, both 10 and 9 fail as "snapshot-duplicate".
    /// </summary>
    public bool TryAcceptSnapshot(uint snapshotId, out string reason)
    {
        reason = null;
        if (snapshotId == 0)
        {
            reason = "snapshot-id-zero";
            return false;
        }
        if (m_lastSnapshotId != 0 && snapshotId <= m_lastSnapshotId)
        {
            SnapshotsDuplicate++;
            reason = "snapshot-duplicate";
            return false;
        }
        m_lastSnapshotId = snapshotId;
        SnapshotsAccepted++;
        return true;
    }

    /// <summary>
    /// Clears both last values, so the next state or snapshot with any non-zero number is accepted.
    /// </summary>
    public void Reset(string reason)
    {
        m_lastVersion = 0;
        m_lastSnapshotId = 0;
    }
}
