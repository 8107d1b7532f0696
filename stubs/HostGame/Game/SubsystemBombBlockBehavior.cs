// Stand-in for the host game's SubsystemBombBlockBehavior (members the mods call; private fields read by name): bombs thrown as projectiles.
namespace Game;

public class SubsystemBombBlockBehavior : SubsystemBlockBehavior
{
    private Dictionary<Projectile, bool> m_projectiles = new Dictionary<Projectile, bool>();

    public override int[] HandledBlocks => new[] { BombBlock.Index, IncendiaryBombBlock.Index };

    public override void OnFiredAsProjectile(Projectile projectile) => m_projectiles[projectile] = true;
}
