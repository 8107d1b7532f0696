// Stand-in for the host game's ValueBarWidget (members the mods call): a bar showing a value between 0 and 1.
namespace Game;

public class ValueBarWidget : Widget
{
    public float Value { get; set; }
    public Subtexture BarSubtexture { get; set; } = null!;
}
