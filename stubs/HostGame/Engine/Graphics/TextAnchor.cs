// Stand-in for the host game's TextAnchor (members the mods call): where text sits relative to its position.
namespace Engine.Graphics;

[Flags]
public enum TextAnchor
{
    Default = 0,
    Left = 0,
    Top = 0,
    HorizontalCenter = 1,
    Right = 2,
    VerticalCenter = 4,
    Bottom = 8,
    Center = HorizontalCenter | VerticalCenter
}
