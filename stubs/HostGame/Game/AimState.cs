// Stand-in for the host game's AimState (members the mods call): the phase of an aim gesture.
namespace Game;

public enum AimState
{
    InProgress,
    Cancelled,
    Completed
}
