/*
 * Declares the record side of player skins: whether this side is hosting, looking up and storing
 * skin records keyed by identity and name, capturing the local profile and identity, checking
 * built-in skin names, and refreshing a client's appearance.
 */
using LanriZo.Players;

namespace LanriZo.Modules
{
    public interface IPlayerSkinRecordPort
    {
        bool IsHosting { get; }

        bool TryGetRecordSkin(string identity, string name, out PlayerSkinAssetRecord record,
            out string reason);

        /// <summary>
        /// Default body discards slot, so until overridden every slot reads the same record.
        /// </summary>
        bool TryGetRecordSkin(string identity, string name, int slot,
            out PlayerSkinAssetRecord record, out string reason)
        {
            return TryGetRecordSkin(identity, name, out record, out reason);
        }

        bool StoreRecordSkin(string identity, string name, int clientId,
            PlayerSkinAssetRecord record, out string reason);

        /// <summary>
        /// Likewise discards slot and forwards, so slot-specific storage needs an override.
        /// </summary>
        bool StoreRecordSkin(string identity, string name, int clientId,
            PlayerSkinAssetRecord record, int slot, out string reason)
        {
            return StoreRecordSkin(identity, name, clientId, record, out reason);
        }

        bool TryCaptureLocalProfile(out PlayerProfileSnapshot profile, out string reason);

        /// <summary>
        /// Default ignores slot and captures the single local profile.
        /// </summary>
        bool TryCaptureLocalProfile(int slot, out PlayerProfileSnapshot profile, out string reason)
        {
            return TryCaptureLocalProfile(out profile, out reason);
        }

        bool TryGetLocalIdentity(out string identity, out string reason);

        bool IsKnownBuiltInSkin(string skinName, out string reason);

        void UpdateSkinAppearance(int clientId, string identity, string name,
            PlayerSkinAssetRecord record);

        /// <summary>
        /// Same forwarding; slot is not passed on.
        /// </summary>
        void UpdateSkinAppearance(int clientId, string identity, string name,
            PlayerSkinAssetRecord record, int slot)
        {
            UpdateSkinAppearance(clientId, identity, name, record);
        }
    }
}
