using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using LanriZo.Join;
using System.Runtime.Versioning;

namespace LanriZo.Transfer;

/// <summary>
/// Packages a world directory into a zip archive and extracts it again.
/// Uses System.IO.Compression only; no Survivalcraft extractor internals.
/// </summary>
public static class WorldPack
{
    public static byte[] Pack(string worldDirectory, out int fileCount, out long totalBytes)
    {
        fileCount = 0;
        totalBytes = 0;

        using var ms = new MemoryStream();
        // leaveOpen is true so the archive can be disposed, which writes the central directory,
        // while ms stays readable for ToArray.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            if (!Directory.Exists(worldDirectory))
            {
                return ms.ToArray();
            }

            string root = Path.GetFullPath(worldDirectory);
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Relative names use '/' so the archive reads the same on every platform.
                string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                // The same sanitizer and size cap are applied as in Unpack, so anything packed
                // here passes that unpacker's checks.
                if (!WorldArchivePolicy.TrySanitizeEntryName(rel, out string? safeRel, out _))
                {
                    // Bad name cannot round-trip through the guarded unpacker.
                    continue;
                }

                var info = new FileInfo(file);
                if (!WorldArchivePolicy.IsEntrySizeAllowed(info.Length, out _))
                {
                    continue; // over-cap entries are dropped up front
                }

                ZipArchiveEntry entry = archive.CreateEntry(safeRel!, CompressionLevel.Fastest);
                using Stream zs = entry.Open();
                using var fs = File.OpenRead(file);
                fs.CopyTo(zs);
                fileCount++;
                totalBytes += info.Length;
            }
        }

        // The archive is disposed by this point, so the bytes include the complete zip directory.
        return ms.ToArray();
    }

    /// <summary>
    /// Extracts a world zip into <paramref name="targetDirectory"/>.
    /// Returns the number of files written; <paramref name="reason"/> is set when
    /// the archive is rejected by the extraction guards or extraction fails.
    /// </summary>
    public static int Unpack(byte[] pak, string targetDirectory, out long writtenBytes, out string? reason)
    {
        writtenBytes = 0;
        reason = null;
        int written = 0;

        try
        {
            Directory.CreateDirectory(targetDirectory);
            // A null pak becomes an empty stream. ZipArchive then throws, and the catch reports
            // that as the reason.
            using var ms = new MemoryStream(pak ?? []);

            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (!WorldArchivePolicy.TrySanitizeEntryName(entry.FullName, out string? safe, out reason))
                {
                    // Rejection stops at the first bad entry. Files from earlier entries stay on
                    // disk and are included in the returned count.
                    return written; // zip-slip / bad name: reject the whole archive
                }

                if (!WorldArchivePolicy.IsEntrySizeAllowed(entry.Length, out reason))
                {
                    return written; // advertised size over the cap: reject the whole archive
                }

                string destination = Path.Combine(
                    targetDirectory,
                    safe!.Replace('/', Path.DirectorySeparatorChar));
                string? dir = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using Stream zs = entry.Open();
                using var fs = File.Create(destination);
                zs.CopyTo(fs);
                // writtenBytes adds the advertised entry length, not the bytes counted during the
                // copy.
                writtenBytes += entry.Length;
                written++;
            }
        }
        catch (Exception ex)
        {
            // Any I/O or zip error ends extraction, and the count still reflects the files already
            // written.
            reason = ex.GetType().Name + " " + ex.Message;
        }

        return written;
    }
}
