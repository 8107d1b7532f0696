// Stand-in for the host game's TextBoxWidget: a one-line text the player types into while it has focus (a click on it gives it focus).
using Engine;
using Engine.Input;

namespace Game;

public class TextBoxWidget : LabelWidget
{
    public TextBoxWidget()
    {
        IsHitTestVisible = true;
    }

    public bool HasFocus { get; set; }
    public int MaximumLength { get; set; } = 32;

    /// <summary>A click on the box gives it focus (a click elsewhere takes it away); typed text goes into the focused box, BackSpace deletes.</summary>
    public override void Update()
    {
        // A box whose dialog was closed this frame is out of the tree (no input).
        if (Input == null) return;
        if (Input.Click is Segment2 click) HasFocus = HitTest(click.End);
        if (!HasFocus) return;
        string entered = Keyboard.AcquireEnteredText();
        if (entered.Length > 0) Text = (Text + entered).Substring(0, Math.Min(Text.Length + entered.Length, MaximumLength));
        if (Input.LastKey == Key.BackSpace && Text.Length > 0) Text = Text.Substring(0, Text.Length - 1);
    }
}
