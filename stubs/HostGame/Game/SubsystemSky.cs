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
}
