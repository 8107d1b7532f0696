// Stand-in for the host game's WidgetInputDevice (members the mods call): the input devices a player uses.
namespace Game;

[Flags]
public enum WidgetInputDevice
{
    None = 0
}
