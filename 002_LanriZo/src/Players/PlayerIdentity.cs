/*
 * Derives the strings that identify a player: the local account identity and display name on the
 * client, record keys that prefer the identity and fall back to the display name, and shortened
 * forms for logs. RecordKey and Describe share the "user:" prefix and "#slot" suffix, so Describe
 * can split a key built by RecordKey and shorten only the identity part.
 */
using System;
using System.Linq;
using Game;

namespace LanriZo.Players
{
    /// <summary>
    /// 玩家身份：
    /// - 本地身份取 UserManager.ActiveUser.UniqueId；
    /// - 有身份时记录键为 "user:" + 身份，否则退化为 "name:" + 显示名。
    /// </summary>
    public static class PlayerIdentity
    {
        /// <summary>身份记录键前缀。</summary>
        public const string UserKeyPrefix = "user:";

        /// <summary>显示名记录键前缀。</summary>
        public const string NameKeyPrefix = "name:";

        const int LogIdentityLength = 8;

        // ------- 身份来源（客户端） -------

        /// <summary>本地玩家身份；没有则为空字符串。</summary>
        public static string LocalIdentity() =>
            ( Game.UserManager.ActiveUser?.UniqueId ?? string.Empty ).Trim();

        /// <summary>本地玩家显示名。永远非空。</summary>
        public static string LocalName()
        {
            // Tries the first player's name in the current project's players subsystem, then the
            // active user's display name, then "Player"; names are returned trimmed.
            var playersData = Game.GameManager.Project?
                .FindSubsystem<Game.SubsystemPlayers>( false )?.PlayersData?.FirstOrDefault();
            if( !string.IsNullOrWhiteSpace( playersData?.Name ) ) return playersData.Name.Trim();

            var activeUser = Game.UserManager.ActiveUser?.DisplayName;
            if( !string.IsNullOrWhiteSpace( activeUser ) ) return activeUser.Trim();

            return "Player";
        }

        // ------- 索引（服务端核心） -------

        /// <summary>生成玩家记录键（名额 0）。</summary>
        public static string RecordKey( string identity, string fallbackName ) =>
            RecordKey( identity, fallbackName, 0 );

        /// <summary>
        /// 生成玩家记录键：身份（或显示名） + slot（玩家名额）。
        /// slot = 0 → 不附加后缀；
        /// slot ≥ 1 → 键 + "#Slot"，避免同一账号多个角色互相覆盖。
        /// </summary>
        public static string RecordKey( string identity, string fallbackName, int slot )
        {
            // A whitespace-only identity counts as missing. " abc " with slot 2 → "user:abc#2"; no
            // identity with name "Bob" → "name:Bob".
            var id = !string.IsNullOrWhiteSpace( identity )
                ? UserKeyPrefix + identity.Trim()
                : NameKeyPrefix + ( fallbackName ?? string.Empty ).Trim();
            // Slot 0 or a negative slot adds no suffix.
            return slot > 0 ? id + "#" + slot : id;
        }

        // ------- 匹配校验（服务端把关） -------

        /// <summary>判断名称是否与本地活动用户的显示名相同。</summary>
        public static bool IsEngineDefaultName( string name )
        {
            // Both names must be non-blank; they are compared after trimming, ordinally and
            // case-sensitively.
            var active = Game.UserManager.ActiveUser?.DisplayName;
            return !string.IsNullOrWhiteSpace( name ) && !string.IsNullOrWhiteSpace( active ) &&
                   string.Equals( name.Trim(), active.Trim(), StringComparison.Ordinal );
        }

        /// <summary>判断记录键是否身份记录键。</summary>
        public static bool IsUserKey( string recordKey ) =>
            recordKey?.StartsWith( UserKeyPrefix, StringComparison.Ordinal ) == true;

        // ------- 日志脱敏 -------

        /// <summary>日志脱敏：身份只保留前几位。</summary>
        public static string Shorten( string identity )
        {
            // For example, "abcdefghijk" → "abcdefgh...".
            if( string.IsNullOrWhiteSpace( identity ) ) return "(empty)";
            var clean = identity.Trim();
            return clean.Length > LogIdentityLength
                ? clean.Substring( 0, LogIdentityLength ) + "..."
                : clean;
        }

        /// <summary>日志展示用：身份记录键脱敏，名称记录键原样。</summary>
        public static string Describe( string recordKey )
        {
            // "user:abcdefghijk#2" → "user:abcdefgh...#2". A '#' at position 0, or one followed by
            // non-numeric text, stays part of the shortened identity.
            if( string.IsNullOrEmpty( recordKey ) ) return "(none)";
            if( !IsUserKey( recordKey ) ) return recordKey;

            var raw = recordKey.Substring( UserKeyPrefix.Length );
            int slot = 0;
            int hash = raw.LastIndexOf( '#' );
            if( hash > 0 && int.TryParse( raw.Substring( hash + 1 ), out var parsed ) )
            {
                slot = parsed;
                raw = raw.Substring( 0, hash );
            }
            return UserKeyPrefix + Shorten( raw ) + ( slot > 0 ? "#" + slot : string.Empty );
        }
    }
}
