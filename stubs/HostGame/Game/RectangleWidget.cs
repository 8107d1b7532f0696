// Stand-in for the host game's RectangleWidget (members the mods call): a filled, outlined rectangle; nothing is drawn.
using Engine;

namespace Game;

public class RectangleWidget : Widget
{
    /// <summary>Fixed size; a negative component means "as the parent gives".</summary>
    public Vector2 Size { get; set; } = new(-1f);
    public Color FillColor { get; set; } = Color.Black;
    public Color OutlineColor { get; set; } = Color.White;

    public override void MeasureOverride(Vector2 parentAvailableSize) => DesiredSize = new Vector2(MathF.Max(Size.X, 0f), MathF.Max(Size.Y, 0f));
}
