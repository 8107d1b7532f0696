// Stand-in for the host game's SubsystemFireworksBlockBehavior (members the mods call): fireworks fired as projectiles burst in the air.
using Engine;

namespace Game;

public class SubsystemFireworksBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public override int[] HandledBlocks => new[] { FireworksBlock.Index };

    public virtual void Update(float dt) { }

    /// <summary>The burst of a firework at a position (nothing is drawn here).</summary>
    public void ExplodeFireworks(Vector3 position, int data) { }
}
