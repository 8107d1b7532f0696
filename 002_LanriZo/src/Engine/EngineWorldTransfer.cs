/*
 * Moves whole worlds between host and client. Export saves the live world, copies its directory
 * into a temporary folder with permissive sharing, packs that copy into bytes through
 * WorldsManager.ExportWorld, and always deletes the temporary folder. Import unpacks bytes through
 * WorldsManager.ImportWorld and returns the installed directory. Downloaded worlds are marked by a
 * marker file inside their directory, which lasts on disk. Session id and base sequence per
 * directory live only in memory for this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Engine;
using Game;
using LanriZo.Transfer;

namespace LanriZo.Engine
{
    public sealed class EngineWorldTransfer : IWorldExportSource, IWorldImporter, IDownloadedWorldStore
    {
        /// <summary>
        /// Runs before the world is saved and copied; if it throws, export stops with a reason.
        /// </summary>
        public Action? BeforeExport { get; set; }

        /// <summary>
        /// Succeeds only with a non-empty archive; worldName and directoryName are set just before
        /// the size check.
        /// </summary>
        public bool TryExport(out byte[]? pak, out string worldName, out string directoryName, out string? reason)
        {
            pak = null;
            worldName = string.Empty;
            directoryName = string.Empty;
            reason = null;
            SubsystemGameInfo? info = GameManager.Project?.FindSubsystem<SubsystemGameInfo>();
            if (info == null || string.IsNullOrEmpty(info.DirectoryName))
            {
                // A world must be loaded, because its DirectoryName is the copy source.
                reason = "主机必须先进入世界，再创建房间";
                return false;
            }

            // Masking TickCount to its low 24 bits keeps the folder suffix non-negative.
            string temp = Storage.CombinePaths("data:/Temp", "zalnerex-export-" + (Environment.TickCount & 0x00FFFFFF).ToString());
            try
            {
                // Persist the multiplayer role records before copying.
                try { BeforeExport?.Invoke(); }
                catch (Exception roleSaveEx)
                {
                    reason = "导出前保存联机角色记录失败：" + roleSaveEx.GetType().Name + " " + roleSaveEx.Message;
                    return false;
                }
                // Flush the live world first; then clone the native directory directly.
                GameManager.SaveProject(true, false);
                // The number of files copied is kept in ExportedFiles as a diagnostic.
                ExportedFiles = CopyDirectoryShared(info.DirectoryName, temp);
                using (var ms = new MemoryStream())
                {
                    // Build the archive from the temp directory with the native exporter.
                    WorldsManager.ExportWorld(temp, ms);
                    pak = ms.ToArray();
                    worldName = info.WorldSettings?.Name ?? string.Empty;
                    directoryName = info.DirectoryName;
                    if (pak.Length == 0) { reason = "导出为空"; return false; }
                    return true;
                }
            }
            catch (Exception ex) { reason = ex.GetType().Name + " " + ex.Message; return false; }
            finally { CleanupTemp(temp); }
        }
        public int ExportedFiles { get; private set; }
        /// <summary>
        /// Copies every file under sourcePath recursively and keeps relative paths. Returns the
        /// file count; throws if the source directory doesn't exist.
        /// </summary>
        private static int CopyDirectoryShared(string sourcePath, string targetPath)
        {
            // Read with permissive sharing so files still open elsewhere can be copied; 64 KiB buffers.
            string src = Storage.GetSystemPath(sourcePath);
            string dst = Storage.GetSystemPath(targetPath);
            if (!System.IO.Directory.Exists(src)) throw new System.IO.DirectoryNotFoundException(src);
            System.IO.Directory.CreateDirectory(dst);
            int count = 0;
            foreach (string from in System.IO.Directory.EnumerateFiles(src, "*", System.IO.SearchOption.AllDirectories))
            {
                string rel = System.IO.Path.GetRelativePath(src, from);
                string to = System.IO.Path.Combine(dst, rel);
                string? parent = System.IO.Path.GetDirectoryName(to);
                if (!string.IsNullOrEmpty(parent)) System.IO.Directory.CreateDirectory(parent);
                // Read, Write and Delete sharing let files other handles still hold open be
                // copied; the copy gets exclusive access.
                using (var inStream = new System.IO.FileStream(from, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 1 << 16, System.IO.FileOptions.SequentialScan))
                using (var outStream = new System.IO.FileStream(to, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 1 << 16, System.IO.FileOptions.SequentialScan))
                {
                    inStream.CopyTo(outStream, 1 << 16);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Errors are ignored so a failed cleanup never replaces the export result.
        /// </summary>
        private static void CleanupTemp(string tempPath)
        {
            try
            {
                string sys = Storage.GetSystemPath(tempPath);
                if (System.IO.Directory.Exists(sys))
                    System.IO.Directory.Delete(sys, recursive: true);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// A null payload becomes an empty stream; an empty directory name from the engine counts
        /// as a failure.
        /// </summary>
        public bool TryImport(byte[] pak, out string? installedDirectory, out string? reason)
        {
            installedDirectory = null; reason = null;
            try
            {
                using var ms = new MemoryStream(pak ?? Array.Empty<byte>());
                installedDirectory = WorldsManager.ImportWorld(ms);
                if (string.IsNullOrEmpty(installedDirectory)) { reason = "引擎未返回目录名"; return false; }
                return true;
            }
            catch (Exception ex) { reason = ex.GetType().Name + " " + ex.Message; return false; }
        }

        /// <summary>
        /// Matches the directory name case-insensitively among known worlds; returns null if none
        /// matches or enumeration throws.
        /// </summary>
        public static WorldInfo? FindImported(string directoryName)
        {
            try
            {
                ReadOnlyList<WorldInfo> worlds = WorldsManager.WorldInfos;
                for (int i = 0; i < worlds.Count; i++)
                    if (string.Equals(worlds[i].DirectoryName, directoryName, StringComparison.OrdinalIgnoreCase))
                        return worlds[i];
            }
            catch (Exception) { }
            return null;
        }

        // --- Downloaded-world marker + in-memory server sessions (client-only) ------------------
        // The marker tags a directory this process installed. Sessions are NEVER persisted.
        private const string DownloadedMarkerFileName = "LanriZoDownloadedWorld.mark";

        /// <summary>Per-directory in-memory membership for this process only. Never persisted.</summary>
        private readonly Dictionary<string, SessionMemory> m_sessionMemory = new(StringComparer.OrdinalIgnoreCase);

        private sealed class SessionMemory
        {
            public string SessionId = string.Empty;
            public long BaseSequence;
        }

        private static string MarkerPath(string directory)
        {
            return string.IsNullOrEmpty(directory) ? string.Empty : Storage.CombinePaths(directory, DownloadedMarkerFileName);
        }

        public bool IsDownloaded(string directory)
        {
            return !string.IsNullOrEmpty(directory) && Storage.FileExists(MarkerPath(directory));
        }

        /// <summary>
        /// Does nothing for an empty path or an existing marker. A write failure is only logged, so
        /// that world is never treated as downloaded.
        /// </summary>
        public void Register(string directory)
        {
            if (string.IsNullOrEmpty(directory)) return;
            if (Storage.FileExists(MarkerPath(directory))) return;
            try { Storage.WriteAllText(MarkerPath(directory), "downloaded\n"); }
            catch (Exception ex) { Log.Error("[ZalneRex] 标记下载世界失败（" + directory + "）：" + ex.GetType().Name + " " + ex.Message + " → 该目录不会被自动清理（下次清理时也不会认得它）"); }
        }

        /// <summary>
        /// Marks the directory, then replaces any earlier session. The id is trimmed and the base
        /// is clamped, so -5 becomes 0.
        /// </summary>
        public void RegisterSession(string directory, string sessionId, long baseSequence)
        {
            if (string.IsNullOrEmpty(directory)) return;
            Register(directory);
            // No disk write: see SessionMemory.
            m_sessionMemory[directory] = new SessionMemory
            {
                SessionId = (sessionId ?? string.Empty).Trim(),
                BaseSequence = Math.Max(0L, baseSequence)
            };
            ModLog.Info("[ZalneRex] Downloaded world session (this process only): " + directory +
                        " · session=" + (string.IsNullOrEmpty(sessionId) ? "(none)" : sessionId) +
                        " · base=" + Math.Max(0L, baseSequence).ToString());
        }

        public bool TryGetSession(string directory, out string sessionId, out long baseSequence)
        {
            sessionId = string.Empty;
            baseSequence = 0;
            if (string.IsNullOrEmpty(directory)) return false;
            if (!m_sessionMemory.TryGetValue(directory, out SessionMemory? memory) || memory == null) return false;
            // A session registered with a null or blank id is stored but reported as absent.
            if (string.IsNullOrEmpty(memory.SessionId)) return false;
            sessionId = memory.SessionId;
            baseSequence = memory.BaseSequence;
            return true;
        }

        public void ForgetSession(string directory)
        {
            if (string.IsNullOrEmpty(directory)) return;
            m_sessionMemory.Remove(directory);
        }

        /// <summary>
        /// Built fresh from disk on each read: only known worlds whose directory has the marker. If
        /// enumeration fails, the list is empty.
        /// </summary>
        public IReadOnlyList<string> Registered
        {
            get
            {
                // Authoritative: directories currently on disk carrying the marker.
                var result = new List<string>();
                try
                {
                    ReadOnlyList<WorldInfo> worlds = WorldsManager.WorldInfos;
                    for (int i = 0; i < worlds.Count; i++)
                    {
                        string? dir = worlds[i]?.DirectoryName;
                        if (!string.IsNullOrEmpty(dir) && IsDownloaded(dir)) result.Add(dir);
                    }
                }
                catch (Exception ex) { Log.Error("[ZalneRex] 枚举下载世界失败：" + ex.GetType().Name + " " + ex.Message + " → 本次清理按空表处理（不会误删非下载世界）"); }
                return result;
            }
        }

        /// <summary>
        /// Deletes the marker of every marked world not in directories (compared
        /// case-insensitively); a null list removes all markers. In-memory sessions are left alone.
        /// </summary>
        public void SaveRegistry(IReadOnlyList<string>? directories)
        {
            try
            {
                // "save" := remove marks for directories the caller no longer tracks.
                // No-op while the two sets match (every marked directory is still tracked).
                ReadOnlyList<WorldInfo> worlds = WorldsManager.WorldInfos;
                for (int i = 0; i < worlds.Count; i++)
                {
                    string? dir = worlds[i]?.DirectoryName;
                    if (string.IsNullOrEmpty(dir)) continue;
                    string marker = MarkerPath(dir);
                    if (!Storage.FileExists(marker)) continue;
                    bool tracked = false;
                    if (directories != null)
                        for (int k = 0; k < directories.Count; k++)
                            if (string.Equals(directories[k], dir, StringComparison.OrdinalIgnoreCase)) { tracked = true; break; }
                    if (!tracked) Storage.DeleteFile(marker);
                }
            }
            catch (Exception ex) { Log.Error("[ZalneRex] 对齐下载世界标记失败：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Session memory is dropped only after the engine deletion succeeds.
        /// </summary>
        public bool Delete(string directory, out string? reason)
        {
            reason = null;
            try { WorldsManager.DeleteWorld(directory); m_sessionMemory.Remove(directory); return true; }
            catch (Exception ex) { reason = ex.GetType().Name + " " + ex.Message; return false; }
        }
    }
}
