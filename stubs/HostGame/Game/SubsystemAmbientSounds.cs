// Stand-in for the host game's SubsystemAmbientSounds (members the mods call): the loudness of the fire, water and magma ambience.
using GameEntitySystem;

namespace Game;

public class SubsystemAmbientSounds : Subsystem, IUpdateable
{
    public float FireSoundVolume { get; set; }
    public float WaterSoundVolume { get; set; }
    public float MagmaSoundVolume { get; set; }

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Nothing is played here; the volumes are what a listener would hear.</summary>
    public virtual void Update(float dt) { }
}
