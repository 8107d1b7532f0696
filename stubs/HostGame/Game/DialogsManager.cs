// Stand-in for the host game's DialogsManager (members the mods call): the dialogs shown and the container each is shown in.
namespace Game;

public static class DialogsManager
{
    private static readonly List<Dialog> s_dialogs = new();

    public static Engine.ReadOnlyList<Dialog> Dialogs => new(s_dialogs);

    /// <summary>Shows a dialog over a container (the whole screen when null).</summary>
    public static void ShowDialog(ContainerWidget parentWidget, Dialog dialog)
    {
        if (s_dialogs.Contains(dialog)) return;
        (parentWidget ?? ScreensManager.RootWidget).Children.Add(dialog);
        s_dialogs.Add(dialog);
    }

    public static void HideDialog(Dialog dialog)
    {
        if (!s_dialogs.Remove(dialog)) return;
        dialog.ParentWidget?.Children.Remove(dialog);
    }

    /// <summary>True when a dialog is shown in the container (or anywhere, when null).</summary>
    public static bool HasDialogs(ContainerWidget parentWidget) =>
        parentWidget == null ? s_dialogs.Count > 0 : s_dialogs.Any(d => d.ParentWidget == parentWidget);
}
