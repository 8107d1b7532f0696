/*
 * Defines the saved per-identity player state and the text helpers around it. PlayerRecordHash
 * folds the record's identity, appearance, inventory and a few progress flags into a 64-bit FNV-1a
 * value, writing each field as text through the codec's format helpers. PlayerRecordCodec holds
 * the defaults used by the record's field initialisers, plus format/parse pairs that turn floats,
 * int lists, enums and skin hashes into text and back, falling back to defaults on bad input.
 * RecordHashRef pairs a record key with such a hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine;
using Game;

namespace LanriZo.Players
{
    /// <summary>
    /// 玩家记录：身份 -> 最近一次保存的角色状态。
    ///
    /// 记录键（RecordKey）由身份与玩家名额（Slot）组成：
    ///   - Slot = 0  → RecordKey 不附加后缀
    ///   - Slot ≥ 1  → RecordKey = 身份键 + "#Slot"
    /// </summary>
    public class NetworkPlayerRecord
    {
        public string Name;
        public PlayerClass PlayerClass;
        /// <summary>
        /// Both skin arrays default to empty rather than null, and an empty SkinSha256 formats to
        /// an empty string.
        /// </summary>
        public byte[] SkinSha256 = Array.Empty<byte>();
        public byte[] SkinAsset = Array.Empty<byte>();
        public string SkinName;
        public Vector3 Position;
        public Vector3 SpawnPosition;
        public float Wetness;
        public float FluDuration;
        public float FluOnset;
        public float SicknessDuration;
        public Vector2 LookAngles;
        public float FireDuration;
        public bool IsCreativeFlying;
        public bool IsCrouching;
        public bool InventoryWasCreative;
        public int ActiveSlotIndex;
        public int CreativeCategoryIndex;
        public int CreativePageIndex;
        /// <summary>
        /// SlotValues and SlotCounts are parallel arrays indexed by inventory slot; the hash and
        /// the legacy check read only up to the shorter of the two lengths.
        /// </summary>
        public int[] SlotValues;
        public int[] SlotCounts;
        public int[] HandcraftSlotValues;
        public int[] HandcraftSlotCounts;
        /// <summary>
        /// One int array per clothing slot; a null Clothes is hashed exactly like the four empty
        /// slots from CreateEmptyClothes.
        /// </summary>
        public int[][] Clothes;

        // 角色状态
        public float Level = PlayerRecordCodec.DefaultLevel;           // 等级
        public float Health = PlayerRecordCodec.DefaultHealth;          // 生命值
        public float Air = PlayerRecordCodec.DefaultAir;              // 氧气
        public float Food = PlayerRecordCodec.DefaultFood;             // 饱腹
        public float Stamina = PlayerRecordCodec.DefaultStamina;         // 体力
        public float Sleep = PlayerRecordCodec.DefaultSleep;           // 睡眠
        public float Temperature = PlayerRecordCodec.DefaultTemperature;     // 体温
        public float TargetTemperature = PlayerRecordCodec.DefaultTemperature; // 目标体温
        public PlayerStatsSnapshot Stats;                 // 引擎统计

        /// <summary>名称是否已确认。</summary>
        public bool NameConfirmed = true;

        /// <summary>玩家的成就账本。</summary>
        public AchievementLedger Achievements;

        public int RejectedAchievements;
        public ulong RecordHash;

        /// <summary>满腹度。</summary>
        public Dictionary<int, float> Satiation = new Dictionary<int, float>();

        /// <summary>身体朝向。</summary>
        public Quaternion BodyRotation = Quaternion.Identity;

        /// <summary>是否已至少发放过一次基础物品。</summary>
        public bool HasReceivedInitialItems = true;
    }

    /// <summary>记录键与对应的记录哈希。</summary>
    public readonly struct RecordHashRef
    {
        /// <summary>
        /// A null key is stored as an empty string, but default(RecordHashRef) still leaves
        /// RecordKey null.
        /// </summary>
        public RecordHashRef( string recordKey, ulong hash )
        {
            RecordKey = recordKey ?? string.Empty;
            Hash = hash;
        }

        public readonly string RecordKey;
        public readonly ulong Hash;
    }

    /// <summary>
    /// 网络玩家记录的稳定哈希（64 位 FNV-1a）。算法是稳定契约，禁止随意改动。
    /// </summary>
    public static class PlayerRecordHash
    {
        /// <summary>
        /// Version is the first field fed into every hash, so changing this string changes the hash
        /// of every record.
        /// </summary>
        public const string Version = "rec1";
        /// <summary>
        /// Standard 64-bit FNV offset basis and prime.
        /// </summary>
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Returns 0 only for a null record, because a non-null result of 0 is mapped to 1 at the
        /// end, so 0 can mean "no hash". Position, vitals, stats, achievements and satiation are
        /// not fed, so changing only those leaves the hash unchanged.
        /// </summary>
        public static ulong Compute( NetworkPlayerRecord record )
        {
            if( record == null )
            {
                return 0UL;
            }

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            ulong hash = FnvOffset;
            Feed( ref hash, Version );
            Feed( ref hash, record.Name );
            Feed( ref hash, record.NameConfirmed ? "1" : "0" );
            // The class is fed as its numeric enum value, so renaming a member keeps the hash but
            // renumbering changes it.
            Feed( ref hash, ((int) record.PlayerClass).ToString( culture ) );
            Feed( ref hash, record.SkinName );
            // Only a valid 32-byte hash contributes hex text; a missing or malformed one feeds an
            // empty field, the same as having no skin hash.
            Feed( ref hash, PlayerRecordCodec.FormatSkinHash( record.SkinSha256 ) );
            // Only the asset's byte length is fed, not its bytes, so two equal-sized assets hash
            // alike unless SkinSha256 differs.
            Feed( ref hash, (record.SkinAsset?.Length ?? 0).ToString( culture ) );

            int[][] clothes = record.Clothes ?? PlayerRecordCodec.CreateEmptyClothes();
            // The slot count goes in before the slots, so { [1], [] } and { [1] } differ; each
            // slot is fed as semicolon-joined ints.
            Feed( ref hash, clothes.Length.ToString( culture ) );
            for( int index = 0; index < clothes.Length; index++ )
            {
                Feed( ref hash, PlayerRecordCodec.FormatIntArray( clothes[index] ) );
            }

            // Extra entries in the longer array are ignored: 10 values with 8 counts hashes 8
            // slots.
            int slotCount = Math.Min(
                record.SlotValues?.Length ?? 0,
                record.SlotCounts?.Length ?? 0 );
            Feed( ref hash, slotCount.ToString( culture ) );
            for( int index = 0; index < slotCount; index++ )
            {
                Feed( ref hash, record.SlotValues[index].ToString( culture ) );
                Feed( ref hash, record.SlotCounts[index].ToString( culture ) );
            }

            int handcraftCount = Math.Min(
                record.HandcraftSlotValues?.Length ?? 0,
                record.HandcraftSlotCounts?.Length ?? 0 );
            // Only persisted handcraft items are fed, tagged with "h"+index so their position
            // counts; empty slots and the array length never enter the hash.
            for( int index = 0; index < handcraftCount; index++ )
            {
                if( PlayerRecordCodec.ShouldPersistItem( record.HandcraftSlotValues[index], record.HandcraftSlotCounts[index] ) )
                {
                    Feed( ref hash, "h" + index.ToString( culture ) );
                    Feed( ref hash, record.HandcraftSlotValues[index].ToString( culture ) );
                    Feed( ref hash, record.HandcraftSlotCounts[index].ToString( culture ) );
                }
            }

            Feed( ref hash, record.ActiveSlotIndex.ToString( culture ) );
            Feed( ref hash, PlayerRecordCodec.FormatFloat( record.Level ) );
            Feed( ref hash, record.HasReceivedInitialItems ? "1" : "0" );
            Feed( ref hash, record.InventoryWasCreative ? "1" : "0" );
            Feed( ref hash, record.CreativeCategoryIndex.ToString( culture ) );
            Feed( ref hash, record.CreativePageIndex.ToString( culture ) );

            // Keeps 0 reserved for a null record and for Parse failures.
            return hash != 0UL ? hash : 1UL;
        }

        /// <summary>
        /// Always 16 lowercase hex digits, e.g. 255 → "00000000000000ff".
        /// </summary>
        public static string Format( ulong hash )
        {
            return hash.ToString( "x16", System.Globalization.CultureInfo.InvariantCulture );
        }

        /// <summary>
        /// Accepts Format's output with surrounding whitespace. Blank text, non-hex text, a "0x"
        /// prefix or more than 16 digits all yield 0, which Compute never returns for a record.
        /// </summary>
        public static ulong Parse( string value )
        {
            if( string.IsNullOrWhiteSpace( value ) )
            {
                return 0UL;
            }

            return ulong.TryParse( value.Trim(), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed )
                ? parsed : 0UL;
        }

        /// <summary>
        /// FNV-1a step: XOR each UTF-8 byte, then multiply. Separator byte 31 ends every field, so
        /// null and "" both add only the separator, and boundaries matter: "ab","c" hashes
        /// differently from "a","bc".
        /// </summary>
        static void Feed( ref ulong hash, string text )
        {
            if( !string.IsNullOrEmpty( text ) )
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes( text );
                for( int index = 0; index < bytes.Length; index++ )
                {
                    hash ^= bytes[index];
                    hash *= FnvPrime;
                }
            }

            // 字段分隔符
            hash ^= 31UL;
            hash *= FnvPrime;
        }
    }

    /// <summary>
    /// Shared text rules for record fields; each Parse* helper returns a fallback instead of
    /// throwing on bad input.
    /// </summary>
    internal static class PlayerRecordCodec
    {
        public const float DefaultLevel = 1f;
        public const float DefaultHealth = 1f;
        public const float DefaultAir = 1f;
        public const float DefaultFood = 0.9f;
        public const float DefaultStamina = 1f;
        public const float DefaultSleep = 0.9f;
        public const float DefaultTemperature = 12f;

        /// <summary>
        /// The size comes from PlayerAppearance.ClothingSlotCount but there are four literal
        /// entries, so the two must stay equal or this array creation will not compile.
        /// </summary>
        public static int[][] CreateEmptyClothes()
        {
            return new int[PlayerAppearance.ClothingSlotCount][]
            {
                Array.Empty<int>(),
                Array.Empty<int>(),
                Array.Empty<int>(),
                Array.Empty<int>()
            };
        }

        /// <summary>
        /// The "R" round-trip format lets ParseFloat restore exactly the same float.
        /// </summary>
        public static string FormatFloat( float value )
        {
            return value.ToString( "R", System.Globalization.CultureInfo.InvariantCulture );
        }

        /// <summary>
        /// The fallback covers null, empty and malformed text: ParseFloat("abc", 1f) returns 1.
        /// </summary>
        public static float ParseFloat( string value, float fallback = 0f )
        {
            return float.TryParse( value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed )
                ? parsed : fallback;
        }

        /// <summary>
        /// Parsing is case-insensitive. Enum.TryParse also accepts numeric text, and anything
        /// unparsable becomes PlayerClass.Male.
        /// </summary>
        public static PlayerClass ParsePlayerClass( string value )
        {
            return System.Enum.TryParse( value, true, out PlayerClass playerClass )
                ? playerClass : PlayerClass.Male;
        }

        /// <summary>
        /// Only bool.TryParse forms such as "true" or "False" parse; "1" returns the fallback.
        /// </summary>
        public static bool ParseBool( string value, bool fallback )
        {
            return bool.TryParse( value, out var parsed ) ? parsed : fallback;
        }

        /// <summary>
        /// Null and empty both give "", which ParseIntArray turns back into an empty array;
        /// [3,-1,7] → "3;-1;7".
        /// </summary>
        public static string FormatIntArray( int[] values )
        {
            return values == null || values.Length == 0
                ? string.Empty
                : string.Join( ";", values );
        }

        /// <summary>
        /// Empty entries are dropped and bad numbers become 0: "1;;x;3" → [1,0,3].
        /// </summary>
        public static int[] ParseIntArray( string values )
        {
            return string.IsNullOrWhiteSpace( values )
                ? Array.Empty<int>()
                : values
                    .Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries )
                    .Select( value => int.TryParse( value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var parsed ) ? parsed : 0 )
                    .ToArray();
        }

        /// <summary>
        /// Needs a nonzero value and a positive count: value 5 with count 0, or value 0 with count
        /// 3, is skipped.
        /// </summary>
        public static bool ShouldPersistItem( int value, int count )
        {
            return value != 0 && count > 0;
        }

        /// <summary>
        /// Returns a separate copy, so later changes to the source array do not reach the result;
        /// null or empty gives an empty array.
        /// </summary>
        public static byte[] CloneSkinHash( byte[] bytes )
        {
            return bytes == null || bytes.Length == 0 ? Array.Empty<byte>() : (byte[]) bytes.Clone();
        }

        /// <summary>
        /// Valid means exactly 32 bytes with at least one nonzero byte.
        /// </summary>
        public static bool IsSkinHashValid( byte[] hash )
        {
            return hash != null &&
                hash.Length == 32 &&
                hash.Any( value => value != 0 );
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, or "" when the hash is invalid.
        /// </summary>
        public static string FormatSkinHash( byte[] hash )
        {
            return IsSkinHashValid( hash )
                ? Convert.ToHexString( hash ).ToLowerInvariant()
                : string.Empty;
        }

        /// <summary>
        /// Inverse of FormatSkinHash and case-insensitive. The text must be exactly 64 characters
        /// after trimming; Convert.FromHexString throws on non-hex characters, and that exception
        /// is caught and turned into an empty array.
        /// </summary>
        public static byte[] ParseSkinHash( string value )
        {
            if( string.IsNullOrWhiteSpace( value ) )
            {
                return Array.Empty<byte>();
            }

            string text = value.Trim();
            if( text.Length != 64 )
            {
                return Array.Empty<byte>();
            }

            try
            {
                byte[] hash = Convert.FromHexString( text );
                return IsSkinHashValid( hash ) ? hash : Array.Empty<byte>();
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Returns true for a record not marked creative whose inventory has more than 64 slots, or
        /// at least 8 slots with counts of 9999 or more. For example, 70 slots → true; 40 slots
        /// with eight counts of 9999 → true at the eighth; InventoryWasCreative set → always false.
        /// </summary>
        public static bool LooksLikeLegacyCreativeInventory( NetworkPlayerRecord record )
        {
            if( record == null )
            {
                return false;
            }

            if( record.InventoryWasCreative )
            {
                return false;
            }

            int count = Math.Min(
                record.SlotValues?.Length ?? 0,
                record.SlotCounts?.Length ?? 0 );
            if( count > 64 )
            {
                return true;
            }

            int stackedCount = 0;
            for( int index = 0; index < count; index++ )
            {
                // The pre-increment runs only when the count test passes, so stackedCount counts
                // only qualifying slots.
                if( record.SlotCounts[index] >= 9999 &&
                    ++stackedCount >= 8 )
                {
                    return true;
                }
            }

            return false;
        }
    }
}
