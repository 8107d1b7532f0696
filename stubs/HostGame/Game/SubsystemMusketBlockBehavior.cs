// Stand-in for the host game's SubsystemMusketBlockBehavior (members the mods call): the weapon's aim handling: the aim cocks the hammer, and on release a loaded musket shoots.
using Engine;

namespace Game;

public class SubsystemMusketBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { MusketBlock.Index };

    /// <summary>An aim in progress cocks the hammer. The release with the hammer cocked uses up the charge: a loaded musket shoots
    /// its bullet along the aim (a musket ball at 120, a buckshot ball at 60, buckshot as 8 balls at 80), and the hammer falls.</summary>
    public override bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state)
    {
        int data = Terrain.ExtractData(componentMiner.ActiveBlockValue);
        if (state == AimState.InProgress)
        {
            if (!MusketBlock.GetHammerState(data)) SubsystemBowBlockBehavior.ReplaceActiveItem(componentMiner, Terrain.MakeBlockValue(MusketBlock.Index, 0, MusketBlock.SetHammerState(data, true)));
            return true;
        }
        if (state == AimState.Completed && MusketBlock.GetHammerState(data) && MusketBlock.GetLoadState(data) != MusketBlock.LoadState.Empty)
        {
            if (MusketBlock.GetLoadState(data) == MusketBlock.LoadState.Loaded && MusketBlock.GetBulletType(data) is BulletBlock.BulletType bulletType)
            {
                BulletBlock.BulletType fired = bulletType == BulletBlock.BulletType.MusketBall ? bulletType : BulletBlock.BulletType.BuckshotBall;
                float speed = bulletType == BulletBlock.BulletType.MusketBall ? 120f : bulletType == BulletBlock.BulletType.BuckshotBall ? 60f : 80f;
                for (int i = bulletType == BulletBlock.BulletType.Buckshot ? 8 : 1; i > 0; i--)
                    SubsystemBowBlockBehavior.Fire(componentMiner, Terrain.MakeBlockValue(BulletBlock.Index, 0, BulletBlock.SetBulletType(0, fired)), aim.Direction, speed, ProjectileStoppedAction.Disappear);
            }
            data = MusketBlock.SetLoadState(data, MusketBlock.LoadState.Empty);
        }
        SubsystemBowBlockBehavior.ReplaceActiveItem(componentMiner, Terrain.MakeBlockValue(MusketBlock.Index, 0, MusketBlock.SetHammerState(data, false)));
        return true;
    }
}
