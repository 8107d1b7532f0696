// Stand-in for the host game's SubsystemBowBlockBehavior (members the mods call): the weapon's aim handling: drawing, and on release the loaded arrow is shot.
using Engine;

namespace Game;

public class SubsystemBowBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { BowBlock.Index };

    /// <summary>Each frame of an aim draws the bow one step further (up to 15). The release shoots the loaded arrow along the aim at
    /// 28·(draw/15)^0.75 and leaves the bow unloaded; the bow is back at draw 0 after a release or a cancel.</summary>
    public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
    {
        IInventory inventory = componentMiner.Inventory;
        int slot = inventory.ActiveSlotIndex;
        int data = Terrain.ExtractData(inventory.GetSlotValue(slot));
        int draw = BowBlock.GetDraw(data);
        if (state == AimState.InProgress)
        {
            ReplaceActiveItem(componentMiner, Terrain.MakeBlockValue(BowBlock.Index, 0, BowBlock.SetDraw(data, Math.Min(draw + 1, 15))));
            return true;
        }
        if (state == AimState.Completed && BowBlock.GetArrowType(data) is ArrowBlock.ArrowType arrowType)
        {
            Fire(componentMiner, Terrain.MakeBlockValue(ArrowBlock.Index, 0, ArrowBlock.SetArrowType(0, arrowType)), aim.Direction, 28f * MathF.Pow(draw / 15f, 0.75f), ProjectileStoppedAction.TurnIntoPickable);
            data = BowBlock.SetArrowType(data, null);
        }
        ReplaceActiveItem(componentMiner, Terrain.MakeBlockValue(BowBlock.Index, 0, BowBlock.SetDraw(data, 0)));
        return true;
    }

    /// <summary>The active slot's items become that value (same count).</summary>
    internal static void ReplaceActiveItem(ComponentMiner miner, int value)
    {
        IInventory inventory = miner.Inventory;
        int slot = inventory.ActiveSlotIndex;
        int count = inventory.RemoveSlotItems(slot, inventory.GetSlotCount(slot));
        inventory.AddSlotItems(slot, value, count);
    }

    /// <summary>Shoots a projectile of that value from beside the miner's eyes (0.3 right, 0.2 down) along the direction at that speed (plus the body's velocity).</summary>
    internal static void Fire(ComponentMiner miner, int value, Vector3 direction, float speed, ProjectileStoppedAction stoppedAction)
    {
        ComponentBody body = miner.ComponentCreature.ComponentBody;
        Vector3 position = miner.ComponentCreature.ComponentCreatureModel.EyePosition + body.Matrix.Right * 0.3f - body.Matrix.Up * 0.2f;
        Projectile projectile = miner.Project.FindSubsystem<SubsystemProjectiles>(true).FireProjectile(value, position, body.Velocity + Vector3.Normalize(direction) * speed, Vector3.Zero, miner.ComponentCreature);
        projectile.ProjectileStoppedAction = stoppedAction;
    }
}
