// Stand-in for the host game's IntervalUtils (members the mods call): distances on the 0..1 circle of the time of day.
namespace Game;

public static class IntervalUtils
{
    /// <summary>How far forward from t1 to t2, wrapping at 1 (0..1).</summary>
    public static float Interval(float t1, float t2)
    {
        float d = (t2 - t1) % 1f;
        return d < 0f ? d + 1f : d;
    }
}
