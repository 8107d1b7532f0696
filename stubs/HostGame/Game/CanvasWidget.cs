// Stand-in for the host game's CanvasWidget (members the mods call): children at set positions, or placed by their alignments.
using Engine;

namespace Game;

public class CanvasWidget : ContainerWidget
{
    private readonly Dictionary<Widget, Vector2> m_positions = new();

    /// <summary>Fixed size; a negative component means "as the content asks".</summary>
    public Vector2 Size { get; set; } = new(-1f);

    public void SetWidgetPosition(Widget widget, Vector2? position)
    {
        if (position.HasValue) m_positions[widget] = position.Value;
        else m_positions.Remove(widget);
    }

    public Vector2? GetWidgetPosition(Widget widget) => m_positions.TryGetValue(widget, out Vector2 p) ? p : null;

    /// <summary>Sets a widget's position inside the canvas that holds it.</summary>
    public static void SetPosition(Widget widget, Vector2 position) => (widget.ParentWidget as CanvasWidget)?.SetWidgetPosition(widget, position);

    public override void MeasureOverride(Vector2 parentAvailableSize)
    {
        Vector2 size = Vector2.Zero;
        foreach (Widget child in Children)
        {
            if (!child.IsVisible) continue;
            child.MeasureOverride(parentAvailableSize);
            Vector2 at = GetWidgetPosition(child) ?? Vector2.Zero;
            size = new Vector2(MathF.Max(size.X, at.X + child.DesiredSize.X + 2f * child.Margin.X), MathF.Max(size.Y, at.Y + child.DesiredSize.Y + 2f * child.Margin.Y));
        }
        DesiredSize = new Vector2(Size.X >= 0f ? Size.X : size.X, Size.Y >= 0f ? Size.Y : size.Y);
    }

    public override void ArrangeOverride()
    {
        foreach (Widget child in Children)
        {
            if (!child.IsVisible) continue;
            Vector2? at = GetWidgetPosition(child);
            if (at.HasValue) child.Arrange(WidgetToScreen(at.Value + child.Margin), child.DesiredSize);
            else ArrangeChildWidget(child, Vector2.Zero, ActualSize);
        }
    }
}
