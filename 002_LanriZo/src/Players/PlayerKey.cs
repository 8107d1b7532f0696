/*
 * Identifies one local player seat by client number and slot, with value equality so it can key
 * dictionaries and sets. The constructor accepts any values; TryCreate and IsValid apply the range
 * rules. IdentityKey builds an "identity#slot" string that, unlike PlayerIdentity.RecordKey,
 * always carries the slot and has no prefix.
 */
namespace LanriZo.Players
{
    /// <summary>
    /// 玩家键：客户端编号 × 玩家名额（Slot）。
    ///
    /// 约束：
    /// - 玩家名额固定 4 个（0 .. SlotCount-1）；
    /// - 客户端编号 0 表示本机。
    /// </summary>
    public readonly struct PlayerKey : System.IEquatable<PlayerKey>
    {
        /// <summary>本机键（客户端 0，名额 0）。</summary>
        public static readonly PlayerKey Host = new PlayerKey( clientId: 0, slot: 0 );

        /// <summary>玩家名额固定数量。</summary>
        public const int SlotCount = 4;

        /// <summary>最大合法槽位索引 = SlotCount - 1。</summary>
        public const int MaxSlot = SlotCount - 1;

        public PlayerKey( int clientId, int slot )
        {
            ClientId = clientId;
            Slot = slot;
        }

        /// <summary>客户端编号，0 = 主机。</summary>
        public int ClientId { get; }

        /// <summary>玩家名额号，0 .. SlotCount-1。</summary>
        public int Slot { get; }

        /// <summary>客户端编号与名额号均在合法范围内。</summary>
        public bool IsValid => ClientId >= 0 && Slot >= 0 && Slot <= MaxSlot;

        /// <summary>本机（客户端编号为 0）。</summary>
        public bool IsHost => ClientId == 0;

        /// <summary>构造键时统一校验，越界返回 false，不抛异常。</summary>
        public static bool TryCreate( int clientId, int slot, out PlayerKey key, out string error )
        {
            // The key is assigned before the checks, so out key holds the raw input even when
            // false is returned.
            key = new PlayerKey( clientId, slot );
            error = null;

            if( clientId < 0 )
            {
                error = $"clientId={clientId} 非法（必须 >= 0；主机 = 0）";
                return false;
            }
            if( slot < 0 || slot > MaxSlot )
            {
                error = $"槽位 {slot} 非法（合法范围 0..{MaxSlot}）";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 「身份#Slot」形式的记录键。
        /// </summary>
        /// <param name="identity">身份；空白时返回 client:&lt;ClientId&gt;#Slot。</param>
        public string IdentityKey( string identity )
        {
            // Blank identity with ClientId 3 and slot 0 → "client:3#0"; slot 0 still gets its
            // suffix.
            return ( string.IsNullOrWhiteSpace( identity ) ? "client:" + ClientId : identity.Trim() ) + "#" + Slot;
        }

        public override string ToString() => $"{ClientId}:{Slot}";

        public bool Equals( PlayerKey other ) => ClientId == other.ClientId && Slot == other.Slot;

        public override bool Equals( object obj ) => obj is PlayerKey k && Equals( k );

        /// <summary>
        /// For example, (1,2) → 397 ^ 2 = 399.
        /// </summary>
        public override int GetHashCode() => ( ClientId * 397 ) ^ Slot;

        public static bool operator ==( PlayerKey left, PlayerKey right ) => left.Equals( right );

        public static bool operator !=( PlayerKey left, PlayerKey right ) => !left.Equals( right );
    }
}
