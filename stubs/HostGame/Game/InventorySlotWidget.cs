// Stand-in for the host game's InventorySlotWidget (members the mods call; private fields written by name): one inventory slot on screen, with the drag host its drags go through.
namespace Game;

public class InventorySlotWidget : CanvasWidget, IDragTargetWidget
{
    private DragHostWidget m_dragHostWidget = null!;

    public void DragOver(Widget dragWidget, object data) { }

    public void DragDrop(Widget dragWidget, object data) { }
}
