// Stand-in for the host game's EditTruthTableDialog (members the mods call): edits a truth table; the handler hears whether it was accepted.
using Engine.Input;

namespace Game;

public class EditTruthTableDialog : Dialog
{
    private readonly Action<bool> m_handler;
    private readonly LabelWidget m_text;
    private readonly ButtonWidget m_ok;
    private readonly ButtonWidget m_cancel;

    public EditTruthTableDialog(TruthTableData truthTableData, Action<bool> handler)
    {
        TruthTableData = truthTableData;
        m_handler = handler;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "EditTruthTableDialog.Title", Text = "Truth table (16 outputs, one hex digit each)", HorizontalAlignment = WidgetAlignment.Center });
        m_text = new LabelWidget { Name = "EditTruthTableDialog.TextBox", Text = truthTableData.SaveString(), HorizontalAlignment = WidgetAlignment.Center, Margin = new Engine.Vector2(0f, 10f) };
        panel.Children.Add(m_text);
        var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        m_ok = new BevelledButtonWidget { Name = "EditTruthTableDialog.OkButton", Text = "OK", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        m_cancel = new BevelledButtonWidget { Name = "EditTruthTableDialog.CancelButton", Text = "CANCEL", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        buttons.Children.Add(m_ok);
        buttons.Children.Add(m_cancel);
        panel.Children.Add(buttons);
        Children.Add(panel);
    }

    public TruthTableData TruthTableData { get; }

    /// <summary>Typed hex digits become the outputs (missing ones 0); OK writes them into the table and accepts, CANCEL (or Escape) does not.</summary>
    public override void Update()
    {
        string entered = new(Keyboard.AcquireEnteredText().Where(Uri.IsHexDigit).ToArray());
        if (entered.Length > 0)
        {
            var typed = new TruthTableData();
            typed.LoadString(entered);
            m_text.Text = typed.SaveString();
        }
        if (m_ok.IsClicked)
        {
            TruthTableData.LoadString(m_text.Text);
            Dismiss(true);
        }
        else if (m_cancel.IsClicked || Input.LastKey == Key.Escape) Dismiss(false);
    }

    /// <summary>Closes the dialog and reports the choice.</summary>
    public void Dismiss(bool accepted)
    {
        DialogsManager.HideDialog(this);
        m_handler?.Invoke(accepted);
    }
}
