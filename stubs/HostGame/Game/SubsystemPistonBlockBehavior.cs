// Stand-in for the host game's SubsystemPistonBlockBehavior (members the mods call; private fields and handlers reached by name): pistons move one cell as moving sets and land them into the terrain.
using Engine;
using TemplatesDatabase;

namespace Game;

public class SubsystemPistonBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    /// <summary>The speed of a piston's set (cells per second).</summary>
    public const float PistonSpeed = 2f;
    /// <summary>The most blocks a piston pushes.</summary>
    public const int MaxPushedBlocks = 8;

    /// <summary>Piston actions waiting for the next update, by piston cell (1 extend, 0 retract).</summary>
    private Dictionary<Point3, int> m_actions = new Dictionary<Point3, int>();
    private SubsystemMovingBlocks m_subsystemMovingBlocks = null!;

    public override int[] HandledBlocks => new[] { PistonBlock.Index, PistonHeadBlock.Index };

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Each waiting action runs once the piston's own set has landed.</summary>
    public virtual void Update(float dt)
    {
        foreach (KeyValuePair<Point3, int> action in m_actions.ToList())
        {
            if (m_subsystemMovingBlocks.MovingBlockSets.Any(s => s.Id == "Piston" && s.Tag is Point3 p && p == action.Key)) continue;
            m_actions.Remove(action.Key);
            MovePiston(action.Key, action.Value != 0);
        }
    }

    /// <summary>The piston's circuit element asks for it to be extended (or retracted) at the next update.</summary>
    internal void AdvancePiston(Point3 point, bool extend) => m_actions[point] = extend ? 1 : 0;

    /// <summary>Extending: the head (at offset 0) and the line of blocks in front of it (at most 8, up to the first air
    /// cell) move one cell along the face. Retracting: the head (at offset 1) moves one cell back into the piston. The
    /// moved cells become air, the piston's extended bit changes, and a "Piston" set tagged with the piston cell moves
    /// from the piston cell.</summary>
    private void MovePiston(Point3 point, bool extend)
    {
        Terrain terrain = SubsystemTerrain.Terrain;
        int value = terrain.GetCellValue(point.X, point.Y, point.Z);
        int data = Terrain.ExtractData(value);
        if (Terrain.ExtractContents(value) != PistonBlock.Index || PistonBlock.GetIsExtended(data) == extend) return;
        int face = PistonBlock.GetFace(data);
        if (face > 5) return;
        Point3 direction = CellFace.FaceToPoint3(face);
        int head = Terrain.MakeBlockValue(PistonHeadBlock.Index, 0, PistonHeadBlock.SetFace(PistonHeadBlock.SetMode(0, PistonBlock.GetMode(data)), face));
        var blocks = new List<MovingBlock>();
        if (extend)
        {
            blocks.Add(new MovingBlock { Offset = Point3.Zero, Value = head });
            for (int i = 1; ; i++)
            {
                Point3 p = point + direction * i;
                if (!terrain.IsCellValid(p.X, p.Y, p.Z)) return;
                int pushed = terrain.GetCellValue(p.X, p.Y, p.Z);
                if (Terrain.ExtractContents(pushed) == 0) break;
                if (i > MaxPushedBlocks) return;
                blocks.Add(new MovingBlock { Offset = direction * i, Value = pushed });
            }
        }
        else
        {
            Point3 p = point + direction;
            int headValue = terrain.GetCellValue(p.X, p.Y, p.Z);
            if (Terrain.ExtractContents(headValue) == PistonHeadBlock.Index) blocks.Add(new MovingBlock { Offset = direction, Value = headValue });
        }
        foreach (MovingBlock block in blocks)
        {
            if (block.Offset != Point3.Zero) SubsystemTerrain.ChangeCell(point.X + block.Offset.X, point.Y + block.Offset.Y, point.Z + block.Offset.Z, 0);
        }
        SubsystemTerrain.ChangeCell(point.X, point.Y, point.Z, Terrain.ReplaceData(value, extend ? data | 1 : data & ~1));
        if (blocks.Count == 0) return;
        m_subsystemMovingBlocks.AddMovingBlockSet(new Vector3(point), new Vector3(point + (extend ? direction : -direction)), PistonSpeed, 0f, 0f, Vector2.Zero, blocks, "Piston", point, false);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        m_subsystemMovingBlocks = Project.FindSubsystem<SubsystemMovingBlocks>(true);
        m_subsystemMovingBlocks.Stopped += MovingBlocksStopped;
        m_subsystemMovingBlocks.CollidedWithTerrain += MovingBlocksCollidedWithTerrain;
    }

    /// <summary>A stopped piston set writes its blocks into the cells where it stands (but for the piston's own cell,
    /// where a retracted head goes back into the piston) and goes away.</summary>
    private void MovingBlocksStopped(IMovingBlockSet movingBlockSet)
    {
        if (movingBlockSet.Id != "Piston") return;
        Vector3 position = movingBlockSet.Position;
        var origin = new Point3((int)MathF.Round(position.X), (int)MathF.Round(position.Y), (int)MathF.Round(position.Z));
        foreach (MovingBlock block in movingBlockSet.Blocks)
        {
            Point3 p = origin + block.Offset;
            if (movingBlockSet.Tag is Point3 piston && p == piston) continue;
            if (SubsystemTerrain.Terrain.IsCellValid(p.X, p.Y, p.Z)) SubsystemTerrain.ChangeCell(p.X, p.Y, p.Z, block.Value, true);
        }
        m_subsystemMovingBlocks.RemoveMovingBlockSet(movingBlockSet);
    }

    /// <summary>A piston set stops where it meets the terrain.</summary>
    private void MovingBlocksCollidedWithTerrain(IMovingBlockSet movingBlockSet, Point3 p)
    {
        if (movingBlockSet.Id == "Piston") movingBlockSet.Stop();
    }
}
