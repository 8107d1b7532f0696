// Stand-in for the host game's VitalStatsWidget (members the mods call): a player's vital stats panel, with its choke button.
using System.Globalization;

namespace Game;

public class VitalStatsWidget : CanvasWidget
{
    private readonly StackPanelWidget m_valuesWidget = new() { Name = "VitalStats", Direction = LayoutDirection.Vertical };
    private readonly ButtonWidget m_chokeButton = new BevelledButtonWidget { Name = "ChokeButton", Text = "Choke" };

    public VitalStatsWidget(ComponentPlayer componentPlayer)
    {
        ComponentPlayer = componentPlayer;
        Children.Add(m_valuesWidget);
        Children.Add(m_chokeButton);
        foreach (string name in new[] { "Health", "Food", "Sleep", "Stamina", "Temperature", "Wetness", "Level" })
            m_valuesWidget.Children.Add(new LabelWidget { Name = name + "Label" });
        Update();
    }

    public ComponentPlayer ComponentPlayer { get; }

    /// <summary>Shows the player's current values; a click on the choke button injures the player.</summary>
    public override void Update()
    {
        ComponentHealth health = ComponentPlayer.ComponentHealth;
        ComponentVitalStats vitals = ComponentPlayer.ComponentVitalStats;
        if (m_chokeButton.IsClicked) health?.Injure(0.1f, null!, true, "Choked");
        string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        SetText("Health", health != null ? F(health.Health) : "-");
        SetText("Food", vitals != null ? F(vitals.Food) : "-");
        SetText("Sleep", vitals != null ? F(vitals.Sleep) : "-");
        SetText("Stamina", vitals != null ? F(vitals.Stamina) : "-");
        SetText("Temperature", vitals != null ? F(vitals.Temperature) : "-");
        SetText("Wetness", vitals != null ? F(vitals.Wetness) : "-");
        SetText("Level", ComponentPlayer.PlayerData != null ? F(ComponentPlayer.PlayerData.Level) : "-");
    }

    private void SetText(string name, string value) => m_valuesWidget.Children.Find<LabelWidget>(name + "Label", false).Text = name + " " + value;
}
