// Stand-in for the host game's ClickableWidget (members the mods call): reports a click for one frame.
using Engine;

namespace Game;

public class ClickableWidget : Widget
{
    private static readonly List<ClickableWidget> s_pending = new();
    private static readonly List<ClickableWidget> s_clicked = new();

    public bool IsPressed { get; private set; }
    /// <summary>True during the one frame after the widget was clicked.</summary>
    public bool IsClicked { get; private set; }
    public bool IsTapped { get; private set; }
    public bool IsChecked { get; set; }
    public bool IsAutoCheckingEnabled { get; set; }

    /// <summary>The "click" command: this widget reports the click during the next frame.</summary>
    internal void QueueClick()
    {
        lock (s_pending) s_pending.Add(this);
    }

    /// <summary>Called by the frame loop at the start of a frame: last frame's clicks end, queued clicks begin.</summary>
    internal static void BeginFrame()
    {
        foreach (ClickableWidget widget in s_clicked) { widget.IsClicked = false; widget.IsTapped = false; }
        s_clicked.Clear();
        lock (s_pending)
        {
            foreach (ClickableWidget widget in s_pending)
            {
                widget.IsClicked = true;
                widget.IsTapped = true;
                if (widget.IsAutoCheckingEnabled) widget.IsChecked = !widget.IsChecked;
                s_clicked.Add(widget);
            }
            s_pending.Clear();
        }
    }
}
