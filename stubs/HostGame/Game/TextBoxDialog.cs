// Stand-in for the host game's TextBoxDialog (members the mods call): a title, a one-line text the player types, OK and CANCEL.
using Engine.Input;

namespace Game;

public class TextBoxDialog : Dialog
{
    private readonly Action<string?> m_handler;
    private readonly int m_maximumLength;
    private readonly LabelWidget m_text;
    private readonly ButtonWidget m_ok;
    private readonly ButtonWidget m_cancel;

    public TextBoxDialog(string title, string text, int maximumLength, Action<string?> handler)
    {
        m_handler = handler;
        m_maximumLength = maximumLength;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "TextBoxDialog.Title", Text = title ?? "", HorizontalAlignment = WidgetAlignment.Center });
        m_text = new LabelWidget { Name = "TextBoxDialog.TextBox", Text = text ?? "", HorizontalAlignment = WidgetAlignment.Center, Margin = new Engine.Vector2(0f, 10f) };
        panel.Children.Add(m_text);
        var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        m_ok = new BevelledButtonWidget { Name = "TextBoxDialog.OkButton", Text = "OK", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        m_cancel = new BevelledButtonWidget { Name = "TextBoxDialog.CancelButton", Text = "CANCEL", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        buttons.Children.Add(m_ok);
        buttons.Children.Add(m_cancel);
        panel.Children.Add(buttons);
        Children.Add(panel);
    }

    public string Text => m_text.Text;

    /// <summary>Typed text goes into the box (up to the limit); BackSpace deletes, Enter is OK, Escape is CANCEL.</summary>
    public override void Update()
    {
        string entered = Keyboard.AcquireEnteredText();
        if (entered.Length > 0) m_text.Text = (m_text.Text + entered).Substring(0, Math.Min(m_text.Text.Length + entered.Length, m_maximumLength));
        if (Input.LastKey == Key.BackSpace && m_text.Text.Length > 0) m_text.Text = m_text.Text.Substring(0, m_text.Text.Length - 1);
        if (m_ok.IsClicked || Input.LastKey == Key.Enter) Close(m_text.Text);
        else if (m_cancel.IsClicked || Input.Cancel || Input.LastKey == Key.Escape) Close(null);
    }

    private void Close(string? result)
    {
        DialogsManager.HideDialog(this);
        m_handler?.Invoke(result);
    }
}
