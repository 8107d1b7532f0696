// Stand-in for the host game's Storage (members the mods call): "data:" is the player's folder (--data), "app:" the program's folder.
namespace Engine;

public static class Storage
{
    /// <summary>The system folder that "data:" names; set from the --data option at start.</summary>
    public static string DataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "data");

    public static string GetSystemPath(string path)
    {
        if (path.StartsWith("data:", StringComparison.Ordinal)) return Path.Combine(DataDirectory, path.Substring(5).TrimStart('/', '\\'));
        if (path.StartsWith("app:", StringComparison.Ordinal)) return Path.Combine(AppContext.BaseDirectory, path.Substring(4).TrimStart('/', '\\'));
        return path;
    }

    public static string CombinePaths(params string[] paths)
    {
        string result = "";
        foreach (string part in paths)
        {
            if (string.IsNullOrEmpty(part)) continue;
            if (result.Length == 0) result = part;
            else if (result.EndsWith('/')) result += part.TrimStart('/');
            else result += "/" + part.TrimStart('/');
        }
        return result;
    }

    public static string GetFileName(string path) => Path.GetFileName(path.TrimEnd('/'));
    public static string GetDirectoryName(string path)
    {
        int i = path.TrimEnd('/').LastIndexOf('/');
        return i < 0 ? "" : path.Substring(0, i);
    }

    public static bool FileExists(string path) => File.Exists(GetSystemPath(path));
    public static bool DirectoryExists(string path) => Directory.Exists(GetSystemPath(path));
    public static long GetFileSize(string path) => new FileInfo(GetSystemPath(path)).Length;
    public static DateTime GetFileLastWriteTime(string path) => File.GetLastWriteTimeUtc(GetSystemPath(path));
    public static void CreateDirectory(string path) => Directory.CreateDirectory(GetSystemPath(path));
    public static void DeleteFile(string path) => File.Delete(GetSystemPath(path));
    public static void DeleteDirectory(string path) => Directory.Delete(GetSystemPath(path), true);
    public static void MoveFile(string sourcePath, string destinationPath) => File.Move(GetSystemPath(sourcePath), GetSystemPath(destinationPath), true);

    /// <summary>Names (not paths) of the files directly in a folder; none when the folder is missing.</summary>
    public static IEnumerable<string> ListFileNames(string path)
    {
        string dir = GetSystemPath(path);
        return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList()! : Enumerable.Empty<string>();
    }

    public static IEnumerable<string> ListDirectoryNames(string path)
    {
        string dir = GetSystemPath(path);
        return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList()! : Enumerable.Empty<string>();
    }

    public static Stream OpenFile(string path, OpenFileMode openFileMode)
    {
        string sys = GetSystemPath(path);
        if (openFileMode != OpenFileMode.Read) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sys))!);
        return openFileMode switch
        {
            OpenFileMode.Read => new FileStream(sys, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            OpenFileMode.ReadWrite => new FileStream(sys, FileMode.Open, FileAccess.ReadWrite),
            OpenFileMode.Create => new FileStream(sys, FileMode.Create, FileAccess.ReadWrite),
            _ => new FileStream(sys, FileMode.OpenOrCreate, FileAccess.ReadWrite)
        };
    }

    public static string ReadAllText(string path) => File.ReadAllText(GetSystemPath(path));
    public static void WriteAllText(string path, string text)
    {
        string sys = GetSystemPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sys))!);
        File.WriteAllText(sys, text);
    }
}
