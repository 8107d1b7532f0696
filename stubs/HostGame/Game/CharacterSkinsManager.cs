// Stand-in for the host game's CharacterSkinsManager (members the mods call): two built-in skins, one per player class, and the custom ".scskin" files found in data:/CharacterSkins.
using Engine;

namespace Game;

public static class CharacterSkinsManager
{
    public const string SkinsDirectoryName = "data:/CharacterSkins";

    private static readonly string[] s_builtIn = { "Male", "Female" };
    private static readonly List<string> s_names = new(s_builtIn);

    public static ReadOnlyList<string> CharacterSkinsNames => new(s_names);

    /// <summary>Built-in skins first, then every file of the skins folder.</summary>
    public static void UpdateCharacterSkinsList()
    {
        s_names.Clear();
        s_names.AddRange(s_builtIn);
        if (Storage.DirectoryExists(SkinsDirectoryName))
            s_names.AddRange(Storage.ListFileNames(SkinsDirectoryName));
    }

    public static bool IsBuiltIn(string name) => Array.IndexOf(s_builtIn, name) >= 0;

    /// <summary>The class a built-in skin belongs to; null for a custom skin.</summary>
    public static PlayerClass? GetPlayerClass(string name) => name == "Male" ? PlayerClass.Male : name == "Female" ? PlayerClass.Female : null;

    /// <summary>The file of a custom skin; null for a built-in one.</summary>
    public static string GetFileName(string name) => IsBuiltIn(name) ? null! : Storage.CombinePaths(SkinsDirectoryName, name);
}
