// Stand-in for the host game's ContainerWidget (members the mods call): a widget with children.
using System.Xml.Linq;
using Engine;

namespace Game;

public class ContainerWidget : Widget
{
    public ContainerWidget()
    {
        Children = new WidgetsList(this);
    }

    public WidgetsList Children { get; }

    /// <summary>Every descendant, depth first.</summary>
    public IEnumerable<Widget> AllChildren
    {
        get
        {
            foreach (Widget child in Children)
            {
                yield return child;
                if (child is ContainerWidget container)
                    foreach (Widget descendant in container.AllChildren) yield return descendant;
            }
        }
    }

    /// <summary>Loads each child element of the node as a child widget.</summary>
    public void LoadChildren(object eventsTarget, XElement node)
    {
        foreach (XElement element in node.Elements())
        {
            if (element.Name.LocalName.Contains('.')) continue;
            Children.Add(LoadWidget(eventsTarget, element, this));
        }
    }

    /// <summary>Desired size: the largest child (with its margins).</summary>
    public override void MeasureOverride(Vector2 parentAvailableSize)
    {
        Vector2 size = Vector2.Zero;
        foreach (Widget child in Children)
        {
            if (!child.IsVisible) continue;
            child.MeasureOverride(parentAvailableSize);
            size = new Vector2(MathF.Max(size.X, child.DesiredSize.X + 2f * child.Margin.X), MathF.Max(size.Y, child.DesiredSize.Y + 2f * child.Margin.Y));
        }
        DesiredSize = size;
    }

    /// <summary>Each child placed by its alignments inside this widget.</summary>
    public override void ArrangeOverride()
    {
        foreach (Widget child in Children)
        {
            if (child.IsVisible) ArrangeChildWidget(child, Vector2.Zero, ActualSize);
        }
    }

    /// <summary>Places a child inside the area at <paramref name="offset"/> (relative to this widget) of the given size, by its alignments and margins.</summary>
    protected void ArrangeChildWidget(Widget child, Vector2 offset, Vector2 area)
    {
        (float px, float sx) = Place(child.HorizontalAlignment, area.X, child.DesiredSize.X, child.Margin.X);
        (float py, float sy) = Place(child.VerticalAlignment, area.Y, child.DesiredSize.Y, child.Margin.Y);
        child.Arrange(WidgetToScreen(offset + new Vector2(px, py)), new Vector2(sx, sy));
    }

    private static (float Position, float Size) Place(WidgetAlignment alignment, float area, float desired, float margin)
    {
        float size = alignment == WidgetAlignment.Stretch ? MathF.Max(area - 2f * margin, 0f) : MathF.Min(desired, MathF.Max(area - 2f * margin, 0f));
        return alignment switch
        {
            WidgetAlignment.Center => ((area - size) / 2f, size),
            WidgetAlignment.Far => (area - size - margin, size),
            _ => (margin, size)
        };
    }
}
