// Stand-in for the host game's Color (members the mods call): RGBA bytes, packed as 0xAABBGGRR.
namespace Engine;

public struct Color : IEquatable<Color>
{
    public byte R;
    public byte G;
    public byte B;
    public byte A;

    public static readonly Color White = new(255, 255, 255, 255);
    public static readonly Color Black = new(0, 0, 0, 255);
    public static readonly Color Transparent = new(0, 0, 0, 0);

    public Color(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
    public Color(byte r, byte g, byte b) : this(r, g, b, (byte)255) { }
    public Color(int r, int g, int b, int a) : this((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255), (byte)Math.Clamp(a, 0, 255)) { }
    public Color(int r, int g, int b) : this(r, g, b, 255) { }
    // Mixed forms, so that bytes with an int constant (and int constants with a byte) pick one constructor.
    public Color(byte r, byte g, byte b, int a) : this(r, g, b, (byte)Math.Clamp(a, 0, 255)) { }
    public Color(int r, int g, int b, byte a) : this((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255), a) { }
    public Color(uint packedValue) { R = (byte)packedValue; G = (byte)(packedValue >> 8); B = (byte)(packedValue >> 16); A = (byte)(packedValue >> 24); }

    public uint PackedValue
    {
        get => R | ((uint)G << 8) | ((uint)B << 16) | ((uint)A << 24);
        set => this = new Color(value);
    }

    public static Color operator *(Color c, float s) => new((int)(c.R * s), (int)(c.G * s), (int)(c.B * s), (int)(c.A * s));
    public static Color operator *(Color a, Color b) => new((byte)(a.R * b.R / 255), (byte)(a.G * b.G / 255), (byte)(a.B * b.B / 255), (byte)(a.A * b.A / 255));
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public bool Equals(Color other) => PackedValue == other.PackedValue;
    public override bool Equals(object? obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => (int)PackedValue;
    public override string ToString() => $"{R},{G},{B},{A}";
}
