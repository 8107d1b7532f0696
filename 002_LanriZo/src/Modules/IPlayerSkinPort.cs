/*
 * Declares a skin backend: reading a named skin's bytes, decoding them to dimensions, storing and
 * finding records by SHA-256 hash or name, applying a record to an avatar or the local player, and
 * forgetting avatar state.
 */
using LanriZo.Players;

namespace LanriZo.Modules
{
    public interface IPlayerSkinPort
    {
        bool TryReadLocalSkinAsset(string skinName, out byte[] data, out string reason);

        bool TryDecodeAssetData(byte[] data, out int width, out int height, out string reason);

        bool StoreAsset(PlayerSkinAssetRecord record, SkinAssetOrigin origin,
            out bool duplicate, out string reason);

        bool TryGetCachedAsset(byte[] sha256, string skinName, out PlayerSkinAssetRecord record);

        bool TryGetHashForSkin(string skinName, out byte[] sha256);

        bool TryApplyAvatarSkin(int clientId, PlayerSkinAssetRecord record, bool allowPlaceholder,
            out bool placeholder, out string reason);

        /// <summary>
        /// Default body passes only key.ClientId to the int overload, so implementers need supply
        /// just that one.
        /// </summary>
        bool TryApplyAvatarSkin(PlayerKey key, PlayerSkinAssetRecord record, bool allowPlaceholder,
            out bool placeholder, out string reason)
        {
            return TryApplyAvatarSkin(key.ClientId, record, allowPlaceholder, out placeholder, out reason);
        }

        bool TryApplyLocalSkin(PlayerSkinAssetRecord record, bool allowPlaceholder,
            out bool placeholder, out string reason);

        /// <summary>
        /// Default body drops slot and calls the slotless overload, so every slot gets the same
        /// result unless an implementer overrides it.
        /// </summary>
        bool TryApplyLocalSkin(int slot, PlayerSkinAssetRecord record, bool allowPlaceholder,
            out bool placeholder, out string reason)
        {
            return TryApplyLocalSkin(record, allowPlaceholder, out placeholder, out reason);
        }

        void ForgetAvatar(int clientId);

        void ForgetAll();

        string Describe();
    }
}
