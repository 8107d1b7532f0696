/*
 * Holds per-world multiplayer settings that are read from an XML file in the world directory and
 * written back in full. Load starts from defaults and lets each parser overwrite only the values
 * it reads successfully, collecting problems into a note instead of throwing for file errors. When
 * the XML is absent, it reads only one key from a legacy JSON file. Save writes every field and
 * the ban list as a new XML document, and IsBanned matches against the list that loading fills
 * with trimmed, de-duplicated IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Engine;
using Game;
using System.Xml.Linq;

namespace LanriZo.Engine
{
    /// <summary>世界联机设置（世界目录下的 LanriZoWorld.xml，由用户手写）。
    /// 读取：文件缺失/损坏/缺键→对应项使用默认值；不自动创建文件；
    /// 无 XML 时一次性读取旧版 JSON，只迁移 autoApproveJoins。
    /// 写回：按当前值写出完整 XML。</summary>
    public sealed class WorldJoinSettings
    {
        /// XML 文件名。
        public const string FileName = "LanriZoWorld.xml";

        /// 旧版 JSON 文件名（只读、不写）。
        public const string LegacyFileName = "LanriZoWorld.json";

        /// 端口"自动分配"保留值。
        public const int AutoPort = 0;

        /// 自动端口段起点（仅供日志显示）。
        public const int AutoPortBase = 51459;

        /// 自动端口段长度（仅供日志显示）。
        public const int AutoPortCount = 10;

        /// 自动以当前世界开主机。
        public bool AutoHostCurrentWorld = false;

        /// 玩家加入自动批准。
        public bool AutoApproveJoins = false;

        /// 允许客户端删除家具。
        public bool AllowClientFurnitureDelete = false;

        /// 允许客户端导入家具。
        public bool AllowFurnitureImport = false;

        /// 允许客户端导出家具。
        public bool AllowFurnitureExport = false;

        /// 固定监听端口；0=自动分配。
        public int HostPort = AutoPort;

        /// 封禁名单：大小写不敏感的精确匹配。
        public readonly List<string> BannedIdentities = new List<string>();

        /// <summary>
        /// Trims the query but compares it with stored entries as they are, ignoring case; blank
        /// input is never banned. For example, " abc " matches a stored "ABC".
        /// </summary>
        public bool IsBanned(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity)) return false;
            string id = identity.Trim();
            for (int i = 0; i < BannedIdentities.Count; i++)
            {
                if (string.Equals(BannedIdentities[i], id, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// With the auto port, the range is shown as base..base + count - 1, that is 51459..51468.
        /// </summary>
        public string Describe()
        {
            return "autoHost=" + (AutoHostCurrentWorld ? "on" : "off")
                + " autoApprove=" + (AutoApproveJoins ? "on" : "off")
                + " allowClientFurnitureDelete=" + (AllowClientFurnitureDelete ? "on" : "off")
                + " allowFurnitureImport=" + (AllowFurnitureImport ? "on" : "off")
                + " allowFurnitureExport=" + (AllowFurnitureExport ? "on" : "off")
                + " port=" + (HostPort == AutoPort
                    ? "auto(" + AutoPortBase + ".." + (AutoPortBase + AutoPortCount - 1) + ")"
                    : HostPort.ToString())
                + " bans=" + BannedIdentities.Count;
        }

        public static string PathFor(string worldDirectory)
        {
            return Storage.CombinePaths(worldDirectory, FileName);
        }

        public static string LegacyPathFor(string worldDirectory)
        {
            return Storage.CombinePaths(worldDirectory, LegacyFileName);
        }

        /// 读取设置；没有 XML 时尝试旧版 JSON 迁移，其余全部默认。
        public static WorldJoinSettings Load(string worldDirectory, out string note)
        {
            // The returned object starts at defaults on every path, and note is set on every path
            // as well.
            WorldJoinSettings settings = new WorldJoinSettings();
            if (string.IsNullOrEmpty(worldDirectory))
            {
                note = "没有世界目录（尚未进世界）→ " + FileName + " 不生效，使用默认值";
                return settings;
            }

            string path = PathFor(worldDirectory);
            var problems = new List<string>();
            try
            {
                if (Storage.FileExists(path))
                {
                    string text;
                    using (Stream stream = Storage.OpenFile(path, OpenFileMode.Read))
                    {
                        text = new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
                    }

                    ApplyXml(settings, text, problems);
                }
                else
                {
                    // Legacy migration runs only when the XML file is missing; an existing XML,
                    // even a broken one, is never combined with JSON values.
                    ApplyLegacyJsonIfPresent(settings, worldDirectory, problems);
                    problems.Add("文件不存在 → 使用默认值（不创建文件；单机不写存档）");
                }
            }
            catch (Exception ex)
            {
                // Read errors are caught here and added to the note, so Load itself returns
                // normally for file problems.
                problems.Add("读取/创建失败（" + ex.GetType().Name + " " + ex.Message + "）→ 当前会话使用默认值");
            }

            // Joins the path, the resulting values and all collected problems into one line.
            note = "世界联机设置：" + path + " · " + settings.Describe()
                + (problems.Count == 0 ? string.Empty : " · " + string.Join("；", problems));
            return settings;
        }

        /// 按当前值写出完整 XML（含封禁名单）。
        public bool Save(string worldDirectory, out string note)
        {
            note = string.Empty;
            if (string.IsNullOrEmpty(worldDirectory))
            {
                note = "没有世界目录，无法保存";
                return false;
            }

            string path = PathFor(worldDirectory);
            try
            {
                // Booleans are written as True/False, which the loader's bool.TryParse accepts,
                // and each ban ID goes into the Id attribute the loader reads first.
                XElement element = new XElement(
                    "LanriZoWorld",
                    new XElement("AutoHostCurrentWorld", AutoHostCurrentWorld),
                    new XElement("AutoApproveJoins", AutoApproveJoins),
                    new XElement("AllowClientFurnitureDelete", AllowClientFurnitureDelete),
                    new XElement("AllowFurnitureImport", AllowFurnitureImport),
                    new XElement("AllowFurnitureExport", AllowFurnitureExport),
                    new XElement("HostPort", HostPort));
                XElement banned = new XElement("Banned");
                for (int i = 0; i < BannedIdentities.Count; i++)
                {
                    banned.Add(new XElement("User", new XAttribute("Id", BannedIdentities[i])));
                }

                element.Add(banned);
                using (Stream stream = Storage.OpenFile(path, OpenFileMode.Create))
                {
                    // UTF8Encoding(false) writes no byte-order mark.
                    using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                    {
                        writer.Write(new XDocument(element).ToString());
                    }
                }

                note = "已写入 " + path + " · " + Describe();
                return true;
            }
            catch (Exception ex)
            {
                note = "写入失败（" + ex.GetType().Name + " " + ex.Message + "）：" + path;
                return false;
            }
        }

        // ------------------------- XML 解析 -------------------------

        /// 解析 XML：缺键或坏值记入问题列表并保留默认值；未知键忽略。
        private static void ApplyXml(WorldJoinSettings settings, string text, List<string> problems)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(text);
            }
            catch (Exception ex)
            {
                problems.Add("XML 解析失败（" + ex.GetType().Name + " " + ex.Message + "）→ 全部默认");
                return;
            }

            // LocalName ignores any namespace, so a root with the right local name is accepted
            // even inside a namespace.
            XElement root = document.Root;
            if (root == null || root.Name.LocalName != "LanriZoWorld")
            {
                problems.Add("根节点不是 <LanriZoWorld> → 全部默认");
                return;
            }

            // Each flag is handled on its own: a missing or bad value keeps that flag's default
            // without stopping the others.
            ApplyBool(root, "AutoHostCurrentWorld", value => settings.AutoHostCurrentWorld = value, problems);
            ApplyBool(root, "AutoApproveJoins", value => settings.AutoApproveJoins = value, problems);
            ApplyBool(root, "AllowClientFurnitureDelete", value => settings.AllowClientFurnitureDelete = value, problems);
            ApplyBool(root, "AllowFurnitureImport", value => settings.AllowFurnitureImport = value, problems);
            ApplyBool(root, "AllowFurnitureExport", value => settings.AllowFurnitureExport = value, problems);

            XElement hostPort = root.Element("HostPort");
            if (hostPort == null)
            {
                problems.Add("缺少 HostPort → 使用自动分配");
            }
            else
            {
                int parsed;
                // Accepts 0..65535 after trimming; for example "70000" or "-1" is reported and
                // leaves the default 0, meaning auto.
                if (int.TryParse((hostPort.Value ?? string.Empty).Trim(), out parsed) && parsed >= AutoPort && parsed <= 65535)
                {
                    settings.HostPort = parsed;
                }
                else
                {
                    problems.Add("HostPort=\"" + hostPort.Value + "\" 非法（0..65535）→ 使用自动分配");
                }
            }

            // Banned 解析：缺节点→空名单；空 ID 跳过，重复项（大小写不敏感）只保留一个。
            settings.BannedIdentities.Clear();
            XElement banned = root.Element("Banned");
            if (banned != null)
            {
                foreach (XElement user in banned.Elements("User"))
                {
                    // The Id attribute takes precedence; the element text is used only when the
                    // attribute is absent. For example, <User Id=" x "/> stores "x".
                    string id = ((string)user.Attribute("Id") ?? user.Value ?? string.Empty).Trim();
                    if (id.Length == 0)
                    {
                        problems.Add("Banned 中有空用户 ID → 已忽略");
                        continue;
                    }

                    // The case-insensitive check keeps the first spelling seen and drops later
                    // duplicates silently.
                    if (!settings.BannedIdentities.Contains(id, StringComparer.OrdinalIgnoreCase))
                    {
                        settings.BannedIdentities.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// bool.TryParse accepts true or false in any letter case after trimming; values such as 1
        /// or yes are reported and leave the default.
        /// </summary>
        private static void ApplyBool(XElement root, string name, Action<bool> apply, List<string> problems)
        {
            XElement element = root.Element(name);
            if (element == null)
            {
                problems.Add("缺少 " + name + " → 使用默认值");
                return;
            }

            string value = (element.Value ?? string.Empty).Trim();
            bool parsed;
            if (bool.TryParse(value, out parsed))
            {
                apply(parsed);
            }
            else
            {
                problems.Add(name + "=\"" + value + "\" 不是 true/false → 使用默认值");
            }
        }

        /// 旧版 JSON 迁移：只读取 autoApproveJoins，其余键忽略。
        private static void ApplyLegacyJsonIfPresent(WorldJoinSettings settings, string worldDirectory, List<string> problems)
        {
            string legacyPath = LegacyPathFor(worldDirectory);
            try
            {
                // A missing legacy file returns without adding any note.
                if (!Storage.FileExists(legacyPath)) return;

                string json;
                using (Stream stream = Storage.OpenFile(legacyPath, OpenFileMode.Read))
                {
                    json = new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
                }

                string value;
                int index = 0;
                // A simple scan rather than a full JSON parser: each quoted string is taken as a
                // key, and the text after the next colon up to a comma, line break or closing
                // brace as its value. For example, "autoApproveJoins": Yes, gives key
                // autoapprovejoins and value yes, which sets true; if the key appears more than
                // once, the last occurrence wins.
                while (index < json.Length)
                {
                    int quoteStart = json.IndexOf('"', index);
                    if (quoteStart < 0) break;
                    int quoteEnd = json.IndexOf('"', quoteStart + 1);
                    if (quoteEnd < 0) break;
                    string key = json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1).Trim().ToLowerInvariant();
                    int colon = json.IndexOf(':', quoteEnd + 1);
                    if (colon < 0) break;
                    int valueStart = colon + 1;
                    while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart]))
                    {
                        valueStart++;
                    }

                    int valueEnd = valueStart;
                    while (valueEnd < json.Length && json[valueEnd] != ',' && json[valueEnd] != '\n' && json[valueEnd] != '\r' && json[valueEnd] != '}')
                    {
                        valueEnd++;
                    }

                    value = json.Substring(valueStart, valueEnd - valueStart).Trim().ToLowerInvariant();
                    if (key == "autoapprovejoins")
                    {
                        settings.AutoApproveJoins = value == "true" || value == "1" || value == "on" || value == "yes";
                    }

                    // Continuing from the end of the value lets the next quote search find the
                    // following key.
                    index = valueEnd;
                }

                // Added whenever the legacy file was read, whether or not the key was found in it.
                problems.Add("发现旧版 " + LegacyFileName + "（只迁移 autoApproveJoins）");
            }
            catch (Exception ex)
            {
                problems.Add("旧版 " + LegacyFileName + " 读取失败（" + ex.GetType().Name + " " + ex.Message + "）→ 忽略");
            }
        }
    }
}
