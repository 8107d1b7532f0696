/*
 * Builds the list of character skin names a player of a given class may choose, and checks custom
 * skin files before they are offered. NamesForClass refreshes the engine's skin list and adds
 * matching built-in skins first. When custom skins are requested, each candidate must pass
 * TryReadCustomAsset, and any that fails is logged with its reason and left out.
 * TryReadCustomAsset reads the file through ReadBounded with a size cap, then applies the asset
 * policy, then decodes the image to check its dimensions.
 */
using System;
using Engine;
using Game;
using EImage = Engine.Media.Image;
using ModLog = LanriZo.Engine.ModLog;
using Policy = LanriZo.Players.SkinAssetPolicy;

namespace LanriZo.UI
{
    public static class CharacterSkinCatalog
    {
        /// <summary>
        /// Built-in names always come before custom names in the result. A custom skin whose class
        /// is null is offered for every class; one with a different class is dropped.
        /// </summary>
        public static string[] NamesForClass(PlayerClass playerClass, bool includeCustom)
        {
            // Refreshes the engine's list so files added or removed since the last call are
            // reflected in both loops below.
            Game.CharacterSkinsManager.UpdateCharacterSkinsList();
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (string name in Game.CharacterSkinsManager.CharacterSkinsNames)
            {
                if (Game.CharacterSkinsManager.IsBuiltIn(name)
                    && Game.CharacterSkinsManager.GetPlayerClass(name) == playerClass)
                {
                    names.Add(name);
                }
            }
            // With includeCustom false, no custom file is opened or validated.
            if (!includeCustom) return names.ToArray();
            foreach (string name in Game.CharacterSkinsManager.CharacterSkinsNames)
            {
                if (Game.CharacterSkinsManager.IsBuiltIn(name) || !Policy.IsCustomSkinName(name)) continue;
                if (Game.CharacterSkinsManager.GetPlayerClass(name) != null
                    && Game.CharacterSkinsManager.GetPlayerClass(name) != playerClass) continue;
                byte[] data;
                string reason;
                // A custom skin is added only if its file passes every check; on failure the
                // reason goes to the warning log and the loop moves on.
                if (!TryReadCustomAsset(name, out data, out reason))
                {
                    ModLog.Warn("[ZalneRex] Skin catalog: skipped custom skin \"" + name + "\"：" + reason);
                    continue;
                }
                names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Checks run cheapest first: name policy, then path, then existence, read, size cap,
        /// policy data check, and finally a full decode. On any failure data may still hold the
        /// bytes read, reason explains the failure, and the result is false; reason is null only on
        /// success.
        /// </summary>
        public static bool TryReadCustomAsset(string skinName, out byte[] data, out string reason)
        {
            data = null;
            reason = null;
            if (!Policy.IsCustomSkinName(skinName))
            {
                reason = "\"" + (skinName ?? string.Empty) + "\" 不是合法的自定义皮肤名";
                return false;
            }
            string fileName = Game.CharacterSkinsManager.GetFileName(skinName);
            if (string.IsNullOrEmpty(fileName))
            {
                reason = "引擎算不出皮肤文件路径";
                return false;
            }
            try
            {
                if (!Storage.FileExists(fileName))
                {
                    reason = "本机皮肤库里没有这个文件：" + fileName;
                    return false;
                }
                // Asks for one byte over the 262144 limit, so a file at exactly the limit is read
                // whole and any larger file shows up as longer than the limit.
                using (System.IO.Stream stream = Storage.OpenFile(fileName, OpenFileMode.Read))
                    data = ReadBounded(stream, 262144 + 1);
            }
            catch (Exception e)
            {
                reason = "读取皮肤文件失败：" + e.GetType().Name + " " + e.Message;
                return false;
            }
            if (data == null || data.Length == 0) { reason = "皮肤文件为空"; return false; }
            // ReadBounded can return more than the cap, up to one buffer beyond it, so this length
            // check is what rejects oversized files.
            if (data.Length > 262144)
            {
                reason = "皮肤文件过大（" + data.Length + " > " + 262144 + " 字节）";
                return false;
            }
            if (!Policy.TryValidateAssetData(data, out reason)) return false;
            try
            {
                using (System.IO.MemoryStream memory = new System.IO.MemoryStream(data, false))
                {
                    EImage image = EImage.Load(memory);
                    // Each side must be 1 to 256 pixels and a power of two, so 64x32 passes while
                    // 48x48 and 256x512 fail.
                    if (image.Width <= 0 || image.Height <= 0
                        || image.Width > 256 || image.Height > 256
                        || !Policy.IsPowerOfTwo(image.Width) || !Policy.IsPowerOfTwo(image.Height))
                    {
                        reason = "图片尺寸非法（" + image.Width + "x" + image.Height + "）";
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                reason = "引擎无法解码皮肤图片：" + e.GetType().Name + " " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops at end of stream or as soon as the running total passes maxBytes, so a large file
        /// is never read in full. The result may exceed maxBytes by up to one 16 KiB buffer, minus
        /// one byte; callers must compare its length to their own limit.
        /// </summary>
        private static byte[] ReadBounded(System.IO.Stream stream, int maxBytes)
        {
            // Starts the buffer at the cap or 64 KiB, whichever is smaller, so small limits do not
            // allocate more than they need.
            using (System.IO.MemoryStream output = new System.IO.MemoryStream(Math.Min(maxBytes, 64 * 1024)))
            {
                byte[] buffer = new byte[16 * 1024];
                int total = 0;
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    total += read;
                    output.Write(buffer, 0, read);
                    if (total > maxBytes) break;
                }
                return output.ToArray();
            }
        }
    }
}
