// Stand-in for the host game's ComponentGui (members the mods call): the player's on-screen controls, modal panel and small message.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentGui : Component, IUpdateable
{
    private ContainerWidget? m_modalPanelContainerWidget;
    private LabelWidget? m_messageWidget;
    private double m_messageEndTime;
    private Widget? m_modalPanelWidget;
    // The creative world-control buttons (private in the host; the mods read them by name).
    private ButtonWidget m_timeOfDayButtonWidget = new BitmapButtonWidget { Name = "TimeOfDayButton" };
    private ButtonWidget m_precipitationButtonWidget = new BitmapButtonWidget { Name = "PrecipitationButton" };
    private ButtonWidget m_fogButtonWidget = new BitmapButtonWidget { Name = "FogButton" };
    private ButtonWidget m_lightningButtonWidget = new BitmapButtonWidget { Name = "LightningButton" };
    private ButtonWidget m_mountButtonWidget = new BitmapButtonWidget { Name = "MountButton" };
    /// <summary>Opens and closes the vital stats panel; puts the player to sleep when it can sleep.</summary>
    private ButtonWidget m_vitalStatsButtonWidget = new BevelledButtonWidget { Name = "VitalStatsButton", Text = "Stats" };
    private ButtonWidget m_sleepButtonWidget = new BevelledButtonWidget { Name = "SleepButton", Text = "Sleep" };
    /// <summary>The large message shown over the game (private in the host; the mods clear it by name).</summary>
    private object? m_message;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The container the on-screen controls live in (the GUI's "ControlsContainer").</summary>
    public ContainerWidget ControlsContainerWidget { get; private set; } = null!;
    public ValueBarWidget HealthBarWidget { get; } = new() { Name = "HealthBar" };
    public ValueBarWidget FoodBarWidget { get; } = new() { Name = "FoodBar" };
    public ValueBarWidget TemperatureBarWidget { get; } = new() { Name = "TemperatureBar" };

    /// <summary>A full panel shown over the game (inventory, clothing and the like); null when none is open.</summary>
    public Widget? ModalPanelWidget
    {
        get => m_modalPanelWidget;
        set
        {
            if (ReferenceEquals(value, m_modalPanelWidget)) return;
            if (m_modalPanelWidget != null) m_modalPanelContainerWidget?.Children.Remove(m_modalPanelWidget);
            m_modalPanelWidget = value;
            if (value != null) m_modalPanelContainerWidget?.Children.Add(value);
        }
    }

    /// <summary>Shows a one-line message at the bottom of the GUI for a few seconds.</summary>
    public void DisplaySmallMessage(string text, Color color, bool blinking, bool playNotificationSound)
    {
        if (m_messageWidget == null) return;
        m_messageWidget.Text = text;
        m_messageWidget.Color = color;
        m_messageEndTime = Time.RealTime + 4.0;
    }

    /// <summary>Builds its part of the player's GUI widget (called when the player's GameWidget is made).</summary>
    internal void AttachGui(ContainerWidget guiWidget)
    {
        ControlsContainerWidget = new CanvasWidget { Name = "ControlsContainer", HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch };
        m_modalPanelContainerWidget = new CanvasWidget { Name = "ModalPanelContainer", HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch };
        m_messageWidget = new LabelWidget { Name = "SmallMessage", HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Far, Margin = new Vector2(0f, 40f) };
        // The row of extra buttons at the top right, which mods add their buttons to.
        ControlsContainerWidget.Children.Add(new StackPanelWidget { Name = "MoreContents", Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Far, VerticalAlignment = WidgetAlignment.Near });
        // The column of buttons at the right edge (the voice HUD keeps its icon clear of it).
        ControlsContainerWidget.Children.Add(new StackPanelWidget { Name = "RightControlsContainer", Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Far, VerticalAlignment = WidgetAlignment.Center, Children = { m_vitalStatsButtonWidget, m_sleepButtonWidget } });
        guiWidget.Children.Add(ControlsContainerWidget);
        guiWidget.Children.Add(m_modalPanelContainerWidget);
        guiWidget.Children.Add(m_messageWidget);
        if (m_modalPanelWidget != null) m_modalPanelContainerWidget.Children.Add(m_modalPanelWidget);
    }

    /// <summary>Takes its part out of the player's GUI widget again (when the player entity leaves the world).</summary>
    internal void DetachGui()
    {
        foreach (Widget? widget in new Widget?[] { ControlsContainerWidget, m_modalPanelContainerWidget, m_messageWidget }) widget?.ParentWidget?.Children.Remove(widget);
    }

    /// <summary>Ends the small message when its time is up; the vital stats button toggles the vital stats panel, the sleep button (shown while the player can sleep) puts it to sleep.</summary>
    public void Update(float dt)
    {
        ComponentPlayer? player = Entity.FindComponent<ComponentPlayer>();
        if (player != null && m_vitalStatsButtonWidget.IsClicked) ModalPanelWidget = ModalPanelWidget is VitalStatsWidget ? null : new VitalStatsWidget(player);
        ComponentSleep? sleep = player?.ComponentSleep;
        if (sleep != null && m_sleepButtonWidget.IsClicked && sleep.CanSleep(out _)) sleep.Sleep(true);
        m_sleepButtonWidget.IsVisible = sleep != null && sleep.CanSleep(out _);
        if (m_messageWidget != null && m_messageWidget.Text.Length > 0 && Time.RealTime >= m_messageEndTime) m_messageWidget.Text = "";
    }
}
