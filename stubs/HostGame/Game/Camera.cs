// Stand-in for the host game's Camera (members the mods call): a view of a game widget; some views hand control of the player's entity to the input.
namespace Game;

public class Camera
{
    public Camera(GameWidget gameWidget) { GameWidget = gameWidget; }

    public GameWidget GameWidget { get; }
    public virtual bool IsEntityControlEnabled => true;
}
