// Stand-in for the host game's IMovingBlockSet (members the mods call): a group of blocks moving together (pistons, collapsing blocks).
using Engine;

namespace Game;

public interface IMovingBlockSet
{
    string Id { get; }
    object Tag { get; }
    Vector3 Position { get; }
    ReadOnlyList<MovingBlock> Blocks { get; }

    /// <summary>Sets (value != 0) or removes (value == 0) the block at this offset.</summary>
    void SetBlock(Point3 offset, int value);

    /// <summary>Stops the set where it is; it is reported through SubsystemMovingBlocks.Stopped.</summary>
    void Stop();
}
