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

    /// <summary>Moves each set toward its target at its speed; a set that arrives (or was stopped) is reported through Stopped.</summary>
    public virtual void Update(float dt)
    {
        foreach (IMovingBlockSet item in m_movingBlockSets.ToList())
        {
            if (item is not MovingBlockSet set) continue;
            if (!set.Stopped)
            {
                Vector3 delta = set.TargetPosition - set.Position;
                float distance = delta.Length();
                float step = MathF.Max(set.Speed, 0f) * dt;
                set.Position = distance <= step || distance == 0f ? set.TargetPosition : set.Position + delta * (step / distance);
                if (set.Position == set.TargetPosition) set.Stopped = true;
            }
            if (set.Stopped) Stopped?.Invoke(set);
        }
    }
}
