// ---------------------------------------------------------------------------
//  ProfileSyncAdapter —— 玩家资料同步的纯逻辑适配层
//
//  * 对比两份玩家资料（名字 / 皮肤 / 衣服）是否发生变化；
//  * 把玩家资料编码成资料同步消息，或从资料同步消息解码并校验。
//  不持有任何引擎 / 网络 / UI 对象。
// ---------------------------------------------------------------------------

using System;
using Google.Protobuf;
using LanriZo.Players;
using LanriZo.Protocol;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;

namespace LanriZo.Net
{
    /// <summary>
    /// 资料变更的逐字段差异判断：分别给出名字、皮肤、衣服是否变化。
    /// </summary>
    public static class ProfileSyncDiff
    {
        /// <summary>
        /// 把皮肤展示成一个**可比较的身份键**：由性别、皮肤名和 SHA-256 指纹拼成。
        /// 两个玩家皮肤键一致 ⇒ 皮肤相同。
        /// </summary>
        public static string SkinKey(PlayerProfileSnapshot profile)
        {
            // A null profile or appearance gives an empty key, so two profiles without appearance
            // compare as the same skin.
            var appearance = profile?.Appearance;
            if (appearance == null) return string.Empty;
            // 用"性别 + 名字 + 指纹"三段拼接，以 | 分隔。
            return $"{(byte)appearance.Sex}|{(appearance.SkinName ?? string.Empty).Trim()}|{SkinAssetPolicy.HashHex(appearance.SkinSha256)}";
        }

        /// <summary>
        /// 对比 before / after 两份资料，产出三个布尔分面。
        /// 纯值比较，可脱离任何引擎运行。
        /// </summary>
        public static void Compare(PlayerProfileSnapshot before, PlayerProfileSnapshot after,
            out bool nameChanged, out bool skinChanged, out bool clothesChanged)
        {
            // Names are compared ordinally, so case and surrounding spaces matter, and null counts
            // the same as empty.
            nameChanged = !string.Equals(before?.Name ?? string.Empty, after?.Name ?? string.Empty, StringComparison.Ordinal);
            // Because SkinKey trims the skin name, names that differ only in outer whitespace do
            // not count as a change.
            skinChanged = !string.Equals(SkinKey(before), SkinKey(after), StringComparison.Ordinal);
            clothesChanged = !ClothesEqual(before?.Appearance?.Clothes, after?.Appearance?.Clothes);
        }

