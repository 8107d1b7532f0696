// Stand-in for the host game's PlayerClass (members the mods call).
namespace Game;

public enum PlayerClass
{
    Male = 0,
    Female = 1,
}
