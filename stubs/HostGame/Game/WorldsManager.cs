// Stand-in for the host game's WorldsManager (members the mods call): the worlds saved under data:/Worlds, and their export/import as zip archives.
using System.IO.Compression;
using System.Xml.Linq;
using Engine;
using TemplatesDatabase;

namespace Game;

public static class WorldsManager
{
    public const string WorldsDirectoryName = "data:/Worlds";

    private static readonly List<WorldInfo> s_worldInfos = new();

    public static ReadOnlyList<WorldInfo> WorldInfos => new(s_worldInfos);

    /// <summary>Re-reads the world folders (those holding a Project.xml), sorted by folder name.</summary>
    public static void UpdateWorldsList()
    {
        s_worldInfos.Clear();
        foreach (string name in Storage.ListDirectoryNames(WorldsDirectoryName))
        {
            WorldInfo? info = GetWorldInfo(Storage.CombinePaths(WorldsDirectoryName, name));
            if (info != null) s_worldInfos.Add(info);
        }
    }

    public static WorldInfo? GetWorldInfo(string directoryName)
    {
        string path = Storage.CombinePaths(directoryName, GameManager.ProjectFileName);
        if (!Storage.FileExists(path)) return null;
        ValuesDictionary gameInfo = GameManager.ReadSubsystemValues(directoryName, "GameInfo");
        var info = new WorldInfo { DirectoryName = directoryName, LastSaveTime = Storage.GetFileLastWriteTime(path) };
        info.WorldSettings.Load(gameInfo.GetValue("WorldSettings", new ValuesDictionary()));
        return info;
    }

    /// <summary>Settings of a new world for the active user (seed empty, i.e. the generator's formulas unshifted).</summary>
    public static WorldSettings NewWorldSettings() => new() { Name = "World" };

    /// <summary>Creates a world folder with a Project.xml holding the settings (named after the settings, made unique).</summary>
    public static WorldInfo CreateWorld(WorldSettings worldSettings)
    {
        string directoryName = UniqueDirectoryName(worldSettings.Name);
        Storage.CreateDirectory(directoryName);
        var settings = new ValuesDictionary();
        worldSettings.Save(settings);
        GameManager.WriteProjectFile(directoryName, new[] { ("GameInfo", new ValuesDictionary { { "WorldSettings", settings } }) });
        UpdateWorldsList();
        return s_worldInfos.First(w => w.DirectoryName == directoryName);
    }

    public static void DeleteWorld(string directoryName)
    {
        if (Storage.DirectoryExists(directoryName)) Storage.DeleteDirectory(directoryName);
        UpdateWorldsList();
    }

    /// <summary>Writes the files of a world folder as a zip archive.</summary>
    public static void ExportWorld(string directoryName, Stream targetStream)
    {
        string source = Storage.GetSystemPath(directoryName);
        using var archive = new ZipArchive(targetStream, ZipArchiveMode.Create, true);
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            archive.CreateEntryFromFile(file, Path.GetRelativePath(source, file).Replace('\\', '/'));
    }

    /// <summary>Installs a zip archive made by ExportWorld as a new world folder; returns its directory name.</summary>
    public static string ImportWorld(Stream sourceStream)
    {
        using var archive = new ZipArchive(sourceStream, ZipArchiveMode.Read, true);
        ZipArchiveEntry project = archive.GetEntry(GameManager.ProjectFileName) ?? throw new InvalidOperationException("Not a world archive.");
        string name;
        using (Stream s = project.Open())
        {
            var settings = new WorldSettings();
            XElement gameInfo = XElement.Load(s).Elements("Subsystem").First(e => (string?)e.Attribute("Name") == "GameInfo");
            settings.Load(GameManager.ValuesFromXml(gameInfo).GetValue("WorldSettings", new ValuesDictionary()));
            name = settings.Name;
        }
        string directoryName = UniqueDirectoryName(name);
        string target = Storage.GetSystemPath(directoryName);
        Directory.CreateDirectory(target);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string path = Path.GetFullPath(Path.Combine(target, entry.FullName));
            if (!path.StartsWith(Path.GetFullPath(target), StringComparison.Ordinal)) throw new InvalidOperationException("Bad entry in world archive.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (entry.Name.Length > 0) entry.ExtractToFile(path, true);
        }
        UpdateWorldsList();
        return directoryName;
    }

    private static string UniqueDirectoryName(string name)
    {
        string clean = new string((string.IsNullOrWhiteSpace(name) ? "World" : name).Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_').ToArray()).Trim();
        string directoryName = Storage.CombinePaths(WorldsDirectoryName, clean);
        for (int i = 2; Storage.DirectoryExists(directoryName); i++) directoryName = Storage.CombinePaths(WorldsDirectoryName, clean + " " + i);
        return directoryName;
    }
}
