// Stand-in for the host game's DragHostWidget (members the mods call; private fields read and written by name): carries a dragged widget and its data, and on release drops it on the drag target under the pointer.
using Engine;

namespace Game;

public class DragHostWidget : ContainerWidget
{
    private Widget m_dragWidget = null!;
    private object m_dragData = null!;
    private Action m_dragEndedHandler = null!;
    private Vector2 m_dragPosition;

    public bool IsDragInProgress => m_dragWidget != null;

    public void BeginDrag(Widget dragWidget, object dragData, Action dragEndedHandler)
    {
        if (IsDragInProgress) return;
        m_dragWidget = dragWidget;
        m_dragData = dragData;
        m_dragEndedHandler = dragEndedHandler;
        m_dragPosition = Input?.Drag ?? Vector2.Zero;
    }

    /// <summary>Follows the pointer while the drag lasts; on release drops on the nearest drag target under the pointer (nothing when there is none), then ends the drag.</summary>
    public override void Update()
    {
        if (!IsDragInProgress) return;
        if (Input?.Drag is Vector2 position)
        {
            m_dragPosition = position;
            return;
        }
        for (Widget? widget = HitTestGlobal(m_dragPosition); widget != null; widget = widget.ParentWidget)
        {
            if (widget is IDragTargetWidget target)
            {
                target.DragDrop(m_dragWidget, m_dragData);
                break;
            }
        }
        Action handler = m_dragEndedHandler;
        m_dragWidget = null!;
        m_dragData = null!;
        m_dragEndedHandler = null!;
        handler?.Invoke();
    }
}
