// Stand-in for the host game's SettingsManager (members the mods call): the player's settings.
namespace Game;

public static class SettingsManager
{
    /// <summary>How far a creative player reaches, in metres.</summary>
    public static float CreativeReach { get; set; } = 7.5f;
}
