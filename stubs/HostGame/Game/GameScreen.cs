// Stand-in for the host game's GameScreen (members the mods call): shows the players' game widgets and runs the open world each frame.
using Engine;

namespace Game;

public class GameScreen : Screen
{
    public override void Enter(object[] parameters)
    {
        Children.Clear();
        SubsystemPlayers? players = GameManager.Project?.FindSubsystem<SubsystemPlayers>();
        if (players == null) return;
        foreach (PlayerData playerData in players.PlayersData)
        {
            if (playerData.GameWidget.ParentWidget == null) Children.Add(playerData.GameWidget);
        }
    }

    public override void Leave() => Children.Clear();

    /// <summary>One frame of the world: every updateable through SubsystemUpdate.</summary>
    public override void Update()
    {
        GameManager.Project?.FindSubsystem<SubsystemUpdate>()?.Update(Time.FrameDuration);
    }
}
