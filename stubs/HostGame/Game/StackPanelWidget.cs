// Stand-in for the host game's StackPanelWidget (members the mods call): children one after another.
using Engine;

namespace Game;

/// <summary>
/// Each child is laid end to end at its desired size plus twice its margin. The host game's panel
/// also shares leftover space among children that ask for unlimited size, which this stub never
/// does.
/// </summary>
public class StackPanelWidget : ContainerWidget
{
    public LayoutDirection Direction { get; set; }

    public override void MeasureOverride(Vector2 parentAvailableSize)
    {
        float along = 0f, across = 0f;
        foreach (Widget child in Children)
        {
            if (!child.IsVisible) continue;
            child.MeasureOverride(parentAvailableSize);
            Vector2 s = child.DesiredSize + 2f * child.Margin;
            along += Direction == LayoutDirection.Horizontal ? s.X : s.Y;
            across = MathF.Max(across, Direction == LayoutDirection.Horizontal ? s.Y : s.X);
        }
        DesiredSize = Direction == LayoutDirection.Horizontal ? new Vector2(along, across) : new Vector2(across, along);
    }

    public override void ArrangeOverride()
    {
        float offset = 0f;
        foreach (Widget child in Children)
        {
            if (!child.IsVisible) continue;
            Vector2 s = child.DesiredSize + 2f * child.Margin;
            if (Direction == LayoutDirection.Horizontal)
            {
                ArrangeChildWidget(child, new Vector2(offset, 0f), new Vector2(s.X, ActualSize.Y));
                offset += s.X;
            }
            else
            {
                ArrangeChildWidget(child, new Vector2(0f, offset), new Vector2(ActualSize.X, s.Y));
                offset += s.Y;
            }
        }
    }
}
