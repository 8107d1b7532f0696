// Stand-in for the host game's SubsystemNoise (members the mods call): noises that creatures can hear (no creature listens here).
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemNoise : Subsystem
{
    public void MakeNoise(Vector3 position, float loudness, float range) { }
}
