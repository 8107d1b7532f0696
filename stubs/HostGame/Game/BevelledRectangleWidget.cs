// Stand-in for the host game's BevelledRectangleWidget (members the mods call): a bevelled panel; nothing is drawn.
using Engine;

namespace Game;

public class BevelledRectangleWidget : Widget
{
    /// <summary>Fixed size; a negative component means "as the parent gives".</summary>
    public Vector2 Size { get; set; } = new(-1f);
    public Color CenterColor { get; set; }
    public Color BevelColor { get; set; }
    public float AmbientLight { get; set; } = 0.6f;
    public float DirectionalLight { get; set; } = 0.4f;
    public float BevelSize { get; set; } = 2f;
    public float RoundingRadius { get; set; }
    public int RoundingCount { get; set; }

    public override void MeasureOverride(Vector2 parentAvailableSize) => DesiredSize = new Vector2(MathF.Max(Size.X, 0f), MathF.Max(Size.Y, 0f));
}
