// Stand-in for the host game's Key (the keys the mods name).
namespace Engine.Input;

public enum Key
{
    BackSpace,
    Delete,
    LeftArrow,
    RightArrow,
    Home,
    End,
    Enter,
    Escape,
    U
}
