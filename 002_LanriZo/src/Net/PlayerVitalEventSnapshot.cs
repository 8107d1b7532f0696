/*
 * Holds one instantaneous death or respawn signal for a player as an immutable value with a
 * revision number. TryValidate checks, in order, the key, a nonzero revision, the kind, a finite
 * position, the cause length, and that a respawn has a position. It returns the first failure
 * message. WithKey re-targets the event to another player, and ToString gives a log line.
 */
using Engine;
using LanriZo.Players;

namespace LanriZo.Net
{
    /// <summary>
    /// 玩家生存瞬时事件（死亡 / 复活）的领域值：单帧信号，不携带当前生命值。
    ///
    /// <para>
    /// 事件携带死因文案；复活事件还必须携带落点世界坐标。
    /// </para>
    /// </summary>
    public readonly struct PlayerVitalEventSnapshot
    {
        /// <summary>
        /// Null is replaced by an empty string in the constructor. The getter coalesces again for
        /// default-constructed structs.
        /// </summary>
        private readonly string m_causeOfDeath;

        public PlayerVitalEventSnapshot(
            PlayerKey key,
            uint revision,
            PlayerVitalEventKind kind,
            string causeOfDeath,
            bool hasPosition,
            Vector3 position)
        {
            Key = key;
            Revision = revision;
            Kind = kind;
            // Normalising null here means the length check in TryValidate cannot throw.
            m_causeOfDeath = causeOfDeath ?? string.Empty;
            HasPosition = hasPosition;
            Position = position;
        }

        public PlayerKey Key { get; }

        /// <summary>事件序号；0 保留，真实事件从 1 起。</summary>
        public uint Revision { get; }

        /// <summary>事件种类（死亡 / 复活）。</summary>
        public PlayerVitalEventKind Kind { get; }

        /// <summary>死因文案。</summary>
        public string CauseOfDeath => m_causeOfDeath ?? string.Empty;

        /// <summary>事件是否携带坐标；复活事件必须携带。</summary>
        public bool HasPosition { get; }

        /// <summary>事件发生坐标；复活事件为落点世界坐标。</summary>
        public Vector3 Position { get; }

        public bool IsDeath => Kind == PlayerVitalEventKind.Death;

        public bool IsRespawn => Kind == PlayerVitalEventKind.Respawn;

        /// <summary>坐标有限（不校验落点是否合法）。</summary>
        public bool IsFinite =>
            PlayerVitalsSnapshot.IsFiniteValue(Position.X)
            && PlayerVitalsSnapshot.IsFiniteValue(Position.Y)
            && PlayerVitalsSnapshot.IsFiniteValue(Position.Z);

        /// <summary>结构校验：键合法 + revision > 0 + 已知种类 + 坐标有限 + 文案与坐标规模上限。</summary>
        public bool TryValidate(out string reason)
        {
            reason = null;

            if (!Key.IsValid)
            {
                reason = "玩家键 " + Key + " 非法";
                return false;
            }

            if (Revision == 0)
            {
                reason = "玩家键 " + Key + " 的事件 revision = 0（必须 > 0）";
                return false;
            }

            // Unlike the effect policy's range test, this accepts exactly the two named kinds by
            // explicit comparison.
            if (Kind != PlayerVitalEventKind.Death && Kind != PlayerVitalEventKind.Respawn)
            {
                reason = "玩家键 " + Key + " 的事件种类非法：" + (int)Kind;
                return false;
            }

            // The position must be finite even when HasPosition is false, so an unset zero vector
            // passes but a NaN placeholder does not.
            if (!IsFinite)
            {
                reason = "玩家键 " + Key + " 的事件坐标含 NaN/Inf";
                return false;
            }

            // The cause length is checked for both kinds, so a respawn may also carry cause text
            // within the limit.
            if (CauseOfDeath.Length > PlayerVitalsLimits.MaxCauseLength)
            {
                reason = "玩家键 " + Key + " 的死因长度 " + CauseOfDeath.Length
                    + " 超过上限 " + PlayerVitalsLimits.MaxCauseLength;
                return false;
            }

            // Only respawns require a position. A death event with HasPosition false passes.
            if (Kind == PlayerVitalEventKind.Respawn && !HasPosition)
            {
                reason = "玩家键 " + Key + " 的复活事件缺少落点坐标";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every field except the key carries over. CauseOfDeath is already coalesced, so the new
        /// value never holds null.
        /// </summary>
        public PlayerVitalEventSnapshot WithKey(PlayerKey key) =>
            new PlayerVitalEventSnapshot(key, Revision, Kind, CauseOfDeath, HasPosition, Position);

        public override string ToString()
        {
            // The position is appended only when HasPosition is set, e.g. "<key> rev=3 Respawn @
            // <position>".
            return Key + " rev=" + Revision + " " + Kind
                + (HasPosition ? " @ " + Position : "");
        }
    }
}
