// Stand-in for the host game's RaycastMode (members the mods call).
namespace Game;

public enum RaycastMode
{
    Interaction,
    Digging
}
