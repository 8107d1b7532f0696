// Stand-in for the host game's Screen (members the mods call): a full-screen widget the ScreensManager switches between.
namespace Game;

public class Screen : CanvasWidget
{
    public Screen()
    {
        HorizontalAlignment = WidgetAlignment.Stretch;
        VerticalAlignment = WidgetAlignment.Stretch;
    }

    /// <summary>Called when the screen becomes current, with the parameters of SwitchScreen.</summary>
    public virtual void Enter(object[] parameters) { }

    /// <summary>Called when another screen replaces this one.</summary>
    public virtual void Leave() { }
}
