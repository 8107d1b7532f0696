/*
 * Converts player pose and profile data between engine values and protobuf messages, and holds the
 * bookkeeping that decides which profile updates to send, accept or log. Decoders reject bad input
 * outright: they return false with an error string, and nothing is clamped. Pose snapshots decoded
 * by PlayerPositionCodec feed RemotePlayerPositionState.Apply, which also keeps a smoothed arrival
 * delay. For profiles, PlayerProfileCodec builds and reads the messages, ProfileOwnerRule binds
 * the sender to the claimed client_id, and ProfileSequenceBook drops reordered or replayed updates
 * per PlayerKey. ProfileChangeDetector throttles outgoing reports, and its callers must call
 * MarkAttempt and MarkSent themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using LanriZo.Players;
using LanriZo.Protocol;
using Protocol = LanriZo.Protocol;
using PositionProto = LanriZo.Protocol.Position;  // 玩家姿态消息在独立的子 namespace 里。
using Engine;

namespace LanriZo.Net;

// 玩家位置/资料的**专用**协议，基于 protobuf 生成类型；rotation 直送全量四元数。
//
// 位置条目字段:
//   client_id, slot, server_tick, position, rotation, velocity, look_angles, is_crouching, is_flying, is_grounded,
//   move_velocity, has_move_velocity, standing_on_mount, ladder_value,
//   authority_impulse, has_authority_impulse。

/// <summary>客户端保存的一帧远端玩家姿态；<see cref="EstimatedDelay"/> 是平滑后的到达延迟估计。</summary>
public sealed class RemotePlayerPositionState
{
    public const float RemoteDelaySampleLimit = 0.6f;       // 延迟估计的单帧上限
    public const float RemoteExtrapolationLimit = 0.15f;    // 外推时长的上限
    public const float RemotePresentationStaleTime = 2f;    // 远端显示状态的数据过期时间

    public PlayerKey Key;                      // 远端实体身份：客户端 + 槽位
    public Vector3 Position;                   // 世界坐标
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Velocity;
    public Vector3 MoveVelocity;
    public bool HasMoveVelocity;
    public Vector3 AuthorityImpulse;
    public bool HasAuthorityImpulse;
    public bool StandingOnMount;
    public Vector2 LookAngles;
    public bool IsCrouching;
    public bool IsFlying;
    public bool IsGrounded;
    public int LadderValue;                    // 梯子网格值（0 = 不在梯子上）
    /// <summary>
    /// Recomputed from LadderValue on every Apply and kept across calls, so the next Apply can see
    /// a ladder-to-no-ladder transition.
    /// </summary>
    public bool WasOnLadder;
    public bool ForceLadderExitSnap;           // 刚离开梯子时置位

    /// <summary>
    /// The setter swaps in a new PlayerKey that keeps the current Slot, so ClientId and Slot can be
    /// changed one at a time.
    /// </summary>
    public int ClientId
    {
        get => Key.ClientId;
        set => Key = new PlayerKey(value, Key.Slot);
    }

    public int Slot
    {
        get => Key.Slot;
        set => Key = new PlayerKey(Key.ClientId, value);
    }

    /// <summary>
    /// Holds -1 until the first Apply copies a tick from a snapshot.
    /// </summary>
    public int ServerTick = -1;                // 快照携带的服务器 tick

    // ---------- 延迟估计 ----------
    public float EstimatedDelay;               // 到达延迟的平滑估计
    public bool PresentationInitialized;
    public double LastUpdateTime;              // 最近一次 Apply 的时间

    /// <summary>
    /// Overwrites every pose field from the snapshot, then updates ladder-exit detection and the
    /// delay estimate; arrivalAge is the age of the sample on arrival and now is stored as
    /// LastUpdateTime.
    /// </summary>
    public void Apply(in PlayerPositionSnapshot snapshot, float arrivalAge, double now)
    {
        Position = snapshot.Position;
        Rotation = snapshot.Rotation;
        Velocity = snapshot.Velocity;
        MoveVelocity = snapshot.MoveVelocity;
        HasMoveVelocity = snapshot.HasMoveVelocity;
        AuthorityImpulse = snapshot.AuthorityImpulse;
        HasAuthorityImpulse = snapshot.HasAuthorityImpulse;
        StandingOnMount = snapshot.StandingOnMount;
        LookAngles = snapshot.LookAngles;
        IsCrouching = snapshot.IsCrouching;
        IsFlying = snapshot.IsFlying;
        IsGrounded = snapshot.IsGrounded;
        // The old ladder state must be read before LadderValue is overwritten, or the transition
        // below could never be seen.
        bool wasOnLadder = WasOnLadder;
        LadderValue = snapshot.LadderValue;
        WasOnLadder = LadderValue != 0;
        // Only set here, on a change from a non-zero ladder value to 0; nothing in this class
        // clears it.
        if (wasOnLadder && !WasOnLadder)
            ForceLadderExitSnap = true;
        ServerTick = snapshot.ServerTick;

        // Each sample is clamped to 0..0.6 first, so one late packet cannot drag the estimate far.
        // A first sample, or any call while the estimate is still 0 or below, replaces it
        // outright. Later samples blend in with weight 0.12: with an estimate of 0.1 and an
        // arrival age of 1.0 (clamped to 0.6), the result is 0.1 + (0.6 - 0.1) * 0.12 = 0.16.
        float clampedAge = MathUtils.Clamp(arrivalAge, 0f, RemoteDelaySampleLimit);
        EstimatedDelay = EstimatedDelay <= 0f ? clampedAge : MathUtils.Lerp(EstimatedDelay, clampedAge, 0.12f);
        LastUpdateTime = now;
    }
}

/// <summary>
/// The encoders and decoders share one wire message, PlayerPositions, which holds a repeated list
/// of entries, so a single snapshot and a batch differ only in how many entries they carry.
/// </summary>
public static class PlayerPositionCodec
{
    /// <summary>位置快照批的条数上限。</summary>
    public const int MaxBatchEntries = 24;

    // 直接拿 protobuf 生成类型做 Google.Protobuf.MessageExtensions.ToByteArray。
    public static byte[] EncodeSingle(int clientId, in PlayerPositionSnapshot snapshot)
        => EncodeSingle(new PlayerKey(clientId, 0), in snapshot);

    /// <summary>
    /// Wraps the snapshot in a PlayerPositions message with exactly one entry, the shape that
    /// TryDecodeSingle requires.
    /// </summary>
    public static byte[] EncodeSingle(PlayerKey key, in PlayerPositionSnapshot snapshot)
    {
        PositionProto.PlayerPositions message = new PositionProto.PlayerPositions
        {
            Entries = { ToMessage(key, in snapshot) },
        };
        return Google.Protobuf.MessageExtensions.ToByteArray(message);
    }

    /// <summary>
    /// Encodes the first 24 entries in list order and reports the rest through dropped; a null list
    /// yields a message with no entries.
    /// </summary>
    public static byte[] EncodeBatch(IReadOnlyList<PlayerPositionEntry> entries, out int dropped)
    {
        dropped = 0;
        int count = entries != null ? entries.Count : 0;
        // Example: 30 entries set dropped to 6 and send entries 0 to 23. The decoder rejects any
        // batch over 24 entries, so the encoder must cut here.
        if (count > MaxBatchEntries)
        {
            dropped = count - MaxBatchEntries;
            count = MaxBatchEntries;
        }

        PositionProto.PlayerPositions message = new PositionProto.PlayerPositions();
        for (int i = 0; i < count; i++)
        {
            PlayerPositionEntry entry = entries[i];
            message.Entries.Add(ToMessage(entry.Key, entry.Snapshot));
        }
        return Google.Protobuf.MessageExtensions.ToByteArray(message);
    }

    /// <summary>单条快照的旧接口（只支持槽位 0）。恰好 1 条条目，否则拒收。</summary>
    public static bool TryDecodeSingle(byte[] payload, out int clientId, out PlayerPositionSnapshot snapshot,
        out string error)
    {
        // Legacy form that only reads slot 0: a decoded entry for any other slot fails even though
        // the payload itself is valid.
        clientId = 0;
        if (!TryDecodeSingle(payload, out PlayerKey key, out snapshot, out error)) return false;
        if (key.Slot != 0)
        {
            error = $"单条快照的槽位是 {key.Slot}（旧接口只支持槽位 0）";
            return false;
        }
        clientId = key.ClientId;
        return true;
    }

    /// <summary>
    /// Parses the payload, demands exactly one entry and validates it; key and snapshot stay
    /// default on any failure.
    /// </summary>
    public static bool TryDecodeSingle(byte[] payload, out PlayerKey key, out PlayerPositionSnapshot snapshot, out string error)
    {
        key = default;
        snapshot = default;
        if (!TryParse(payload, out PositionProto.PlayerPositions message, out error)) return false;
        // A batch of two or more entries is refused here rather than reduced to its first entry.
        if (message.Entries.Count != 1)
        {
            error = $"单条位置快照必须恰好 1 条条目（本次 {message.Entries.Count} 条）";
            return false;
        }
        return TryReadEntry(message.Entries[0], out key, out snapshot, out error);
    }

    /// <summary>位置批。protobuf 解析失败、条数超 <see cref="MaxBatchEntries"/> 或任一条目非法即整包拒收。
    /// 0 条是合法的空批。</summary>
    public static bool TryDecodeBatch(byte[] payload, out List<PlayerPositionEntry> entries, out string error)
    {
        entries = null;
        // A failed parse already carries its own error text, so it is passed up unchanged.
        if (!TryParse(payload, out PositionProto.PlayerPositions message, out error)) return false;
        // The count is checked before any entry is read, so an oversized batch is rejected without
        // doing per-entry work.
        if (message.Entries.Count > MaxBatchEntries)
        {
            error = $"位置快照批的条数非法：{message.Entries.Count}（合法 0..{MaxBatchEntries}）";
            return false;
        }
        List<PlayerPositionEntry> kept = new List<PlayerPositionEntry>(message.Entries.Count);
        for (int i = 0; i < message.Entries.Count; i++)
        {
            if (!TryReadEntry(message.Entries[i], out PlayerKey key, out PlayerPositionSnapshot snapshot, out error))
            {
                // The entry error gets a 1-based prefix: a bad entries[2] is reported as entry 3.
                // One bad entry discards the whole batch, and entries stays null.
                error = $"第 {i + 1} 条：{error}";
                return false;
            }
            kept.Add(new PlayerPositionEntry(key, snapshot));
        }
        entries = kept;
        return true;
    }

    /// <summary>
    /// A null or zero-length payload is refused before it reaches the protobuf parser.
    /// </summary>
    private static bool TryParse(byte[] payload, out PositionProto.PlayerPositions message, out string error)
    {
        message = null;
        error = null;
        if (payload == null || payload.Length == 0) { error = "载荷为空"; return false; }
        // Every exception from ParseFrom is caught and turned into false with the exception type
        // and message, so malformed network bytes never throw to the caller.
        try
        {
            message = PositionProto.PlayerPositions.Parser.ParseFrom(payload);
            return true;
        }
        catch (Exception ex)
        {
            error = $"解析位置快照失败：{ex.GetType().Name} {ex.Message}";
            return false;
        }
    }

    /// <summary>把一条 protobuf 位置条目转成纯值类型；任一字段非法即整条拒收（不夹紧）。</summary>
    public static bool TryConvert(PositionProto.PlayerPosition entry, out int clientId, out PlayerPositionSnapshot snapshot,
        out string error)
    {
        // Same slot-0-only rule as the legacy TryDecodeSingle, applied to an entry that is already
        // parsed.
        clientId = 0;
        if (!TryReadEntry(entry, out PlayerKey key, out snapshot, out error)) return false;
        if (key.Slot != 0)
        {
            error = $"条目槽位是 {key.Slot}（旧接口只支持槽位 0）";
            return false;
        }
        clientId = key.ClientId;
        return true;
    }

    public static bool TryConvert(PositionProto.PlayerPosition entry, out PlayerKey key, out PlayerPositionSnapshot snapshot, out string error)
        => TryReadEntry(entry, out key, out snapshot, out error);

    /// <summary>
    /// Every snapshot decoded in this class passes through here. It validates the key, checks the
    /// required sub-messages and the flag/value pairs, then copies the numbers across as they are,
    /// with no range checks.
    /// </summary>
    private static bool TryReadEntry(PositionProto.PlayerPosition entry, out PlayerKey key, out PlayerPositionSnapshot snapshot,
        out string error)
    {
        key = default;
        snapshot = default;
        error = null;
        if (entry == null) { error = "条目为空"; return false; }
        // The wire slot is unsigned and is cast to int before PlayerKey.TryCreate decides whether
        // the key is allowed; its error text becomes this method's error.
        if (!PlayerKey.TryCreate(entry.ClientId, (int)entry.Slot, out key, out error)) return false;
        // Protobuf message-typed fields read as null when absent, so each required vector or
        // quaternion is checked here before it is dereferenced below.
        if (entry.Position == null || entry.Rotation == null || entry.Velocity == null || entry.LookAngles == null)
        {
            error = "条目缺少 position/rotation/velocity/look_angles（协议要求四者都存在）";
            return false;
        }

        Vector3 moveVelocity = Vector3.Zero;
        bool hasMoveVelocity = entry.HasMoveVelocity;
        // When has_move_velocity is false, any move_velocity sent anyway is ignored and zero is
        // used; when it is true, the vector must be present.
        if (hasMoveVelocity)
        {
            if (entry.MoveVelocity == null)
            {
                error = "条目声明 has_move_velocity 但缺少 move_velocity（协议要求成对出现）";
                return false;
            }
            moveVelocity = new Vector3(entry.MoveVelocity.X, entry.MoveVelocity.Y, entry.MoveVelocity.Z);
        }

        bool hasImpulse = entry.HasAuthorityImpulse;
        Vector3 authorityImpulse = Vector3.Zero;
        // Same pairing as move velocity: without the flag the impulse is forced to zero, with the
        // flag a missing vector rejects the entry.
        if (hasImpulse)
        {
            if (entry.AuthorityImpulse == null)
            {
                error = "条目声明 has_authority_impulse 但缺少 authority_impulse";
                return false;
            }
            authorityImpulse = new Vector3(entry.AuthorityImpulse.X, entry.AuthorityImpulse.Y, entry.AuthorityImpulse.Z);
        }

        // Argument order must match the PlayerPositionSnapshot constructor, since several
        // neighbouring parameters share a type and a swap would still compile.
        snapshot = new PlayerPositionSnapshot(
            entry.ServerTick,
            new Vector3(entry.Position.X, entry.Position.Y, entry.Position.Z),
            new Quaternion(entry.Rotation.X, entry.Rotation.Y, entry.Rotation.Z, entry.Rotation.W),
            new Vector3(entry.Velocity.X, entry.Velocity.Y, entry.Velocity.Z),
            new Vector2(entry.LookAngles.X, entry.LookAngles.Y),
            entry.IsCrouching,
            entry.IsFlying,
            entry.IsGrounded,
            moveVelocity,
            hasMoveVelocity,
            entry.StandingOnMount,
            entry.LadderValue,
            authorityImpulse,
            hasImpulse);
        return true;
    }

    private static PositionProto.PlayerPosition ToMessage(PlayerKey key, in PlayerPositionSnapshot s)
    {
        // Always fills position, rotation, velocity and look angles, and writes move velocity and
        // impulse only when their flags are set. Output from here therefore always passes the
        // pairing checks in TryReadEntry.
        return new PositionProto.PlayerPosition
        {
            ClientId = key.ClientId,
            Slot = (uint)key.Slot,
            ServerTick = s.ServerTick,
            Position = new PositionProto.Vec3 { X = s.Position.X, Y = s.Position.Y, Z = s.Position.Z },
            Rotation = new PositionProto.Quat { X = s.Rotation.X, Y = s.Rotation.Y, Z = s.Rotation.Z, W = s.Rotation.W },
            Velocity = new PositionProto.Vec3 { X = s.Velocity.X, Y = s.Velocity.Y, Z = s.Velocity.Z },
            MoveVelocity = s.HasMoveVelocity
                ? new PositionProto.Vec3 { X = s.MoveVelocity.X, Y = s.MoveVelocity.Y, Z = s.MoveVelocity.Z }
                : null,
            HasMoveVelocity = s.HasMoveVelocity,
            AuthorityImpulse = s.HasAuthorityImpulse
                ? new PositionProto.Vec3 { X = s.AuthorityImpulse.X, Y = s.AuthorityImpulse.Y, Z = s.AuthorityImpulse.Z }
                : null,
            HasAuthorityImpulse = s.HasAuthorityImpulse,
            StandingOnMount = s.StandingOnMount,
            LookAngles = new PositionProto.Vec2 { X = s.LookAngles.X, Y = s.LookAngles.Y },
            IsCrouching = s.IsCrouching,
            IsFlying = s.IsFlying,
            IsGrounded = s.IsGrounded,
            LadderValue = s.LadderValue,
        };
    }
}

/// <summary>玩家资料的专用协议：外观与资料快照在协议消息和本地类型之间的转换。</summary>
public static class PlayerProfileCodec
{
    /// <summary>衣服槽位固定 4 个。</summary>
    public const int ClothingSlotCount = 4;

    /// <summary>
    /// Always emits exactly ClothingSlotCount clothing slots, whatever the input holds: extra
    /// source slots are dropped and missing or null ones go out as empty slots.
    /// </summary>
    public static Protocol.PlayerAppearance ToAppearanceMessage(LanriZo.Players.PlayerAppearance appearance)
    {
        Protocol.PlayerAppearance message = new Protocol.PlayerAppearance();
        // A null appearance is sent as Male, with an empty skin name, an empty hash and the
        // clothes from CreateEmptyClothes.
        message.Sex = (uint)(appearance == null ? PlayerSex.Male : appearance.Sex);
        message.SkinName = appearance?.SkinName ?? string.Empty;
        message.SkinSha256 = ByteString.CopyFrom(appearance?.SkinSha256 ?? Array.Empty<byte>());
        int[][] clothes = appearance?.Clothes ?? LanriZo.Players.PlayerAppearance.CreateEmptyClothes();
        for (int slot = 0; slot < ClothingSlotCount; slot++)
        {
            ClothingSlot part = new ClothingSlot();
            // Guards against a source array with fewer than 4 slots.
            int[] values = slot < clothes.Length ? clothes[slot] : null;
            if (values != null) part.Values.Add(values);
            message.Clothes.Add(part);
        }
        return message;
    }

    /// <summary>
    /// Never returns null: a null message gives a freshly constructed appearance with default
    /// values.
    /// </summary>
    public static LanriZo.Players.PlayerAppearance ToAppearance(Protocol.PlayerAppearance message)
    {
        LanriZo.Players.PlayerAppearance appearance = new LanriZo.Players.PlayerAppearance();
        if (message == null) return appearance;
        // Any wire value other than Female is read as Male here; strict checking is done
        // separately by TryValidatePlayerClass.
        appearance.Sex = message.Sex == (uint)PlayerSex.Female ? PlayerSex.Female : PlayerSex.Male;
        appearance.SkinName = message.SkinName ?? string.Empty;
        // An empty ByteString becomes an empty array rather than a zero-length copy.
        appearance.SkinSha256 = message.SkinSha256 != null && message.SkinSha256.Length > 0
            ? message.SkinSha256.ToByteArray() : Array.Empty<byte>();
        // 收到的 Clothes 逐槽拷贝；多余槽位丢弃，缺失或空的槽位保持默认。
        for (int slot = 0; slot < ClothingSlotCount; slot++)
        {
            if (slot >= message.Clothes.Count) continue;
            ClothingSlot part = message.Clothes[slot];
            if (part == null || part.Values.Count == 0) continue;
            appearance.Clothes[slot] = part.Values.ToArray();
        }
        return appearance;
    }

    /// <summary>
    /// Legacy overload that pins the slot to 0 and sends record hash 0 through the overloads below.
    /// </summary>
    public static Protocol.PlayerProfile ToMessage(int clientId, string identity,
        LanriZo.Players.PlayerProfileSnapshot profile, bool isHost, bool hasCharacter)
        => ToMessage(new PlayerKey(clientId, 0), identity, profile, isHost, hasCharacter);

    public static Protocol.PlayerProfile ToMessage(PlayerKey key, string identity,
        LanriZo.Players.PlayerProfileSnapshot profile, bool isHost, bool hasCharacter)
        => ToMessage(key, identity, profile, isHost, hasCharacter, 0L);

    /// <summary>
    /// A null identity or name is sent as an empty string; Appearance is left unset when there is
    /// no profile or no appearance.
    /// </summary>
    public static Protocol.PlayerProfile ToMessage(PlayerKey key, string identity,
        LanriZo.Players.PlayerProfileSnapshot profile, bool isHost, bool hasCharacter, ulong recordHash)
    {
        Protocol.PlayerProfile message = new Protocol.PlayerProfile
        {
            ClientId = key.ClientId,
            Slot = (uint)key.Slot,
            Identity = identity ?? string.Empty,
            Name = profile?.Name ?? string.Empty,
            IsHost = isHost,
            HasCharacter = hasCharacter,
            RecordHash = recordHash,
        };
        // Because ToAppearanceMessage always writes 4 clothing slots, any message whose appearance
        // is set here has Clothes.Count equal to 4, which makes HasProfile true for it.
        if (profile?.Appearance != null) message.Appearance = ToAppearanceMessage(profile.Appearance);
        return message;
    }

    public static PlayerProfileSnapshot FromMessage(Protocol.PlayerProfile message, out int clientId, out string identity,
        out bool isHost, out bool hasCharacter)
        => FromMessage(message, out clientId, out _, out identity, out isHost, out hasCharacter);

    public static PlayerProfileSnapshot FromMessage(Protocol.PlayerProfile message, out int clientId, out int slot,
        out string identity, out bool isHost, out bool hasCharacter)
        => FromMessage(message, out clientId, out slot, out identity, out isHost, out hasCharacter, out _);

    /// <summary>
    /// Fills every out value even for a null message (clientId -1, slot 0, empty identity, false
    /// flags, hash 0) and only then returns null. Identity and name are trimmed. The key is not
    /// validated here; TryReadKey does that.
    /// </summary>
    public static PlayerProfileSnapshot FromMessage(Protocol.PlayerProfile message, out int clientId, out int slot,
        out string identity, out bool isHost, out bool hasCharacter, out ulong recordHash)
    {
        recordHash = message?.RecordHash ?? 0L;
        clientId = message?.ClientId ?? -1;
        slot = (int)(message?.Slot ?? 0u);
        identity = (message?.Identity ?? string.Empty).Trim();
        isHost = message?.IsHost ?? false;
        hasCharacter = message?.HasCharacter ?? false;
        if (message == null) return null;
        return new LanriZo.Players.PlayerProfileSnapshot
        {
            Name = (message.Name ?? string.Empty).Trim(),
            Appearance = ToAppearance(message.Appearance),
        };
    }

    /// <summary>
    /// Applies the same PlayerKey.TryCreate rule as the position decoder, so profile and position
    /// keys are accepted on the same terms.
    /// </summary>
    public static bool TryReadKey(Protocol.PlayerProfile message, out PlayerKey key, out string error)
    {
        key = default;
        error = null;
        if (message == null)
        {
            error = "资料消息为空";
            return false;
        }
        return PlayerKey.TryCreate(message.ClientId, (int)message.Slot, out key, out error);
    }

    /// <summary>
    /// True when the name is non-blank, or when an appearance is present with a non-blank skin
    /// name, a sex other than Male, or any clothing slot at all. A message built by ToMessage with
    /// an appearance always meets the last condition.
    /// </summary>
    public static bool HasProfile(Protocol.PlayerProfile message)
    {
        if (message == null) return false;
        return !string.IsNullOrWhiteSpace(message.Name) ||
               (message.Appearance != null &&
                (!string.IsNullOrWhiteSpace(message.Appearance.SkinName) ||
                 message.Appearance.Sex != (uint)PlayerSex.Male ||
                 message.Appearance.Clothes.Count > 0));
    }
}

/// <summary>
/// Plain counters that callers increment directly; Describe formats their current values.
/// </summary>
public sealed class ProfileSyncCounters
{
    public long Sent, Recv, Applied, RejectedBy, NameInvalid, SkinRejected, Stale, BroadcastFailures;
    public long SendFailed, ApplyFailed, Unchanged, ClothesRejected, DirectionErrors, Malformed, ProfileRejected;
    public long LocalChanges, LocalSkinChanges, SkinSyncRequests, SkinSyncFailures;
    public long AppliedNameChanges, AppliedSkinChanges, AppliedClothesChanges;

    /// <summary>
    /// Writes space-separated name=value pairs in a fixed order, each name carrying a profile
    /// prefix, so log lines can be compared field by field.
    /// </summary>
    public string Describe()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(420);
        sb.Append("profileSent=").Append(Sent)
          .Append(" profileRecv=").Append(Recv)
          .Append(" profileApplied=").Append(Applied)
          .Append(" profileRejectedBy=").Append(RejectedBy)
          .Append(" profileNameInvalid=").Append(NameInvalid)
          .Append(" profileSkinRejected=").Append(SkinRejected)
          .Append(" profileStale=").Append(Stale)
          .Append(" profileBroadcastFailures=").Append(BroadcastFailures)
          .Append(" profileSendFailed=").Append(SendFailed)
          .Append(" profileApplyFailed=").Append(ApplyFailed)
          .Append(" profileUnchanged=").Append(Unchanged)
          .Append(" profileClothesRejected=").Append(ClothesRejected)
          .Append(" profileDirectionErrors=").Append(DirectionErrors)
          .Append(" profileMalformed=").Append(Malformed)
          .Append(" profileProfileRejected=").Append(ProfileRejected)
          .Append(" profileLocalChanges=").Append(LocalChanges)
          .Append(" profileLocalSkinChanges=").Append(LocalSkinChanges)
          .Append(" profileSkinSyncRequests=").Append(SkinSyncRequests)
          .Append(" profileSkinSyncFailures=").Append(SkinSyncFailures)
          .Append(" profileAppliedNameChanges=").Append(AppliedNameChanges)
          .Append(" profileAppliedSkinChanges=").Append(AppliedSkinChanges)
          .Append(" profileAppliedClothesChanges=").Append(AppliedClothesChanges);
        return sb.ToString();
    }
}

/// <summary>按键的日志限流（默认每个键 10 秒一次）。</summary>
public sealed class ProfileSyncLogLimiter
{
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case are throttled separately.
    /// </summary>
    private readonly Dictionary<string, long> m_lastMs = new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>
    /// A null or empty key shares one bucket. Example, with the default interval of 10000: a log
    /// allowed at 1000 makes a call at 5000 return false, and a call at 11000 return true.
    /// </summary>
    public bool ShouldLog(string key, long nowMs, long intervalMs = 10000L)
    {
        string normalized = string.IsNullOrEmpty(key) ? "(default)" : key;
        if (m_lastMs.TryGetValue(normalized, out long last) && nowMs - last < intervalMs) return false;
        // The time is stored only when logging is allowed, so suppressed calls do not push the
        // window forward.
        m_lastMs[normalized] = nowMs;
        return true;
    }

    public void Reset() => m_lastMs.Clear();
}

/// <summary>按玩家键记录资料的会话号/序号/版本号。同一会话内单调递增；更高 session 重新起算。</summary>
public sealed class ProfileSequenceBook
{
    /// <summary>
    /// Holds the last accepted values per key. Broadcast acceptance never writes Sequence, so on
    /// that path Sequence stays at its default or at a value left by a report.
    /// </summary>
    private sealed class State
    {
        public uint Session;
        public uint Sequence;
        public uint Revision;
        public bool Seen;
    }

    private readonly Dictionary<PlayerKey, State> m_states = new Dictionary<PlayerKey, State>();

    public void Clear() => m_states.Clear();

    /// <summary>
    /// The keys are collected first and removed afterwards, because removing entries from a
    /// Dictionary while enumerating it throws.
    /// </summary>
    public void RemoveClient(int clientId)
    {
        var doomed = new List<PlayerKey>(4);
        foreach (KeyValuePair<PlayerKey, State> pair in m_states)
        {
            if (pair.Key.ClientId == clientId) doomed.Add(pair.Key);
        }
        for (int i = 0; i < doomed.Count; i++) m_states.Remove(doomed[i]);
    }

    /// <summary>主机收到上报：只接受更高 session，或同 session 下 sequence 与 revision 都更高。旧序号是丢弃，不夹紧。</summary>
    public bool TryAcceptReport(PlayerKey key, uint session, uint sequence, uint revision, out bool stale, out string reason)
    {
        stale = false;
        reason = null;
        // A session of 0 returns false but leaves stale false, so callers can tell a malformed
        // update apart from an outdated one.
        if (session == 0)
        {
            reason = "session = 0（发送端必须给出非 0 的会话号）";
            return false;
        }
        // The first report for a key is accepted whatever its sequence and revision, and becomes
        // the baseline for later checks.
        if (!m_states.TryGetValue(key, out State state) || !state.Seen)
        {
            m_states[key] = new State { Session = session, Sequence = sequence, Revision = revision, Seen = true };
            return true;
        }
        if (session < state.Session)
        {
            stale = true;
            reason = $"旧 session（{session} < 已接受 {state.Session}）";
            return false;
        }
        // A higher session replaces all three values, even when the new sequence or revision is
        // lower than the stored ones.
        if (session > state.Session)
        {
            state.Session = session;
            state.Sequence = sequence;
            state.Revision = revision;
            return true;
        }
        // Within one session both values must rise. Example: with 5/10/3 stored, a report of
        // 5/11/3 is stale on revision, a report of 5/10/4 is stale on sequence, and a report of
        // 5/11/4 is accepted.
        if (sequence <= state.Sequence)
        {
            stale = true;
            reason = $"旧 sequence（{sequence} <= 已接受 {state.Sequence}）";
            return false;
        }
        if (revision <= state.Revision)
        {
            stale = true;
            reason = $"旧 revision（{revision} <= 已接受 {state.Revision}）";
            return false;
        }
        state.Sequence = sequence;
        state.Revision = revision;
        return true;
    }

    /// <summary>客户端收到广播：revision 单调；session 更高即重置。不夹紧。</summary>
    public bool TryAcceptBroadcast(PlayerKey key, uint session, uint revision, out bool stale, out string reason)
    {
        stale = false;
        reason = null;
        // The same session-0 rule as for reports; stale stays false.
        if (session == 0)
        {
            reason = "session = 0（主机必须给出非 0 的会话号）";
            return false;
        }
        // The first broadcast for a key sets session and revision only.
        if (!m_states.TryGetValue(key, out State state) || !state.Seen)
        {
            m_states[key] = new State { Session = session, Revision = revision, Seen = true };
            return true;
        }
        if (session < state.Session)
        {
            stale = true;
            reason = $"旧 session（{session} < 已接受 {state.Session}）";
            return false;
        }
        // A higher session resets the revision to the incoming value, even when it is lower than
        // the stored one.
        if (session > state.Session)
        {
            state.Session = session;
            state.Revision = revision;
            return true;
        }
        // Equal revisions count as stale, so a repeated broadcast is dropped. Example: with 3
        // stored, revision 3 is rejected and revision 4 is accepted.
        if (revision <= state.Revision)
        {
            stale = true;
            reason = $"旧 revision（{revision} <= 已接受 {state.Revision}）";
            return false;
        }
        state.Revision = revision;
        return true;
    }
}

/// <summary>资料上报的变化检测：签名未变不发；两次尝试之间至少间隔 <see cref="MinIntervalMs"/>；force 跳过这两项检查。</summary>
public sealed class ProfileChangeDetector
{
    public const long MinIntervalMs = 750L;   // 两次即时上报之间至少 750 毫秒。

    /// <summary>
    /// One state per slot. ShouldSend only reads it; MarkAttempt and MarkSent are the calls that
    /// change it.
    /// </summary>
    private sealed class SlotState
    {
        public string Signature = string.Empty;
        /// <summary>
        /// The MinValue start is never used in a subtraction, because the HasAttempt check in
        /// ShouldSend comes first and nowMs minus MinValue would overflow.
        /// </summary>
        public long LastAttemptMs = long.MinValue;
        public bool HasAttempt;
    }

    private readonly Dictionary<int, SlotState> m_slots = new Dictionary<int, SlotState>();

    public void Reset() => m_slots.Clear();

    /// <summary>
    /// Creates the slot's state if needed but records nothing. Unless force is set, both checks
    /// must pass: the signature must differ from the last one marked sent, and the last attempt
    /// must be at least 750 ms old.
    /// </summary>
    public bool ShouldSend(int slot, string signature, long nowMs, bool force)
    {
        string normalized = signature ?? string.Empty;
        if (!m_slots.TryGetValue(slot, out SlotState state))
        {
            state = new SlotState();
            m_slots[slot] = state;
        }
        if (!force && string.Equals(state.Signature, normalized, StringComparison.Ordinal)) return false;
        // Example: after an attempt at 1000, a changed signature is held back at 1500 (500 < 750)
        // and allowed at 1800.
        if (!force && state.HasAttempt && nowMs - state.LastAttemptMs < MinIntervalMs) return false;
        return true;
    }

    /// <summary>
    /// Throttling is based on attempts, so a failed send still delays the next try by
    /// MinIntervalMs.
    /// </summary>
    public void MarkAttempt(int slot, long nowMs)
    {
        if (!m_slots.TryGetValue(slot, out SlotState state))
        {
            state = new SlotState();
            m_slots[slot] = state;
        }
        state.LastAttemptMs = nowMs;
        state.HasAttempt = true;
    }

    /// <summary>记录已送出的签名。只应在发送成功后调用，否则之后的同值变化会被判成「没变」而不再上报。</summary>
    public void MarkSent(int slot, string signature)
    {
        // Changing the stored signature makes an identical signature compare equal in ShouldSend
        // from then on.
        if (!m_slots.TryGetValue(slot, out SlotState state))
        {
            state = new SlotState();
            m_slots[slot] = state;
        }
        state.Signature = signature ?? string.Empty;
    }

    /// <summary>
    /// Same effect as MarkSent under another name.
    /// </summary>
    public void MarkReported(int slot, string signature) => MarkSent(slot, signature);

    /// <summary>
    /// Returns true for any slot that has state, including one created only by ShouldSend or
    /// MarkAttempt, so true does not mean that a send was recorded.
    /// </summary>
    public bool HasSignature(int slot, out string signature)
    {
        if (m_slots.TryGetValue(slot, out SlotState state))
        {
            signature = state.Signature;
            return true;
        }
        signature = null;
        return false;
    }
}

/// <summary>发送者责任：来源与载荷键**必须绑定**。</summary>
public static class ProfileOwnerRule
{
    /// <summary>客户端上报 client_id == 来源连接编号。主机不得把一个连接的上报当成别人的资料。</summary>
    public static bool TryValidateClientReport(int sourceClientId, int claimedClientId, out string reason)
    {
        reason = null;
        // 0 是主机自己的连接号；来源必须是真实的玩家连接。
        if (sourceClientId <= 0)
        {
            reason = $"来源连接编号 {sourceClientId} 非法（主机只接受玩家端上报）";
            return false;
        }
        // After the source check, the claimed id must equal the source exactly; an id differing by
        // any amount is refused.
        if (claimedClientId != sourceClientId)
        {
            reason = $"载荷 client_id={claimedClientId} != 来源 {sourceClientId}（不允许冒领别人的资料）";
            return false;
        }
        return true;
    }

    /// <summary>客户端只接受主机广播；载荷身份允许指向任意合法 client_id（含 0 = 主机自己）。</summary>
    public static bool TryValidateBroadcast(int sourceClientId, int claimedClientId, out string reason)
    {
        reason = null;
        // Only connection 0, the host, may send broadcasts.
        if (sourceClientId != 0)
        {
            reason = $"广播来源 {sourceClientId} 不是主机（客户端只接受主机广播）";
            return false;
        }
        // Any id of 0 or more passes; whether that client exists is not checked here.
        if (claimedClientId < 0)
        {
            reason = $"载荷 client_id={claimedClientId} 非法（主机 = 0，客户端 > 0）";
            return false;
        }
        return true;
    }
}

/// <summary>资料字段的校验。</summary>
public static class ProfileSyncValidation
{
    /// <summary>姓名校验，规则由 PlayerEditSync 提供。</summary>
    public static bool TryValidateName(string name, out string reason) => PlayerEditSync.TryValidateName(name, out reason);

    /// <summary>原生值恰为 0 或 1（Male/Female）。不夹紧：非法值返回 false。</summary>
    public static bool TryValidatePlayerClass(uint value, out PlayerSex sex, out string reason)
    {
        // Accepts only the two exact enum values; sex stays Male when false is returned.
        sex = PlayerSex.Male;
        reason = null;
        if (value == (uint)PlayerSex.Male) { sex = PlayerSex.Male; return true; }
        if (value == (uint)PlayerSex.Female) { sex = PlayerSex.Female; return true; }
        reason = $"player_class={value} 非法（引擎只有 Male=0 / Female=1；不夹紧）";
        return false;
    }

    /// <summary>皮肤名的校验 + 性别一致性判断。
    /// <para>内置皮肤：必须在皮肤目录里，且所属性别与资料一致。</para>
    /// <para>自定义皮肤：必须携带合法 SHA-256；名称暗示的性别须与资料性别一致。</para></summary>
    public static bool TryValidateSkin(string skinName, PlayerSex sex, byte[] sha256, IProfileSkinCatalog catalog, out string reason)
    {
        reason = null;
        // The name is trimmed before any check, so leading or trailing spaces never decide the
        // branch below.
        string name = (skinName ?? string.Empty).Trim();
        if (!SkinAssetPolicy.TryValidateSkinName(name, true, out reason)) return false;

        // Custom skins are checked by hash and name hint only; the catalog is not used and may be
        // null on this path.
        if (SkinAssetPolicy.IsCustomSkinName(name))
        {
            if (!SkinAssetPolicy.IsValidHash(sha256))
            {
                // A custom name without a valid hash is refused; no hash is derived or filled in
                // here.
                reason = $"自定义皮肤 \"{name}\" 缺少合法的 32 字节 SHA-256";
                return false;
            }
            // 名称暗示性别 → 性别不一致即拒（不夹紧）。
            if (SkinAssetPolicy.TryGetClassHint(name, out PlayerSex customHint) && customHint != sex)
            {
                reason = $"自定义皮肤 \"{name}\" 名称暗示性别 {customHint}，资料却是 {sex}（不静默改性别）";
                return false;
            }
            return true;
        }

        // 内置皮肤：没有目录 → 拒绝（不静默接受）。
        if (catalog == null)
        {
            reason = $"没有皮肤目录（无法校验内置皮肤 \"{name}\"）";
            return false;
        }
        PlayerSex? builtIn;
        // A catalog hit with no class (builtIn null) is accepted for either sex; only a known
        // class that differs from the profile's sex is refused.
        if (!catalog.TryGetBuiltInClass(name, out builtIn))
        {
            reason = $"内置皮肤 \"{name}\" 不在 CharacterSkinsNames 里";
            return false;
        }
        // 性别不一致 → 拒绝（不静默改性别）。
        if (builtIn.HasValue && builtIn.Value != sex)
        {
            reason = $"内置皮肤 \"{name}\" 属于 {builtIn.Value}，资料却是 {sex}（不静默改性别）";
            return false;
        }
        return true;
    }

    /// <summary>衣服索引合法性校验，规则由 PlayerEditSync 提供。</summary>
    public static bool TryValidateClothes(int[][] clothes, out string reason) => PlayerEditSync.TryValidateClothes(clothes, out reason);

    /// <summary>从 Protocol.PlayerProfileSync 取出可选衣服：没有衣服 → hasClothes=false 并视为合法。</summary>
    public static bool TryReadClothes(PlayerProfileSync message, int[][] into, out bool hasClothes, out string reason)
    {
        // A null message, or one without clothes, is reported as valid with hasClothes false, and
        // into is left untouched.
        hasClothes = message != null && message.Clothes.Count > 0;
        reason = null;
        if (!hasClothes) return true;
        // Stricter than ToAppearance, which tolerates any count: a sync message must carry exactly
        // 4 slots or none.
        if (message.Clothes.Count != PlayerProfileCodec.ClothingSlotCount)
        {
            reason = $"衣服槽位 {message.Clothes.Count} != 引擎上限 {PlayerProfileCodec.ClothingSlotCount}";
            return false;
        }
        for (int slot = 0; slot < PlayerProfileCodec.ClothingSlotCount; slot++)
        {
            ClothingSlot part = message.Clothes[slot];
            // The caller's array is written slot by slot before validation, so it can hold new
            // values even when the method returns false; it needs at least 4 elements.
            if (part == null) { into[slot] = Array.Empty<int>(); continue; }
            int[] copy = new int[part.Values.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = part.Values[i];
            into[slot] = copy;
        }
        // Validation runs on the copied arrays in into, not on the message, so what is checked is
        // exactly what the caller keeps.
        return TryValidateClothes(into, out reason);
    }
}
