// Stand-in for the host game's WidgetAlignment (members the mods call).
namespace Game;

public enum WidgetAlignment
{
    Near,
    Center,
    Far,
    Stretch
}
