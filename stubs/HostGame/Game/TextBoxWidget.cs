// Stand-in for the host game's TextBoxWidget (members the mods call; Text read by name): a one-line text the player types into while it has focus (a click on it gives it focus).
using Engine;
using Engine.Input;

namespace Game;

public class TextBoxWidget : LabelWidget
{
    private bool m_replaceOnType;

    public TextBoxWidget()
    {
        IsHitTestVisible = true;
    }

    public bool HasFocus { get; set; }
    public int MaximumLength { get; set; } = 32;
    /// <summary>Raised when the box loses focus (Enter, or a click elsewhere).</summary>
    public event Action<TextBoxWidget>? FocusLost;

    /// <summary>A click on the box gives it focus with its text selected (the first typed text replaces it); a click elsewhere takes it away; typed text goes into the focused box, BackSpace deletes, Enter ends the focus.</summary>
    public override void Update()
    {
        // A box whose dialog was closed this frame is out of the tree (no input).
        if (Input == null) return;
        if (Input.Click is Segment2 click)
        {
            if (HitTest(click.End)) HasFocus = m_replaceOnType = true;
            else if (HasFocus) { HasFocus = false; FocusLost?.Invoke(this); }
        }
        if (!HasFocus) return;
        string entered = Keyboard.AcquireEnteredText();
        if (entered.Length > 0)
        {
            string text = (m_replaceOnType ? "" : Text) + entered;
            Text = text.Substring(0, Math.Min(text.Length, MaximumLength));
            m_replaceOnType = false;
        }
        if (Input.LastKey == Key.BackSpace && Text.Length > 0) Text = Text.Substring(0, Text.Length - 1);
        if (Input.LastKey == Key.Enter) { HasFocus = false; FocusLost?.Invoke(this); }
    }
}
