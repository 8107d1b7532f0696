/*
 * Validates archive entry names and sizes before extraction. TrySanitizeEntryName rejects empty,
 * overlong, absolute or traversing names and names with illegal characters, and returns the name
 * rejoined with forward slashes. IsEntrySizeAllowed caps an entry at 32 MiB.
 */
using System;

namespace LanriZo.Join
{
    /// <summary>世界存档条目安全策略。纯函数、无引擎依赖。</summary>
    public static class WorldArchivePolicy
    {
        /// <summary>条目名最大长度（字符数）。</summary>
        public const int MaxEntryNameLength = 200;
        /// <summary>条目大小上限（字节）。</summary>
        public const long MaxEntryBytes = 32L * 1024 * 1024;

        /// <summary>
        /// 校验并规范化条目名：拒绝空名、过长、绝对路径、路径穿越与非法字符。
        /// </summary>
        public static bool TrySanitizeEntryName(string rawName, out string safeName, out string reason)
        {
            safeName = null;
            reason = null;
            if (string.IsNullOrWhiteSpace(rawName)) { reason = "空条目名"; return false; }
            if (rawName.Length > MaxEntryNameLength) { reason = "条目名过长"; return false; }
            // Backslashes become slashes first, so a name such as a\..\b is caught by the segment
            // check below.
            string normalized = rawName.Replace('\\', '/').TrimStart('/');
            if (normalized.Length == 0) { reason = "空条目名"; return false; }
            // 绝对路径 / 驱动器前缀
            if (rawName.StartsWith("/", StringComparison.Ordinal) || (rawName.Length > 1 && rawName[1] == ':'))
            { reason = "绝对路径"; return false; }
            string[] parts = normalized.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                // Empty segments come from a doubled or trailing slash and are rejected like "."
                // and "..".
                if (part.Length == 0 || part == "." || part == "..")
                {
                    reason = part == ".." ? "路径穿越（..）" : "非法路径段";
                    return false;
                }
                // 拒绝控制字符与 Windows 文件名特殊字符。
                for (int j = 0; j < part.Length; j++)
                {
                    char c = part[j];
                    if (c < 32 || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    { reason = "非法字符"; return false; }
                }
            }
            safeName = string.Join("/", parts);
            return true;
        }

        /// <summary>条目解压前大小守卫。</summary>
        public static bool IsEntrySizeAllowed(long bytes, out string reason)
        {
            // A size exactly at the limit passes; the message shows the limit as 32.
            reason = bytes > MaxEntryBytes ? "条目过大（>" + (MaxEntryBytes / (1024 * 1024)) + " MiB）" : null;
            return reason == null;
        }
    }
}
