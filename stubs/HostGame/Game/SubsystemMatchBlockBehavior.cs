// Stand-in for the host game's SubsystemMatchBlockBehavior (members the mods call): the match's use, which lights the fuse of a gunpowder keg or detonator.
using Engine;

namespace Game;

public class SubsystemMatchBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { MatchBlock.Index };

    /// <summary>Used on a gunpowder keg or detonator whose fuse is not lit yet, the match lights the fuse and is used up.</summary>
    public override bool OnUse(Ray3 ray, ComponentMiner componentMiner)
    {
        if (componentMiner.Raycast<TerrainRaycastResult>(ray, RaycastMode.Interaction) is not TerrainRaycastResult result || BlocksManager.Blocks[Terrain.ExtractContents(result.Value)] is not (GunpowderKegBlock or DetonatorBlock)) return false;
        if (!Project.FindSubsystem<SubsystemExplosivesBlockBehavior>(true).IgniteFuse(result.CellFace.X, result.CellFace.Y, result.CellFace.Z)) return false;
        componentMiner.RemoveActiveTool(1);
        return true;
    }
}
