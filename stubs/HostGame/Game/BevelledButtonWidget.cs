// Stand-in for the host game's BevelledButtonWidget (members the mods call): a button with a text label.
using Engine;

namespace Game;

public class BevelledButtonWidget : ButtonWidget
{
    private readonly ClickableWidget m_clickableWidget;
    private readonly LabelWidget m_labelWidget;

    public BevelledButtonWidget()
    {
        m_clickableWidget = new ClickableWidget { HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch };
        m_labelWidget = new LabelWidget { HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        Children.Add(m_clickableWidget);
        Children.Add(m_labelWidget);
    }

    public override bool IsClicked => m_clickableWidget.IsClicked;
    public override bool IsChecked { get => m_clickableWidget.IsChecked; set => m_clickableWidget.IsChecked = value; }
    public bool IsAutoCheckingEnabled { get => m_clickableWidget.IsAutoCheckingEnabled; set => m_clickableWidget.IsAutoCheckingEnabled = value; }
    public override string Text { get => m_labelWidget.Text; set => m_labelWidget.Text = value ?? ""; }
    public override Color Color { get => m_labelWidget.Color; set => m_labelWidget.Color = value; }
    public Color CenterColor { get; set; }
    public Color BevelColor { get; set; }

    internal override void QueueClick() => m_clickableWidget.QueueClick();
}
