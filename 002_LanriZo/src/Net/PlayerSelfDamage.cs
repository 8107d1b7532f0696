/*
 * Validates, encodes and decodes the self-damage exchange: a player-side request naming a cause
 * and an amount, and a host-side result saying whether it was accepted and the health left. The
 * request and result data structs are checked by PlayerSelfDamageCodec in both directions against
 * the same bounds: client id above zero, slot 0..3, sequence 1..long.MaxValue-1, a whitelisted
 * cause, an amount in (0, 1], and 512- or 1024-byte size caps. PlayerSelfDamagePressGate turns
 * sampled button states into at most one send per physical press. The reason classes reduce any
 * reason string to its key before comparing, so results carry only the key.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.SelfDamage;
using LanriZo.Players;

namespace LanriZo.Net
{
    /// <summary>
    /// The causes a player may self-inflict. Only <c>choked</c> exists: the suffocation
    /// damage a player takes while the head is inside a block.
    /// </summary>
    public static class PlayerSelfDamageCauses
    {
        /// <summary>Suffocation damage while the head is inside a block.</summary>
        public const string Choked = "choked";

        /// <summary>The engine's death cause name used when applying a choked injury.</summary>
        public const string ChokedEngineDeathCause = "Choked";

        /// <summary>
        /// Succeeds only for the exact, case-sensitive string "choked"; "Choked" (the engine name)
        /// fails. The length cap lets oversized input fail before the comparison.
        /// </summary>
        public static bool IsKnown(string cause)
        {
            if (string.IsNullOrEmpty(cause) || cause.Length > 32) return false;
            return cause == Choked;
        }

        /// <summary>Validate a request field against the cause whitelist.</summary>
        public static bool TryNormalize(string cause, out string? normalized, out string reason)
        {
            // Nothing is trimmed or case-folded, so on success normalized is the input itself. The
            // checks run from empty, to length, to whitelist, so each failure gets the most
            // specific reason.
            normalized = null;
            reason = null;
            if (string.IsNullOrEmpty(cause))
            {
                reason = "cause 为空（白名单：choked）";
                return false;
            }
            if (cause.Length > 32)
            {
                reason = $"cause 长度 {cause.Length} 超过 32（{cause}）";
                return false;
            }
            if (!IsKnown(cause)) { reason = $"cause=\"{cause}\" 不在白名单（只接受 choked）"; return false; }
            normalized = cause;
            return true;
        }

        /// <summary>Map an accepted cause to the engine death cause argument, or null
        /// when there is no equivalent.</summary>
        public static string? EngineDeathCause(string cause)
        {
            // Every cause other than "choked" maps to null, including the engine spelling
            // "Choked".
            return cause == Choked ? ChokedEngineDeathCause : null;
        }

    }

    /// <summary>Closed reason vocabulary of the self-damage exchange.</summary>
    public static class PlayerSelfDamageReasons
    {
        public const string Accepted = "accepted";
        public const string WrongOwner = "wrong-owner";
        public const string UnknownPlayer = "unknown-player";
        public const string NotAlive = "not-alive";
        public const string Invalid = "invalid";
        public const string Cooldown = "cooldown";
        public const string ApplyFailed = "apply-failed";
        public const string Malformed = "malformed";

        /// <summary>The reason KEY of a reason string: the part before the first colon, so
        /// "apply-failed:<x>" compares as "apply-failed". Empty means accepted.</summary>
        public static string Key(string? reason)
        {
            // Null and empty both count as accepted, so a missing reason on the wire reads as
            // acceptance.
            if (string.IsNullOrEmpty(reason)) return Accepted;
            int colon = reason.IndexOf(':');
            // The colon must sit past index 0: ":x" stays ":x", while "apply-failed: engine"
            // becomes "apply-failed". A head of blanks such as " :x" trims to empty and maps back
            // to accepted.
            string head = (colon > 0 ? reason.Substring(0, colon) : reason).Trim();
            return head.Length == 0 ? Accepted : head;
        }

        /// <summary>True when the reason key is one of the known rejection reasons.</summary>
        public static bool IsKnownRejection(string? reason)
        {
            // Accepted and any unknown key both return false, so a false result does not by itself
            // mean the host accepted.
            switch (Key(reason))
            {
                case WrongOwner:
                case UnknownPlayer:
                case NotAlive:
                case Malformed:
                case Invalid:
                case Cooldown:
                case ApplyFailed:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Plain request payload with no checks of its own. Validation happens only in the codec, so a
    /// value built here may still fail TryEncode.
    /// </summary>
    public readonly struct PlayerSelfDamageRequestData
    {
        public PlayerSelfDamageRequestData(int clientId, int slot, long sequence, string cause, float amount)
        {
            ClientId = clientId;
            Slot = slot;
            Sequence = sequence;
            Cause = cause;
            Amount = amount;
        }

        public int ClientId { get; }
        public int Slot { get; }
        public long Sequence { get; }
        public string Cause { get; }
        public float Amount { get; }
        /// <summary>
        /// A fresh PlayerKey is built on each read from ClientId and Slot, which makes two requests
        /// from one player compare equal.
        /// </summary>
        public PlayerKey Key => new PlayerKey(ClientId, Slot);

        /// <summary>
        /// "0.####" keeps at most four decimals: an amount of 0.123456 prints as 0.1235 and 0.25
        /// prints as 0.25.
        /// </summary>
        public string Describe() =>
            $"self-damage-request{{key={ClientId}:{Slot} seq={Sequence} cause={Cause ?? string.Empty} amount={Amount.ToString("0.####")}}}";
    }

    /// <summary>
    /// On the decode path Reason holds only the reason key, never the detail after a colon, because
    /// TryDecodeResult passes Key(message.Reason).
    /// </summary>
    public readonly struct PlayerSelfDamageResultData
    {
        public PlayerSelfDamageResultData(
            int clientId, int slot, long sequence, bool accepted, string reason,
            string cause, float amount, float healthAfter)
        {
            ClientId = clientId;
            Slot = slot;
            Sequence = sequence;
            Accepted = accepted;
            Reason = reason;
            Cause = cause;
            Amount = amount;
            HealthAfter = healthAfter;
        }

        public int ClientId { get; }
        public int Slot { get; }
        public long Sequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        /// <summary>Engine cause name recomputed by the host.</summary>
        public string Cause { get; }
        /// <summary>Injure amount recomputed by the host. Zero on rejection.</summary>
        public float Amount { get; }
        /// <summary>Host-computed authority health after this injury. Zero on rejection.</summary>
        public float HealthAfter { get; }
        public PlayerKey Key => new PlayerKey(ClientId, Slot);

        public string Describe() =>
            $"self-damage-result{{key={ClientId}:{Slot} seq={Sequence} {(Accepted ? "accepted" : "rejected:" + Reason)} amount={Amount.ToString("0.####")} health={HealthAfter.ToString("0.###")}}}";
    }

    /// <summary>Pure value rules shared by the codec and the dispatchers.</summary>
    public static class PlayerSelfDamageRules
    {
        /// <summary>True for the amounts this protocol accepts: finite, above zero and at
        /// most 1.</summary>
        public static bool IsAcceptedAmount(float amount, out string? reason)
        {
            // Finiteness is checked first, so NaN and infinities get their own reason before the
            // range tests. Then 0.25 and 1.0 pass, while 0 and 1.0001 fail.
            reason = null;
            if (!PlayerVitalsSnapshot.IsFiniteValue(amount)) { reason = $"amount 不是有限数：{amount}"; return false; }
            // The negated form also rejects NaN, and it treats zero as invalid.
            if (!(amount > 0f)) { reason = $"amount = {amount} 非法（必须 > 0；引擎 Injure 对 0 是无操作）"; return false; }
            if (amount > 1f) { reason = $"amount = {amount} 超过上限 1"; return false; }
            return true;
        }
    }

    public static class PlayerSelfDamageCodec
    {
        /// <summary>
        /// Throwing wrapper over TryEncode: callers that can't handle a failure get an
        /// InvalidOperationException carrying the validation reason.
        /// </summary>
        public static PlayerSelfDamageRequest Encode(in PlayerSelfDamageRequestData data)
        {
            if (!TryEncode(in data, out PlayerSelfDamageRequest message, out string reason))
                throw new InvalidOperationException($"自我伤害请求编码失败：{reason}");
            return message;
        }

        public static byte[] EncodeBytes(in PlayerSelfDamageRequestData data)
        {
            // The serialized length is checked again here against the same 512-byte cap that
            // TryEncode applies with CalculateSize.
            byte[] bytes = Encode(in data).ToByteArray();
            if (bytes.Length > 512)
                throw new InvalidOperationException($"自我伤害请求 {bytes.Length} 字节超过上限 512");
            return bytes;
        }

        /// <summary>
        /// Receiving side of a request. Every field is checked in wire order, and the first failure
        /// sets reason and leaves data at default.
        /// </summary>
        public static bool TryDecode(
            PlayerSelfDamageRequest message,
            out PlayerSelfDamageRequestData data,
            out string? reason)
        {
            data = default;
            reason = null;
            if (message == null) { reason = "self-damage-request-null"; return false; }
            if (!CheckExt(message.Ext, out reason)) return false;
            // The id is compared with int.MaxValue before the cast, so a large unsigned id can't
            // turn negative in the int conversion below.
            if (message.ClientId > int.MaxValue) { reason = $"client_id={message.ClientId} 超出 int 范围"; return false; }
            int clientId = (int)message.ClientId;
            // Zero is rejected, so a request must carry a positive player client id.
            if (clientId <= 0) { reason = $"client_id={clientId} 非法（请求只能来自玩家端，> 0）"; return false; }
            if (message.Slot > 3) { reason = $"slot={message.Slot} 非法（0..3）"; return false; }
            // Keeping the sequence at or below long.MaxValue - 1 lets the (long) cast in the
            // constructor below always give a positive value.
            if (message.Sequence == 0UL || message.Sequence > (ulong)(long.MaxValue - 1))
            {
                reason = $"sequence={message.Sequence} 非法（1..{long.MaxValue - 1}）";
                return false;
            }
            // A message that leaves the cause unset decodes to an empty string and fails here with
            // the empty-cause reason.
            if (!PlayerSelfDamageCauses.TryNormalize(message.Cause, out string? cause, out string causeReason))
            {
                reason = causeReason;
                return false;
            }
            if (!PlayerSelfDamageRules.IsAcceptedAmount(message.Amount, out string? amountReason))
            {
                reason = amountReason;
                return false;
            }
            // Run after the field checks, so an oversized message is reported only when its fields
            // are otherwise valid.
            int size = message.CalculateSize();
            if (size > 512)
            {
                reason = $"请求 {size} 字节超过上限 512";
                return false;
            }
            // The null-forgiving operator rests on TryNormalize always setting cause when it
            // returns true.
            data = new PlayerSelfDamageRequestData(
                clientId, (int)message.Slot, (long)message.Sequence, cause!, message.Amount);
            return true;
        }

        /// <summary>
        /// Throwing wrapper over TryEncodeResult, mirroring Encode for requests.
        /// </summary>
        public static PlayerSelfDamageResult EncodeResult(in PlayerSelfDamageResultData data)
        {
            if (!TryEncodeResult(in data, out PlayerSelfDamageResult message, out string reason))
                throw new InvalidOperationException($"自我伤害结果编码失败：{reason}");
            return message;
        }

        /// <summary>
        /// Checks the serialized result against the 1024-byte cap that TryEncodeResult also
        /// enforces.
        /// </summary>
        public static byte[] EncodeResultBytes(in PlayerSelfDamageResultData data)
        {
            byte[] bytes = EncodeResult(in data).ToByteArray();
            if (bytes.Length > 1024)
                throw new InvalidOperationException($"自我伤害结果 {bytes.Length} 字节" +
                    "超过上限 1024");
            return bytes;
        }

        /// <summary>
        /// Validates a host result before it is built. Acceptance and the reason key must agree,
        /// and the amount and health must match the outcome.
        /// </summary>
        public static bool TryEncodeResult(
            in PlayerSelfDamageResultData data,
            out PlayerSelfDamageResult? message,
            out string? reason)
        {
            message = null;
            reason = null;
            if (data.ClientId <= 0) { reason = $"client_id={data.ClientId} 非法（必须 > 0）"; return false; }
            if (data.Slot < 0 || data.Slot > 3) { reason = $"slot={data.Slot} 非法（0..3）"; return false; }
            if (data.Sequence <= 0L || data.Sequence > long.MaxValue - 1)
            {
                reason = $"sequence={data.Sequence} 非法";
                return false;
            }
            // Only the key goes on the wire: a reason of "apply-failed:detail" is sent as
            // "apply-failed". For an accepted result the key is "accepted", so the wire reason is
            // that word, not an empty string.
            string key = PlayerSelfDamageReasons.Key(data.Reason);
            // An accepted result may carry only an empty or accepted reason; anything else would
            // read as a rejection on decode.
            if (data.Accepted && key != PlayerSelfDamageReasons.Accepted)
            {
                reason = $"接受的结果不能带原因码 {key}";
                return false;
            }
            if (!data.Accepted && key == PlayerSelfDamageReasons.Accepted)
            {
                reason = "拒绝的结果必须有原因码";
                return false;
            }
            if (key.Length > 64)
            {
                reason = $"reason 长度 {key.Length} 超过 64";
                return false;
            }
            // A null cause becomes empty, because a protobuf string field can't be assigned null.
            string cause = data.Cause ?? string.Empty;
            if (cause.Length > 32)
            {
                reason = $"cause 长度 {cause.Length} 超过 32";
                return false;
            }
            // Accepted results must report a real injury: amount in (0, 1] and health in [0, 1].
            // Rejected ones must leave both at exactly 0, and TryDecodeResult enforces the same
            // rule.
            if (data.Accepted)
            {
                if (!PlayerSelfDamageRules.IsAcceptedAmount(data.Amount, out string? amountReason))
                {
                    reason = "接受的结果带非法 amount：" + amountReason;
                    return false;
                }
                if (!PlayerVitalsSnapshot.IsFiniteValue(data.HealthAfter)
                    || data.HealthAfter < 0f || data.HealthAfter > 1f)
                {
                    reason = $"接受的结果带非法 health_after={data.HealthAfter}（0..1）";
                    return false;
                }
            }
            else
            {
                if (data.Amount != 0f)
                {
                    reason = $"拒绝的结果不能带 amount={data.Amount}";
                    return false;
                }
                if (data.HealthAfter != 0f)
                {
                    reason = $"拒绝的结果不能带 health_after={data.HealthAfter}";
                    return false;
                }
            }
            // The Kind enum mirrors the accepted flag, so a receiver decides the outcome from Kind
            // and cross-checks it against Reason.
            message = new PlayerSelfDamageResult
            {
                ClientId = (uint)data.ClientId,
                Slot = (uint)data.Slot,
                Sequence = (ulong)data.Sequence,
                Kind = data.Accepted ? PlayerSelfDamageResultKind.Accepted : PlayerSelfDamageResultKind.Rejected,
                Reason = key,
                Cause = cause,
                Amount = data.Amount,
                HealthAfter = data.HealthAfter
            };
            // The size check runs on the built message, and message is reset to null on failure so
            // callers never see an over-limit object.
            if (message.CalculateSize() > 1024)
            {
                reason = "结果超过 1024 字节";
                message = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Receiving side of a result, applying the same rules as TryEncodeResult so both ends
        /// agree on what is valid.
        /// </summary>
        public static bool TryDecodeResult(
            PlayerSelfDamageResult message,
            out PlayerSelfDamageResultData data,
            out string? reason)
        {
            data = default;
            reason = null;
            if (message == null) { reason = "self-damage-result-null"; return false; }
            if (!CheckExt(message.Ext, out reason)) return false;
            if (message.ClientId > int.MaxValue) { reason = $"client_id={message.ClientId} 超出 int 范围"; return false; }
            int clientId = (int)message.ClientId;
            if (clientId <= 0) { reason = $"client_id={clientId} 非法（结果只发给玩家端，> 0）"; return false; }
            if (message.Slot > 3) { reason = $"slot={message.Slot} 非法（0..3）"; return false; }
            if (message.Sequence == 0UL || message.Sequence > (ulong)(long.MaxValue - 1))
            {
                reason = $"sequence={message.Sequence} 非法（1..{long.MaxValue - 1}）";
                return false;
            }
            bool accepted;
            // Any Kind value other than Accepted or Rejected, including the protobuf default,
            // fails here.
            switch (message.Kind)
            {
                case PlayerSelfDamageResultKind.Accepted: accepted = true; break;
                case PlayerSelfDamageResultKind.Rejected: accepted = false; break;
                default:
                    reason = $"kind={message.Kind} 非法（必须是 ACCEPTED / REJECTED）";
                    return false;
            }
            // Detail after a colon is dropped here, and only the key reaches
            // PlayerSelfDamageResultData.Reason.
            string key = PlayerSelfDamageReasons.Key(message.Reason);
            if (accepted && key != PlayerSelfDamageReasons.Accepted)
            {
                reason = $"接受的结果却带 reason={message.Reason}";
                return false;
            }
            if (!accepted && key == PlayerSelfDamageReasons.Accepted)
            {
                reason = "拒绝的结果没有原因码（reason 为空 / accepted）";
                return false;
            }
            if (key.Length > 64)
            {
                reason = $"reason 长度 {key.Length} 超过 64";
                return false;
            }
            // Protobuf string properties read as empty when unset, so Length is used without a
            // null check.
            if (message.Cause.Length > 32)
            {
                reason = $"cause 长度 {message.Cause.Length} 超过 32";
                return false;
            }
            if (accepted)
            {
                if (!PlayerSelfDamageRules.IsAcceptedAmount(message.Amount, out string? amountReason))
                {
                    reason = "接受的结果带非法 amount：" + amountReason;
                    return false;
                }
                if (!PlayerVitalsSnapshot.IsFiniteValue(message.HealthAfter)
                    || message.HealthAfter < 0f || message.HealthAfter > 1f)
                {
                    reason = $"接受的结果带非法 health_after={message.HealthAfter}（0..1）";
                    return false;
                }
            }
            else if (message.Amount != 0f || message.HealthAfter != 0f)
            {
                reason = $"拒绝的结果带 amount={message.Amount} health_after={message.HealthAfter}（都必须是 0）";
                return false;
            }
            int size = message.CalculateSize();
            if (size > 1024)
            {
                reason = $"结果 {size} 字节超过上限 1024";
                return false;
            }
            data = new PlayerSelfDamageResultData(clientId, (int)message.Slot, (long)message.Sequence,
                accepted, key, message.Cause, message.Amount, message.HealthAfter);
            return true;
        }

        /// <summary>
        /// Both null and zero-length ext pass. Any extension bytes fail both request and result
        /// decoding.
        /// </summary>
        private static bool CheckExt(ByteString? ext, out string? reason)
        {
            reason = null;
            int length = ext?.Length ?? 0;
            if (length <= 0) return true;
            reason = $"ext={length} 字节（内置消息必须为空；第三方扩展走 custom）";
            return false;
        }

        /// <summary>
        /// Builds the request message only after every field passes; on any failure message stays
        /// null and reason names the first bad field.
        /// </summary>
        private static bool TryEncode(
            in PlayerSelfDamageRequestData data,
            out PlayerSelfDamageRequest? message,
            out string? reason)
        {
            message = null;
            reason = null;
            if (data.ClientId <= 0) { reason = $"client_id={data.ClientId} 非法（必须 > 0）"; return false; }
            if (data.Slot < 0 || data.Slot > 3) { reason = $"slot={data.Slot} 非法（0..3）"; return false; }
            if (data.Sequence <= 0L || data.Sequence > long.MaxValue - 1)
            {
                reason = $"sequence={data.Sequence} 非法";
                return false;
            }
            if (!PlayerSelfDamageCauses.TryNormalize(data.Cause, out string? cause, out string causeReason))
            {
                reason = causeReason;
                return false;
            }
            if (!PlayerSelfDamageRules.IsAcceptedAmount(data.Amount, out string? amountReason))
            {
                reason = amountReason;
                return false;
            }
            message = new PlayerSelfDamageRequest
            {
                ClientId = (uint)data.ClientId,
                Slot = (uint)data.Slot,
                Sequence = (ulong)data.Sequence,
                Cause = cause,
                Amount = data.Amount
            };
            if (message.CalculateSize() > 512)
            {
                reason = "请求超过 512 字节";
                message = null;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// One sampled self-damage press together with the local death flag and, when known,
    /// the authority health.
    /// </summary>
    public readonly struct PlayerSelfDamagePressState
    {
        /// <summary>
        /// Without authority health, OnSample always suppresses a new press with
        /// no-authority-health.
        /// </summary>
        public PlayerSelfDamagePressState(bool pressed, bool dead)
            : this(pressed, dead, false, 0f)
        {
        }

        public PlayerSelfDamagePressState(bool pressed, bool dead, bool hasAuthorityHealth, float authorityHealth)
        {
            Pressed = pressed;
            Dead = dead;
            HasAuthorityHealth = hasAuthorityHealth;
            AuthorityHealth = authorityHealth;
        }

        public bool Pressed { get; }
        public bool Dead { get; }
        public bool HasAuthorityHealth { get; }
        public float AuthorityHealth { get; }

        public override string ToString()
            => $"selfDamagePress{{pressed={Pressed} dead={Dead} authority={(HasAuthorityHealth ? AuthorityHealth.ToString("0.###") : "missing")}}}";
    }

    /// <summary>
    /// Keeps one entry per player so that one held button yields at most one SendRequest, and the
    /// entry resets only when a released sample arrives.
    /// </summary>
    public sealed class PlayerSelfDamagePressGate
    {
        private readonly System.Collections.Generic.Dictionary<PlayerKey, Entry> m_entries
            = new System.Collections.Generic.Dictionary<PlayerKey, Entry>();

        public int Count => m_entries.Count;
        public bool Contains(PlayerKey key) => m_entries.ContainsKey(key);
        /// <summary>
        /// The target list is cleared before copying, so it holds only current keys; a null target
        /// is ignored.
        /// </summary>
        public void CopyKeys(System.Collections.Generic.List<PlayerKey> target)
        {
            if (target == null) return;
            target.Clear();
            foreach (PlayerKey key in m_entries.Keys) target.Add(key);
        }
        public void Clear() => m_entries.Clear();

        /// <summary>
        /// Creates missing entries, so OnSample and Register add players as a side effect, while
        /// TryGetPress and Contains never do.
        /// </summary>
        private Entry Get(PlayerKey key)
        {
            if (!m_entries.TryGetValue(key, out Entry entry))
            {
                entry = new Entry();
                m_entries[key] = entry;
            }
            return entry;
        }

        public void Register(PlayerKey key) => Get(key);

        /// <summary>
        /// Expects samples in order for each player. A released sample ends the press, and the
        /// first pressed sample afterwards is the only one that may send.
        /// </summary>
        public PlayerSelfDamageGateAction OnSample(
            PlayerKey key,
            in PlayerSelfDamagePressState state,
            long sequence,
            out string? reason)
        {
            reason = null;
            Entry entry = Get(key);
            // A release clears both flags, which is what lets the next press send again.
            if (!state.Pressed)
            {
                entry.Pressed = false;
                entry.SentThisPress = false;
                return PlayerSelfDamageGateAction.None;
            }
            if (entry.Pressed)
            {
                reason = "same-press";
                return PlayerSelfDamageGateAction.SuppressedSamePress;
            }
            // The press is marked before the later checks, so a press suppressed for missing
            // health, death or a bad sequence is not retried until the button is released.
            entry.Pressed = true;
            if (entry.SentThisPress)
            {
                reason = "already-sent";
                return PlayerSelfDamageGateAction.SuppressedAlreadySent;
            }
            // Authority health is checked before the death flag, so a dead player with no
            // authority health reports no-authority-health.
            if (!state.HasAuthorityHealth)
            {
                reason = "no-authority-health";
                return PlayerSelfDamageGateAction.SuppressedNoAuthority;
            }
            if (state.Dead)
            {
                reason = "not-alive";
                return PlayerSelfDamageGateAction.SuppressedDead;
            }
            // Same 1..long.MaxValue-1 range as the codec, so a sequence that passes here also
            // passes TryEncode's sequence check.
            if (sequence <= 0L || sequence > long.MaxValue - 1)
            {
                reason = "invalid-sequence";
                return PlayerSelfDamageGateAction.SuppressedInvalidSequence;
            }
            // LastSequence changes only on a send, so after a suppressed press it still holds the
            // previous request's sequence.
            entry.SentThisPress = true;
            entry.LastSequence = sequence;
            return PlayerSelfDamageGateAction.SendRequest;
        }

        /// <summary>
        /// Returns false and zeroed outputs for an unknown key without creating an entry.
        /// </summary>
        public bool TryGetPress(PlayerKey key, out bool pressed, out bool sentThisPress, out long sequence)
        {
            pressed = false;
            sentThisPress = false;
            sequence = 0L;
            if (!m_entries.TryGetValue(key, out Entry entry)) return false;
            pressed = entry.Pressed;
            sentThisPress = entry.SentThisPress;
            sequence = entry.LastSequence;
            return true;
        }

        private sealed class Entry
        {
            public bool Pressed;
            public bool SentThisPress;
            public long LastSequence;
        }
    }

    /// <summary>
    /// Closed reason vocabulary of the sleep exchange.
    /// </summary>
    public static class PlayerSleepReasons
    {
        public const string Accepted = "accepted";
        public const string NotSleeping = "not-sleeping";
        public const string ForcedSleep = "forced-sleep";
        public const string TooEarly = "too-early";
        public const string WrongOwner = "wrong-owner";
        public const string UnknownPlayer = "unknown-player";
        public const string Cooldown = "cooldown";
        public const string WakeFailed = "wake-failed";
        public const string Malformed = "malformed";
        public const string AlreadySleeping = "already-sleeping";
        public const string Dead = "dead";
        public const string CanSleep = "can-sleep";
        public const string SleepFailed = "sleep-failed";

        /// <summary>The reason KEY of a reason string: the part before the first colon, so
        /// a result and the banner compare as themselves. Empty means accepted.</summary>
        public static string Key(string? reason)
        {
            // Same key rule as PlayerSelfDamageReasons.Key: "too-early: 30" compares as
            // "too-early", and null or blank means accepted.
            if (string.IsNullOrEmpty(reason)) return Accepted;
            int colon = reason.IndexOf(':');
            string head = (colon > 0 ? reason.Substring(0, colon) : reason).Trim();
            return head.Length == 0 ? Accepted : head;
        }

        /// <summary>True when the reason key is one of the known rejection reasons;
        /// accepted is not a rejection.</summary>
        public static bool IsKnownRejection(string? reason)
        {
            // Twelve keys count as rejections. Accepted and any key not listed return false.
            switch (Key(reason))
            {
                case NotSleeping:
                case ForcedSleep:
                case SleepFailed:
                case TooEarly:
                case Malformed:
                case CanSleep:
                case WrongOwner:
                case WakeFailed:
                case UnknownPlayer:
                case Cooldown:
                case AlreadySleeping:
                case Dead:
                    return true;
                default:
                    return false;
            }
        }
    }
}
