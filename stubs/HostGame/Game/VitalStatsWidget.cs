// Stand-in for the host game's VitalStatsWidget (members the mods call): a player's vital stats panel, with its choke button.
namespace Game;

public class VitalStatsWidget : CanvasWidget
{
    public VitalStatsWidget(ComponentPlayer componentPlayer)
    {
        ComponentPlayer = componentPlayer;
        Children.Add(new BevelledButtonWidget { Name = "ChokeButton" });
    }

    public ComponentPlayer ComponentPlayer { get; }
}
