// Stand-in for the host game's SubsystemSoundMaterials (members the mods call): the sounds blocks make.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemSoundMaterials : Subsystem
{
    /// <summary>The impact sound of the block; the stand-in plays nothing.</summary>
    public bool PlayImpactSound(int value, Vector3 position, float loudnessMultiplier) => false;
}
