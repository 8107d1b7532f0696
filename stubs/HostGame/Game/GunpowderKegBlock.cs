// Stand-in for the host game's GunpowderKegBlock (members the mods call): the gunpowder keg; its fuse burns at FuseOffset.
using Engine;

namespace Game;

public class GunpowderKegBlock : Block
{
    public const int Index = 109;
    public Vector3 FuseOffset = new Vector3(0.5f, 0.75f, 0.5f);
}
