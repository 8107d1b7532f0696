// Stand-in for the host game's Subtexture (members the mods call): a part of a texture (nothing is drawn here).
namespace Game;

public class Subtexture
{
}
