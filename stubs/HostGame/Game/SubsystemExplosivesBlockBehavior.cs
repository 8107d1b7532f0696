// Stand-in for the host game's SubsystemExplosivesBlockBehavior (members the mods call; private fields read by name): lit fuses of explosive blocks, counted down each frame.
using Engine;

namespace Game;

public class SubsystemExplosivesBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private class ExplosiveData
    {
        public Point3 Point;
        public float TimeToExplosion;
    }

    private Dictionary<Point3, ExplosiveData> m_explosiveDataByPoint = new();

    public override int[] HandledBlocks => new[] { GunpowderKegBlock.Index, DetonatorBlock.Index };

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Lights the fuse of the explosive block at the cell; false when it is already lit or the cell holds no block.</summary>
    public bool IgniteFuse(int x, int y, int z)
    {
        var point = new Point3(x, y, z);
        if (m_explosiveDataByPoint.ContainsKey(point) || Terrain.ExtractContents(SubsystemTerrain.Terrain.GetCellValue(x, y, z)) == 0) return false;
        m_explosiveDataByPoint[point] = new ExplosiveData { Point = point, TimeToExplosion = 5f };
        return true;
    }

    /// <summary>The stand-in's blast pressure of an explosive block whose fuse has burnt out.</summary>
    public const float ExplosionPressure = 60f;

    /// <summary>Counts every fuse down; a burnt-out fuse sets off its block's explosion (which removes the block).</summary>
    public virtual void Update(float dt)
    {
        foreach (ExplosiveData data in m_explosiveDataByPoint.Values.ToList())
        {
            data.TimeToExplosion -= dt;
            if (data.TimeToExplosion > 0f) continue;
            m_explosiveDataByPoint.Remove(data.Point);
            Project.FindSubsystem<SubsystemExplosions>()?.AddExplosion(data.Point.X, data.Point.Y, data.Point.Z, ExplosionPressure, false, false);
        }
    }

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
    {
        m_explosiveDataByPoint.Remove(new Point3(x, y, z));
    }
}
