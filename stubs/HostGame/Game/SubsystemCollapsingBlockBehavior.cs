// Stand-in for the host game's SubsystemCollapsingBlockBehavior (members the mods call; private fields read by name): collapsing blocks fall as moving sets and land on a support block.
using Engine;
using TemplatesDatabase;

namespace Game;

public class SubsystemCollapsingBlockBehavior : SubsystemBlockBehavior
{
    /// <summary>A falling column starts at rest and gains this speed per second.</summary>
    public const float FallAcceleration = 10f;

    private SubsystemMovingBlocks m_subsystemMovingBlocks = null!;
    private SubsystemTime m_subsystemTime = null!;
    private Dictionary<Point3, bool> m_toMove = new();
    private Dictionary<Point3, bool> m_toCollapse = new();
    private Dictionary<Point3, bool> m_toUpdate = new();
    private List<IMovingBlockSet> m_toRemove = new();

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        m_subsystemMovingBlocks = Project.FindSubsystem<SubsystemMovingBlocks>(true);
        m_subsystemTime = Project.FindSubsystem<SubsystemTime>(true);
        m_subsystemMovingBlocks.Stopped += MovingBlocksStopped;
        m_subsystemMovingBlocks.CollidedWithTerrain += MovingBlocksCollidedWithTerrain;
    }

    public override int[] HandledBlocks => new[] { SandBlock.Index, GravelBlock.Index };

    /// <summary>The cell is looked at once the current changes are done (a delayed execution at the current game time).</summary>
    public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
    {
        if (m_toUpdate.Count == 0) m_subsystemTime.QueueGameTimeDelayedExecution(m_subsystemTime.GameTime, ProcessCollapses);
        m_toUpdate[new Point3(x, y, z)] = true;
    }

    /// <summary>A collapsing block with no support under it falls with the column of collapsing blocks on top of it
    /// (at most 256): its cells become air, and a "CollapsingBlock" set (offsets 0..n-1 up from the bottom cell) falls
    /// from rest toward (x, -n-1, z), testing collision.</summary>
    private void ProcessCollapses()
    {
        Terrain terrain = SubsystemTerrain.Terrain;
        foreach (Point3 p in m_toUpdate.Keys.ToList())
        {
            m_toUpdate.Remove(p);
            if (!IsCollapsible(terrain.GetCellValue(p.X, p.Y, p.Z)) || p.Y < 1 || IsCollapseSupportBlock(terrain.GetCellValue(p.X, p.Y - 1, p.Z))) continue;
            var blocks = new List<MovingBlock>();
            for (int y = p.Y; y < TerrainChunk.Height && blocks.Count < 256 && IsCollapsible(terrain.GetCellValue(p.X, y, p.Z)); y++)
                blocks.Add(new MovingBlock { Offset = new Point3(0, y - p.Y, 0), Value = terrain.GetCellValue(p.X, y, p.Z) });
            foreach (MovingBlock block in blocks) SubsystemTerrain.ChangeCell(p.X, p.Y + block.Offset.Y, p.Z, 0);
            m_subsystemMovingBlocks.AddMovingBlockSet(new Vector3(p), new Vector3(p.X, -blocks.Count - 1, p.Z), 0f, FallAcceleration, 0f, Vector2.Zero, blocks, "CollapsingBlock", p, true);
        }
    }

    private static bool IsCollapsible(int value) => Terrain.ExtractContents(value) is SandBlock.Index or GravelBlock.Index;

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
