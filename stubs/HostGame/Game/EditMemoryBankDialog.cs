// Stand-in for the host game's EditMemoryBankDialog (members the mods call): edits a memory bank; the handler runs when it is accepted.
using Engine.Input;

namespace Game;

public class EditMemoryBankDialog : Dialog
{
    private readonly Action m_handler;
    private readonly LabelWidget m_text;
    private readonly ButtonWidget m_ok;
    private readonly ButtonWidget m_cancel;

    public EditMemoryBankDialog(MemoryBankData memoryBankData, Action handler)
    {
        MemoryBankData = memoryBankData;
        m_handler = handler;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "EditMemoryBankDialog.Title", Text = "Memory bank (stored levels, one hex digit each)", HorizontalAlignment = WidgetAlignment.Center });
        m_text = new LabelWidget { Name = "EditMemoryBankDialog.TextBox", Text = memoryBankData.SaveString().Split(';')[0], HorizontalAlignment = WidgetAlignment.Center, Margin = new Engine.Vector2(0f, 10f) };
        panel.Children.Add(m_text);
        var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        m_ok = new BevelledButtonWidget { Name = "EditMemoryBankDialog.OkButton", Text = "OK", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        m_cancel = new BevelledButtonWidget { Name = "EditMemoryBankDialog.CancelButton", Text = "CANCEL", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        buttons.Children.Add(m_ok);
        buttons.Children.Add(m_cancel);
        panel.Children.Add(buttons);
        Children.Add(panel);
    }

    public MemoryBankData MemoryBankData { get; }

    /// <summary>Typed hex digits become the stored levels (up to 256); OK writes them into the bank and accepts, CANCEL (or Escape) does not.</summary>
    public override void Update()
    {
        string entered = new(Keyboard.AcquireEnteredText().Where(Uri.IsHexDigit).Take(256).ToArray());
        if (entered.Length > 0) m_text.Text = entered.ToUpperInvariant();
        if (m_ok.IsClicked)
        {
            MemoryBankData.LoadString(m_text.Text + ";" + MemoryBankData.SaveString().Split(';')[1]);
            Dismiss(true);
        }
        else if (m_cancel.IsClicked || Input.LastKey == Key.Escape) Dismiss(false);
    }

    /// <summary>Closes the dialog; the handler runs only when accepted.</summary>
    public void Dismiss(bool accepted)
    {
        DialogsManager.HideDialog(this);
        if (accepted) m_handler?.Invoke();
    }
}
