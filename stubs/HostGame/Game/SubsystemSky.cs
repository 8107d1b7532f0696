// Stand-in for the host game's SubsystemSky (members the mods call; private fields read and written by name): how far one sees, and the last lightning strike.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemSky : Subsystem
{
    private Vector3? m_lightningStrikePosition;
    private float m_lightningStrikeBrightness;
    private double m_lastLightningStrikeTime;

    public float VisibilityRange { get; set; } = 64f;

    /// <summary>A lightning strike at that point, at the present game time.</summary>
    public void MakeLightningStrike(Vector3 targetPosition)
    {
        m_lightningStrikePosition = targetPosition;
        m_lightningStrikeBrightness = 1f;
        m_lastLightningStrikeTime = Project.FindSubsystem<SubsystemTime>(false)?.GameTime ?? 0.0;
    }
}
