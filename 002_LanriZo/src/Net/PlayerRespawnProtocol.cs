// ---------------------------------------------------------------------------
//  PlayerRespawnProtocol —— 复活协议纯逻辑层
//
//  * 复活被拒绝时的原因短码；
//  * 死亡 / 复活的提示文案与复活模式判定；
//  * 死亡 / 复活修订的窗口与过期判定；
//  * 复活请求 / 结果的数据结构与 protobuf 编解码（含校验）；
//  * 死亡期间的本地输入采样与复活等待状态。
//  不碰网络与 UI 对象。
// ---------------------------------------------------------------------------

using System;
using Engine;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Respawn;
using Google.Protobuf;

namespace LanriZo.Net
{
    // =======================================================================
    //  复活结果原因签名（客户端按 Key 分支处理）
    // =======================================================================
    /// <summary>复活没被批准时主机返回的原因签名（「冷却中」「玩家未死亡」等）。</summary>
    public static class PlayerRespawnReasons
    {
        public const string Accepted = "accepted";
        /// <summary>主机上这名玩家并未死亡。</summary>
        public const string NotDead = "not-dead";
        /// <summary>请求方不是这名玩家的所有者。</summary>
        public const string WrongOwner = "wrong-owner";
        /// <summary>当前不允许复活。</summary>
        public const string RespawnForbidden = "respawn-forbidden";
        /// <summary>同一名玩家的复活还在冷却中。</summary>
        public const string Cooldown = "cooldown";
        /// <summary>主机不认识这名玩家。</summary>
        public const string UnknownPlayer = "unknown-player";
        /// <summary>主机执行复活失败。</summary>
        public const string RespawnFailed = "respawn-failed";
        /// <summary>请求本身非法。</summary>
        public const string Malformed = "malformed";
        /// <summary>请求里带了客户端方向信息。</summary>
        public const string ClientDirection = "client-direction";

        /// <summary>
        /// Reduces a reason to its short code: the text before the first colon, trimmed. For
        /// example, "cooldown: 800ms" gives "cooldown". A colon at index 0 is not treated as a
        /// separator, so ":x" is only trimmed. A null or empty reason, or a head that is blank
        /// after trimming, maps to Accepted.
        /// </summary>
        public static string Key(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return Accepted;
            int colon = reason.IndexOf(':');
            string head = (colon > 0 ? reason.Substring(0, colon) : reason).Trim();
            return head.Length == 0 ? Accepted : head;
        }

