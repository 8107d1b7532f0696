// Stand-in for the host game's Dialog (members the mods call): a panel shown over the screen by DialogsManager.
namespace Game;

public class Dialog : CanvasWidget
{
    public Dialog()
    {
        HorizontalAlignment = WidgetAlignment.Center;
        VerticalAlignment = WidgetAlignment.Center;
    }
}
