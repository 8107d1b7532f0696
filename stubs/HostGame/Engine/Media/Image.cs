// Stand-in for the host game's Image (members the mods call): a width x height grid of colours; Load reads a PNG's size.
namespace Engine.Media;

public class Image
{
    public Image(int width, int height)
    {
        if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        Pixels = new Color[width * height];
    }

    public int Width { get; }
    public int Height { get; }
    public Color[] Pixels { get; }

    public Color GetPixel(int x, int y) => Pixels[x + y * Width];
    public void SetPixel(int x, int y, Color color) => Pixels[x + y * Width] = color;

    /// <summary>Reads a PNG stream: its size comes from the IHDR chunk (the pixels stay blank in the stand-in); anything else is refused.</summary>
    public static Image Load(Stream stream)
    {
        byte[] header = new byte[24];
        int read = 0;
        while (read < header.Length)
        {
            int n = stream.Read(header, read, header.Length - read);
            if (n <= 0) break;
            read += n;
        }
        byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
        if (read < header.Length || !header.AsSpan(0, 8).SequenceEqual(signature) || header[12] != 'I' || header[13] != 'H' || header[14] != 'D' || header[15] != 'R')
            throw new InvalidDataException("Not a PNG image.");
        int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
        int height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384) throw new InvalidDataException("Bad PNG size " + width + "x" + height + ".");
        return new Image(width, height);
    }
}