        /// <summary>
        /// True only for the seven rejection codes listed below. Accepted, ClientDirection and any
        /// unrecognised code return false. Because the switch runs on Key, text after a colon does
        /// not affect the result.
        /// </summary>
        public static bool IsKnownRejection(string reason)
        {
            switch (Key(reason))
            {
                case NotDead:
                case Cooldown:
                case WrongOwner:
                case RespawnForbidden:
                case UnknownPlayer:
                case RespawnFailed:
                case Malformed:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// UI、节奏与复活模式策略。
    /// </summary>
    public static class PlayerRespawnRules
    {
        /// <summary>
        /// The Ms constants are in milliseconds, while the message timings below are in seconds.
        /// </summary>
        public const int TapGuardMs = 1500;
        public const int HostGuardMs = 1500;
        public const int RequestTimeoutMs = 5000;
        public const int RetryAfterRejectMs = 2000;
        public const int SamePressWindowMs = 50;

        // 死亡 / 复活提示的显示时长与延迟。
        public const float MessageDurationSeconds = 30f;
        public const float MessageDelaySeconds = 1.5f;
        /// <summary>死亡大字文案。</summary>
        public const string DeathLargeText = "YOU HAVE DIED";
        /// <summary>复活时的说明文案。</summary>
        public const string RespawnSmallText = "Your items will remain for a short time at the place of death.";

        /// <summary>
        /// A null name becomes empty and the level is floored. For example, name "P1" at level 3.7
        /// gives "Respawning P1 (Level 3)", and a null name gives "Respawning  (Level 3)" with two
        /// spaces.
        /// </summary>
        public static string BuildRespawnLargeText(string name, float level)
            => "Respawning " + (string.IsNullOrEmpty(name) ? string.Empty : name)
                + " (Level " + MathUtils.Floor(level) + ")";

        /// <summary>按玩家自己的世界模式判定可用的复活语义。</summary>
        public static PlayerRespawnMode Evaluate(bool cruel, bool adventure, bool adventureRespawnAllowed)
        {
            // Order decides the result: cruel wins even when adventure is also set. An adventure
            // world that allows respawn falls through to TapToRespawn, the same result as an
            // ordinary world.
            if (cruel) return PlayerRespawnMode.Cruel;
            if (adventure && !adventureRespawnAllowed) return PlayerRespawnMode.AdventureRestart;
            return PlayerRespawnMode.TapToRespawn;
        }

        /// <summary>只有点击复活模式才会真正发复活请求。</summary>
        public static bool AllowsRequest(PlayerRespawnMode mode) => mode == PlayerRespawnMode.TapToRespawn;

        /// <summary>
        /// The text starts with the cause, or "Unknown" when the cause is null or empty, then a
        /// blank line and a hint chosen by mode. The Cruel hint quotes gameModeName, falling back
        /// to "Cruel" when it is empty. Any enum value without a case gets the unavailable text.
        /// </summary>
        public static string BuildDeathSmallText(string cause, PlayerRespawnMode mode, string gameModeName)
        {
            string displayCause = string.IsNullOrEmpty(cause) ? "Unknown" : cause;
            string first = "Cause of death: " + displayCause;
            switch (mode)
            {
                case PlayerRespawnMode.Cruel:
                    return first + "\n\nCannot respawn in \"" + (string.IsNullOrEmpty(gameModeName) ? "Cruel" : gameModeName) + "\" game mode";
                case PlayerRespawnMode.AdventureRestart:
                    return first + "\n\nTap to restart adventure";
                case PlayerRespawnMode.TapToRespawn:
                    return first + "\n\nTap to respawn";
                default:
                    return first + "\n\nRespawn unavailable (world mode unavailable)";
            }
        }

        /// <summary>
        /// Gives fixed lowercase tags for logs; a value without a case gives "unknown".
        /// </summary>
        public static string Describe(PlayerRespawnMode mode)
        {
            switch (mode)
            {
                case PlayerRespawnMode.TapToRespawn: return "tap-to-respawn";
                case PlayerRespawnMode.Cruel: return "cruel";
                case PlayerRespawnMode.AdventureRestart: return "adventure-restart";
                default: return "unknown";
            }
        }
    }

    /// <summary>
    /// 主机已发布的死亡状态在本地的窗口。
    /// 记录死亡修订与复活修订，用于判定过期状态、复活后的新死亡以及何时关闭窗口。
    /// </summary>
    public sealed class PlayerRespawnWindow
    {
        /// <summary>
        /// Only Open sets Active; Close and Reset clear it. The Note methods change revisions
        /// without touching Active.
        /// </summary>
        public bool Active { get; private set; }
        public uint DeathRevision { get; private set; }
        public uint RespawnRevision { get; private set; }

        /// <summary>过期判定水位：死亡修订与复活修订中较大者。</summary>
        public uint Epoch => PlayerRespawnEpoch.ForRespawn(DeathRevision, RespawnRevision);

        /// <summary>关闭窗口的修订判据：修订必须超过它才允许关闭。</summary>
        public uint CloseRevision => PlayerRespawnEpoch.ForRespawn(DeathRevision, RespawnRevision);

        /// <summary>
        /// Both revisions are overwritten outright rather than advanced, so reopening with smaller
        /// numbers lowers Epoch.
        /// </summary>
        public void Open(uint deathRevision, uint respawnRevision)
        {
            Active = true;
            DeathRevision = deathRevision;
            RespawnRevision = respawnRevision;
        }

        /// <summary>
        /// Only ever raises the stored value. For example, noting 5 after 7 leaves 7, and noting 0
        /// changes nothing.
        /// </summary>
        public void NoteDeathRevision(uint revision)
        {
            DeathRevision = PlayerRespawnEpoch.Advance(DeathRevision, revision);
        }

        /// <summary>记录复活修订；修订实际推进时返回 true。</summary>
        public bool NoteRespawnRevision(uint revision)
        {
            // Zero means no respawn revision and is reported as no advance.
            if (revision == 0) return false;
            uint previous = RespawnRevision;
            RespawnRevision = PlayerRespawnEpoch.Advance(RespawnRevision, revision);
            // True only when the new revision is strictly larger. For example, with 4 stored,
            // revision 6 returns true, while 4 or 3 returns false.
            return RespawnRevision != previous;
        }

        /// <summary>
        /// While the window is active, every dead state is suppressed whatever its revision;
        /// IsDeathAfterRespawn picks out the newer ones.
        /// </summary>
        public bool ShouldSuppressDead => Active;

        /// <summary>已有复活修订、且这一颗 dead 的修订超过关闭判据（复活之后的新死亡）。</summary>
        public bool IsDeathAfterRespawn(uint revision) => Active && RespawnRevision != 0 && revision > CloseRevision;

        /// <summary>这一颗 alive 修订超过关闭判据、且生命不为非正值 → 可以关。</summary>
        public bool CanCloseOnAlive(uint revision, float health) => Active && !(health <= 0f) && revision > CloseRevision;

        /// <summary>revision 不晚于当前水位——旧状态直接丢。</summary>
        public bool IsStale(uint revision) => PlayerRespawnEpoch.IsStaleDead(Epoch, revision);

        /// <summary>
        /// Close keeps both revisions, so IsStale still filters old states after closing. Reset
        /// zeroes them as well, and IsStaleDead reports nothing as stale while the epoch is 0.
        /// </summary>
        public void Close() => Active = false;

        public void Reset()
        {
            Active = false;
            DeathRevision = 0;
            RespawnRevision = 0;
        }

        /// <summary>
        /// Epoch and closeBelow come from the same ForRespawn call, so the two fields always print
        /// the same number.
        /// </summary>
        public string Describe()
            => "respawn-window{active=" + Active + " death=" + DeathRevision + " respawn=" + RespawnRevision + " epoch=" + Epoch + " closeBelow=" + CloseRevision + "}";
    }

    /// <summary>
    /// 死亡 / 复活修订的单调水位计算。
    /// </summary>
    public static class PlayerRespawnEpoch
    {
        /// <summary>
        /// A zero on either side never counts as stale. Otherwise a revision at or below the epoch
        /// is stale: with epoch 9, revision 9 is stale and revision 10 is fresh.
        /// </summary>
        public static bool IsStaleDead(uint epoch, uint revision) => epoch != 0 && revision != 0 && revision <= epoch;

        /// <summary>
        /// Plain unsigned maximum with no wrap handling. A counter that wraps from 4294967295 back
        /// to 0 is never taken as an advance.
        /// </summary>
        public static uint Advance(uint current, uint candidate) => candidate > current ? candidate : current;

        /// <summary>取死亡修订与复活修订中较大者作为水位。</summary>
        public static uint ForRespawn(uint deathRevision, uint respawnRevision)
        {
            // For example, death revision 12 and respawn revision 15 give a watermark of 15.
            return Advance(deathRevision, respawnRevision);
        }
    }

    /// <summary>一次复活的回放材料：死亡修订、复活修订、可选落点与水位。</summary>
    public readonly struct PlayerRespawnReplayRequest
    {
        public PlayerRespawnReplayRequest(uint deathRevision, uint respawnRevision, bool hasPosition, Vector3 position, uint epoch = 0)
        {
            DeathRevision = deathRevision;
            RespawnRevision = respawnRevision;
            HasPosition = hasPosition;
            Position = position;
            // An epoch of 0 means derive it from the revisions: death 3 and respawn 5 give 5. A
            // nonzero epoch is stored as given, even when it is below both revisions.
            Epoch = epoch != 0 ? epoch : PlayerRespawnEpoch.ForRespawn(deathRevision, respawnRevision);
        }

        public uint DeathRevision { get; }
        public uint RespawnRevision { get; }
        public bool HasPosition { get; }
        public Vector3 Position { get; }
        public uint Epoch { get; }

        /// <summary>
        /// Checks each coordinate with PlayerVitalsSnapshot.IsFiniteValue and ignores HasPosition,
        /// so it can be true when no position was supplied.
        /// </summary>
        public bool HasFinitePosition => PlayerVitalsSnapshot.IsFiniteValue(Position.X)
            && PlayerVitalsSnapshot.IsFiniteValue(Position.Y)
            && PlayerVitalsSnapshot.IsFiniteValue(Position.Z);

        public string Describe()
            => "respawn-replay{death=" + DeathRevision + " respawn=" + RespawnRevision + (HasPosition ? " @" + Position : " no-position") + "}";
    }

    // =======================================================================
    //  复活请求 / 复活结果
    // =======================================================================
    /// <summary>客户端发给主机的复活请求。只带 revision + sequencing + 客户端死亡时间，不带方向。</summary>
    public readonly struct PlayerRespawnRequestData
    {
        /// <summary>
        /// Stores the values without any checks; range rules are enforced only by
        /// PlayerRespawnCodec when encoding or decoding.
        /// </summary>
        public PlayerRespawnRequestData(int clientId, int slot, uint deathRevision, long requestSequence, double clientDeathTime)
        {
            ClientId = clientId;
            Slot = slot;
            DeathRevision = deathRevision;
            RequestSequence = requestSequence;
            ClientDeathTime = clientDeathTime;
        }

        public int ClientId { get; }
        public int Slot { get; }
        public uint DeathRevision { get; }
        public long RequestSequence { get; }
        public double ClientDeathTime { get; }

        /// <summary>
        /// Builds a new PlayerKey from ClientId and Slot on every access.
        /// </summary>
        public PlayerKey Key => new PlayerKey(ClientId, Slot);

        public string Describe()
            => "respawn-request{key=" + ClientId + ":" + Slot + " rev=" + DeathRevision + " seq=" + RequestSequence + "}";
    }

    /// <summary>主机返回的复活结果。接受时带落点，拒绝时不带。</summary>
    public readonly struct PlayerRespawnResultData
    {
        /// <summary>
        /// The only normalisation is that a null reason becomes an empty string. Consistency
        /// between Accepted, Reason and HasPosition is checked by the codec, not here.
        /// </summary>
        public PlayerRespawnResultData(int clientId, int slot, long requestSequence, bool accepted, string reason, bool hasPosition, Vector3 position)
        {
            ClientId = clientId;
            Slot = slot;
            RequestSequence = requestSequence;
            Accepted = accepted;
            Reason = reason ?? string.Empty;
            HasPosition = hasPosition;
            Position = position;
        }

        public int ClientId { get; }
        public int Slot { get; }
        public long RequestSequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        public bool HasPosition { get; }
        public Vector3 Position { get; }

        public PlayerKey Key => new PlayerKey(ClientId, Slot);
    }

    // =======================================================================
    //  编解码（protobuf 强类型）
    // =======================================================================
    /// <summary>
    /// 复活请求 / 结果的 protobuf 编解码，编码与解码两侧都做完整校验。
    /// </summary>
    public static class PlayerRespawnCodec
    {
        // -------------------------------------------------- 复活请求

        /// <summary>编码复活请求 protobuf（构造失败抛 <see cref="InvalidOperationException"/>）。</summary>
        public static PlayerRespawnRequest EncodeRequest(in PlayerRespawnRequestData data)
        {
            // Turns a TryEncode failure into an exception whose message ends with the failure
            // reason.
            if (!TryEncode(in data, out var message, out var reason))
                throw new InvalidOperationException("复活请求编码失败：" + reason);
            return message;
        }

        /// <summary>编码复活请求并校验 protobuf 大小。</summary>
        public static byte[] EncodeRequestBytes(in PlayerRespawnRequestData data)
        {
            // TryEncode has already rejected messages over 512 bytes by CalculateSize; this check
            // repeats the limit on the serialized bytes.
            byte[] bytes = EncodeRequest(in data).ToByteArray();
            if (bytes.Length > 512) throw new InvalidOperationException("复活请求 " + bytes.Length + " 字节超过上限 " + 512);
            return bytes;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets reason. On any failure, data
        /// stays default.
        /// </summary>
        public static bool TryDecodeRequest(PlayerRespawnRequest message, out PlayerRespawnRequestData data, out string reason)
        {
            data = default;
            reason = null;
            if (message == null) { reason = "respawn-request-null"; return false; }
            // A non-empty ext is rejected before any field is looked at.
            if (!CheckExt(message.Ext, out reason)) return false;
            // The wire client id is unsigned, so values above int.MaxValue are refused before the
            // cast to int.
            if (message.ClientId > int.MaxValue) { reason = "client_id=" + message.ClientId + " 超出 int 范围"; return false; }
            int fromClient = (int)message.ClientId;
            // Requests need a client id above 0, whereas results accept 0.
            if (fromClient <= 0) { reason = "client_id=" + fromClient + " 非法（请求只能来自玩家端，> 0）"; return false; }
            // Slot must be 0 to 3. Once this passes, the later cast to int cannot overflow.
            if (message.Slot > 3u) { reason = "slot=" + message.Slot + " 非法（0.." + 3 + "）"; return false; }
            // The sequence must lie between 1 and 9223372036854775806, which is long.MaxValue
            // minus 1; encoding applies the same bounds.
            if (message.RequestSequence <= 0 || message.RequestSequence > 9223372036854775806L) { reason = "request_sequence=" + message.RequestSequence + " 非法（1.." + 9223372036854775806L + "）"; return false; }
            // NaN and infinities are refused. DeathRevision is not range-checked, so 0 passes.
            if (!IsFinite(message.ClientDeathTime)) { reason = "client_death_time 不是有限数：" + message.ClientDeathTime; return false; }
            // Repeats the 512-byte limit on the parsed message.
            int size = message.CalculateSize();
            if (size > 512) { reason = "请求 " + size + " 字节超过上限 " + 512; return false; }
            data = new PlayerRespawnRequestData(fromClient, (int)message.Slot, message.DeathRevision, message.RequestSequence, message.ClientDeathTime);
            return true;
        }

        // -------------------------------------------------- 复活结果

        /// <summary>编码复活结果 protobuf（构造失败抛 <see cref="InvalidOperationException"/>）。</summary>
        public static PlayerRespawnResult EncodeResult(in PlayerRespawnResultData data)
        {
            if (!TryEncode(in data, out var message, out var reason))
                throw new InvalidOperationException("复活结果编码失败：" + reason);
            return message;
        }

        /// <summary>编码复活结果并校验 protobuf 大小。</summary>
        public static byte[] EncodeResultBytes(in PlayerRespawnResultData data)
        {
            // Same double size check as for requests: once in TryEncode and once on the serialized
            // bytes.
            byte[] bytes = EncodeResult(in data).ToByteArray();
            if (bytes.Length > 512) throw new InvalidOperationException("复活结果 " + bytes.Length + " 字节超过上限 " + 512);
            return bytes;
        }

        /// <summary>
        /// Same fail-fast order as TryDecodeRequest, with extra rules linking kind, reason and
        /// position.
        /// </summary>
        public static bool TryDecodeResult(PlayerRespawnResult message, out PlayerRespawnResultData data, out string reason)
        {
            data = default;
            reason = null;
            if (message == null) { reason = "respawn-result-null"; return false; }
            if (!CheckExt(message.Ext, out reason)) return false;
            if (message.ClientId > int.MaxValue) { reason = "client_id=" + message.ClientId + " 超出 int 范围"; return false; }
            int forClient = (int)message.ClientId;
            // Unlike requests, client id 0 is valid for a result.
            if (forClient < 0) { reason = "client_id=" + forClient + " 非法（>= 0）"; return false; }
            if (message.Slot > 3u) { reason = "slot=" + message.Slot + " 非法（0.." + 3 + "）"; return false; }
            if (message.RequestSequence <= 0 || message.RequestSequence > 9223372036854775806L) { reason = "request_sequence=" + message.RequestSequence + " 非法"; return false; }
            bool accepted;
            // Kind must be Accepted or Rejected; the default value 0 is refused, not read as
            // either.
            if (message.Kind == PlayerRespawnResultKind.Accepted) accepted = true;
            else if (message.Kind == PlayerRespawnResultKind.Rejected) accepted = false;
            else { reason = "result kind 未指定（0）→ 无法判断接受 / 拒绝"; return false; }
            var rawReason = message.Reason ?? string.Empty;
            // Length is counted in UTF-16 characters and must be 1 to 64 for both kinds.
            if (rawReason.Length == 0 || rawReason.Length > 64) { reason = "reason 长度非法（1.." + 64 + "）：" + rawReason.Length; return false; }
            if (accepted)
            {
                // An accepted result needs the reason to be exactly "accepted" and a position. Key
                // is not applied, so "accepted:x" fails.
                if (rawReason != PlayerRespawnReasons.Accepted || !message.HasPosition) { reason = accepted ? "已接受的 result 必须带 reason=accepted 和落点（当前 reason=" + rawReason + " has_position=" + message.HasPosition + "）" : string.Empty; return false; }
            }
            // A rejected result must not carry a position.
            if (!accepted && message.HasPosition) { reason = "被拒绝的 result 不得带落点"; return false; }
            Vector3 position = Vector3.Zero;
            if (message.HasPosition)
            {
                // The has_position flag and the position submessage are separate fields, so a true
                // flag with a missing submessage is refused.
                if (message.Position == null) { reason = "has_position=true 但 position 缺失"; return false; }
                position = new Vector3(message.Position.X, message.Position.Y, message.Position.Z);
                // Every axis must be finite and within ±1e7; for example, X = 2e7 is refused.
                if (!IsFinite(position) || MathUtils.Abs(position.X) > 1e7f || MathUtils.Abs(position.Y) > 1e7f || MathUtils.Abs(position.Z) > 1e7f)
                    { reason = "复活落点不是有限值 / 超出坐标上限：" + position; return false; }
            }
            // Final 512-byte check against the computed size of the whole message.
            int size = message.CalculateSize();
            if (size > 512) { reason = "结果 " + size + " 字节超过上限 " + 512; return false; }
            // The reason is stored exactly as received, with no trimming and no Key reduction.
            data = new PlayerRespawnResultData(forClient, (int)message.Slot, message.RequestSequence, accepted, rawReason, message.HasPosition, position);
            return true;
        }

        // -------------------------------------------------- internals

        private static bool TryEncode(in PlayerRespawnRequestData data, out PlayerRespawnRequest message, out string reason)
        {
            // Both outputs start as null, so every failing path returns a null message.
            message = null;
            reason = null;
            // Mirrors TryDecodeRequest: client id above 0, slot 0 to 3, and the same sequence
            // bounds.
            if (data.ClientId <= 0) { reason = "client_id=" + data.ClientId + " 非法（> 0）"; return false; }
            if (data.Slot < 0 || data.Slot > 3) { reason = "slot=" + data.Slot + " 非法"; return false; }
            if (data.RequestSequence <= 0 || data.RequestSequence > 9223372036854775806L) { reason = "request_sequence=" + data.RequestSequence + " 非法"; return false; }
            if (!IsFinite(data.ClientDeathTime)) { reason = "client_death_time 不是有限数：" + data.ClientDeathTime; return false; }
            // DeathRevision is copied without any check.
            message = new PlayerRespawnRequest
            {
                ClientId = (uint)data.ClientId,
                Slot = (uint)data.Slot,
                DeathRevision = data.DeathRevision,
                RequestSequence = data.RequestSequence,
                ClientDeathTime = data.ClientDeathTime,
            };
            // The message is nulled on overflow so a caller never receives an oversized message.
            if (message.CalculateSize() > 512)
            {
                reason = "请求超过 " + 512 + " 字节";
                message = null;
                return false;
            }
            return true;
        }

        private static bool TryEncode(in PlayerRespawnResultData data, out PlayerRespawnResult message, out string reason)
        {
            message = null;
            reason = null;
            // Mirrors TryDecodeResult: client id 0 is allowed for results.
            if (data.ClientId < 0) { reason = "client_id=" + data.ClientId + " 非法（>= 0）"; return false; }
            if (data.Slot < 0 || data.Slot > 3) { reason = "slot=" + data.Slot + " 非法"; return false; }
            if (data.RequestSequence <= 0 || data.RequestSequence > 9223372036854775806L) { reason = "request_sequence=" + data.RequestSequence + " 非法"; return false; }
            string rawReason = data.Reason ?? string.Empty;
            if (rawReason.Length == 0 || rawReason.Length > 64) { reason = "reason 长度非法（1.." + 64 + "）"; return false; }
            // Together, these four checks make accepted, reason == "accepted" and HasPosition all
            // true or all false.
            if (data.Accepted && rawReason != PlayerRespawnReasons.Accepted) { reason = "接受的 result 的 reason 必须是 accepted（当前 " + rawReason + "）"; return false; }
            if (!data.Accepted && rawReason == PlayerRespawnReasons.Accepted) { reason = "拒绝的 result 不能写 reason=accepted"; return false; }
            if (!data.Accepted && data.HasPosition) { reason = "拒绝的 result 不得带落点"; return false; }
            if (data.Accepted && !data.HasPosition) { reason = "接受的 result 必须带落点"; return false; }
            // The message is built before the position is checked so the position can be attached
            // to it. On failure it is set back to null.
            message = new PlayerRespawnResult
            {
                ClientId = (uint)data.ClientId,
                Slot = (uint)data.Slot,
                RequestSequence = data.RequestSequence,
                Kind = data.Accepted ? PlayerRespawnResultKind.Accepted : PlayerRespawnResultKind.Rejected,
                Reason = rawReason,
                HasPosition = data.HasPosition,
            };
            if (data.HasPosition)
            {
                if (!IsFinite(data.Position)) { reason = "复活落点不是有限值：" + data.Position; message = null; return false; }
                // The position uses the VitalsVec3 message type from the vitals protocol.
                message.Position = new Protocol.Vitals.VitalsVec3 { X = data.Position.X, Y = data.Position.Y, Z = data.Position.Z };
            }
            if (message.CalculateSize() > 512)
            {
                reason = "结果超过 " + 512 + " 字节";
                message = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null or zero-length ext passes. Any bytes fail, and the reason reports their count.
        /// </summary>
        private static bool CheckExt(ByteString ext, out string reason)
        {
            reason = null;
            int length = ext?.Length ?? 0;
            if (length <= 0) return true;
            reason = "ext=" + length + " 字节（内置消息必须为空；第三方扩展走 custom）";
            return false;
        }

        /// <summary>
        /// Rejects NaN and both infinities; any other double, however large, passes.
        /// </summary>
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Applies the same NaN and infinity test to each of the three float axes.
        /// </summary>
        private static bool IsFinite(Vector3 value) => !float.IsNaN(value.X) && !float.IsInfinity(value.X)
            && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y)
            && !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);
    }

    // =======================================================================
    //  客户端：死亡期间的本地输入采样
    // =======================================================================
    /// <summary>
    /// 一帧的**本地输入原材料**：只装「这一帧用户 / 控制器有没有按过什么」，
    /// 不带任何判定结论。
    /// </summary>
    public readonly struct PlayerDeathInputSample
    {
        /// <summary>
        /// All seven parameters are bools in a fixed order, so arguments must follow it exactly.
        /// </summary>
        public PlayerDeathInputSample(bool any, bool tap, bool click, bool specialClick, bool ok,
            bool lastKeyPresent, bool lastKeyDownOnce)
        {
            Any = any;
            Tap = tap;
            Click = click;
            SpecialClick = specialClick;
            Ok = ok;
            LastKeyPresent = lastKeyPresent;
            LastKeyDownOnce = lastKeyDownOnce;
        }

        /// <summary>有没有任何输入处于按住态。</summary>
        public bool Any { get; }
        public bool Tap { get; }
        public bool Click { get; }
        public bool SpecialClick { get; }
        public bool Ok { get; }
        /// <summary>
        /// LastKeyDownOnce counts toward IsFreshPress only when LastKeyPresent is also true.
        /// </summary>
        public bool LastKeyPresent { get; }
        public bool LastKeyDownOnce { get; }

        /// <summary>这一帧是不是一次「新鲜」的按下（只要这一帧按下了任何基础 / 追加键）。</summary>
        public bool IsFreshPress => Tap || Click || SpecialClick || Ok || (LastKeyPresent && LastKeyDownOnce);

        /// <summary>没有任何新鲜按下、只有按住态残留。</summary>
        public bool IsLevelOnly => Any && !IsFreshPress;
    }

    // =======================================================================
    //  客户端：一个死亡编号下的复活等待状态
    // =======================================================================
    /// <summary>
    /// 一个确认死亡编号下的复活等待状态快照：死亡信息、请求是否已发出及其结果。
    /// </summary>
    public readonly struct PlayerRespawnPending
    {
        /// <summary>
        /// The struct is readonly, so changing any field means building a new instance with all ten
        /// values.
        /// </summary>
        public PlayerRespawnPending(PlayerKey key, uint deathRevision, long deathAtMs, PlayerRespawnMode mode,
            bool requestSent, long requestAtMs, long requestSequence, bool resolved, bool timedOut, string resultReason)
        {
            Key = key;
            DeathRevision = deathRevision;
            DeathAtMs = deathAtMs;
            Mode = mode;
            RequestSent = requestSent;
            RequestAtMs = requestAtMs;
            RequestSequence = requestSequence;
            Resolved = resolved;
            TimedOut = timedOut;
            ResultReason = resultReason;
        }

        public PlayerKey Key { get; }
        public uint DeathRevision { get; }
        public long DeathAtMs { get; }
        public PlayerRespawnMode Mode { get; }
        public bool RequestSent { get; }
        public long RequestAtMs { get; }
        public long RequestSequence { get; }
        /// <summary>拿到了主机对这条请求的结果（可以是拒绝）。</summary>
        public bool Resolved { get; }
        /// <summary>没等到结果就超时了。</summary>
        public bool TimedOut { get; }
        /// <summary>
        /// Stored as given and may be null, unlike PlayerRespawnResultData.Reason, which is
        /// normalised to empty.
        /// </summary>
        public string ResultReason { get; }
    }
}
