// Stand-in for the host game's ComponentVitalStats (members the mods call; private fields read and written by name): food, sleep, stamina, temperature and wetness.
using GameEntitySystem;

namespace Game;

public class ComponentVitalStats : Component
{
    private float m_targetTemperature = 12f;
    /// <summary>Recent satiation per food contents.</summary>
    private Dictionary<int, float> m_satiation = new();

    public float Food { get; set; } = 1f;
    public float Sleep { get; set; } = 1f;
    public float Stamina { get; set; } = 1f;
    public float Temperature { get; set; } = 12f;
    public float Wetness { get; set; }
}
