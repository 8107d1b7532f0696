// Stand-in for the host game's GameLoadingScreen (members the mods call): opens the world it is given, then switches to the game screen.
namespace Game;

public class GameLoadingScreen : Screen
{
    private WorldInfo? m_worldInfo;

    public GameLoadingScreen()
    {
        Children.Add(new LabelWidget { Name = "Status", Text = "Loading...", HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center });
    }

    /// <summary>Parameters: the WorldInfo to open (and an unused second value).</summary>
    public override void Enter(object[] parameters)
    {
        m_worldInfo = parameters.Length > 0 ? parameters[0] as WorldInfo : null;
    }

    /// <summary>Loads on the first frame after entering, so the screen is current while the world opens.</summary>
    public override void Update()
    {
        if (m_worldInfo == null) return;
        WorldInfo worldInfo = m_worldInfo;
        m_worldInfo = null;
        try
        {
            GameManager.LoadProject(worldInfo);
            ScreensManager.SwitchScreen("Game");
        }
        catch (Exception ex)
        {
            Engine.Log.Error("Loading world failed: " + ex);
            GameManager.DisposeProject();
            ScreensManager.SwitchScreen("MainMenu");
        }
    }
}
