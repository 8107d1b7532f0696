// Stand-in for the host game's PrimitivesRenderer2D and its batches (members the mods call): the batches collect vertices, nothing is drawn.
using Engine.Media;

namespace Engine.Graphics;

public class PrimitivesRenderer2D
{
    private readonly Dictionary<(int, object?, object?), FlatBatch2D> m_flatBatches = new();
    private readonly Dictionary<(BitmapFont, int), FontBatch2D> m_fontBatches = new();

    public FlatBatch2D FlatBatch(int layer = 0, DepthStencilState? depthStencilState = null, RasterizerState? rasterizerState = null, BlendState? blendState = null)
    {
        // The key leaves out rasterizerState, so calls that differ only in it share one batch
        // here; the real renderer also matches the rasterizer state when it picks a batch.
        var key = (layer, (object?)depthStencilState, (object?)blendState);
        if (!m_flatBatches.TryGetValue(key, out FlatBatch2D? batch)) m_flatBatches[key] = batch = new FlatBatch2D();
        return batch;
    }

    public FontBatch2D FontBatch(BitmapFont font, int layer = 0, DepthStencilState? depthStencilState = null, RasterizerState? rasterizerState = null, BlendState? blendState = null, SamplerState? samplerState = null)
    {
        // Keyed only on font and layer; this stub ignores all the state arguments.
        if (!m_fontBatches.TryGetValue((font, layer), out FontBatch2D? batch)) m_fontBatches[(font, layer)] = batch = new FontBatch2D(font);
        return batch;
    }
}

/// <summary>Triangles queued in 2D (positions only).</summary>
public class BaseBatch2D
{
    public DynamicArray<Vector2> TriangleVertices { get; } = new();

    /// <summary>Moves the vertices from <paramref name="start"/> to <paramref name="end"/> (-1 = the last) by the matrix.</summary>
    public void TransformTriangles(Matrix matrix, int start = 0, int end = -1)
    {
        int last = end < 0 ? TriangleVertices.Count : end;
        for (int i = start; i < last; i++)
        {
            Vector2 v = TriangleVertices[i];
            TriangleVertices[i] = new Vector2(v.X * matrix.M11 + v.Y * matrix.M21 + matrix.M41, v.X * matrix.M12 + v.Y * matrix.M22 + matrix.M42);
        }
    }

    protected void QueueTriangle(Vector2 p1, Vector2 p2, Vector2 p3)
    {
        TriangleVertices.Add(p1);
        TriangleVertices.Add(p2);
        TriangleVertices.Add(p3);
    }
}

public class FlatBatch2D : BaseBatch2D
{
    public void QueueQuad(Vector2 corner1, Vector2 corner2, float depth, Color color) =>
        QueueQuad(corner1, new Vector2(corner2.X, corner1.Y), corner2, new Vector2(corner1.X, corner2.Y), depth, color);

    /// <summary>
    /// This stub drops depth and color; the real batch stores them with each vertex.
    /// </summary>
    public void QueueQuad(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, float depth, Color color)
    {
        QueueTriangle(p1, p2, p3);
        QueueTriangle(p3, p4, p1);
    }

    public void QueueDisc(Vector2 center, Vector2 radius, float depth, Color color, int sectors = 16)
    {
        for (int i = 0; i < sectors; i++)
        {
            float a1 = 2f * MathF.PI * i / sectors, a2 = 2f * MathF.PI * (i + 1) / sectors;
            QueueTriangle(center, center + new Vector2(MathF.Sin(a1) * radius.X, MathF.Cos(a1) * radius.Y), center + new Vector2(MathF.Sin(a2) * radius.X, MathF.Cos(a2) * radius.Y));
        }
    }
}

public class FontBatch2D : BaseBatch2D
{
    public FontBatch2D(BitmapFont font) { Font = font; }

    public BitmapFont Font { get; }

    /// <summary>Queues one quad (two triangles) per character.</summary>
    public void QueueText(string text, Vector2 position, float depth, Color color, TextAnchor anchor, Vector2 scale, Vector2 spacing, float angle = 0f)
    {
        float x = position.X;
        foreach (char c in text ?? string.Empty)
        {
            float w = Font.GlyphWidth * scale.X;
            Vector2 p1 = new(x, position.Y), p3 = new(x + w, position.Y + Font.GlyphHeight * scale.Y);
            QueueTriangle(p1, new Vector2(p3.X, p1.Y), p3);
            QueueTriangle(p3, new Vector2(p1.X, p3.Y), p1);
            x += w + spacing.X;
        }
    }
}
