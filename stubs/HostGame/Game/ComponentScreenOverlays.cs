// Stand-in for the host game's ComponentScreenOverlays (members the mods call): the screen tints and messages drawn over a player's view (nothing is drawn here).
using GameEntitySystem;

namespace Game;

public class ComponentScreenOverlays : Component
{
    public float BlackoutFactor { get; set; }
    public float RedoutFactor { get; set; }
    public float GreenoutFactor { get; set; }
    public float IceFactor { get; set; }
    public string Message { get; set; } = null!;
    public float MessageFactor { get; set; }
    public string FloatingMessage { get; set; } = null!;
    public float FloatingMessageFactor { get; set; }
}
