// Stand-in for the host game's WorldInfo (members the mods call): a saved world's folder and settings.
namespace Game;

public class WorldInfo
{
    /// <summary>The world's folder, "data:/Worlds/NAME".</summary>
    public string DirectoryName { get; set; } = "";
    public WorldSettings WorldSettings { get; set; } = new();
    public DateTime LastSaveTime { get; set; }
}
