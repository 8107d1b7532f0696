/*
 * Describes a character's look and the name-plus-look snapshot built on it. Clone methods make
 * deep copies of the clothing arrays and the skin hash bytes, so a stored snapshot shares no
 * writable arrays with its source. Signature flattens the same fields into a string that compares
 * equal whenever the contents do. PlayerPlacement carries raw coordinates, and
 * HelloProfileDecision gathers the profile, placement and pose results of the HELLO step.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Players
{
    /// <summary>
    /// 角色外观。自定义皮肤只以 SHA-256 标识。
    /// </summary>
    public sealed class PlayerAppearance
    {
        public const int ClothingSlotCount = 4;

        public PlayerSex Sex;
        public string SkinName = string.Empty;
        public byte[] SkinSha256 = System.Array.Empty<byte>();
        public int[][] Clothes = CreateEmptyClothes();

        public static int[][] CreateEmptyClothes()
        {
            return new[] { Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>() };
        }

        /// <summary>
        /// Always returns four slots. At most the first four source entries are copied, null
        /// entries become empty, and a shorter source leaves the remaining slots empty; a 6-slot
        /// input loses slots 4 and 5.
        /// </summary>
        public static int[][] CloneClothes( int[][] clothes )
        {
            var result = CreateEmptyClothes();
            if( clothes == null )
            {
                return result;
            }

            for( int index = 0; index < Math.Min( 4, clothes.Length ); index++ )
            {
                result[index] = clothes[index] != null ? (int[]) clothes[index].Clone() : Array.Empty<int>();
            }
            return result;
        }

        /// <summary>
        /// A null SkinName or SkinSha256 is normalised to empty in the copy.
        /// </summary>
        public PlayerAppearance Clone()
        {
            return new PlayerAppearance
            {
                Sex = Sex,
                SkinName = SkinName ?? string.Empty,
                SkinSha256 = SkinSha256 != null ? (byte[]) SkinSha256.Clone() : Array.Empty<byte>(),
                Clothes = CloneClothes( Clothes )
            };
        }

        /// <summary>生成稳定外观签名。</summary>
        public string Signature
        {
            // Fields are joined by '|' and clothing items by ','; null Clothes reads as four empty
            // slots. For example, Sex 0, SkinName "A", slot 0 = [3,5] and no hash gives
            // "0|A|3,5|||". The hex part is uppercase, unlike FormatSkinHash, and is appended only
            // for a non-empty hash.
            get
            {
                var parts = new List<string>( 6 );
                parts.Add( ((byte) Sex).ToString() );
                parts.Add( SkinName ?? string.Empty );
                for( int slot = 0; slot < 4; slot++ )
                {
                    int[] clothes = Clothes != null && slot < Clothes.Length ? Clothes[slot] : null;
                    parts.Add( clothes == null ? string.Empty : string.Join( ",", clothes ) );
                }
                if( SkinSha256 != null && SkinSha256.Length > 0 )
                {
                    parts.Add( Convert.ToHexString( SkinSha256 ) );
                }
                return string.Join( "|", parts );
            }
        }

        public bool HasSkinName => !string.IsNullOrWhiteSpace( SkinName );

        public bool HasCustomSkin => SkinAssetPolicy.IsCustomSkinName( SkinName );

        /// <summary>
        /// 自定义皮肤只有带有效哈希时才可用。
        /// </summary>
        public bool HasUsableSkin =>
            HasSkinName && (!HasCustomSkin || SkinAssetPolicy.IsValidHash( SkinSha256 ));
    }

    /// <summary>玩家名称与外观的快照。</summary>
    public sealed class PlayerProfileSnapshot
    {
        public string Name = string.Empty;
        public PlayerAppearance Appearance = new PlayerAppearance();

        /// <summary>
        /// A null name becomes "" and a null appearance becomes a default one, so the copy has no
        /// null members.
        /// </summary>
        public PlayerProfileSnapshot Clone()
        {
            return new PlayerProfileSnapshot
            {
                Name = Name ?? string.Empty,
                Appearance = (Appearance ?? new PlayerAppearance()).Clone()
            };
        }

        public string Signature
        {
            get
            {
                // The newline keeps the name apart from the appearance part, which uses '|'
                // internally.
                return (Name ?? string.Empty) + "\n" + (Appearance?.Signature ?? string.Empty);
            }
        }

        public bool HasName => !string.IsNullOrWhiteSpace( Name );

        public bool HasUsableAppearance => Appearance != null && Appearance.HasUsableSkin;
    }


    /// <summary>玩家放置点原始数值,不引用 Engine 类型。</summary>
    public readonly struct PlayerPlacement
    {
        public readonly float X, Y, Z;

        public PlayerPlacement( float x, float y, float z )
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>三个分量都是有限数。</summary>
        public bool IsFinite =>
            !float.IsNaN( X ) && !float.IsInfinity( X ) &&
            !float.IsNaN( Y ) && !float.IsInfinity( Y ) &&
            !float.IsNaN( Z ) && !float.IsInfinity( Z );

        /// <summary>
        /// Invariant culture with up to two decimals: (1.234, 5, -0.5) → "(1.23,5,-0.5)".
        /// </summary>
        public override string ToString() =>
            "(" + X.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ) +
            "," + Y.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ) +
            "," + Z.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ) + ")";
    }

    /// <summary>
    /// HELLO 阶段对玩家资料的决定。
    /// </summary>
    public sealed class HelloProfileDecision
    {
        public bool ProfileRequired;
        public bool HasCharacter;
        public PlayerProfileSnapshot Profile;
        public bool AssignedSkinAssetPresent;

        // 位置：保存位置（Position）与生成点（SpawnPosition）。
        public bool HasPlacement;
        public PlayerPlacement Position;
        public PlayerPlacement SpawnPosition;
        public bool IsFlying;
        public bool IsCrouching;
        public string Reason;
        public string RecordKey = string.Empty;
        public string Name = string.Empty;
    }
}
