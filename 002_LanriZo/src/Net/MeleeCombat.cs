/*
 * Defines the data for main-hand melee attacks: a client's attack request, the host's ruling on
 * it, and a codec that converts both between these immutable structs and the generated protobuf
 * messages. Every encode and decode path runs a shared validator, so data that breaks a range,
 * target-shape or consistency rule is neither sent nor accepted. Failures come back as short
 * hyphenated reason strings that start with "melee-request" or "melee-result". Pure helpers sit
 * alongside for the host's judgement: a reach rule that turns a claimed or default reach into an
 * allowed distance, aim-cone and box-centre geometry, and carrier structs for adjudication inputs
 * and verdicts. No type here holds mutable state, so the order of calls does not matter.
 */
using Engine;
using Google.Protobuf;
using LanriZo.Protocol.Melee;
using System;
using System.Globalization;

namespace LanriZo.Net
{
    /// <summary>客户端发给 Host 的主手攻击请求。</summary>
    public readonly struct MeleeAttackRequestData
    {
        /// <summary>
        /// AttackIndex defaults to 0, the lowest value the validator accepts. The constructor
        /// checks nothing, so range rules apply only when the value passes through MeleeCodec.
        /// </summary>
        public MeleeAttackRequestData(long sequence, long clientTick, int attackerSlot, MeleeTargetRef target, Vector3 eyePosition, Vector3 lookDirection, bool hasReach, float reach, long attackIndex = 0)
        {
            Sequence = sequence;
            ClientTick = clientTick;
            AttackerSlot = attackerSlot;
            Target = target;
            EyePosition = eyePosition;
            LookDirection = lookDirection;
            HasReach = hasReach;
            Reach = reach;
            AttackIndex = attackIndex;
        }

        public long Sequence { get; }
        public long ClientTick { get; }
        public int AttackerSlot { get; }
        public MeleeTargetRef Target { get; }
        public Vector3 EyePosition { get; }
        public Vector3 LookDirection { get; }
        /// <summary>
        /// HasReach and Reach travel as a pair. The reach rule ignores Reach when HasReach is
        /// false, but the codec still requires Reach to be finite.
        /// </summary>
        public bool HasReach { get; }
        public float Reach { get; }
        public long AttackIndex { get; }

        public string Describe()
        {
            // Builds a one-line log summary. An absent reach prints "missing" instead of a number,
            // and the attack index is labelled rng.
            return "seq=" + Sequence +
                   " slot=" + AttackerSlot +
                   " target=" + Target.Describe() +
                   " reach=" + (HasReach ? Fmt(Reach) + "m" : "missing") +
                   " rng=" + AttackIndex +
                   " tick=" + ClientTick;
        }

        /// <summary>
        /// Formats with up to three decimals in the invariant culture, so 1.23456 becomes "1.235"
        /// and 2 becomes "2" on any locale. NaN and both infinities all print as "NaN". The codec
        /// and the reach rule also use it to build reason strings.
        /// </summary>
        internal static string Fmt(float value)
        {
            if (!float.IsFinite(value)) return "NaN";
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Host 对一个主手攻击请求的规则结论。</summary>
    public readonly struct MeleeAttackResultData
    {
        /// <summary>
        /// Roll fields default to a no-rolls state: StreamIndex -1, RollF 1 and HasRolls false. The
        /// validator accepts this state because it skips every roll check while HasRolls is false.
        /// </summary>
        public MeleeAttackResultData(
            long sequence, long serverTick,
            int attackerClientId, int attackerSlot,
            bool accepted, bool hit, string reason,
            MeleeTargetRef target,
            float damage, float healthAfter, float healthDrop,
            Vector3 position, Vector3 direction, uint effectFlags,
            float measuredDistance, float allowedDistance,
            float serverMaxReach, float hostEngineReach,
            long attackIndex = 0, long streamIndex = -1,
            float rollU = 0, float rollF = 1, float rollA = 0, float rollReserved = 0,
            float hitProbability = 0, bool hasRolls = false)
        {
            Sequence = sequence;
            ServerTick = serverTick;
            AttackerClientId = attackerClientId;
            AttackerSlot = attackerSlot;
            Accepted = accepted;
            Hit = hit;
            // A null reason is stored as empty. Later IsNullOrEmpty checks and comparisons with
            // "air-swing" or "miss" then see the same value the encoder writes.
            Reason = reason ?? string.Empty;
            Target = target;
            Damage = damage;
            HealthAfter = healthAfter;
            HealthDrop = healthDrop;
            Position = position;
            Direction = direction;
            EffectFlags = effectFlags;
            MeasuredDistance = measuredDistance;
            AllowedDistance = allowedDistance;
            ServerMaxReach = serverMaxReach;
            HostEngineReach = hostEngineReach;
            AttackIndex = attackIndex;
            StreamIndex = streamIndex;
            RollU = rollU;
            RollF = rollF;
            RollA = rollA;
            RollReserved = rollReserved;
            HitProbability = hitProbability;
            HasRolls = hasRolls;
        }

        public long Sequence { get; }
        public long ServerTick { get; }
        public int AttackerClientId { get; }
        public int AttackerSlot { get; }
        public bool Accepted { get; }
        public bool Hit { get; }
        public string Reason { get; }
        public MeleeTargetRef Target { get; }
        public float Damage { get; }
        public float HealthAfter { get; }
        public float HealthDrop { get; }
        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        /// <summary>
        /// The bits are shown in logs through MeleeEffectFlags.Describe. The codec copies them
        /// without checking them.
        /// </summary>
        public uint EffectFlags { get; }
        public float MeasuredDistance { get; }
        public float AllowedDistance { get; }
        public float ServerMaxReach { get; }
        public float HostEngineReach { get; }
        public long AttackIndex { get; }
        /// <summary>
        /// Holds -1 when no rolls are carried. With rolls it must be exactly AttackIndex + 1.
        /// </summary>
        public long StreamIndex { get; }
        public float RollU { get; }
        public float RollF { get; }
        public float RollA { get; }
        public float RollReserved { get; }
        public float HitProbability { get; }
        public bool HasRolls { get; }

        /// <summary>
        /// An accepted result never counts as a rejection here, even if its reason string would
        /// otherwise classify as one.
        /// </summary>
        public bool IsRejection => !Accepted && MeleeReasons.IsRejection(Reason);

        /// <summary>
        /// The middle of the line branches twice. Accepted results show hit or miss with damage and
        /// health, and rejected ones show only the reason. After that come either the roll values
        /// with the next stream index, or a no-rolls marker.
        /// </summary>
        public string Describe()
        {
            return "seq=" + Sequence +
                   " attacker=" + AttackerClientId + ":" + AttackerSlot +
                   " target=" + Target.Describe() +
                   (Accepted
                       ? (Hit ? " hit" : " miss") + " dmg=" + Fmt(Damage) + " hp=" + Fmt(HealthAfter)
                       : " rejected(" + Reason + ")") +
                   " rng=" + AttackIndex +
                   (HasRolls
                       ? "(u=" + Fmt(RollU) + " f=" + Fmt(RollF) + " a=" + Fmt(RollA) + " p=" + Fmt(HitProbability) + " next=" + StreamIndex + ")"
                       : "(no-rolls next=" + StreamIndex + ")") +
                   " dist=" + Fmt(MeasuredDistance) + "/" + Fmt(AllowedDistance) + "m" +
                   " flags=" + MeleeEffectFlags.Describe(EffectFlags) +
                   " tick=" + ServerTick;
        }

        /// <summary>
        /// Same formatting as MeleeAttackRequestData.Fmt, kept private to this struct.
        /// </summary>
        private static string Fmt(float value)
        {
            if (!float.IsFinite(value)) return "NaN";
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Converts the structs to protobuf messages and back. Try methods return false with a reason
    /// string, and the plain Encode methods throw instead.
    /// </summary>
    public static class MeleeCodec
    {
        /// <summary>
        /// Validates before building, so an invalid request yields a null message and a reason
        /// instead of a partial protobuf. The look direction is normalised only after validation,
        /// which judged its raw length.
        /// </summary>
        public static bool TryEncode(in MeleeAttackRequestData data, out MeleeAttackRequest message, out string reason)
        {
            message = null;
            if (!TryValidate(data, out reason)) return false;
            message = new MeleeAttackRequest
            {
                Sequence = data.Sequence,
                ClientTick = data.ClientTick,
                AttackerSlot = data.AttackerSlot,
                TargetKind = data.Target.Kind,
                TargetId = data.Target.Id,
                TargetClientId = data.Target.ClientId,
                TargetSlot = data.Target.Slot,
                EyePosition = ToVec3(data.EyePosition),
                LookDirection = ToVec3(Vector3.Normalize(data.LookDirection)),
                AttackIndex = data.AttackIndex
            };
            // reach is proto3 optional: setting it is what makes HasReach true on the wire.
            if (data.HasReach) message.Reach = data.Reach;
            return true;
        }

        public static byte[] Encode(in MeleeAttackRequestData data)
        {
            // Throwing wrapper over TryEncode for callers that treat invalid data as a programming
            // error. The validator's reason is appended to the exception message.
            if (!TryEncode(data, out MeleeAttackRequest message, out string reason))
                throw new InvalidOperationException("近战攻击请求编解码失败：" + reason);
            return message.ToByteArray();
        }

        public static MeleeAttackRequest EncodeRequest(in MeleeAttackRequestData data)
        {
            if (!TryEncode(data, out MeleeAttackRequest message, out string reason))
                throw new InvalidOperationException("近战攻击请求编解码失败：" + reason);
            return message;
        }

        /// <summary>
        /// Checks run in this order: null message, a non-empty Ext field, target shape, eye
        /// position, look direction, then the full request validator on the assembled struct. Any
        /// failure resets data to default, so callers never hold a half-checked value.
        /// </summary>
        public static bool TryDecode(MeleeAttackRequest message, out MeleeAttackRequestData data, out string reason)
        {
            data = default;
            reason = null;
            if (message == null)
            {
                reason = "melee-request-null";
                return false;
            }
            // Any bytes in Ext reject the request, and the byte count goes into the reason.
            if (message.Ext != null && message.Ext.Length > 0)
            {
                reason = "melee-request-ext-length-" + message.Ext.Length;
                return false;
            }

            if (!TryReadTarget(message.TargetKind, message.TargetId, message.TargetClientId, message.TargetSlot,
                "melee-request", out var target, out reason)) return false;
            if (!TryReadVec3(message.EyePosition, out var eye))
            {
                reason = "melee-request-eye";
                return false;
            }
            if (!TryReadDirection(message.LookDirection, out var look))
            {
                reason = "melee-request-direction";
                return false;
            }

            // message.Reach reads as 0 when the optional field is unset. That value passes the
            // finiteness check in TryValidate, and the range check is skipped because HasReach is
            // false.
            data = new MeleeAttackRequestData(
                message.Sequence, message.ClientTick, message.AttackerSlot, target, eye, look,
                message.HasReach, message.Reach, message.AttackIndex);
            // Revalidates the whole struct because the reads above covered only the target and the
            // vectors. Sequence, tick, slot, attack index and reach limits are enforced here.
            if (!TryValidate(data, out reason))
            {
                data = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entry point for raw bytes. Null, empty or over-MaxPayloadBytes payloads are rejected
        /// before parsing, so oversized input never reaches the protobuf parser.
        /// </summary>
        public static bool TryDecode(byte[] payload, out MeleeAttackRequestData data, out string reason)
        {
            data = default;
            reason = null;
            if (payload == null || payload.Length == 0)
            {
                reason = "melee-request-empty";
                return false;
            }
            if (payload.Length > MeleeLimits.MaxPayloadBytes)
            {
                reason = "melee-request-too-long-" + payload.Length;
                return false;
            }
            MeleeAttackRequest message;
            // Any parser exception becomes a reason that names the exception type instead of
            // propagating to the caller.
            try { message = MeleeAttackRequest.Parser.ParseFrom(payload); }
            catch (Exception ex) { reason = "melee-request-parse-" + ex.GetType().Name; return false; }
            return TryDecode(message, out data, out reason);
        }

        /// <summary>
        /// Sequence must lie in 1..MaxSequence, so 0 is never valid. ClientTick may be 0 but not
        /// negative, and AttackerSlot is limited to 0..3.
        /// </summary>
        private static bool TryValidate(in MeleeAttackRequestData data, out string reason)
        {
            reason = null;
            if (data.Sequence <= 0 || data.Sequence > MeleeLimits.MaxSequence)
            {
                reason = "melee-request-sequence-" + data.Sequence;
                return false;
            }
            if (data.ClientTick < 0)
            {
                reason = "melee-request-client-tick-" + data.ClientTick;
                return false;
            }
            if (data.AttackerSlot < 0 || data.AttackerSlot > 3)
            {
                reason = "melee-request-attacker-slot-" + data.AttackerSlot;
                return false;
            }
            if (data.AttackIndex < 0 || data.AttackIndex > MeleeLimits.MaxAttackIndex)
            {
                reason = "melee-request-attack-index-" + data.AttackIndex;
                return false;
            }
            if (!TryValidateTarget(data.Target, "melee-request", out reason)) return false;
            // The eye position must be finite and within ±MaxCoordinate on every axis.
            if (!IsFinite(data.EyePosition) ||
                Math.Abs(data.EyePosition.X) > MeleeLimits.MaxCoordinate ||
                Math.Abs(data.EyePosition.Y) > MeleeLimits.MaxCoordinate ||
                Math.Abs(data.EyePosition.Z) > MeleeLimits.MaxCoordinate)
            {
                reason = "melee-request-eye";
                return false;
            }
            // Compares the squared length with squared limits, so no square root is needed. The
            // direction need not be unit length here, only inside the allowed band.
            float look2 = data.LookDirection.LengthSquared();
            if (!IsFinite(data.LookDirection) || look2 < MeleeLimits.MinDirectionLengthSquared || look2 > MeleeLimits.MaxDirectionLengthSquared)
            {
                reason = "melee-request-direction";
                return false;
            }
            // Reach must be finite even when HasReach is false, so an absent reach still has to
            // carry a number such as 0.
            if (!float.IsFinite(data.Reach))
            {
                reason = "melee-request-reach-nan";
                return false;
            }
            // A present reach must lie in 0.5..1024 m, the same bounds as
            // MeleeReachRule.MinClaimMeters and MaxClaimMeters.
            if (data.HasReach && (data.Reach < 0.5f || data.Reach > 1024f))
            {
                reason = "melee-request-reach-" + MeleeAttackRequestData.Fmt(data.Reach);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like the request encoder, this validates first and leaves the message null on failure.
        /// Every field is copied unchanged except two: Reason is written as empty when null, and
        /// Direction is normalised.
        /// </summary>
        public static bool TryEncode(in MeleeAttackResultData data, out MeleeAttackResult message, out string reason)
        {
            message = null;
            if (!TryValidate(data, out reason)) return false;
            var direction = data.Direction;
            // A direction shorter than 1e-3 is replaced by +Z, so Normalize never receives a
            // vector too short to give a finite unit result.
            if (direction.LengthSquared() < 1e-6f) direction = new Vector3(0, 0, 1);
            message = new MeleeAttackResult
            {
                Sequence = data.Sequence,
                ServerTick = data.ServerTick,
                AttackerClientId = data.AttackerClientId,
                AttackerSlot = data.AttackerSlot,
                Accepted = data.Accepted,
                Hit = data.Hit,
                Reason = data.Reason ?? string.Empty,
                TargetKind = data.Target.Kind,
                TargetId = data.Target.Id,
                TargetClientId = data.Target.ClientId,
                TargetSlot = data.Target.Slot,
                Damage = data.Damage,
                HealthAfter = data.HealthAfter,
                HealthDrop = data.HealthDrop,
                Position = ToVec3(data.Position),
                Direction = ToVec3(Vector3.Normalize(direction)),
                EffectFlags = data.EffectFlags,
                MeasuredDistance = data.MeasuredDistance,
                AllowedDistance = data.AllowedDistance,
                ServerMaxReach = data.ServerMaxReach,
                HostEngineReach = data.HostEngineReach,
                AttackIndex = data.AttackIndex,
                StreamIndex = data.StreamIndex,
                RollU = data.RollU,
                RollF = data.RollF,
                RollA = data.RollA,
                RollReserved = data.RollReserved,
                HitProbability = data.HitProbability,
                HasRolls = data.HasRolls
            };
            return true;
        }

        public static byte[] Encode(in MeleeAttackResultData data)
        {
            // Throwing wrapper over the result TryEncode, with the validator's reason appended to
            // the exception message.
            if (!TryEncode(data, out MeleeAttackResult message, out string reason))
                throw new InvalidOperationException("近战攻击结果编解码失败：" + reason);
            return message.ToByteArray();
        }

        public static MeleeAttackResult EncodeResult(in MeleeAttackResultData data)
        {
            if (!TryEncode(data, out MeleeAttackResult message, out string reason))
                throw new InvalidOperationException("近战攻击结果编解码失败：" + reason);
            return message;
        }

        /// <summary>
        /// Mirrors the request decoder. Null, Ext, target, position and direction are checked
        /// first, then the assembled result runs through the full result validator, and data is
        /// reset to default on any failure.
        /// </summary>
        public static bool TryDecode(MeleeAttackResult message, out MeleeAttackResultData data, out string reason)
        {
            data = default;
            reason = null;
            if (message == null)
            {
                reason = "melee-result-null";
                return false;
            }
            if (message.Ext != null && message.Ext.Length > 0)
            {
                reason = "melee-result-ext-length-" + message.Ext.Length;
                return false;
            }
            if (!TryReadTarget(message.TargetKind, message.TargetId, message.TargetClientId, message.TargetSlot,
                "melee-result", out var target, out reason)) return false;
            if (!TryReadVec3(message.Position, out var pos))
            {
                reason = "melee-result-position";
                return false;
            }
            if (!TryReadDirection(message.Direction, out var dir))
            {
                reason = "melee-result-direction";
                return false;
            }

            data = new MeleeAttackResultData(
                message.Sequence, message.ServerTick,
                message.AttackerClientId, message.AttackerSlot,
                message.Accepted, message.Hit, message.Reason,
                target,
                message.Damage, message.HealthAfter, message.HealthDrop,
                pos, dir, message.EffectFlags,
                message.MeasuredDistance, message.AllowedDistance,
                message.ServerMaxReach, message.HostEngineReach,
                message.AttackIndex, message.StreamIndex,
                message.RollU, message.RollF, message.RollA, message.RollReserved,
                message.HitProbability, message.HasRolls);
            if (!TryValidate(data, out reason))
            {
                data = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same size gate and parse handling as the request byte decoder, with melee-result
        /// reasons.
        /// </summary>
        public static bool TryDecode(byte[] payload, out MeleeAttackResultData data, out string reason)
        {
            data = default;
            reason = null;
            if (payload == null || payload.Length == 0)
            {
                reason = "melee-result-empty";
                return false;
            }
            if (payload.Length > MeleeLimits.MaxPayloadBytes)
            {
                reason = "melee-result-too-long-" + payload.Length;
                return false;
            }
            MeleeAttackResult message;
            try { message = MeleeAttackResult.Parser.ParseFrom(payload); }
            catch (Exception ex) { reason = "melee-result-parse-" + ex.GetType().Name; return false; }
            return TryDecode(message, out data, out reason);
        }

        /// <summary>
        /// Checks identity fields first, then whether the reason and hit flag fit the outcome, then
        /// numeric ranges, then rolls, then position and direction. The first rule that fails
        /// supplies the reason.
        /// </summary>
        private static bool TryValidate(in MeleeAttackResultData data, out string reason)
        {
            reason = null;
            if (data.Sequence <= 0 || data.Sequence > MeleeLimits.MaxSequence)
            {
                reason = "melee-result-sequence-" + data.Sequence;
                return false;
            }
            if (data.ServerTick < 0)
            {
                reason = "melee-result-server-tick-" + data.ServerTick;
                return false;
            }
            // Client ids run from 0 to MeleeLimits.MaxClientId inclusive.
            if (data.AttackerClientId < 0 ||
                data.AttackerClientId > MeleeLimits.MaxClientId)
            {
                reason = "melee-result-attacker-client-" + data.AttackerClientId;
                return false;
            }
            if (data.AttackerSlot < 0 || data.AttackerSlot > 3)
            {
                reason = "melee-result-attacker-slot-" + data.AttackerSlot;
                return false;
            }
            if (!TryValidateTarget(data.Target, "melee-result", out reason)) return false;

            // A rejected result needs a reason that MeleeReasons classifies as a rejection, and
            // must not hit. An accepted air swing must not hit and must say exactly "air-swing".
            // An accepted hit must carry no reason, and an accepted miss on a real target may say
            // nothing or "miss". For example, an accepted creature miss with reason "blocked"
            // fails as melee-result-accepted-miss-reason- plus its MeleeReasons.Key.
            if (!data.Accepted)
            {
                if (!MeleeReasons.IsRejection(data.Reason))
                {
                    reason = "melee-result-rejected-without-reason";
                    return false;
                }
                if (data.Hit)
                {
                    reason = "melee-result-rejected-but-hit";
                    return false;
                }
            }
            else if (data.Target.IsAir)
            {
                if (data.Hit)
                {
                    reason = "melee-result-air-swing-hit";
                    return false;
                }
                if (data.Reason != "air-swing")
                {
                    reason = "melee-result-air-swing-reason-" + MeleeReasons.Key(data.Reason);
                    return false;
                }
            }
            else if (data.Hit)
            {
                if (!string.IsNullOrEmpty(data.Reason))
                {
                    reason = "melee-result-accepted-reason-" + MeleeReasons.Key(data.Reason);
                    return false;
                }
            }
            else if (!string.IsNullOrEmpty(data.Reason) && data.Reason != "miss")
            {
                reason = "melee-result-accepted-miss-reason-" + MeleeReasons.Key(data.Reason);
                return false;
            }

            // Damage must be non-negative and at most MaxScalar. HealthAfter may lie in -1..1,
            // while HealthDrop must lie in 0..1.
            if (!float.IsFinite(data.Damage) || data.Damage < 0 || data.Damage > MeleeLimits.MaxScalar)
            {
                reason = "melee-result-damage";
                return false;
            }
            if (!float.IsFinite(data.HealthAfter) || data.HealthAfter < -1f || data.HealthAfter > 1f)
            {
                reason = "melee-result-health-after";
                return false;
            }
            if (!float.IsFinite(data.HealthDrop) || data.HealthDrop < 0f || data.HealthDrop > 1f)
            {
                reason = "melee-result-health-drop";
                return false;
            }
            if (!float.IsFinite(data.MeasuredDistance) || data.MeasuredDistance < 0f || data.MeasuredDistance > MeleeLimits.MaxScalar)
            {
                reason = "melee-result-measured";
                return false;
            }
            if (!float.IsFinite(data.AllowedDistance) || data.AllowedDistance < 0f || data.AllowedDistance > 1024f)
            {
                reason = "melee-result-allowed";
                return false;
            }
            // ServerMaxReach must lie in 5..64, the same band as MeleeReachRule's server maximum.
            // HostEngineReach may be anywhere from 0 to 1024.
            if (!float.IsFinite(data.ServerMaxReach) || data.ServerMaxReach < 5f || data.ServerMaxReach > 64f)
            {
                reason = "melee-result-server-max";
                return false;
            }
            if (!float.IsFinite(data.HostEngineReach) || data.HostEngineReach < 0f || data.HostEngineReach > 1024f)
            {
                reason = "melee-result-host-engine-reach";
                return false;
            }
            if (data.AttackIndex < 0 || data.AttackIndex > MeleeLimits.MaxAttackIndex)
            {
                reason = "melee-result-attack-index-" + data.AttackIndex;
                return false;
            }
            // -1 is the no-rolls value. Otherwise StreamIndex shares the attack index range.
            if (data.StreamIndex < -1 || data.StreamIndex > MeleeLimits.MaxAttackIndex)
            {
                reason = "melee-result-stream-index-" + data.StreamIndex;
                return false;
            }
            // With rolls present, the result must be accepted, the roll set must pass
            // CombatSlotRolls.IsValid, and the stream must have advanced by exactly one. For
            // example, AttackIndex 7 requires StreamIndex 8.
            if (data.HasRolls)
            {
                if (!data.Accepted)
                {
                    reason = "melee-result-rejected-with-rolls";
                    return false;
                }
                var rolls = new CombatSlotRolls(data.AttackIndex, data.RollU, data.RollF, data.RollA, data.RollReserved);
                if (!rolls.IsValid)
                {
                    reason = "melee-result-rolls";
                    return false;
                }
                if (data.StreamIndex != data.AttackIndex + 1)
                {
                    reason = "melee-result-stream-index-not-advanced-" + data.StreamIndex + "/" + data.AttackIndex;
                    return false;
                }
                if (!float.IsFinite(data.HitProbability) || data.HitProbability < 0f || data.HitProbability > 10f)
                {
                    reason = "melee-result-hit-probability-" + MeleeAttackRequestData.Fmt(data.HitProbability);
                    return false;
                }
                // For a real target, the hit flag must equal what CombatHitProbability.Hit
                // computes from RollU and HitProbability, so the flag cannot disagree with the
                // rolls it carries. Air swings skip this check because they are already required
                // not to hit.
                if (!data.Target.IsAir && data.Hit != CombatHitProbability.Hit(data.RollU, data.HitProbability))
                {
                    reason = "melee-result-hit-does-not-match-stream";
                    return false;
                }
            }
            // The position must stay within ±MaxCoordinate on every axis.
            if (!float.IsFinite(data.Position.X) ||
                Math.Abs(data.Position.X) > MeleeLimits.MaxCoordinate ||
                Math.Abs(data.Position.Y) > MeleeLimits.MaxCoordinate ||
                Math.Abs(data.Position.Z) > MeleeLimits.MaxCoordinate)
            {
                reason = "melee-result-position";
                return false;
            }
            // Uses the same squared-length band as the request's look direction.
            float len2 = data.Direction.LengthSquared();
            if (!IsFinite(data.Direction) || len2 < MeleeLimits.MinDirectionLengthSquared || len2 > MeleeLimits.MaxDirectionLengthSquared)
            {
                reason = "melee-result-direction";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each target kind has one shape. None, the air swing, has every field zero. A creature
        /// uses only Id, in 1..1,000,000. An avatar uses only ClientId (0..MaxClientId) and Slot
        /// (0..3), with Id 0. Any other kind value, including an unknown number parsed from the
        /// wire, fails and reports that number.
        /// </summary>
        private static bool TryValidateTarget(in MeleeTargetRef target, string prefix, out string reason)
        {
            reason = null;
            switch (target.Kind)
            {
                case MeleeTargetKind.MeleeTargetNone:
                    if (target.Id != 0 || target.ClientId != 0 || target.Slot != 0)
                    {
                        reason = prefix + "-air-swing-has-target";
                        return false;
                    }
                    break;
                case MeleeTargetKind.MeleeTargetCreature:
                    if (target.Id <= 0 || target.Id > 1_000_000)
                    {
                        reason = prefix + "-creature-id-" + target.Id;
                        return false;
                    }
                    if (target.ClientId != 0 || target.Slot != 0)
                    {
                        reason = prefix + "-creature-has-player";
                        return false;
                    }
                    break;
                case MeleeTargetKind.MeleeTargetAvatar:
                    if (target.Id != 0)
                    {
                        reason = prefix + "-avatar-has-creature-id-" + target.Id;
                        return false;
                    }
                    if (target.ClientId < 0 ||
                        target.ClientId > MeleeLimits.MaxClientId)
                    {
                        reason = prefix + "-avatar-client-" + target.ClientId;
                        return false;
                    }
                    if (target.Slot < 0 || target.Slot > 3)
                    {
                        reason = prefix + "-avatar-slot-" + target.Slot;
                        return false;
                    }
                    break;
                default:
                    reason = prefix + "-target-kind-" + (int)target.Kind;
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the ref from the raw message fields and validates it. target is assigned even on
        /// failure, but both decoders then return false.
        /// </summary>
        private static bool TryReadTarget(
            MeleeTargetKind kind,
            int id,
            int clientId,
            int slot,
            string prefix,
            out MeleeTargetRef target,
            out string reason)
        {
            target = new MeleeTargetRef(kind, id, clientId, slot);
            return TryValidateTarget(target, prefix, out reason);
        }

        /// <summary>
        /// True only when all three components are neither NaN nor infinite.
        /// </summary>
        internal static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
        }

        /// <summary>
        /// A missing submessage fails instead of reading as the origin. A present one must have
        /// three finite components; range limits are left to the validators.
        /// </summary>
        private static bool TryReadVec3(LanriZo.Protocol.Position.Vec3 message, out Vector3 value)
        {
            value = Vector3.Zero;
            if (message == null) return false;
            value = new Vector3(message.X, message.Y, message.Z);
            return IsFinite(value);
        }

        /// <summary>
        /// Rejects missing, non-finite or out-of-band vectors, then returns the normalised vector.
        /// A successfully decoded request or result therefore carries a unit direction.
        /// </summary>
        private static bool TryReadDirection(LanriZo.Protocol.Position.Vec3 message, out Vector3 direction)
        {
            direction = Vector3.Zero;
            if (message == null) return false;
            var raw = new Vector3(message.X, message.Y, message.Z);
            if (!IsFinite(raw)) return false;
            float len2 = raw.LengthSquared();
            if (len2 < MeleeLimits.MinDirectionLengthSquared || len2 > MeleeLimits.MaxDirectionLengthSquared) return false;
            direction = Vector3.Normalize(raw);
            return true;
        }

        /// <summary>
        /// Copies the components into a new protobuf Vec3 without normalising or clamping.
        /// </summary>
        private static LanriZo.Protocol.Position.Vec3 ToVec3(Vector3 value)
        {
            return new LanriZo.Protocol.Position.Vec3 { X = value.X, Y = value.Y, Z = value.Z };
        }
    }

    /// <summary>服务器主手 reach 的纯数学裁决。</summary>
    public readonly struct MeleeReachDecision
    {
        /// <summary>
        /// Internal, so code outside this assembly gets decisions through MeleeReachRule.Evaluate
        /// or MeleeReachRule.Invalid.
        /// </summary>
        internal MeleeReachDecision(bool valid, bool usedDefault, bool clampedByServerMax, bool clampedByEngineReach,
            float effectiveReachMeters, float allowedDistanceMeters, string invalidReason)
        {
            Valid = valid;
            UsedDefault = usedDefault;
            ClampedByServerMax = clampedByServerMax;
            ClampedByEngineReach = clampedByEngineReach;
            EffectiveReachMeters = effectiveReachMeters;
            AllowedDistanceMeters = allowedDistanceMeters;
            InvalidReason = invalidReason;
        }

        public bool Valid { get; }
        public bool UsedDefault { get; }
        public bool ClampedByServerMax { get; }
        public bool ClampedByEngineReach { get; }
        /// <summary>
        /// Holds the base reach the rule started from, either claimed or default, before tolerance
        /// and clamping. AllowedDistanceMeters holds the final limit.
        /// </summary>
        public float EffectiveReachMeters { get; }
        public float AllowedDistanceMeters { get; }
        public string InvalidReason { get; }

        /// <summary>
        /// An invalid decision returns only its reason. A valid one reports the allowed distance
        /// and the base reach plus any applied flags, for example "allowed=6m (reach=10m,
        /// serverMax, engine)".
        /// </summary>
        public string Describe()
        {
            if (!Valid) return InvalidReason;
            string flags = (UsedDefault ? ", default" : string.Empty) +
                           (ClampedByServerMax ? ", serverMax" : string.Empty) +
                           (ClampedByEngineReach ? ", engine" : string.Empty);
            return "allowed=" + MeleeAttackRequestData.Fmt(AllowedDistanceMeters) + "m" +
                   " (reach=" + MeleeAttackRequestData.Fmt(EffectiveReachMeters) + "m" + flags + ")";
        }
    }

    /// <summary>主手近战 reach 规则：claimed miner reach 或创造默认触及距离，加有限容差，再被两处上限夹紧。</summary>
    public static class MeleeReachRule
    {
        /// <summary>
        /// These ranges match the codec's checks: claims 0.5..1024 m, server maximum 5..64 m,
        /// engine reach 0.5..1024 m. The tolerance adds half a metre of slack to the base reach.
        /// </summary>
        public const float ToleranceMeters = 0.5f;
        public const float MinClaimMeters = 0.5f;
        public const float MaxClaimMeters = 1024f;
        public const float MinServerMaxMeters = 5f;
        public const float MaxServerMaxMeters = 64f;
        public const float MinEngineReachMeters = 0.5f;
        public const float MaxEngineReachMeters = 1024f;

        /// <summary>
        /// Validates the server and engine limits first, then picks the base. With no claim it uses
        /// InteractionReachGate.DefaultReach for the host's creative flag and marks the decision as
        /// default. With a claim, the claim must lie in MinClaimMeters..MaxClaimMeters. The base
        /// plus ToleranceMeters is then clamped by the server maximum and after that by the engine
        /// reach.
        /// </summary>
        public static MeleeReachDecision Evaluate(bool hasReach, float claimedReach,
            bool hostCreative, float serverMaxMeters, float engineReachMeters)
        {
            if (!float.IsFinite(serverMaxMeters) || serverMaxMeters < MinServerMaxMeters || serverMaxMeters > MaxServerMaxMeters)
                return Invalid("server-reach-invalid: " + MeleeAttackRequestData.Fmt(serverMaxMeters) +
                               " m（合法 " + MeleeAttackRequestData.Fmt(MinServerMaxMeters) + ".." +
                               MeleeAttackRequestData.Fmt(MaxServerMaxMeters) + " m）");
            if (!float.IsFinite(engineReachMeters) || engineReachMeters < MinEngineReachMeters || engineReachMeters > MaxEngineReachMeters)
                return Invalid("engine-reach-invalid: " + MeleeAttackRequestData.Fmt(engineReachMeters) +
                               " m（合法 " + MeleeAttackRequestData.Fmt(MinEngineReachMeters) + ".." +
                               MeleeAttackRequestData.Fmt(MaxEngineReachMeters) + " m）");

            float usedBase;
            bool usedDefault = false;
            if (!hasReach)
            {
                usedBase = InteractionReachGate.DefaultReach(hostCreative);
                usedDefault = true;
            }
            else
            {
                if (!float.IsFinite(claimedReach) || claimedReach < MinClaimMeters || claimedReach > MaxClaimMeters)
                    return Invalid("reach-invalid: " + MeleeAttackRequestData.Fmt(claimedReach) +
                                   " m（合法 " + MeleeAttackRequestData.Fmt(MinClaimMeters) + ".." +
                                   MeleeAttackRequestData.Fmt(MaxClaimMeters) + " m）");
                usedBase = claimedReach;
            }

            // Example: a claim of 4.5 with server max 8 and engine 6 gives 5, then min(5,8)=5,
            // then min(5,6)=5, with no clamp flags. A claim of 10 gives 10.5, clamped to 8
            // (serverMax set), then to 6 (engine set because 8 > 6).
            float withTolerance = usedBase + ToleranceMeters;
            float clampedByServer = Math.Min(withTolerance, serverMaxMeters);
            float effective = Math.Min(clampedByServer, engineReachMeters);
            // For a claimed reach the earlier checks already keep the result at 0.5 m or more.
            // This guard therefore matters mainly for whatever DefaultReach returns.
            if (!float.IsFinite(effective) || effective <= 0f)
                return Invalid("reach-invalid: allowed=" + MeleeAttackRequestData.Fmt(effective) + " m");
            return new MeleeReachDecision(
                valid: true,
                usedDefault: usedDefault,
                clampedByServerMax: withTolerance > serverMaxMeters,
                clampedByEngineReach: clampedByServer > engineReachMeters,
                effectiveReachMeters: usedBase,
                allowedDistanceMeters: effective,
                invalidReason: null);
        }

        /// <summary>
        /// Produces a decision with Valid false, zero distances and all flags cleared. Describe
        /// then returns the reason alone.
        /// </summary>
        public static MeleeReachDecision Invalid(string reason)
        {
            return new MeleeReachDecision(
                valid: false,
                usedDefault: false,
                clampedByServerMax: false,
                clampedByEngineReach: false,
                effectiveReachMeters: 0f,
                allowedDistanceMeters: 0f,
                invalidReason: reason);
        }
    }

    /// <summary>Host 侧主手近战的纯几何辅助。</summary>
    public static class MeleeGeometry
    {
        /// <summary>
        /// Cosine threshold for the aim cone. Against unit vectors, 0.7 allows roughly 45.6 degrees
        /// either side of the look direction.
        /// </summary>
        public const float MinConeDot = 0.7f;

        public static Vector3 BoxCenter(Vector3 min, Vector3 max)
        {
            // Midpoint of the two corners, taken per axis.
            return 0.5f * (min + max);
        }

        /// <summary>
        /// Measures to the box centre, not the nearest face, so a large box and a small one centred
        /// at the same point give the same distance.
        /// </summary>
        public static float EyeToTargetCenter(Vector3 eye, Vector3 boxMin, Vector3 boxMax)
        {
            return Vector3.Distance(eye, BoxCenter(boxMin, boxMax));
        }

        /// <summary>
        /// A target centre within 1e-4 of the eye always counts as inside the cone, because it has
        /// no usable direction. A near-zero look direction never counts. Otherwise both vectors are
        /// normalised and compared: look (0,0,1) with a target offset of (1,0,1) gives a dot of
        /// about 0.707, just inside.
        /// </summary>
        public static bool InCone(Vector3 eye, Vector3 direction, Vector3 targetCenter)
        {
            Vector3 delta = targetCenter - eye;
            if (delta.LengthSquared() < 1e-8f) return true;
            if (direction.LengthSquared() < 1e-6f) return false;
            Vector3 look = Vector3.Normalize(direction);
            Vector3 toTarget = Vector3.Normalize(delta);
            return Vector3.Dot(look, toTarget) >= MinConeDot;
        }
    }

    /// <summary>近战判定入口输入。</summary>
    public readonly struct MeleeAdjudicationInputs
    {
        /// <summary>
        /// Plain carrier of facts gathered for one attack. The struct holds no logic and checks no
        /// ranges; Evaluate validates the server and engine reach values when they are passed to
        /// it.
        /// </summary>
        public MeleeAdjudicationInputs(
            bool attackerKnown, bool attackerAlive,
            bool targetExists, bool targetAlive, bool targetIsSelf, bool targetInvulnerable,
            bool cooldownReady, bool toolLevelSufficient, bool friendlyFireAllowed,
            bool aimInCone, bool aimRayHitsTarget, bool aimRayHitsOtherBody,
            float measuredMeters, float serverMaxMeters, float engineReachMeters, bool hostCreative)
        {
            AttackerKnown = attackerKnown;
            AttackerAlive = attackerAlive;
            TargetExists = targetExists;
            TargetAlive = targetAlive;
            TargetIsSelf = targetIsSelf;
            TargetInvulnerable = targetInvulnerable;
            CooldownReady = cooldownReady;
            ToolLevelSufficient = toolLevelSufficient;
            FriendlyFireAllowed = friendlyFireAllowed;
            AimInCone = aimInCone;
            AimRayHitsTarget = aimRayHitsTarget;
            AimRayHitsOtherBody = aimRayHitsOtherBody;
            MeasuredMeters = measuredMeters;
            ServerMaxMeters = serverMaxMeters;
            EngineReachMeters = engineReachMeters;
            HostCreative = hostCreative;
        }

        public bool AttackerKnown { get; }
        public bool AttackerAlive { get; }
        public bool TargetExists { get; }
        public bool TargetAlive { get; }
        public bool TargetIsSelf { get; }
        public bool TargetInvulnerable { get; }
        public bool CooldownReady { get; }
        public bool ToolLevelSufficient { get; }
        public bool FriendlyFireAllowed { get; }
        public bool AimInCone { get; }
        public bool AimRayHitsTarget { get; }
        public bool AimRayHitsOtherBody { get; }
        public float MeasuredMeters { get; }
        public float ServerMaxMeters { get; }
        public float EngineReachMeters { get; }
        public bool HostCreative { get; }
    }

    /// <summary>近战判定裁决结果。</summary>
    public readonly struct MeleeVerdict
    {
        /// <summary>
        /// Pairs the accept flag and reason with the reach decision and the measured distance. As
        /// in MeleeAttackResultData, a null reason is stored as empty.
        /// </summary>
        internal MeleeVerdict(bool accepted, string reason, in MeleeReachDecision reach, float measuredMeters)
        {
            Accepted = accepted;
            Reason = reason ?? string.Empty;
            Reach = reach;
            MeasuredMeters = measuredMeters;
        }

        public bool Accepted { get; }
        public string Reason { get; }
        public MeleeReachDecision Reach { get; }
        public float MeasuredMeters { get; }
    }
}
