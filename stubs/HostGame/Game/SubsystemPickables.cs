// Stand-in for the host game's SubsystemPickables (members the mods call; private fields read by name): the items lying in the world; they fly by their velocity, fall, land on solid cells and go when removed.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemPickables : Subsystem, IUpdateable
{
    private List<Pickable> m_pickables = new();

    public ReadOnlyList<Pickable> Pickables => new(m_pickables);

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public event Action<Pickable>? PickableAdded;
    public event Action<Pickable>? PickableRemoved;

    public Pickable AddPickable(int value, int count, Vector3 position, Vector3? velocity, Matrix? stuckMatrix)
    {
        var pickable = new Pickable
        {
            Value = value,
            Count = count,
            Position = position,
            Velocity = velocity ?? Vector3.Zero,
            StuckMatrix = stuckMatrix,
            CreationTime = Project.FindSubsystem<SubsystemGameInfo>()?.TotalElapsedGameTime ?? 0.0,
        };
        m_pickables.Add(pickable);
        PickableAdded?.Invoke(pickable);
        return pickable;
    }

    /// <summary>A player whose feet are this close to a pickable picks it up (the stand-in's own distance).</summary>
    public const float PickupDistance = 1.5f;

    /// <summary>A new pickable is not picked up before it is this old (game time, seconds; the mod's host check of a client's pickup waits as long).</summary>
    public const double PickupDelay = 0.5;

    /// <summary>A flying pickable gains this downward speed per second (the stand-in's own number).</summary>
    public const float FallAcceleration = 10f;

    /// <summary>Players close to a pickable that is not new take it into their inventory (what fits); moves unstuck pickables by their
    /// velocity as they fall (or straight to FlyToPosition), stops one that reaches a solid (not fluid) cell before it, splashes (once) those that get
    /// into water, and drops the removed ones (those fully picked up at once).</summary>
    public virtual void Update(float dt)
    {
        IEnumerable<ComponentPlayer> players = (IEnumerable<ComponentPlayer>?)Project.FindSubsystem<SubsystemPlayers>()?.ComponentPlayers ?? Array.Empty<ComponentPlayer>();
        double now = Project.FindSubsystem<SubsystemGameInfo>()?.TotalElapsedGameTime ?? 0.0;
        foreach (Pickable pickable in m_pickables.ToList())
        {
            foreach (ComponentPlayer player in players)
            {
                IInventory? inventory = player.ComponentMiner?.Inventory;
                if (pickable.ToRemove || inventory == null || now - pickable.CreationTime < PickupDelay || Vector3.Distance(player.ComponentBody.Position, pickable.Position) >= PickupDistance) continue;
                pickable.Count = ComponentInventoryBase.AcquireItems(inventory, pickable.Value, pickable.Count);
                if (pickable.Count == 0) pickable.ToRemove = true;
            }
            if (pickable.ToRemove)
            {
                m_pickables.Remove(pickable);
                PickableRemoved?.Invoke(pickable);
                continue;
            }
            if (pickable.FlyToPosition.HasValue) pickable.Position = pickable.FlyToPosition.Value;
            else if (!pickable.StuckMatrix.HasValue)
            {
                pickable.Velocity.Y -= FallAcceleration * dt;
                if (SubsystemProjectiles.IsSolid(Project, pickable.Position + pickable.Velocity * dt)) pickable.Velocity = Vector3.Zero;
                else pickable.Position += pickable.Velocity * dt;
            }
            if (!pickable.SplashGenerated && SubsystemProjectiles.Splash(Project, pickable.Position)) pickable.SplashGenerated = true;
        }
    }
}
