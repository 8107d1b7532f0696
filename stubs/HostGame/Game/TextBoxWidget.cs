// Stand-in for the host game's TextBoxWidget (members the mods call; Text read by name): a one-line text box the player types into.
using Engine.Input;

namespace Game;

public class TextBoxWidget : ClickableWidget
{
    private bool m_replaceOnType;

    public string Text { get; set; } = "";
    public int MaximumLength { get; set; } = 32;
    public bool HasFocus { get; set; }
    /// <summary>Raised when the box loses focus (Enter).</summary>
    public event Action<TextBoxWidget>? FocusLost;

    /// <summary>A click focuses the box with its text selected (the first typed text replaces it); BackSpace deletes, Enter ends the focus.</summary>
    public override void Update()
    {
        if (IsClicked) { HasFocus = true; m_replaceOnType = true; }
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
