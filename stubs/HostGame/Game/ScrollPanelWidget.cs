// Stand-in for the host game's ScrollPanelWidget (members the mods call): a container scrolled along one direction; the stand-in shows it unscrolled.
namespace Game;

public class ScrollPanelWidget : ContainerWidget
{
    public LayoutDirection Direction { get; set; } = LayoutDirection.Vertical;
    public float ScrollPosition { get; set; }
    public float ScrollSpeed { get; set; }
}
