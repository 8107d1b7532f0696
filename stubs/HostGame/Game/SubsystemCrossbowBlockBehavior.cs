// Stand-in for the host game's SubsystemCrossbowBlockBehavior (members the mods call): the weapon's aim handling: drawing, and on release a fully drawn, loaded crossbow shoots.
using Engine;

namespace Game;

public class SubsystemCrossbowBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { CrossbowBlock.Index };

    /// <summary>Each frame of an aim draws the crossbow one step further (up to 15). The release of a fully drawn crossbow shoots its
    /// bolt along the aim at 38 and leaves it unloaded; the crossbow is back at draw 0 after a release or a cancel.</summary>
    public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
    {
        int data = Terrain.ExtractData(componentMiner.ActiveBlockValue);
        int draw = CrossbowBlock.GetDraw(data);
        if (state == AimState.InProgress)
        {
            SubsystemBowBlockBehavior.ReplaceActiveItem(componentMiner, Terrain.MakeBlockValue(CrossbowBlock.Index, 0, CrossbowBlock.SetDraw(data, Math.Min(draw + 1, 15))));
            return true;
        }
        if (state == AimState.Completed && draw == 15 && CrossbowBlock.GetArrowType(data) is ArrowBlock.ArrowType arrowType)
        {
            SubsystemBowBlockBehavior.Fire(componentMiner, Terrain.MakeBlockValue(ArrowBlock.Index, 0, ArrowBlock.SetArrowType(0, arrowType)), aim.Direction, 38f, ProjectileStoppedAction.TurnIntoPickable);
            data = CrossbowBlock.SetArrowType(data, null);
        }
        SubsystemBowBlockBehavior.ReplaceActiveItem(componentMiner, Terrain.MakeBlockValue(CrossbowBlock.Index, 0, CrossbowBlock.SetDraw(data, 0)));
        return true;
    }
}