        /// <summary>
        /// Compares only slots 0 to 3. A missing array, a null slot and an empty slot all count as
        /// length 0, so null clothes equal four empty groups. Slots beyond the fourth are ignored.
        /// </summary>
        static bool ClothesEqual(int[][] left, int[][] right)
        {
            for (int slot = 0; slot < 4; slot++)
            {
                int[] a = left != null && slot < left.Length ? left[slot] : null;
                int[] b = right != null && slot < right.Length ? right[slot] : null;
                int aLength = a != null ? a.Length : 0;
                int bLength = b != null ? b.Length : 0;
                // A length mismatch returns at once, before any element is read.
                if (aLength != bLength) return false;
                for (int index = 0; index < aLength; index++)
                    if (a[index] != b[index]) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// 一条已解码且已校验过的资料消息。
    /// </summary>
    public sealed class ProfileSyncPayload
    {
        /// <summary>
        /// Public mutable fields that TryDecode fills after validation succeeds.
        /// </summary>
        public PlayerKey Key;
        public string Identity = string.Empty;
        public PlayerProfileSnapshot Profile;
        public uint Sequence;
        public uint Revision;
        public uint Session;
        /// <summary>消息里是否带了衣服。</summary>
        public bool HasClothes;

        public string Describe()
            => $"玩家键 {Key} · 名字={Profile?.Name ?? string.Empty} · 性别={Profile?.Appearance?.Sex.ToString() ?? "?"} · 皮肤={Profile?.Appearance?.SkinName ?? string.Empty} · session={Session} seq={Sequence} rev={Revision}{(HasClothes ? " · 带衣服" : " · 衣服不覆盖")}";
    }

    /// <summary>
    /// 资料消息的编解码器。所有校验都在这里的纯静态方法里完成。
    /// </summary>
    public static class PlayerProfileSyncCodec
    {
        /// <summary>构造一条资料同步消息。</summary>
        public static PlayerProfileSync ToMessage(PlayerKey key, string identity, PlayerProfileSnapshot profile,
            uint sequence, uint revision, uint session)
        {
            // A null profile throws; a null appearance is replaced with a new default
            // PlayerAppearance.
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            var appearance = profile.Appearance ?? new PlayerAppearance();
            var message = new PlayerProfileSync
            {
                ClientId = key.ClientId,
                Slot = (uint)key.Slot,
                Identity = identity ?? string.Empty,
                Name = profile.Name ?? string.Empty,
                PlayerClass = (byte)appearance.Sex,
                SkinName = appearance.SkinName ?? string.Empty,
                SkinSha256 = ByteString.CopyFrom(appearance.SkinSha256 ?? Array.Empty<byte>()),
                Sequence = sequence,
                Revision = revision,
                Session = session
            };
            // 衣服固定按 4 组下发；没有衣服时使用空衣服表，缺的组留空。
            int[][] clothes = appearance.Clothes ?? PlayerAppearance.CreateEmptyClothes();
            // Always writes exactly four ClothingSlot groups. A missing or null entry becomes an
            // empty group, and entries past the fourth are dropped.
            for (int slot = 0; slot < 4; slot++)
            {
                var group = new ClothingSlot();
                int[] part = slot < clothes.Length ? clothes[slot] : null;
                if (part != null) group.Values.AddRange(part);
                message.Clothes.Add(group);
            }
            return message;
        }

        /// <summary>
        /// 把一条资料消息解码并通过 <see cref="ProfileSyncValidation"/> 校验；成功时给出 payload。
        /// </summary>
        public static bool TryDecode(PlayerProfileSync message, out ProfileSyncPayload payload, out string reason)
        {
            payload = null;
            reason = null;
            if (message == null)
            {
                reason = "资料同步消息为空";
                return false;
            }
            // The unsigned slot is cast to int before PlayerKey.TryCreate validates it; its error
            // text is prefixed to the reason.
            if (!PlayerKey.TryCreate(message.ClientId, (int)message.Slot, out var key, out var keyError))
            {
                reason = "玩家键非法：" + keyError;
                return false;
            }
            // From here on, the reason is set by ProfileSyncValidation and returned unchanged.
            if (!ProfileSyncValidation.TryValidatePlayerClass(message.PlayerClass, out var playerClass, out reason))
                return false;
            // Clothes start from an empty table that TryReadClothes fills. hasClothes records
            // whether the message carried clothes at all.
            var clothes = PlayerAppearance.CreateEmptyClothes();
            if (!ProfileSyncValidation.TryReadClothes(message, clothes, out var hasClothes, out reason))
                return false;
            // The name is kept as received, while the skin name and identity are trimmed. An empty
            // or null SHA-256 becomes an empty byte array.
            var profile = new PlayerProfileSnapshot
            {
                Name = message.Name ?? string.Empty,
                Appearance = new PlayerAppearance
                {
                    Sex = playerClass,
                    SkinName = (message.SkinName ?? string.Empty).Trim(),
                    SkinSha256 = message.SkinSha256 != null && message.SkinSha256.Length > 0
                        ? message.SkinSha256.ToByteArray()
                        : Array.Empty<byte>(),
                    Clothes = clothes
                }
            };
            // Sequence, revision and session are copied through without any ordering check here.
            payload = new ProfileSyncPayload
            {
                Key = key,
                Identity = (message.Identity ?? string.Empty).Trim(),
                Sequence = message.Sequence,
                Revision = message.Revision,
                Session = message.Session,
                HasClothes = hasClothes,
                Profile = profile
            };
            return true;
        }
    }
}
