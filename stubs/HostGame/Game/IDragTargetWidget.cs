// Stand-in for the host game's IDragTargetWidget (members the mods call): a widget that takes what is dropped on it.
namespace Game;

public interface IDragTargetWidget
{
    void DragOver(Widget dragWidget, object data);
    void DragDrop(Widget dragWidget, object data);
}
