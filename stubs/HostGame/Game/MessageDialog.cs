// Stand-in for the host game's MessageDialog (members the mods call): a message with one or two buttons.
namespace Game;

public enum MessageDialogButton
{
    Button1,
    Button2
}

public class MessageDialog : Dialog
{
    private readonly Action<MessageDialogButton>? m_handler;
    private readonly ButtonWidget m_button1;
    private readonly ButtonWidget m_button2;

    public MessageDialog(string largeMessage, string smallMessage, string button1Text, string button2Text, Action<MessageDialogButton> handler)
    {
        m_handler = handler;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "MessageDialog.LargeLabel", Text = largeMessage ?? "", HorizontalAlignment = WidgetAlignment.Center });
        panel.Children.Add(new LabelWidget { Name = "MessageDialog.SmallLabel", Text = smallMessage ?? "", HorizontalAlignment = WidgetAlignment.Center, Margin = new Engine.Vector2(0f, 10f) });
        var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        m_button1 = new BevelledButtonWidget { Name = "MessageDialog.Button1", Text = button1Text ?? "", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f), IsVisible = button1Text != null };
        m_button2 = new BevelledButtonWidget { Name = "MessageDialog.Button2", Text = button2Text ?? "", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f), IsVisible = button2Text != null };
        buttons.Children.Add(m_button1);
        buttons.Children.Add(m_button2);
        panel.Children.Add(buttons);
        Children.Add(panel);
    }

    /// <summary>A button click hides the dialog, then reports the button.</summary>
    public override void Update()
    {
        MessageDialogButton? pressed = m_button1.IsClicked ? MessageDialogButton.Button1 : m_button2.IsClicked ? MessageDialogButton.Button2 : null;
        if (pressed == null) return;
        DialogsManager.HideDialog(this);
        m_handler?.Invoke(pressed.Value);
    }
}
