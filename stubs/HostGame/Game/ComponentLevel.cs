// Stand-in for the host game's ComponentLevel (members the mods call): a player's level, from the experience gained.
using GameEntitySystem;

namespace Game;

public class ComponentLevel : Component
{
    private float m_experience;

    /// <summary>Strength grows a little with every level above the first.</summary>
    public float StrengthFactor => 1f + 0.05f * MathF.Max((Entity.FindComponent<ComponentPlayer>()?.PlayerData?.Level ?? 1f) - 1f, 0f);

    /// <summary>Adds experience; each full unit is a level.</summary>
    public void AddExperience(int count, bool playSound)
    {
        m_experience += MathF.Max(count, 0);
        PlayerData? data = Entity.FindComponent<ComponentPlayer>()?.PlayerData;
        if (data != null && m_experience >= 1f)
        {
            data.Level += MathF.Floor(m_experience);
            m_experience -= MathF.Floor(m_experience);
        }
    }
}
