// Stand-in for the host game's ComponentCreatureSounds (members the mods call; private fields read by name): the names of a creature's sounds.
using GameEntitySystem;

namespace Game;

public class ComponentCreatureSounds : Component
{
    private string m_coughSound = "";
    private string m_sneezeSound = "";
    private string m_moanSound = "";
    private string m_pukeSound = "";
}
