// Stand-in for the host game's EditSignDialog: the sign's four text lines as text boxes, OK and CANCEL; OK writes the text to the sign.
using Engine;

namespace Game;

public class EditSignDialog : Dialog
{
    private readonly SubsystemSignBlockBehavior m_subsystemSignBlockBehavior;
    private readonly Point3 m_signPoint;
    private readonly TextBoxWidget[] m_lines = new TextBoxWidget[4];
    private readonly Color[] m_colors = new Color[4];
    private readonly string m_url = "";
    private readonly ButtonWidget m_ok;
    private readonly ButtonWidget m_cancel;

    /// <summary>The boxes start with the sign's current text (the first one has focus).</summary>
    public EditSignDialog(SubsystemSignBlockBehavior subsystemSignBlockBehavior, Point3 signPoint)
    {
        m_subsystemSignBlockBehavior = subsystemSignBlockBehavior;
        m_signPoint = signPoint;
        SignData data = subsystemSignBlockBehavior.GetSignData(signPoint);
        if (data != null) m_url = data.Url ?? "";
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "EditSignDialog.Title", Text = "Edit Sign", HorizontalAlignment = WidgetAlignment.Center });
        for (int i = 0; i < 4; i++)
        {
            m_colors[i] = data?.Colors != null && i < data.Colors.Length ? data.Colors[i] : Color.Black;
            m_lines[i] = new TextBoxWidget { Name = "EditSignDialog.Line" + (i + 1), Text = data?.Lines != null && i < data.Lines.Length ? data.Lines[i] ?? "" : "", Size = new Vector2(300f, 30f), HasFocus = i == 0 };
            panel.Children.Add(m_lines[i]);
        }
        var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        m_ok = new BevelledButtonWidget { Name = "EditSignDialog.OkButton", Text = "OK", Size = new Vector2(200f, 60f), Margin = new Vector2(6f, 0f) };
        m_cancel = new BevelledButtonWidget { Name = "EditSignDialog.CancelButton", Text = "CANCEL", Size = new Vector2(200f, 60f), Margin = new Vector2(6f, 0f) };
        buttons.Children.Add(m_ok);
        buttons.Children.Add(m_cancel);
        panel.Children.Add(buttons);
        Children.Add(panel);
    }

    public override void Update()
    {
        if (m_ok.IsClicked)
        {
            DialogsManager.HideDialog(this);
            m_subsystemSignBlockBehavior.SetSignData(m_signPoint, m_lines.Select(l => l.Text).ToArray(), m_colors, m_url);
        }
        else if (m_cancel.IsClicked || Input.Cancel)
        {
            DialogsManager.HideDialog(this);
        }
    }
}
