// Stand-in for the host game's DeathCamera (members the mods call): the view after the player died; it does not steer the entity.
namespace Game;

public class DeathCamera : Camera
{
    public DeathCamera(GameWidget gameWidget) : base(gameWidget) { }

    public override bool IsEntityControlEnabled => false;
}
