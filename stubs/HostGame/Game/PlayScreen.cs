// Stand-in for the host game's world list screen ("Play"): a button per world in data:/Worlds, NEW WORLD and BACK.
using Engine;

namespace Game;

public class PlayScreen : Screen
{
    private readonly StackPanelWidget m_list = new() { Name = "WorldsList", Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };

    public PlayScreen()
    {
        Children.Add(m_list);
    }

    /// <summary>The parameters the screen was entered with (a mod may show its own content for them).</summary>
    public object[] Parameters { get; private set; } = Array.Empty<object>();

    public override void Enter(object[] parameters)
    {
        Parameters = parameters;
        WorldsManager.UpdateWorldsList();
        m_list.Children.Clear();
        foreach (WorldInfo worldInfo in WorldsManager.WorldInfos)
        {
            m_list.Children.Add(new BevelledButtonWidget { Name = "World:" + Storage.GetFileName(worldInfo.DirectoryName), Text = worldInfo.WorldSettings.Name, Size = new Engine.Vector2(310f, 60f) });
        }
        m_list.Children.Add(new BevelledButtonWidget { Name = "NewWorld", Text = "NEW WORLD", Size = new Engine.Vector2(310f, 60f) });
        m_list.Children.Add(new BevelledButtonWidget { Name = "Back", Text = "BACK", Size = new Engine.Vector2(310f, 60f) });
    }

    /// <summary>
    /// A click starts loading at once, and NEW WORLD makes a world with default settings, unlike
    /// the host, where NEW WORLD opens a screen for the new world's settings first.
    /// </summary>
    public override void Update()
    {
        foreach (ButtonWidget button in m_list.Children.OfType<ButtonWidget>())
        {
            if (!button.IsClicked) continue;
            if (button.Name == "Back") ScreensManager.SwitchScreen("MainMenu");
            else if (button.Name == "NewWorld") ScreensManager.SwitchScreen("GameLoading", WorldsManager.CreateWorld(WorldsManager.NewWorldSettings()), null!);
            else
            {
                WorldInfo? worldInfo = WorldsManager.WorldInfos.FirstOrDefault(w => "World:" + Storage.GetFileName(w.DirectoryName) == button.Name);
                if (worldInfo != null) ScreensManager.SwitchScreen("GameLoading", worldInfo, null!);
            }
            return;
        }
    }
}
