// Stand-in for the host game's BitmapFont (members the mods call): a fixed-width font of plain metrics; nothing is drawn.
namespace Engine.Media;

public class BitmapFont
{
    public static BitmapFont DebugFont { get; } = new BitmapFont(8f, 16f);

    public BitmapFont(float glyphWidth, float glyphHeight)
    {
        GlyphWidth = glyphWidth;
        GlyphHeight = glyphHeight;
    }

    public float GlyphWidth { get; }
    public float GlyphHeight { get; }
    public float Scale { get; set; } = 1f;

    /// <summary>Width of the longest line and height of all lines.</summary>
    public Vector2 MeasureText(string text, Vector2 scale, Vector2 spacing)
    {
        string[] lines = (text ?? "").Split('\n');
        int longest = lines.Max(l => l.Length);
        return new Vector2(longest * (GlyphWidth * scale.X + spacing.X), lines.Length * (GlyphHeight * scale.Y + spacing.Y));
    }

    /// <summary>X position of the character at <paramref name="index"/> in a single line.</summary>
    public float CalculateCharacterPosition(string text, int index, Vector2 scale, Vector2 spacing) =>
        Math.Clamp(index, 0, (text ?? "").Length) * (GlyphWidth * scale.X + spacing.X);
}
