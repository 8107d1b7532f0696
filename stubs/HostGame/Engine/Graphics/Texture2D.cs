// Stand-in for the host game's Texture2D (members the mods call): a texture of a size; nothing is uploaded anywhere.
namespace Engine.Graphics;

public class Texture2D : IDisposable
{
    public Texture2D(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
    public bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;

    /// <summary>A texture of the image's size.</summary>
    public static Texture2D Load(Engine.Media.Image image, int mipLevelsCount = 1) => new(image.Width, image.Height);
}
