// Stand-in for the host game's ButtonWidget (members the mods call): a button whose click lasts one frame.
using Engine;

namespace Game;

public abstract class ButtonWidget : CanvasWidget
{
    public abstract bool IsClicked { get; }
    public abstract bool IsChecked { get; set; }
    public abstract string Text { get; set; }
    public abstract Color Color { get; set; }

    /// <summary>The "click" command: the button reports the click during the next frame.</summary>
    internal abstract void QueueClick();
}
