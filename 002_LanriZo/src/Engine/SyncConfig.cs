/*
 * Loads the host's settings from a hand-edited flat JSON file into a SyncConfig that starts with
 * defaults, and can write them back. Load checks that the file exists, reads it as UTF-8 and hands
 * the text to ApplyFlatJson. ApplyFlatJson scans "key": value pairs in file order and passes each
 * one to Apply, which matches the key case-insensitively, then validates or clamps the value
 * before storing it in a field. Once parsing finishes, Load makes melee reach follow the
 * interaction reach unless a melee key set it. Save writes fields under keys that Apply accepts,
 * and Describe renders them as one log line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Engine;
using LanriZo.Voice;

namespace LanriZo.Engine
{
    /// <summary>
    /// A plain-JSON config file in the game's data:/Mods folder, left to the admin to edit by hand; it only holds the host's own settings.
    /// The file may be missing or incomplete — missing fields just use SyncConfig's defaults; an existing but unreadable file is caught,
    /// logged, and defaults keep going; and no file is auto-generated.
    /// </summary>
    public sealed class SyncConfig
    {
        /// <summary>
        /// Set by "verbose" or "log". Any value except "false" (any case) or "0" turns it on, so an
        /// empty value also counts as true.
        /// </summary>
        public bool VerboseLog;
        public const int DefaultPortRangeStart = 51459;
        public const int DefaultPortRangeCount = 10;
        /// <summary>
        /// Upper bound Apply puts on portrangecount; the lower bound is 1.
        /// </summary>
        public const int MaximumPortRangeCount = 256;
        /// <summary>
        /// Set only when a melee reach key parses as a number. Load checks it after parsing to
        /// decide whether MeleeMaxReach should copy MaxInteractionReach.
        /// </summary>
        private bool m_meleeReachConfigured;
        /// <summary>
        /// Set by both the "voicemode" and "pushtotalk" keys; because Apply handles pairs in file
        /// order, whichever appears last wins.
        /// </summary>
        public bool VoicePushToTalk;
        /// <summary>The config file name (excluding path); lives in the game's data:/Mods folder.</summary>
        public const string FileName = "LanriZo.json";

        /// <summary>
        /// The same path is read by Load and written by Save.
        /// </summary>
        public static string SettingsPath => Storage.CombinePaths("data:/Mods", FileName);

        /// <summary>
        /// Ports are shown as an inclusive range, so with the defaults 51459 and 10 slots it reads
        /// 51459..51468. Floats use "0.##" with the invariant culture, so 16 prints as "16" and
        /// 12.5 as "12.5" in any locale.
        /// </summary>
        public string Describe()
        {
            return "ports=" + PortRangeStart + ".." + (PortRangeStart + PortRangeCount - 1)
                + "(" + PortRangeCount + " slots, tcp+udp) radius=" + Radius + " room=\"" + RoomName + "\" maxplayers=" + MaxPlayers
                + " maxReach=" + MaxInteractionReach.ToString("0.##", CultureInfo.InvariantCulture) + "m"
                + " meleeReach=" + MeleeMaxReach.ToString("0.##", CultureInfo.InvariantCulture) + "m"
                + " meleePrediction=" + MeleePrediction
                + " verbose=" + VerboseLog + " voice=" + VoiceEnabled + " ptt=" + VoicePushToTalk
                + " voiceVol=" + VoiceVolume.ToString("0.##", CultureInfo.InvariantCulture)
                + " voiceQuality=" + VoiceProfiles.Name(VoiceQuality)
                + " vadHangover=" + VoiceVadHangoverMs + "ms";
        }

        /// <summary>
        /// Apply clamps this to 1..32; for example, "radius": 40 becomes 32.
        /// </summary>
        public int Radius = 3;
        /// <summary>
        /// Only the value "false" (any case) turns this off; "0" or "no" leave it true.
        /// </summary>
        public bool TrustClientCenter = true;
        public string RoomName = "ZalneRex Room";
        /// <summary>
        /// Apply accepts 1..65535 and otherwise keeps the previous value without a warning.
        /// </summary>
        public int PortRangeStart = DefaultPortRangeStart;
        /// <summary>
        /// Apply clamps this to 1..MaximumPortRangeCount.
        /// </summary>
        public int PortRangeCount = DefaultPortRangeCount;
        /// <summary>Max players in a room; an empty or non-numeric field falls back to 8.</summary>
        public int MaxPlayers = 8;
        /// <summary>Highest interaction reach the host will accept from a client-reported range.</summary>
        public float MaxInteractionReach = 16f;
        /// <summary>
        /// Maximum melee reach, expressed as a normal block distance (16 = 16 blocks). Empty or malformed config entries follow
        /// MaxInteractionReach.
        /// </summary>
        public float MeleeMaxReach = 16f;
        /// <summary>Client-side melee damage prediction.</summary>
        public bool MeleePrediction = true;
        /// <summary>
        /// Turned off only by "false" (any case) or "0".
        /// </summary>
        public bool VoiceEnabled = true;
        /// <summary>
        /// Clamped to 0..1, so 1.5 becomes 1.
        /// </summary>
        public float VoiceVolume = 1f;
        /// <summary>
        /// Accepts 0 or more, capped at 300000. Negative or non-numeric values keep the previous
        /// value without a warning.
        /// </summary>
        public int ReconnectWindowMs = 30000;
        /// <summary>
        /// Values under 200 are ignored; larger ones are capped at 60000.
        /// </summary>
        public int ReconnectIntervalMs = 5000;
        /// <summary>Host voice quality profile.</summary>
        public VoiceQuality VoiceQuality = VoiceQuality.Standard;
        /// <summary>Voice VAD hangover in ms, clamped to 0..2000.</summary>
        public int VoiceVadHangoverMs = 160;
        /// <summary>Address the LAN room probe is sent to (a run on one machine sets 127.0.0.1).</summary>
        public string DiscoveryAddress = "255.255.255.255";
        /// <summary>ServerDns directory sources, separated by spaces, commas or semicolons; empty = none.</summary>
        public string ServerDirectoryUrls = "https://dns-mirror-a.example/multiplayer/ServerDns.txt https://dns-mirror-b.example/multiplayer/ServerDns.txt https://dns-mirror-c.example/multiplayer/ServerDns.txt";
        /// <summary>DNS-over-HTTPS resolvers for directory host names; empty = the system resolver.</summary>
        public string DohResolverUrls = string.Empty;

        /// <summary>
        /// The note reports which of three outcomes happened: no file, file read, or read failed.
        /// Only the failure is logged here.
        /// </summary>
        public static SyncConfig Load(out string note)
        {
            var config = new SyncConfig();
            string path = SettingsPath;
            try
            {
                // A missing file is not an error: defaults are returned and nothing is created.
                if (!Storage.FileExists(path))
                {
                    note = "没有配置文件，使用默认参数（不自动生成）：" + path;
                    return config;
                }
                using (var stream = Storage.OpenFile(path, OpenFileMode.Read))
                {
                    string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    // Fields are changed in place. If parsing throws partway, the catch returns
                    // this same object with the pairs applied so far, and the melee fallback below
                    // is skipped.
                    ApplyFlatJson(config, text);
                }
                // Runs only after a successful read. With "maxinteractionreach": 24 and no melee
                // key, melee reach becomes 24. If the file is missing, both stay at their 16
                // defaults.
                if (!config.m_meleeReachConfigured) config.MeleeMaxReach = config.MaxInteractionReach;
                note = "配置已读取：" + path;
            }
            catch (Exception ex)
            {
                // Unlike the other two notes, this one carries the exception type and message and
                // is logged as an error.
                note = "配置读取失败（用默认参数继续）：" + ex.GetType().Name + " " + ex.Message + " @ " + path;
                Log.Error("[ZalneRex] " + note);
            }
            return config;
        }

        /// <summary>
        /// Reads flat "key": value pairs. Quoted values end at the closing quote; unquoted values end at the next comma,
        /// right brace or line break.
        /// </summary>
        private static void ApplyFlatJson(SyncConfig config, string text)
        {
            // Empty text leaves every default untouched.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            int index = 0;
            while (index < text.Length)
            {
                // Any quote starts a key, so braces, commas and whitespace between pairs are
                // skipped. For example, {"radius": 40, "room": "A"} gives key "radius" with
                // unquoted value "40", which ends at the comma, then key "room" with quoted value
                // "A".
                int keyStart = text.IndexOf('"', index);
                if (keyStart < 0)
                {
                    break;
                }
                int keyEnd = text.IndexOf('"', keyStart + 1);
                // A key with no closing quote, colon or value stops the scan, and pairs already
                // applied stay.
                if (keyEnd < 0)
                {
                    break;
                }
                string key = text.Substring(keyStart + 1, keyEnd - keyStart - 1);
                int colon = text.IndexOf(':', keyEnd + 1);
                if (colon < 0)
                {
                    break;
                }
                int valueStart = colon + 1;
                // Skipping whitespace after the colon lets both "key": "x" and "key":   5 find the
                // value's first character.
                while (valueStart < text.Length && char.IsWhiteSpace(text[valueStart]))
                {
                    valueStart++;
                }
                if (valueStart >= text.Length)
                {
                    break;
                }
                int valueEnd = valueStart;
                string value;
                if (text[valueStart] == '"')
                {
                    // A quoted value runs to the next quote character.
                    valueEnd = text.IndexOf('"', valueStart + 1);
                    if (valueEnd < 0)
                    {
                        break;
                    }
                    value = text.Substring(valueStart + 1, valueEnd - valueStart - 1);
                    // Stepping past the closing quote keeps the next search from reading that
                    // quote as the start of another key.
                    valueEnd++;
                }
                else
                {
                    // An unquoted value such as true or 12.5 stops at a comma, right brace or line
                    // break. Trimming drops spaces before that stop.
                    while (valueEnd < text.Length && text[valueEnd] != ',' && text[valueEnd] != '}' && text[valueEnd] != '\n' && text[valueEnd] != '\r')
                    {
                        valueEnd++;
                    }
                    value = text.Substring(valueStart, valueEnd - valueStart).Trim();
                }
                Apply(config, key, value);
                // The scan resumes after the value, so a duplicate key is applied again and its
                // last occurrence wins.
                index = valueEnd;
            }
        }

        private static void Apply(SyncConfig config, string key, string value)
        {
            // Keys are compared lower-cased, so "PortRangeStart" matches too. Unknown keys match
            // no case and change nothing, without any warning.
            switch (key.ToLowerInvariant())
            {
                case "portrangestart":
                case "portstart":
                    // A non-numeric or out-of-range start is ignored without a warning.
                    if (int.TryParse(value, out int start) && start > 0 && start < 65536)
                    {
                        config.PortRangeStart = start;
                    }
                    break;
                case "portrangecount":
                case "portcount":
                    if (int.TryParse(value, out int count))
                    {
                        // For example, 0 becomes 1 and 1000 becomes 256.
                        config.PortRangeCount = Math.Max(1, Math.Min(MaximumPortRangeCount, count));
                    }
                    break;
                case "radius": if (int.TryParse(value, out int r)) config.Radius = Math.Max(1, Math.Min(32, r)); break;
                case "verbose":
                case "log":
                    config.VerboseLog = !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) && value != "0";
                    break;
                case "room":
                case "roomname":
                    if (!string.IsNullOrWhiteSpace(value)) config.RoomName = value.Trim();
                    break;
                // Retired keys only log a warning and change no field.
                case "port":
                    ModLog.Warn("[ZalneRex] Config key \"port\" no longer takes effect: the room port comes from portrangestart / portrangecount (0 = auto-assign within the range)");
                    break;
                case "discoveryport":
                case "discoverport":
                    ModLog.Warn("[ZalneRex] Config key \"" + key + "\" no longer takes effect: discovery uses the same port as the game (inside portrangestart..portrangestart+portrangecount-1)");
                    break;
                case "role":
                case "mode":
                    ModLog.Warn("[ZalneRex] Config key \"" + key + "\" no longer takes effect: hosting now goes through the in-game CR button, joining through the Play screen");
                    break;
                case "maxplayers":
                    // There is no upper bound; 0 or a negative number becomes 1.
                    if (int.TryParse(value, out int mp)) config.MaxPlayers = Math.Max(1, mp);
                    break;
                case "maxinteractionreach":
                case "reachcap":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float reach))
                    {
                        // For example, 100 becomes 64 and 3 becomes 5. The warning fires only when
                        // clamping changed the value by more than the small tolerance.
                        float clamped = Math.Max(5f, Math.Min(64f, reach));
                        if (Math.Abs(clamped - reach) > 0.0001f) ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is out of range " + 5f + ".." + 64f + " m -> clamped to " + clamped.ToString("0.##", CultureInfo.InvariantCulture) + " m");
                        config.MaxInteractionReach = clamped;
                    }
                    else ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is not a number -> using default " + 16f + " m");
                    break;
                case "meleemaxreach":
                case "meleereachmax":
                    // Same 5..64 clamp. Only a parsed number marks melee reach as configured, so a
                    // malformed entry leaves it following the interaction reach after Load.
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float melee))
                    {
                        float clamped = Math.Max(5f, Math.Min(64f, melee));
                        if (Math.Abs(clamped - melee) > 0.0001f) ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is out of range " + 5f + ".." + 64f + " m -> clamped to " + clamped.ToString("0.##", CultureInfo.InvariantCulture) + " m");
                        config.MeleeMaxReach = clamped;
                        config.m_meleeReachConfigured = true;
                    }
                    else ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is not a number -> following the reach cap " + 16f + " m");
                    break;
                case "meleeprediction":
                case "meleepredict":
                    // This switch accepts more off-words than the others: "false", "off", "no" or
                    // "0".
                    config.MeleePrediction = !string.Equals(value, "false", System.StringComparison.OrdinalIgnoreCase) && !string.Equals(value, "off", System.StringComparison.OrdinalIgnoreCase) && !string.Equals(value, "no", System.StringComparison.OrdinalIgnoreCase) && value != "0";
                    break;
                case "trustclientcenter":
                    config.TrustClientCenter = !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
                    break;
                case "voice":
                case "voiceenabled":
                    config.VoiceEnabled = !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) && value != "0";
                    break;
                case "voicemode":
                case "voicetalk":
                    // "ptt" or "pushtotalk" turns push-to-talk on, and "open" or "vad" turns it
                    // off. Any other value warns and leaves the current setting.
                    if (string.Equals(value, "ptt", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "pushtotalk", StringComparison.OrdinalIgnoreCase))
                    {
                        config.VoicePushToTalk = true;
                    }
                    else if (string.Equals(value, "open", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "vad", StringComparison.OrdinalIgnoreCase))
                    {
                        config.VoicePushToTalk = false;
                    }
                    else ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is not open / ptt -> keeping default (open)");
                    break;
                case "pushtotalk":
                case "voicepushtotalk":
                    config.VoicePushToTalk = !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) && value != "0";
                    break;
                case "voicevolume":
                    // Parsed with the invariant culture, so a decimal point is expected whatever
                    // the system locale.
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float volume))
                    {
                        config.VoiceVolume = Math.Max(0f, Math.Min(1f, volume));
                    }
                    break;
                case "reconnectwindowms":
                    // Invariant-culture parse; the previous value stays on failure or when the
                    // number is negative.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int window) && window >= 0)
                    {
                        config.ReconnectWindowMs = Math.Min(window, 300000);
                    }
                    break;
                case "reconnectintervalms":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int interval) && interval >= 200)
                    {
                        config.ReconnectIntervalMs = Math.Min(interval, 60000);
                    }
                    break;
                case "voicequality":
                case "voiceprofile":
                    // On a failed parse, the current profile is kept and a warning is logged.
                    if (VoiceProfiles.TryParse(value, out VoiceQuality quality))
                    {
                        config.VoiceQuality = quality;
                    }
                    else ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is not high / standard / low / ultra -> keeping default " + VoiceProfiles.Name(VoiceQuality.Standard));
                    break;
                case "discoveryaddress":
                case "beaconaddress":
                    // Stored only when the trimmed text parses as an IP address; otherwise the
                    // current address stays and is named in the warning.
                    if (System.Net.IPAddress.TryParse(value.Trim(), out _)) config.DiscoveryAddress = value.Trim();
                    else ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is not an IP address -> keeping " + config.DiscoveryAddress);
                    break;
                case "serverdirectory":
                case "serverdirectoryurls":
                    // Stored as trimmed text without splitting or validation.
                    config.ServerDirectoryUrls = value.Trim();
                    break;
                case "dohresolver":
                case "dohresolverurls":
                    config.DohResolverUrls = value.Trim();
                    break;
                case "vadhangover":
                case "voicevadhangover":
                    // For example, 2500 is clamped to 2000 with a warning. Non-numeric text keeps
                    // the current value.
                    if (int.TryParse(value, out int hangover))
                    {
                        int clamped = Math.Max(0, Math.Min(2000, hangover));
                        if (clamped != hangover) ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is out of 0.." + 2000 + " ms -> clamped to " + clamped + " ms");
                        config.VoiceVadHangoverMs = clamped;
                    }
                    else ModLog.Warn("[ZalneRex] Config " + key + "=" + value + " is not a millisecond number -> keeping default " + 160 + " ms");
                    break;
            }
        }

        /// <summary>Write the current settings to LanriZo.json (Load never calls this on its own).</summary>
        public void Save()
        {
            // Write errors are logged and swallowed, so the caller gets no sign of failure.
            try
            {
                // Opened in Create mode. UTF8Encoding(false) writes UTF-8 without a byte-order
                // mark.
                using (var stream = Storage.OpenFile(SettingsPath, OpenFileMode.Create))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.WriteLine("{");
                    // Reconnect timings and trustclientcenter are written as well, so a saved file
                    // keeps their current values for the next load.
                    writer.WriteLine("  \"portrangestart\": " + PortRangeStart + ",");
                    writer.WriteLine("  \"portrangecount\": " + PortRangeCount + ",");
                    // The room name is written between quotes exactly as stored.
                    writer.WriteLine("  \"room\": \"" + RoomName + "\",");
                    writer.WriteLine("  \"radius\": " + Radius + ",");
                    writer.WriteLine("  \"maxplayers\": " + MaxPlayers + ",");
                    writer.WriteLine("  \"maxinteractionreach\": " + MaxInteractionReach.ToString("0.##", CultureInfo.InvariantCulture) + ",");
                    // Written under "meleereachmax", which Apply recognises. Reloading the file
                    // therefore marks melee reach as configured, and it no longer follows the
                    // interaction reach.
                    writer.WriteLine("  \"meleereachmax\": " + MeleeMaxReach.ToString("0.##", CultureInfo.InvariantCulture) + ",");
                    writer.WriteLine("  \"meleeprediction\": " + (MeleePrediction ? "true" : "false") + ",");
                    writer.WriteLine("  \"voice\": " + (VoiceEnabled ? "true" : "false") + ",");
                    // Written as "ptt" or "open", the values the voicemode case maps back to the
                    // same flag.
                    writer.WriteLine("  \"voicemode\": \"" + (VoicePushToTalk ? "ptt" : "open") + "\",");
                    writer.WriteLine("  \"voicevolume\": " + VoiceVolume.ToString("0.##", CultureInfo.InvariantCulture) + ",");
                    writer.WriteLine("  \"voicequality\": \"" + VoiceProfiles.Name(VoiceQuality) + "\",");
                    writer.WriteLine("  \"voicevadhangover\": " + VoiceVadHangoverMs + ",");
                    writer.WriteLine("  \"trustclientcenter\": " + (TrustClientCenter ? "true" : "false") + ",");
                    writer.WriteLine("  \"reconnectwindowms\": " + ReconnectWindowMs.ToString(CultureInfo.InvariantCulture) + ",");
                    writer.WriteLine("  \"reconnectintervalms\": " + ReconnectIntervalMs.ToString(CultureInfo.InvariantCulture) + ",");
                    // The last pair has no trailing comma, so the output stays valid JSON.
                    writer.WriteLine("  \"verbose\": " + (VerboseLog ? "true" : "false"));
                    writer.WriteLine("}");
                }
            }
            catch (Exception ex)
            {
                Log.Error("[ZalneRex] 写配置失败：" + ex.GetType().Name + " " + ex.Message);
            }
        }
    }
}
