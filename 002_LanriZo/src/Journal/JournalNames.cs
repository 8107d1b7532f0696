/*
 * Turns numeric journal category flags and event codes into readable names for text export.
 * Categories are single-bit values. CategoryName tries an exact lookup first, then splits a
 * combined mask into its known bits. CodeName scans the JournalEventCode enum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanriZo.Journal
{
    public static class JournalNames
    {
        /// <summary>
        /// Each key is a single bit, so a combined mask can be split by testing each key with a
        /// bitwise AND.
        /// </summary>
        private static readonly Dictionary<uint, string> Categories = new Dictionary<uint, string>
        {
            { 1u, "Session" },
            { 2u, "Approval" },
            { 4u, "Transfer" },
            { 8u, "Terrain" },
            { 16u, "PlayerState" },
            { 32u, "PlayerAction" },
            { 64u, "Inventory" },
            { 128u, "Entity" },
            { 256u, "Circuit" },
            { 512u, "WorldControl" },
            { 1024u, "DataModification" },
            { 2048u, "Region" },
            { 4096u, "Capability" },
            { 8192u, "Chat" },
            { 16384u, "Metrics" },
            { 32768u, "Diagnostics" }
        };

        public static string CategoryName(uint category)
        {
            string name;
            if (Categories.TryGetValue(category, out name))
            {
                return name;
            }
            // When the value is not a single known bit, the names of every known bit present are
            // joined with '|' in the dictionary's enumeration order. Example: 3 sets bits 1 and 2,
            // so both names are joined. A mask of 0, or one with only unknown bits such as 65536,
            // gives "None".
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<uint, string> kv in Categories)
            {
                if ((category & kv.Key) != 0)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('|');
                    }
                    sb.Append(kv.Value);
                }
            }
            return sb.Length > 0 ? sb.ToString() : "None";
        }

        public static string CodeName(ushort code)
        {
            // Linear scan over the enum values on each call; the first member whose numeric value
            // equals code supplies the name. If none matches, the result is "Code" plus the number
            // in invariant culture, so an unmatched 999 gives "Code999".
            foreach (JournalEventCode value in Enum.GetValues(typeof(JournalEventCode)))
            {
                if ((ushort)value == code)
                {
                    return value.ToString();
                }
            }
            return "Code" + code.ToString(CultureInfo.InvariantCulture);
        }
    }
}
