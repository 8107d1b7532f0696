// Stand-in for the host game's SubsystemMovingBlocks (members the mods call): the moving block sets, moved toward their targets each frame.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemMovingBlocks : Subsystem, IUpdateable
{
    /// <summary>A moving set; its motion values are public fields (the mods read them by reflection).</summary>
    public class MovingBlockSet : IMovingBlockSet
    {
        public string Id { get; set; } = "";
        public object Tag { get; set; } = null!;
        public Vector3 Position { get; set; }
        public Vector3 StartPosition;
        public Vector3 TargetPosition;
        public float Speed;
        public float Acceleration;
        public float Drag;
        public Vector2 Smoothness;
        public bool TestCollision;
        public bool Stopped;
        public List<MovingBlock> BlocksList = new();

        public ReadOnlyList<MovingBlock> Blocks => new(BlocksList);

        public void SetBlock(Point3 offset, int value)
        {
            BlocksList.RemoveAll(b => b.Offset == offset);
            if (value != 0) BlocksList.Add(new MovingBlock { Offset = offset, Value = value });
        }

        public void Stop() => Stopped = true;
    }

    private readonly List<IMovingBlockSet> m_movingBlockSets = new();

    public ReadOnlyList<IMovingBlockSet> MovingBlockSets => new(m_movingBlockSets);

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public event Action<IMovingBlockSet>? Stopped;
    public event Action<IMovingBlockSet, Point3>? CollidedWithTerrain;

    public IMovingBlockSet AddMovingBlockSet(Vector3 position, Vector3 targetPosition, float speed, float acceleration, float drag, Vector2 smoothness, IEnumerable<MovingBlock> blocks, string id, object tag, bool testCollision)
    {
        var set = new MovingBlockSet
        {
            Id = id,
            Tag = tag,
            Position = position,
            StartPosition = position,
            TargetPosition = targetPosition,
            Speed = speed,
            Acceleration = acceleration,
            Drag = drag,
            Smoothness = smoothness,
            TestCollision = testCollision,
            BlocksList = blocks.ToList(),
        };
        m_movingBlockSets.Add(set);
        return set;
    }

    public void RemoveMovingBlockSet(IMovingBlockSet movingBlockSet) => m_movingBlockSets.Remove(movingBlockSet);

    /// <summary>Adds every set with a block inside the box.</summary>
    public void FindMovingBlocks(BoundingBox boundingBox, bool extendToFillCells, DynamicArray<IMovingBlockSet> result)
    {
        foreach (IMovingBlockSet set in m_movingBlockSets)
        {
            foreach (MovingBlock block in set.Blocks)
            {
                Vector3 p = set.Position + new Vector3(block.Offset.X, block.Offset.Y, block.Offset.Z);
                if (p.X + 1f >= boundingBox.Min.X && p.X <= boundingBox.Max.X && p.Y + 1f >= boundingBox.Min.Y
                    && p.Y <= boundingBox.Max.Y && p.Z + 1f >= boundingBox.Min.Z && p.Z <= boundingBox.Max.Z)
                {
                    result.Add(set);
                    break;
                }
            }
        }
    }

    /// <summary>Moves each set toward its target: its speed grows by its acceleration and each step keeps (1 - drag) of it.
    /// A set that tests collision and would enter a cell that is not air reports that cell through CollidedWithTerrain;
    /// a set stopped there rests on the whole cell nearest to where it was. A set that arrives (or was stopped) is
    /// reported through Stopped.</summary>
    public virtual void Update(float dt)
    {
        foreach (IMovingBlockSet item in m_movingBlockSets.ToList())
        {
            if (item is not MovingBlockSet set) continue;
            if (!set.Stopped)
            {
                set.Speed = MathF.Max((set.Speed + set.Acceleration * dt) * (1f - set.Drag), 0f);
                Vector3 delta = set.TargetPosition - set.Position;
                float distance = delta.Length();
                float step = set.Speed * dt;
                Vector3 next = distance <= step || distance == 0f ? set.TargetPosition : set.Position + delta * (step / distance);
                Point3? hit = set.TestCollision ? FindTerrainCollision(set, next) : null;
                if (hit.HasValue) CollidedWithTerrain?.Invoke(set, hit.Value);
                if (set.Stopped) set.Position = new Vector3(MathF.Round(set.Position.X), MathF.Round(set.Position.Y), MathF.Round(set.Position.Z));
                else set.Position = next;
                if (set.Position == set.TargetPosition) set.Stopped = true;
            }
            if (set.Stopped) Stopped?.Invoke(set);
        }
    }

    /// <summary>The first cell that is not air under a block of the set at that position.</summary>
    private Point3? FindTerrainCollision(MovingBlockSet set, Vector3 position)
    {
        Terrain? terrain = Project.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
        if (terrain == null) return null;
        foreach (MovingBlock block in set.BlocksList)
        {
            Vector3 min = position + new Vector3(block.Offset);
            Point3 from = Terrain.ToCell(min + new Vector3(0.001f)), to = Terrain.ToCell(min + new Vector3(0.999f));
            for (int x = from.X; x <= to.X; x++)
                for (int y = from.Y; y <= to.Y; y++)
                    for (int z = from.Z; z <= to.Z; z++)
                    {
                        if (terrain.IsCellValid(x, y, z) && Terrain.ExtractContents(terrain.GetCellValue(x, y, z)) != 0) return new Point3(x, y, z);
                    }
        }
        return null;
    }
}
