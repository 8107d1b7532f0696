// Stand-in for the host game's BitmapButtonWidget (members the mods call; private fields read by name): a button showing a picture.
using Engine;

namespace Game;

public class BitmapButtonWidget : ButtonWidget
{
    private readonly ClickableWidget m_clickableWidget;

    public BitmapButtonWidget()
    {
        m_clickableWidget = new ClickableWidget { HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch };
        Children.Add(m_clickableWidget);
    }

    public override bool IsClicked => m_clickableWidget.IsClicked;
    public override bool IsChecked { get => m_clickableWidget.IsChecked; set => m_clickableWidget.IsChecked = value; }
    public override string Text { get; set; } = "";
    public override Color Color { get; set; } = Color.White;

    internal override void QueueClick() => m_clickableWidget.QueueClick();
}
