// Stand-in for the host game's FppCamera (members the mods call): the first-person view.
namespace Game;

public class FppCamera : Camera
{
    public FppCamera(GameWidget gameWidget) : base(gameWidget) { }
}
