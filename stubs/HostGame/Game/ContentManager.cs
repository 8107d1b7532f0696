// Stand-in for the host game's ContentManager (members the mods call): content by name, read from the Content folders
// beside the loaded mods (NAME.xml, NAME.txt), then from the stand-in's own built-in content.
using System.Xml.Linq;

namespace Game;

public static class ContentManager
{
    private static readonly List<string> s_folders = new();
    private static readonly Dictionary<string, string> s_builtIn = new()
    {
        ["Screens/MainMenuScreen"] =
            "<MainMenuScreen>" +
            "<StackPanelWidget Name=\"Buttons\" Direction=\"Vertical\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\">" +
            "<BevelledButtonWidget Name=\"Play\" Text=\"PLAY\" Size=\"310, 60\" Margin=\"0, 4\" />" +
            "<BevelledButtonWidget Name=\"Quit\" Text=\"QUIT\" Size=\"310, 60\" Margin=\"0, 4\" />" +
            "</StackPanelWidget>" +
            "</MainMenuScreen>",
    };

    private static readonly List<object> s_loaded = new();

    /// <summary>True for an object this manager handed out (shared content is never disposed by its users).</summary>
    public static bool IsContent(object content) => content != null && s_loaded.Contains(content);

    /// <summary>Adds a folder content is looked up in (the loader adds the Content folder beside each mod).</summary>
    public static void AddFolder(string folder)
    {
        if (Directory.Exists(folder) && !s_folders.Contains(folder)) s_folders.Add(folder);
    }

    /// <summary>XML (XElement) or text (string) content; other types are made blank (nothing is drawn in the stand-in).</summary>
    public static T Get<T>(string name)
    {
        if (typeof(T) == typeof(XElement)) return (T)(object)XElement.Parse(Read(name, ".xml"));
        if (typeof(T) == typeof(string)) return (T)(object)Read(name, ".txt");
        T content = Activator.CreateInstance<T>();
        s_loaded.Add(content!);
        return content;
    }

    private static string Read(string name, string extension)
    {
        foreach (string folder in s_folders)
        {
            string path = Path.Combine(folder, name + extension);
            if (File.Exists(path)) return File.ReadAllText(path);
        }
        if (s_builtIn.TryGetValue(name, out string? text)) return text;
        throw new InvalidOperationException("Content \"" + name + "\" not found.");
    }
}
