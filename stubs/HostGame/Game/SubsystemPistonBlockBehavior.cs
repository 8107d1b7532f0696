// Stand-in for the host game's SubsystemPistonBlockBehavior (members the mods call; private fields and handlers reached by name): pistons land their moving sets into the terrain.
using Engine;
using TemplatesDatabase;

namespace Game;

public class SubsystemPistonBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    /// <summary>Piston actions waiting for the next update, by piston cell.</summary>
    private Dictionary<Point3, int> m_actions = new Dictionary<Point3, int>();
    private SubsystemMovingBlocks m_subsystemMovingBlocks = null!;

    public override int[] HandledBlocks => new[] { PistonBlock.Index, PistonHeadBlock.Index };

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt)
    {
        m_actions.Clear();
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        m_subsystemMovingBlocks = Project.FindSubsystem<SubsystemMovingBlocks>(true);
        m_subsystemMovingBlocks.Stopped += MovingBlocksStopped;
        m_subsystemMovingBlocks.CollidedWithTerrain += MovingBlocksCollidedWithTerrain;
    }

    /// <summary>A stopped piston set writes its blocks into the cells where it stands and goes away.</summary>
    private void MovingBlocksStopped(IMovingBlockSet movingBlockSet)
    {
        if (movingBlockSet.Id != "Piston") return;
        Vector3 position = movingBlockSet.Position;
        var origin = new Point3((int)MathF.Round(position.X), (int)MathF.Round(position.Y), (int)MathF.Round(position.Z));
        foreach (MovingBlock block in movingBlockSet.Blocks)
        {
            Point3 p = origin + block.Offset;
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
