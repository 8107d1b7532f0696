// Stand-in for the host game's GameMenuDialog (members the mods call): the in-game menu of a player.
namespace Game;

public class GameMenuDialog : Dialog
{
    public GameMenuDialog(ComponentPlayer componentPlayer) { ComponentPlayer = componentPlayer; }

    public ComponentPlayer ComponentPlayer { get; }
}
