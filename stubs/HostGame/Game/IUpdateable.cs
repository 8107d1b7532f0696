// Stand-in for the host game's IUpdateable (members the mods call): what the frame loop updates each frame.
namespace Game;

public interface IUpdateable
{
    UpdateOrder UpdateOrder { get; }

    void Update(float dt);
}
