// Stand-in for the host game's SubsystemCollapsingBlockBehavior (members the mods call; private fields read by name): collapsing blocks fall as moving sets and land on a support block.
using Engine;
using TemplatesDatabase;

namespace Game;

public class SubsystemCollapsingBlockBehavior : SubsystemBlockBehavior
{
    private SubsystemMovingBlocks m_subsystemMovingBlocks = null!;
    private Dictionary<Point3, bool> m_toMove = new();
    private Dictionary<Point3, bool> m_toCollapse = new();
    private Dictionary<Point3, bool> m_toUpdate = new();
    private List<IMovingBlockSet> m_toRemove = new();

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        m_subsystemMovingBlocks = Project.FindSubsystem<SubsystemMovingBlocks>(true);
        m_subsystemMovingBlocks.Stopped += MovingBlocksStopped;
        m_subsystemMovingBlocks.CollidedWithTerrain += MovingBlocksCollidedWithTerrain;
    }

    public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
    {
        m_toUpdate[new Point3(x, y, z)] = true;
    }

    /// <summary>A landed collapsing set writes its blocks where it stopped and goes away.</summary>
    private void MovingBlocksStopped(IMovingBlockSet movingBlockSet)
    {
        if (movingBlockSet.Id != "CollapsingBlock") return;
        Point3 at = new Point3((int)MathF.Round(movingBlockSet.Position.X), (int)MathF.Round(movingBlockSet.Position.Y), (int)MathF.Round(movingBlockSet.Position.Z));
        foreach (MovingBlock block in movingBlockSet.Blocks)
            SubsystemTerrain.ChangeCell(at.X + block.Offset.X, at.Y + block.Offset.Y, at.Z + block.Offset.Z, block.Value, true);
        m_subsystemMovingBlocks.RemoveMovingBlockSet(movingBlockSet);
    }

    private void MovingBlocksCollidedWithTerrain(IMovingBlockSet movingBlockSet, Point3 p)
    {
        if (movingBlockSet.Id == "CollapsingBlock" && IsCollapseSupportBlock(SubsystemTerrain.Terrain.GetCellValue(p.X, p.Y, p.Z)))
            movingBlockSet.Stop();
    }

    /// <summary>Anything but air holds a falling block up.</summary>
    private bool IsCollapseSupportBlock(int value) => Terrain.ExtractContents(value) != 0;
}
