/*
 * Keeps one process-wide set of proxy values (mode, host, port and an auto-tie threshold in
 * milliseconds) behind a single lock and persists them as an XML file of Name/Value Setting
 * elements. Load reads that file once. When only the legacy key=value text file exists, Load
 * migrates it instead. Both paths feed each pair through ApplyValueLocked, so the same parsing
 * rules apply. Mode changes go through SaveLocked, which writes a temporary file and moves it over
 * the settings path; if saving fails, the previous mode is restored. Failures are reported through
 * LastError and the returned note rather than thrown.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Engine;

namespace LanriZo.Engine;

/// <summary>
/// Multiplayer proxy settings. The user-facing file is an XML file under
/// data:/; older builds used a text file.
///
/// Missing or unreadable settings fall back to the defaults (Default mode).
/// Malformed numeric values on a usable field keep the current in-memory
/// runtime value.
/// New settings are written to a temporary file and then moved into place.
/// </summary>
public static class ProxySettings
{
    public const string FileName = "LanriZoProxy.xml";
    private const string LegacyFilePath = "data:/ScMultiplayer.proxy.txt";

    /// <summary>
    /// Guards every static field; each method whose name ends in Locked assumes the caller already
    /// holds it.
    /// </summary>
    private static readonly object Gate = new object();

    private static ProxyMode s_mode = ProxyMode.Default;
    private static string s_host = "127.0.0.1";
    private static int s_port = 7890;
    private static int s_autoTieThresholdMs = 25;
    /// <summary>
    /// Set before the file is read, so a failed read still counts as loaded; only ReloadFromDisk
    /// clears it to force another read.
    /// </summary>
    private static bool s_loaded;
    private static string s_lastError = string.Empty;

    public static string SettingsPath => Storage.CombinePaths("data:/", FileName);

    public static ProxyMode Mode { get { lock (Gate) return s_mode; } }
    public static string Host { get { lock (Gate) return s_host; } }
    public static int Port { get { lock (Gate) return s_port; } }
    public static int AutoTieThresholdMs { get { lock (Gate) return s_autoTieThresholdMs; } }
    public static string LastError { get { lock (Gate) return s_lastError; } }
    public static string ModeName(ProxyMode mode)
    {
        switch (mode)
        {
            case ProxyMode.Off: return "Off";
            case ProxyMode.On: return "On";
            default: return "Default";
        }
    }

    /// <summary>
    /// Builds a one-line summary; Default mode, port 7890 and threshold 25 yield "Default ·
    /// &lt;host&gt;:7890 · tie=25ms". Same text as DescribeLocked, but this one takes the lock
    /// itself.
    /// </summary>
    public static string Describe
    {
        get
        {
            lock (Gate)
            {
                return ModeName(s_mode) + " · " + s_host + ":" +
                    s_port.ToString(CultureInfo.InvariantCulture) + " · tie=" +
                    s_autoTieThresholdMs + "ms";
            }
        }
    }

    public static void Load(out string note)
    {
        lock (Gate)
        {
            // Later calls return at once with a short note and keep whatever values are in memory,
            // including a mode changed by TrySetMode or CycleMode.
            if (s_loaded)
            {
                note = "代理配置已读取：" + SettingsPath;
                return;
            }

            // Reset to defaults first so any field the file omits or gives a rejected value ends
            // up at its default rather than a value from an earlier load.
            s_loaded = true;
            s_mode = ProxyMode.Default;
            s_host = "127.0.0.1";
            s_port = 7890;
            s_autoTieThresholdMs = 25;
            s_lastError = string.Empty;

            try
            {
                if (Storage.FileExists(SettingsPath))
                {
                    using (Stream stream = Storage.OpenFile(SettingsPath, OpenFileMode.Read))
                    {
                        XDocument document = XDocument.Load(stream);
                        XElement root = document.Root;
                        // A document without a root applies nothing; missing attributes become
                        // empty strings, which ApplyValueLocked ignores for unknown names, host,
                        // port and threshold, and maps to Default for Mode.
                        foreach (XElement setting in root?.Elements() ?? Enumerable.Empty<XElement>())
                        {
                            string name = (string)setting.Attribute("Name") ?? string.Empty;
                            string value = (string)setting.Attribute("Value") ?? string.Empty;
                            ApplyValueLocked(name, value);
                        }
                        note = "代理配置已读取：" + SettingsPath + "（" + DescribeLocked() + "）";
                        return;
                    }
                }

                // Only consulted when the XML file is absent; its values are written straight back
                // as XML so the next load takes the first branch.
                if (Storage.FileExists(LegacyFilePath))
                {
                    ApplyLegacyLocked();
                    SaveLocked();
                    note = "旧代理配置已迁移到 " + SettingsPath + "（" + DescribeLocked() + "）";
                    return;
                }

                note = "代理配置不存在，使用默认值（" + DescribeLocked() + "）：" + SettingsPath;
            }
            catch (System.Exception ex)
            {
                // Errors reach here from the existence checks, opening or XML parsing, before any
                // value is applied, so the fields still hold the defaults set above.
                s_lastError = ex.GetType().Name + " " + ex.Message;
                note = "代理配置读取失败，使用默认值（" + DescribeLocked() + "）：" + s_lastError;
            }
        }
    }

    /// <summary>
    /// Sets the mode and saves; if saving fails the old mode is restored and error receives
    /// LastError, so a failed save leaves the mode unchanged.
    /// </summary>
    public static bool TrySetMode(ProxyMode mode, out string error)
    {
        error = null;
        lock (Gate)
        {
            ProxyMode old = s_mode;
            s_mode = mode;
            if (SaveLocked()) return true;
            s_mode = old;
            error = s_lastError;
            return false;
        }
    }

    public static bool CycleMode(out ProxyMode mode, out string error)
    {
        lock (Gate)
        {
            // Rotates Default to On, On to Off, and Off back to Default.
            ProxyMode next = s_mode == ProxyMode.Default
                ? ProxyMode.On
                : (s_mode == ProxyMode.On ? ProxyMode.Off : ProxyMode.Default);
            // Calls the Locked helper because Gate is already held; on failure, mode reports the
            // restored previous mode.
            if (!TrySetModeLocked(next, out error))
            {
                mode = s_mode;
                return false;
            }
            mode = s_mode;
            return true;
        }
    }

    public static void ReloadFromDisk()
    {
        // Clearing s_loaded inside the same lock lets Load, which re-enters Gate, reset to
        // defaults and read the file anew; the note is discarded.
        lock (Gate) { s_loaded = false; Load(out string _); }
    }

    private static bool TrySetModeLocked(ProxyMode mode, out string error)
    {
        error = null;
        ProxyMode old = s_mode;
        s_mode = mode;
        if (SaveLocked()) return true;
        s_mode = old;
        error = s_lastError;
        return false;
    }

    private static void ApplyLegacyLocked()
    {
        try
        {
            using (Stream stream = Storage.OpenFile(LegacyFilePath, OpenFileMode.Read))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                // Splits on any line-ending style; blank lines and lines starting with #, ; or //
                // are skipped.
                foreach (string raw in reader.ReadToEnd().Split(new[] { "\r\n", "\n", "\r" }, System.StringSplitOptions.None))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal)
                        || line.StartsWith(";", System.StringComparison.Ordinal)
                        || line.StartsWith("//", System.StringComparison.Ordinal))
                        continue;
                    int separator = line.IndexOf('=');
                    // Lines without '=' or with an empty key are ignored. For example, Port =
                    // "8080" gives name Port and value 8080 after trimming spaces and quotes.
                    if (separator <= 0) continue;
                    ApplyValueLocked(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim().Trim('"'));
                }
            }
        }
        catch (System.Exception ex)
        {
            // Only records the error; values applied before the failure stay, and Load still saves
            // them and reports a migration.
            s_lastError = "旧代理配置迁移失败：" + ex.GetType().Name + " " + ex.Message;
        }
    }

    private static void ApplyValueLocked(string name, string value)
    {
        // Keys match case-insensitively after trimming; unknown keys fall to default and are
        // ignored.
        switch ((name ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "mode":
            case "enabled":
                {
                    string mode = (value ?? string.Empty).Trim().ToLowerInvariant();
                    // Any unrecognized mode word, including an empty one, selects Default rather
                    // than keeping the current mode.
                    if (mode == "on" || mode == "true" || mode == "always" || mode == "1")
                        s_mode = ProxyMode.On;
                    else if (mode == "off" || mode == "false" || mode == "direct" || mode == "0")
                        s_mode = ProxyMode.Off;
                    else
                        s_mode = ProxyMode.Default;
                    break;
                }
            case "host":
            case "server":
                // A blank host keeps the current host.
                if (!string.IsNullOrWhiteSpace(value)) s_host = value.Trim();
                break;
            case "port":
                // Non-numeric ports or ports outside 1–65535 keep the current port; for example 0
                // or 70000 is ignored.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)
                    && port > 0 && port <= 65535)
                    s_port = port;
                break;
            case "autotiethresholdms":
            case "threshold":
                // Accepts 0–2000 ms; a value such as 2500 leaves the current threshold.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int threshold)
                    && threshold >= 0 && threshold <= 2000)
                    s_autoTieThresholdMs = threshold;
                break;
            default:
                break;
        }
    }

    private static string DescribeLocked()
    {
        return ModeName(s_mode) + " · " + s_host + ":" +
            s_port.ToString(CultureInfo.InvariantCulture) + " · tie=" +
            s_autoTieThresholdMs + "ms";
    }

    private static bool SaveLocked()
    {
        // A sibling temporary file, so a failed write leaves the existing settings file untouched
        // until the move.
        string tempPath = SettingsPath + ".tmp";
        try
        {
            // Mode is stored by ModeName, and Load parses it back: "On" and "Off" map to On and
            // Off, and "Default" falls through to Default.
            XDocument document = new XDocument(
                new XElement("LanriZoProxy",
                    new XElement("Setting", new XAttribute("Name", "Mode"), new XAttribute("Value", ModeName(s_mode))),
                    new XElement("Setting", new XAttribute("Name", "Host"), new XAttribute("Value", s_host)),
                    new XElement("Setting", new XAttribute("Name", "Port"), new XAttribute("Value", s_port.ToString(CultureInfo.InvariantCulture))),
                    new XElement("Setting", new XAttribute("Name", "AutoTieThresholdMs"), new XAttribute("Value", s_autoTieThresholdMs.ToString(CultureInfo.InvariantCulture)))));
            using (Stream stream = Storage.OpenFile(tempPath, OpenFileMode.Create))
                document.Save(stream);
            Storage.MoveFile(tempPath, SettingsPath);
            // A successful save clears any earlier error, including one left by a legacy
            // migration.
            s_lastError = string.Empty;
            return true;
        }
        catch (System.Exception ex)
        {
            s_lastError = ex.GetType().Name + " " + ex.Message;
            // Removing the temporary file is best-effort; errors here are swallowed so LastError
            // keeps the original cause.
            try { if (Storage.FileExists(tempPath)) Storage.DeleteFile(tempPath); } catch (System.Exception) { }
            return false;
        }
    }
}
