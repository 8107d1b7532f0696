// Stand-in for the host game's LabelWidget (members the mods call): a text; its size is measured from the font, nothing is drawn.
using Engine;
using Engine.Graphics;
using Engine.Media;

namespace Game;

public class LabelWidget : Widget
{
    public LabelWidget()
    {
        IsHitTestVisible = false;
    }

    public string Text { get; set; } = "";
    public BitmapFont Font { get; set; } = BitmapFont.DebugFont;
    public float FontScale { get; set; } = 1f;
    public TextAnchor TextAnchor { get; set; }
    public Color Color { get; set; } = Color.White;
    public bool WordWrap { get; set; }
    /// <summary>Fixed size; a negative component means "as the text asks".</summary>
    public Vector2 Size { get; set; } = new(-1f);

    public override void MeasureOverride(Vector2 parentAvailableSize)
    {
        Vector2 text = string.IsNullOrEmpty(Text) ? Vector2.Zero : Font.MeasureText(Text, new Vector2(FontScale), Vector2.Zero);
        DesiredSize = new Vector2(Size.X >= 0f ? Size.X : text.X, Size.Y >= 0f ? Size.Y : text.Y);
    }
}
