// Stand-in for the host game's ComponentVitalStats (members the mods call; private fields read and written by name): food, sleep, stamina, temperature and wetness.
using GameEntitySystem;

namespace Game;

public class ComponentVitalStats : Component
{
    private float m_targetTemperature = 12f;
    /// <summary>Recent satiation per food contents.</summary>
    private Dictionary<int, float> m_satiation = new();

    // The values and their last-frame copies are private in the host; the mods read and write them by name.
    private float m_food = 1f;
    private float m_sleep = 1f;
    private float m_stamina = 1f;
    private float m_temperature = 12f;
    private float m_wetness;
    private float m_lastFood = 1f;
    private float m_lastSleep = 1f;
    private float m_lastStamina = 1f;
    private float m_lastTemperature = 12f;
    private float m_lastWetness;
    private float m_environmentTemperature = 12f;
    private float m_targetTemperatureFlux;
    private float m_sleepBlackoutFactor;
    private float m_sleepBlackoutDuration;
    private float m_temperatureBlackoutFactor;
    private float m_temperatureBlackoutDuration;

    public float Food { get => m_food; set => m_food = value; }
    public float Sleep { get => m_sleep; set => m_sleep = value; }
    public float Stamina { get => m_stamina; set => m_stamina = value; }
    public float Temperature { get => m_temperature; set => m_temperature = value; }
    public float Wetness { get => m_wetness; set => m_wetness = value; }

    /// <summary>Eating fills a quarter of the food bar; rotten food makes the player sick.</summary>
    public void Eat(int value)
    {
        m_food = MathF.Min(m_food + 0.25f, 1f);
        if (FoodBlock.IsRotten(value)) Entity.FindComponent<ComponentSickness>()?.StartSickness();
    }
}
