// Stand-in for the host game's ScreensManager (members the mods call): the named screens, the current one and the root of the UI tree.
using Engine;
using SuAPI;

namespace Game;

public static class ScreensManager
{
    private static readonly Dictionary<string, Screen> s_screens = new();

    /// <summary>The root of the UI tree: the current screen, then the dialogs shown over it.</summary>
    public static ContainerWidget RootWidget { get; } = new CanvasWidget { Name = "Root", Input = new WidgetInput() };
    public static Screen CurrentScreen { get; private set; } = null!;
    public static Screen PreviousScreen { get; private set; } = null!;
    /// <summary>Screens switch at once in the stand-in.</summary>
    public static bool IsAnimating => false;
    /// <summary>The size the UI is laid out in.</summary>
    public static Vector2 ScreenSize { get; set; } = new(1280f, 720f);

    public static void AddScreen(string name, Screen screen) => s_screens[name] = screen;

    public static T FindScreen<T>(string name) where T : class => s_screens.TryGetValue(name, out Screen? s) ? (s as T)! : null!;

    public static string? FindScreenName(Screen screen) => s_screens.FirstOrDefault(p => ReferenceEquals(p.Value, screen)).Key;

    public static void SwitchScreen(string name, params object[] parameters)
    {
        if (!s_screens.TryGetValue(name, out Screen? screen)) throw new InvalidOperationException("Screen \"" + name + "\" not found.");
        SwitchScreen(screen, parameters);
    }

    public static void SwitchScreen(Screen screen, params object[] parameters)
    {
        if (CurrentScreen != null)
        {
            CurrentScreen.Leave();
            RootWidget.Children.Remove(CurrentScreen);
        }
        PreviousScreen = CurrentScreen!;
        CurrentScreen = screen;
        RootWidget.Children.Insert(0, screen);
        screen.Enter(parameters ?? Array.Empty<object>());
    }

    /// <summary>One frame of the UI: lay out, run the current screen's update (through its screen extensions), then every visible widget's update.</summary>
    public static void Update()
    {
        Widget.LayoutWidget(RootWidget, ScreenSize);
        // A dialog that the screen's update shows (e.g. on a button's click) takes part from the next frame: this frame's input came before it.
        var shown = new HashSet<Dialog>(DialogsManager.Dialogs);
        if (CurrentScreen != null)
        {
            Screen screen = CurrentScreen;
            ((ModEventBus)Program.ModManager.ModEventBus).UpdateScreen(screen, screen.Update);
        }
        UpdateChildren(RootWidget, shown);
        RootWidget.Input.Clear();
    }

    private static void UpdateChildren(ContainerWidget container, HashSet<Dialog> shown)
    {
        foreach (Widget widget in container.Children)
        {
            if (!widget.IsVisible || widget.ParentWidget != container || (widget is Dialog dialog && !shown.Contains(dialog))) continue;
            if (widget is not Screen) widget.Update();
            if (widget is ContainerWidget child) UpdateChildren(child, shown);
        }
    }
}
