/*
 * Defines the journal's vocabulary: bit-flag categories, numbered event codes grouped by
 * subsystem, the host or client role, rising severities, and write profiles. Every member has an
 * explicit value, so reordering the declarations changes no number.
 */
using System;

namespace LanriZo.Journal;

[Flags]
public enum JournalCategory : uint
{
    None = 0u,

    Session = 1u,

    Approval = 2u,

    Transfer = 4u,

    Terrain = 8u,

    PlayerState = 16u,

    PlayerAction = 32u,

    Inventory = 64u,

    Entity = 128u,

    Circuit = 256u,

    WorldControl = 512u,

    DataModification = 1024u,

    Region = 2048u,

    Capability = 4096u,

    Chat = 8192u,

    Metrics = 16384u,

    Diagnostics = 32768u,

    All = 65535u
}

/// <summary>
/// Codes are grouped by subsystem in blocks of ten: session 1 to 6, approval 10 to 14, transfer and
/// terrain 20 to 31, player 40 to 45, container and entity 50 to 57, on up to diagnostics at 100 to
/// 103. The gaps leave room for new codes inside a group.
/// </summary>
public enum JournalEventCode : ushort
{
    Unknown = 0,

    SessionJoinRequested = 1,

    SessionJoined = 2,

    SessionLeft = 3,

    SessionDisconnected = 4,

    SessionRejoinGraceStarted = 5,

    SessionRejoinGraceExpired = 6,

    ApprovalRequested = 10,

    ApprovalAllowed = 11,

    ApprovalRejected = 12,

    ApprovalDeferred = 13,

    PlayerKicked = 14,

    TransferStarted = 20,

    TransferChunkServed = 21,

    TransferChunkMissing = 22,

    TransferCompleted = 23,

    CatchUpBarrierPassed = 24,

    TerrainCellsBroadcast = 25,

    TerrainCellsApplied = 26,

    TerrainCellsDropped = 27,

    TerrainChunkCheckpointRequested = 28,

    TerrainChunkCheckpointServed = 29,

    TerrainChunkCheckpointIncomplete = 30,

    TerrainGapRecovered = 31,

    PlayerStateSent = 40,

    PlayerStateCorrected = 41,

    PlayerHealthChanged = 42,

    ActionRequested = 43,

    ActionAccepted = 44,

    ActionRejected = 45,

    ContainerCommitted = 50,

    ContainerRejected = 51,

    EntitySpawned = 52,

    EntityRemoved = 53,

    PickablePicked = 54,

    ProjectileHit = 55,

    ExplosionResolved = 56,

    CircuitSynced = 57,

    WorldControlApplied = 60,

    WorldSettingsChanged = 61,

    DataModificationRequested = 70,

    DataModificationApproved = 71,

    DataModificationRejected = 72,

    DataModificationApplied = 73,

    RegionEnforcementDenied = 80,

    RegionAssigned = 81,

    CapabilityGranted = 85,

    CapabilityRevoked = 86,

    ChatMessageRouted = 90,

    MetricsSample = 95,

    ProtocolRefused = 100,

    PacketMalformed = 101,

    ModuleException = 102,

    QueueOverflow = 103
}

public enum JournalRole : byte
{
    Host = 0,

    Client = 1
}

/// <summary>
/// Severities rise from Trace 0 to Error 4, so comparing against a threshold value orders them.
/// </summary>
public enum JournalSeverity : byte
{
    Trace = 0,

    Info = 1,

    Notice = 2,

    Warning = 3,

    Error = 4
}

public enum JournalWriteProfile : byte
{
    RealTime = 0,

    Balanced = 1,

    LowFrequency = 2,

    MemoryOnly = 3
}
