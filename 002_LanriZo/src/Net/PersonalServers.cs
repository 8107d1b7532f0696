/*
 * Keeps the user's saved server list as a process-wide list of address/name records, guarded by a
 * lock and persisted as a JSON array in the game's data storage. The list loads lazily on first
 * access. If the current file is absent it imports the legacy file and rewrites it under the new
 * name. Each change normalizes the address and edits the list under the lock, then saves through a
 * temporary file. Only after a successful save does it raise Revision, and it invokes Changed
 * after the lock is released. Addresses are compared case-insensitively after normalization, so
 * the list holds each normalized address at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Engine;
using LanriZo.Engine;

namespace LanriZo.Net;

/// <summary>
/// An immutable pair. It stores whatever strings it is given, so validation is up to whoever
/// creates it.
/// </summary>
public sealed class PersonalServerRecord
{
    public PersonalServerRecord(string address, string name)
    {
        Address = address;
        Name = name;
    }

    public string Address { get; }

    public string Name { get; }
}

/// <summary>用户显式保存的 LanriZo 服务器；网络发现结果不能写入此表。</summary>
public static class PersonalServers
{
    /// <summary>
    /// This cap applies both when the file is loaded and when an entry is added.
    /// </summary>
    public const int MaximumRecords = 64;
    const int MaximumNameLength = 50;
    const string FilePath = "data:/LanriZoPersonalServers.json";
    const string LegacyPath = "data:/ScMultiplayerPersonalServers.json";

    /// <summary>
    /// Guards s_records and s_loaded, and the increments of s_revision.
    /// </summary>
    static readonly object Gate = new();
    static readonly List<PersonalServerRecord> s_records = new();
    static bool s_loaded;
    /// <summary>
    /// Goes up only after a successful save, so a listener can compare it to see whether the saved
    /// list changed.
    /// </summary>
    static int s_revision;

    /// <summary>
    /// Invoked after Gate is released, so handlers do not run while holding the lock.
    /// </summary>
    public static event Action Changed;

    public static int Revision
    {
        get { return s_revision; }
    }

    public static PersonalServerRecord[] Records
    {
        // Returns a copy, so callers cannot change the stored list through it.
        get { lock (Gate) { EnsureLoadedLocked(); return s_records.ToArray(); } }
    }

    public static void Load()
    {
        lock (Gate) EnsureLoadedLocked();
    }

    /// <summary>
    /// The name must be 1 to 50 characters after trimming, with no control characters. Adding an
    /// address that is already saved replaces the old entry and moves it to the end of the list.
    /// </summary>
    public static bool TryAdd(string address, string name, out string error)
    {
        if (!TryNormalizeAddress(address, out string normalized, out error)) return false;
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > MaximumNameLength || name.Any(char.IsControl))
        {
            error = "显示名称必须为 1-" + MaximumNameLength + " 个可打印字符";
            return false;
        }

        lock (Gate)
        {
            EnsureLoadedLocked();
            // The duplicate is removed before the cap is checked, so a full list of 64 can still
            // rename an existing entry.
            s_records.RemoveAll(record => string.Equals(record.Address, normalized, StringComparison.OrdinalIgnoreCase));
            if (s_records.Count >= MaximumRecords)
            {
                error = "个人服务器最多 " + MaximumRecords + " 条";
                return false;
            }
            s_records.Add(new PersonalServerRecord(normalized, name));
            if (!SaveLocked(out error)) return false;
            ++s_revision;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Fails when the address will not normalize or is not in the list.
    /// </summary>
    public static bool Remove(string address, out string error)
    {
        if (!TryNormalizeAddress(address, out string normalized, out error)) return false;
        lock (Gate)
        {
            EnsureLoadedLocked();
            if (s_records.RemoveAll(record => string.Equals(record.Address, normalized, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                error = "没有找到个人服务器：" + normalized;
                return false;
            }
            if (!SaveLocked(out error)) return false;
            ++s_revision;
        }
        Changed?.Invoke();
        return true;
    }

    public static bool TryNormalizeAddress(string address, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = null;
        string value = (address ?? string.Empty).Trim();
        if (value.Length == 0 || value.Length > 1024)
        {
            error = "服务器地址为空或过长";
            return false;
        }

        // Only http and https URLs are unwrapped. Their scheme, path and query are dropped, and a
        // default port is left off.
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            value = uri.Host + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port);

        int port = 0;
        string host;
        // Bracketed IPv6 form: for "[::1]:25565", close is 4, the host is "::1" and the port is
        // 25565. The input "[]" fails because close is 1.
        if (value.StartsWith("[", StringComparison.Ordinal))
        {
            int close = value.IndexOf(']');
            if (close <= 1)
            {
                error = "IPv6 地址格式错误";
                return false;
            }
            host = value.Substring(1, close - 1);
            // After the closing bracket there must be nothing, or a colon followed by an integer.
            // "[::1]x" is refused.
            if (close + 1 < value.Length && (value[close + 1] != ':' || !int.TryParse(value.Substring(close + 2), out port)))
            {
                error = "端口格式错误";
                return false;
            }
        }
        else
        {
            // The port is split off only when there is exactly one colon and it is not the first
            // character. A bare IPv6 host such as "::1" has several colons, so it is kept whole.
            int last = value.LastIndexOf(':');
            int firstColon = value.IndexOf(':');
            if (last > 0 && last == firstColon && int.TryParse(value.Substring(last + 1), out int parsedPort))
            {
                host = value.Substring(0, last);
                port = parsedPort;
            }
            else
            {
                // A port range such as "host:1000-2000" gets its own error, instead of failing
                // later as a bad host name.
                if (last > 0 && last == firstColon && value.Substring(last + 1).Contains('-'))
                {
                    error = "个人服务器地址只支持 host 或 host:端口，不支持端口区间（host:P-N）";
                    return false;
                }
                host = value;
            }
        }

        host = host.Trim();
        // 253 is the largest host name length allowed here.
        if (host.Length == 0 || host.Length > 253 || host.Any(char.IsWhiteSpace) || host.Any(char.IsControl))
        {
            error = "服务器主机名非法";
            return false;
        }
        // An IP literal passes. Otherwise the text must be something Uri.CheckHostName does not
        // classify as Unknown.
        if (!IPAddress.TryParse(host, out _) && Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            error = "服务器主机名非法：" + host;
            return false;
        }
        // int.TryParse accepts a sign, so "host:-1" reaches this check and fails. Port 0 passes
        // and is treated as no port.
        if (port < 0 || port > 65535)
        {
            error = "端口超出范围";
            return false;
        }

        // For example, host "::1" with port 8080 gives "[::1]:8080", and "host:0" gives "host".
        normalized = (host.Contains(":") ? "[" + host + "]" : host) + (port > 0 ? ":" + port : string.Empty);
        return true;
    }

    /// <summary>
    /// s_loaded is set before reading, so a failed read is not retried and the list stays empty.
    /// Entries are skipped if a field is missing, the address is invalid, the name is empty or too
    /// long, or the address is a duplicate. Reading stops once 64 entries are loaded.
    /// </summary>
    static void EnsureLoadedLocked()
    {
        if (s_loaded) return;
        s_loaded = true;
        s_records.Clear();

        string source = Storage.FileExists(FilePath) ? FilePath
            : Storage.FileExists(LegacyPath) ? LegacyPath : null;
        if (source == null) return;
        try
        {
            using Stream stream = Storage.OpenFile(source, OpenFileMode.Read);
            using JsonDocument document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return;
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                if (s_records.Count >= MaximumRecords) break;
                if (!item.TryGetProperty("address", out JsonElement addressElement)
                    || !item.TryGetProperty("name", out JsonElement nameElement))
                    continue;
                if (!TryNormalizeAddress(addressElement.GetString(), out string normalized, out _)) continue;
                // If the address or name is not a JSON string or null, GetString throws. That
                // lands in the catch, which discards every record read so far.
                string name = nameElement.GetString()?.Trim();
                if (string.IsNullOrEmpty(name) || name.Length > MaximumNameLength) continue;
                if (!s_records.Any(record => string.Equals(record.Address, normalized, StringComparison.OrdinalIgnoreCase)))
                    s_records.Add(new PersonalServerRecord(normalized, name));
            }
            // The migrated list is written to the new file name and the save result is ignored.
            // The legacy file itself is not deleted.
            if (source == LegacyPath) SaveLocked(out _);
        }
        catch (Exception ex)
        {
            ModLog.Warn("[ZalneRex][personal] Read failed: " + ex.Message);
            s_records.Clear();
        }
    }

    /// <summary>
    /// Writes the whole list to a temporary file, then moves it over the real path. If anything
    /// fails, the temporary file is deleted on a best-effort basis and the exception type and
    /// message are returned as the error.
    /// </summary>
    static bool SaveLocked(out string error)
    {
        error = null;
        string temp = "data:/LanriZoPersonalServers.json.tmp";
        try
        {
            using (Stream stream = Storage.OpenFile(temp, OpenFileMode.Create))
            using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartArray();
                foreach (PersonalServerRecord record in s_records)
                {
                    writer.WriteStartObject();
                    writer.WriteString("address", record.Address);
                    writer.WriteString("name", record.Name);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.Flush();
            }
            Storage.MoveFile(temp, FilePath);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + " " + ex.Message;
            try { if (Storage.FileExists(temp)) Storage.DeleteFile(temp); } catch (Exception) { }
            return false;
        }
    }
}
