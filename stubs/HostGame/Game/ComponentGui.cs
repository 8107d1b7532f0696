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
    /// <summary>Opens the player's own PlayerScreen (name and skin) over the running world.</summary>
    private ButtonWidget m_editPlayerButtonWidget = new BitmapButtonWidget { Name = "EditPlayerButton" };
    /// <summary>Opens and closes the vital stats panel; puts the player to sleep when it can sleep.</summary>
    private ButtonWidget m_vitalStatsButtonWidget = new BevelledButtonWidget { Name = "VitalStatsButton", Text = "Stats" };
    private ButtonWidget m_sleepButtonWidget = new BevelledButtonWidget { Name = "SleepButton", Text = "Sleep" };
    /// <summary>The large message shown over the game (private in the host; the mods clear it by name).</summary>
    private object? m_message;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The mount button (its click is the player's ToggleMount input).</summary>
    internal ButtonWidget MountButtonWidget => m_mountButtonWidget;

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
        ControlsContainerWidget.Children.Add(m_editPlayerButtonWidget);
        // The creative world-control buttons, in a column at the left edge.
        ControlsContainerWidget.Children.Add(new StackPanelWidget { Name = "WorldControlContainer", Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Near, VerticalAlignment = WidgetAlignment.Center, Children = { m_timeOfDayButtonWidget, m_precipitationButtonWidget, m_fogButtonWidget, m_lightningButtonWidget } });
        // The toolbar at the bottom: a slot widget for each visible slot of the player's inventory.
        var toolbar = new StackPanelWidget { Name = "Toolbar", Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Far };
        if (Entity.FindComponent<ComponentInventory>() is ComponentInventory inventory)
            for (int i = 0; i < inventory.VisibleSlotsCount; i++) toolbar.Children.Add(new InventorySlotWidget { Name = "ToolbarSlot" + i, Size = new Vector2(48f), Inventory = inventory, SlotIndex = i });
        ControlsContainerWidget.Children.Add(toolbar);
        guiWidget.Children.Add(ControlsContainerWidget);
        guiWidget.Children.Add(m_modalPanelContainerWidget);
        guiWidget.Children.Add(m_messageWidget);
        if (m_modalPanelWidget != null) m_modalPanelContainerWidget.Children.Add(m_modalPanelWidget);
        // The mount button, in the right column of buttons (moved there from an earlier GUI).
        m_mountButtonWidget.ParentWidget?.Children.Remove(m_mountButtonWidget);
        ((ContainerWidget)ControlsContainerWidget.Children.First(w => w.Name == "RightControlsContainer")).Children.Add(m_mountButtonWidget);
    }

    /// <summary>Takes its part out of the player's GUI widget again (when the player entity leaves the world).</summary>
    internal void DetachGui()
    {
        foreach (Widget? widget in new Widget?[] { ControlsContainerWidget, m_modalPanelContainerWidget, m_messageWidget }) widget?.ParentWidget?.Children.Remove(widget);
    }

    /// <summary>Ends the small message when its time is up; the ToggleMount input dismounts a riding player, or mounts the nearest mount;
    /// the vital stats button toggles the vital stats panel, the sleep button (shown while the player can sleep) puts it to sleep;
    /// in a creative world, runs the world-control buttons clicked this frame.</summary>
    public void Update(float dt)
    {
        ComponentPlayer? player = Entity.FindComponent<ComponentPlayer>();
        if (m_editPlayerButtonWidget.IsClicked && player != null) ScreensManager.SwitchScreen("Player", player.PlayerData);
        if (Entity.FindComponent<ComponentInput>()?.PlayerInput.ToggleMount == true && Entity.FindComponent<ComponentRider>() is ComponentRider rider)
        {
            if (rider.Mount != null) rider.StartDismounting();
            else if (rider.FindNearestMount() is ComponentMount mount) rider.StartMounting(mount);
        }
        if (player != null && m_vitalStatsButtonWidget.IsClicked) ModalPanelWidget = ModalPanelWidget is VitalStatsWidget ? null : new VitalStatsWidget(player);
        ComponentSleep? sleep = player?.ComponentSleep;
        if (sleep != null && m_sleepButtonWidget.IsClicked && sleep.CanSleep(out _)) sleep.Sleep(true);
        m_sleepButtonWidget.IsVisible = sleep != null && sleep.CanSleep(out _);
        if (m_messageWidget != null && m_messageWidget.Text.Length > 0 && Time.RealTime >= m_messageEndTime) m_messageWidget.Text = "";
        if (Project.FindSubsystem<SubsystemGameInfo>(false)?.WorldSettings.GameMode == GameMode.Creative) UpdateWorldControlButtons();
    }

    /// <summary>Rain and fog turn on or off, lightning strikes along the eyes' ray, and the time of day moves forward to the nearest of dawn, noon, dusk and midnight.</summary>
    private void UpdateWorldControlButtons()
    {
        SubsystemWeather? weather = Project.FindSubsystem<SubsystemWeather>(false);
        SubsystemTimeOfDay? timeOfDay = Project.FindSubsystem<SubsystemTimeOfDay>(false);
        if (weather == null || timeOfDay == null) return;
        if (m_precipitationButtonWidget.IsClicked)
        {
            if (weather.IsPrecipitationStarted) weather.ManualPrecipitationEnd();
            else weather.ManualPrecipitationStart();
            DisplaySmallMessage(weather.IsPrecipitationStarted ? "Precipitation On" : "Precipitation Off", Color.White, false, false);
        }
        if (m_fogButtonWidget.IsClicked)
        {
            if (weather.IsFogStarted) weather.ManualFogEnd();
            else weather.ManualFogStart();
            DisplaySmallMessage(weather.IsFogStarted ? "Fog On" : "Fog Off", Color.White, false, false);
        }
        if (m_lightningButtonWidget.IsClicked && Entity.FindComponent<ComponentCreatureModel>() is ComponentCreatureModel model)
        {
            weather.ManualLightingStrike(model.EyePosition, Matrix.CreateFromQuaternion(model.EyeRotation).Forward);
        }
        if (m_timeOfDayButtonWidget.IsClicked)
        {
            float now = timeOfDay.TimeOfDay;
            (float Interval, string Name)[] presets = { (IntervalUtils.Interval(now, timeOfDay.Middawn), "Dawn"), (IntervalUtils.Interval(now, timeOfDay.Midday), "Noon"), (IntervalUtils.Interval(now, timeOfDay.Middusk), "Dusk"), (IntervalUtils.Interval(now, timeOfDay.Midnight), "Midnight") };
            var nearest = presets.First(p => p.Interval == presets.Min(q => q.Interval));
            timeOfDay.TimeOfDayOffset += nearest.Interval;
            DisplaySmallMessage(nearest.Name, Color.White, false, false);
        }
    }
}
