// Stand-in for the host game's SubsystemPalette (members the mods call): the paint colours (16, by index).
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemPalette : Subsystem
{
    private static readonly Color[] s_colors =
    {
        new Color(255, 255, 255), new Color(181, 255, 255), new Color(255, 181, 255), new Color(160, 181, 255),
        new Color(255, 240, 160), new Color(181, 255, 181), new Color(255, 181, 160), new Color(181, 181, 181),
        new Color(112, 112, 112), new Color(32, 112, 112), new Color(112, 32, 112), new Color(26, 52, 128),
        new Color(87, 54, 31), new Color(24, 116, 24), new Color(136, 32, 32), new Color(24, 24, 24)
    };

    /// <summary>The colour of a paint index; no paint is white.</summary>
    public static Color GetColor(SubsystemTerrain subsystemTerrain, int? index) =>
        index.HasValue ? s_colors[index.Value & 15] : Color.White;
}
