// Stand-in for the host game's PistonMode (members the mods call): how a piston moves blocks.
namespace Game;

public enum PistonMode
{
    Mode0,
    Mode1,
    Mode2
}
