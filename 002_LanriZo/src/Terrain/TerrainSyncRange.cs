/*
 * Converts between a chunk radius and distances at 16 units per radius step, keeping every radius
 * within 1..32.
 */
using System;

namespace LanriZo.Terrain;

public static class TerrainSyncRange
{
    public const int MaxRadius = 32;

    public static int ClampRadius(int radius)
    {
        return Math.Max(1, Math.Min(MaxRadius, radius));
    }

    public static int RadiusForVisibility(float visibility)
    {
        if (float.IsNaN(visibility)) visibility = 1f;
        if (float.IsPositiveInfinity(visibility)) return MaxRadius;
        if (visibility < 1f) visibility = 1f;
        // NaN counts as 1 and positive infinity as the cap; for example, visibility 100 gives
        // ceil(6.25) = 7.
        int wanted = (int)Math.Ceiling(visibility / 16f);
        return Math.Max(1, Math.Min(MaxRadius, wanted));
    }

    public static void Distances(int radius, out float visibilityDistance, out float contentDistance)
    {
        visibilityDistance = ClampRadius(radius) * 16f;
        // Both distances are equal; radius 3 gives 48 for each.
        contentDistance = visibilityDistance;
    }
}
