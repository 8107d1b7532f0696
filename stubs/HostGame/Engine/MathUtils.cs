// Stand-in for the host game's MathUtils (members the mods call).
namespace Engine;

public static class MathUtils
{
    public const float PI = MathF.PI;
    public const float Pi = MathF.PI;

    public static int Abs(int x) => Math.Abs(x);
    public static float Abs(float x) => Math.Abs(x);
    public static double Abs(double x) => Math.Abs(x);

    public static int Min(int a, int b) => Math.Min(a, b);
    public static long Min(long a, long b) => Math.Min(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static double Min(double a, double b) => Math.Min(a, b);
    public static int Min(int a, int b, int c) => Math.Min(Math.Min(a, b), c);
    public static float Min(float a, float b, float c) => Math.Min(Math.Min(a, b), c);
    public static float Min(float a, float b, float c, float d) => Math.Min(Math.Min(a, b), Math.Min(c, d));

    public static int Max(int a, int b) => Math.Max(a, b);
    public static long Max(long a, long b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static double Max(double a, double b) => Math.Max(a, b);
    public static int Max(int a, int b, int c) => Math.Max(Math.Max(a, b), c);
    public static float Max(float a, float b, float c) => Math.Max(Math.Max(a, b), c);
    public static double Max(double a, double b, double c) => Math.Max(Math.Max(a, b), c);

    public static int Clamp(int x, int min, int max) => x < min ? min : x > max ? max : x;
    public static long Clamp(long x, long min, long max) => x < min ? min : x > max ? max : x;
    public static float Clamp(float x, float min, float max) => x < min ? min : x > max ? max : x;
    public static double Clamp(double x, double min, double max) => x < min ? min : x > max ? max : x;

    public static float Saturate(float x) => Clamp(x, 0f, 1f);
    public static double Saturate(double x) => Clamp(x, 0.0, 1.0);

    public static float Floor(float x) => MathF.Floor(x);
    public static double Floor(double x) => Math.Floor(x);
    public static float Ceiling(float x) => MathF.Ceiling(x);
    public static double Ceiling(double x) => Math.Ceiling(x);
    public static float Round(float x) => MathF.Round(x);
    public static double Round(double x) => Math.Round(x);

    /// <summary>Remainder that is never negative for a positive divisor.</summary>
    public static float Remainder(float x, float y) => x - MathF.Floor(x / y) * y;
    public static double Remainder(double x, double y) => x - Math.Floor(x / y) * y;

    public static float Lerp(float a, float b, float f) => a + (b - a) * f;
    public static double Lerp(double a, double b, double f) => a + (b - a) * f;

    public static float Sqrt(float x) => MathF.Sqrt(x);
    public static double Sqrt(double x) => Math.Sqrt(x);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float Exp(float x) => MathF.Exp(x);
    public static float Sin(float x) => MathF.Sin(x);
    public static float Cos(float x) => MathF.Cos(x);
}
