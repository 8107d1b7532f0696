/*
 * Declares the vocabulary for syncing creatures: activity flags, per-creature add, update and
 * remove actions, and LOD tiers. It also declares the interfaces that supply client positions,
 * send byte payloads to one client, and let sync code drive the creature world. ICreatureWorld
 * covers a host side and a client side. On the host side it captures creatures into a caller-owned
 * list and maintains population around regions. On the client side it creates, updates, presents,
 * removes and trims replicas addressed by int keys.
 */
using System;
using System.Collections.Generic;
using GameEntitySystem;

namespace LanriZo.Creatures;

/// <summary>
/// Each member is a separate bit, so activities combine: Moving | Damaged is 1 + 16 = 17, and all
/// six together are 63, which fits the byte base type.
/// </summary>
[Flags]
public enum CreatureActivity : byte
{
    None = 0,

    Moving = 1,

    Aggro = 2,

    Attacking = 4,

    Fleeing = 8,

    Damaged = 16,

    Ridden = 32
}

public enum CreatureSyncAction : byte
{
    Add = 0,

    Update = 1,

    Remove = 2
}

/// <summary>
/// Classifies live creatures for LOD presentation.
/// </summary>
public enum CreatureSyncTier : byte
{
    Idle = 0,

    Far = 1,

    Mid = 2,

    Near = 3,

    Priority = 4
}

public interface ICreatureRegionSource
{
    IReadOnlyList<int> ClientIds { get; }

    bool TryGetClientPosition(int clientId, out global::Engine.Vector3 position, out string reason);
}

public interface ICreatureSender
{
    bool TrySendTo(int clientId, byte[] payload);
}

public interface ICreatureWorld
{
    bool BeginTick(bool isHost, bool clientReplicaMode, double now, out string reason);

    bool HasWorld { get; }

    void ConfigureClientRegion(float radiusMeters);

    int CaptureHostCreatures(List<CreatureStateRecord> target, out string reason);

    void MaintainHostPopulation(IReadOnlyList<CreatureRegion> regions, double now, out string reason);

    bool TryCreateReplica(CreatureStateRecord record, out string reason);

    Entity GetReplicaEntity(int key);

    bool TryGetReplicaKey(Entity entity, out int key, out string reason);

    bool TryApplyReplicaState(CreatureStateRecord record, out string reason);

    bool TryApplyReplicaPresentation(int key, global::Engine.Vector3 position, global::Engine.Quaternion rotation,
        global::Engine.Vector3 velocity, global::Engine.Vector2 lookAngles, out string reason);

    bool ExternalPresentationPump { get; }

    Action<double, float> ReplicaPresentationPump { get; set; }

    bool IsLocalMountReplica(int key);

    bool TryRemoveReplica(int key, out string reason);

    int TrimReplicasTo(ICollection<int> keepKeys, out string reason);
}
