// Stand-in for the host game's ProjectileStoppedAction (members the mods call): what a projectile does when it comes to rest.
namespace Game;

public enum ProjectileStoppedAction
{
    TurnIntoPickable,
    Disappear,
    DoNothing
}
