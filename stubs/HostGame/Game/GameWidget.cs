// Stand-in for the host game's GameWidget (members the mods call): one player's view, holding that player's GUI widget and, above it, the drag host.
namespace Game;

public class GameWidget : CanvasWidget
{
    public GameWidget(PlayerData playerData, int gameWidgetIndex)
    {
        PlayerData = playerData;
        GameWidgetIndex = gameWidgetIndex;
        Name = "GameWidget";
        HorizontalAlignment = WidgetAlignment.Stretch;
        VerticalAlignment = WidgetAlignment.Stretch;
        GuiWidget = new CanvasWidget { Name = "Gui", HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch };
        Children.Add(GuiWidget);
        Children.Add(new DragHostWidget { Name = "DragHost", IsHitTestVisible = false, HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch });
        // Only first-person and death cameras exist here, unlike the host game, which also builds
        // third-person and other cameras, so FindCamera for those throws here.
        m_cameras.Add(new FppCamera(this));
        m_cameras.Add(new DeathCamera(this));
        ActiveCamera = m_cameras[0];
    }

    public PlayerData PlayerData { get; }
    public int GameWidgetIndex { get; }
    public ContainerWidget GuiWidget { get; }

    private readonly List<Camera> m_cameras = new();

    /// <summary>The view currently shown.</summary>
    public Camera ActiveCamera { get; set; }

    public T FindCamera<T>(bool throwOnError = true) where T : Camera
    {
        foreach (Camera camera in m_cameras)
            if (camera is T found) return found;
        if (throwOnError) throw new InvalidOperationException("Camera " + typeof(T).Name + " not found.");
        return null!;
    }
}
