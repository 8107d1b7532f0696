/*
 * Turns a batch of remote sound clips into the clips to play locally for one or more listeners.
 * For each clip, Plan finds the nearest finite listener with NearestListenerIndex and estimates
 * the heard distance with EstimateClientDistance. It drops clips beyond maxDistance and rewrites
 * relative and non-positional clips into Absolute clips placed at that listener. The resulting
 * RemoteSoundPresentationPlan carries the kept clips, a parallel array of distances, and counts of
 * skipped, relative and non-positional clips.
 */
using System.Collections.Generic;

using Engine;

namespace LanriZo.Net;

/// <summary>
/// One remote host sound after distance and wire-mode policy.
/// </summary>
public readonly struct RemoteSoundPresentationPlan
{
    /// <summary>Clips to play locally, already attenuated.</summary>
    public RemoteSoundClipData[] Clips { get; }

    /// <summary>Count skipped because no listener was near enough.</summary>
    public int SkippedDistance { get; }

    /// <summary>
    /// Per-clip distance to the nearest listener.
    /// </summary>
    public float[] EffectiveDistances { get; }

    /// <summary>Relative-mode synthetic clips emitted for this poll.</summary>
    public int RelativeCount { get; }

    /// <summary>Host UI clips emitted without positional attenuation.</summary>
    public int NonPositionalCount { get; }

    /// <summary>
    /// Short form used for the empty-input result. It has no distances and zero relative and
    /// non-positional counts.
    /// </summary>
    public RemoteSoundPresentationPlan(RemoteSoundClipData[] clips, int skippedDistance)
        : this(clips, skippedDistance, System.Array.Empty<float>(), 0, 0)
    {
    }

    public RemoteSoundPresentationPlan(
        RemoteSoundClipData[] clips,
        int skippedDistance,
        float[] effectiveDistances,
        int relativeCount,
        int nonPositionalCount)
    {
        // Null arrays become empty ones, so readers can index Clips and EffectiveDistances without
        // null checks.
        Clips = clips ?? System.Array.Empty<RemoteSoundClipData>();
        SkippedDistance = skippedDistance;
        EffectiveDistances = effectiveDistances ?? System.Array.Empty<float>();
        RelativeCount = relativeCount;
        NonPositionalCount = nonPositionalCount;
    }
}

/// <summary>
/// Distance math for positional remote sounds; these helpers are deterministic.
/// </summary>
public static class RemoteSoundPresentationPolicy
{
    /// <summary>
    /// Index of the finite listener with the smallest
    /// <see cref="Vector3.DistanceSquared"/>; ties keep the earlier index, and -1
    /// means no finite listener exists.
    /// </summary>
    public static int NearestListenerIndex(Vector3 position, IReadOnlyList<Vector3> listeners)
    {
        // Returns -1 both for a null list and for a list with no finite entries. Callers treat
        // either as no listener.
        if (listeners == null)
        {
            return -1;
        }

        int best = -1;
        float bestSq = float.MaxValue;
        for (int i = 0; i < listeners.Count; i++)
        {
            Vector3 listener = listeners[i];
            if (!IsFinite(listener))
            {
                continue;
            }

            float sq = Vector3.DistanceSquared(listener, position);
            // The strict less-than keeps the earlier index on ties. For listeners (0,0,0), a NaN
            // entry and (3,0,0), a sound at (2,0,0) picks index 2, since 1 is below 4.
            if (!float.IsNaN(sq) && sq < bestSq)
            {
                bestSq = sq;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// Approximate listener-to-event distance for presentation. RelativeToHost clips
    /// combine the listener distance with the clip's SourceDistance.
    /// </summary>
    public static float EstimateClientDistance(in RemoteSoundClipData clip, Vector3 listener)
    {
        // Only RelativeToHost uses a different estimate. All other modes use plain straight-line
        // distance.
        float listenerDistance = Vector3.Distance(clip.Position, listener);
        if (clip.Attenuation != RemoteSoundAttenuation.RelativeToHost)
        {
            return listenerDistance;
        }

        float sourceDistance = clip.SourceDistance;
        // Listener distance and SourceDistance are combined as legs of a right triangle. Distances
        // of 3 and 4 give 5.
        return MathUtils.Sqrt((listenerDistance * listenerDistance) + (sourceDistance * sourceDistance));
    }

    /// <summary>
    /// Builds the local clips and clamps wire attenuation modes to the local renderer contract.
    /// </summary>
    /// <param name="maxDistance">Maximum audible distance.</param>
    public static RemoteSoundPresentationPlan Plan(RemoteSoundClipData[] sounds, Vector3 listener, float maxDistance)
    {
        // The single-listener case is the list form with one element.
        return Plan(sounds, new[] { listener }, maxDistance);
    }

    /// <summary>
    /// Nearest-listener plan for split-screen. Each event is measured against the listener
    /// closest to its world position.
    /// </summary>
    public static RemoteSoundPresentationPlan Plan(RemoteSoundClipData[] sounds, IReadOnlyList<Vector3> listeners, float maxDistance)
    {
        // Empty or null input gives an empty plan with nothing counted as skipped.
        if (sounds == null || sounds.Length == 0)
        {
            return new RemoteSoundPresentationPlan(System.Array.Empty<RemoteSoundClipData>(), 0);
        }

        var result = new List<RemoteSoundClipData>(sounds.Length);
        var distances = new List<float>(sounds.Length);
        int skipped = 0;
        int relative = 0;
        int nonPositional = 0;
        // With no listeners at all, every sound is counted as skipped by distance.
        if (listeners == null || listeners.Count == 0)
        {
            return new RemoteSoundPresentationPlan(
                System.Array.Empty<RemoteSoundClipData>(),
                sounds.Length,
                System.Array.Empty<float>(),
                0,
                0);
        }

        // Comparing squares avoids a square root per clip. With a max of 10, a distance of 12
        // gives 144, which exceeds 100, so the clip is skipped.
        float maxDistanceSq = maxDistance * maxDistance;

        for (int i = 0; i < sounds.Length; i++)
        {
            RemoteSoundClipData clip = sounds[i];
            // Listeners are chosen per clip, so in split screen each sound is judged against the
            // closest player only.
            int listenerIndex = NearestListenerIndex(clip.Position, listeners);
            if (listenerIndex < 0)
            {
                skipped++;
                continue;
            }

            Vector3 listener = listeners[listenerIndex];
            float listenerDistance = EstimateClientDistance(in clip, listener);
            if (listenerDistance * listenerDistance > maxDistanceSq)
            {
                skipped++;
                continue;
            }

            switch (clip.Attenuation)
            {
                case RemoteSoundAttenuation.SlotSource:
                {
                    // Volume is recomputed here from the source distance and this listener's
                    // distance. The clip is then re-emitted at the listener position as Absolute
                    // with zero source distance, so the local renderer does not attenuate it
                    // again.
                    float onClientVolume = RemoteSoundPolicy.RelativeVolume(
                        clip.Volume, clip.SourceDistance, listenerDistance, 2f);
                    // The delay grows with distance and is capped at 3 seconds: 240 gives 2
                    // seconds, while 600 gives 5, which is capped to 3.
                    float autoDelay = clip.AutoDelay
                        ? MathUtils.Min(listenerDistance / 120f, 3f)
                        : 0f;
                    result.Add(new RemoteSoundClipData(
                        clip.Sound,
                        listener,
                        onClientVolume,
                        clip.Pitch,
                        2f,
                        false,
                        RemoteSoundAttenuation.Absolute,
                        0f,
                        autoDelay));
                    relative++;
                    break;
                }
                // Handled the same way as SlotSource. The distance here already includes
                // SourceDistance through EstimateClientDistance.
                case RemoteSoundAttenuation.RelativeToHost:
                {
                    float onClientVolume = RemoteSoundPolicy.RelativeVolume(
                        clip.Volume, clip.SourceDistance, listenerDistance, 2f);
                    float autoDelay = clip.AutoDelay
                        ? MathUtils.Min(listenerDistance / 120f, 3f)
                        : 0f;
                    result.Add(new RemoteSoundClipData(
                        clip.Sound,
                        listener,
                        onClientVolume,
                        clip.Pitch,
                        2f,
                        false,
                        RemoteSoundAttenuation.Absolute,
                        0f,
                        autoDelay));
                    relative++;
                    break;
                }
                case RemoteSoundAttenuation.NonPositional:
                    // Keeps the wire volume unchanged and places the clip at the listener. It
                    // still passes the distance cut above, and no auto delay argument is given.
                    result.Add(new RemoteSoundClipData(
                        clip.Sound,
                        listener,
                        clip.Volume,
                        clip.Pitch,
                        2f,
                        false,
                        RemoteSoundAttenuation.Absolute,
                        0f));
                    nonPositional++;
                    break;
                default:
                    // Any other mode is passed through unchanged, and it counts toward neither the
                    // relative nor the non-positional total.
                    result.Add(clip);
                    break;
            }

            // One distance per kept clip, so EffectiveDistances stays index-aligned with Clips.
            // The clip count plus the skipped count always equals the input length.
            distances.Add(listenerDistance);
        }

        return new RemoteSoundPresentationPlan(
            result.ToArray(),
            skipped,
            distances.ToArray(),
            relative,
            nonPositional);
    }

    /// <summary>
    /// True only when all three components are neither NaN nor infinite.
    /// </summary>
    private static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.X) && !float.IsNaN(value.Y) && !float.IsNaN(value.Z)
               && !float.IsInfinity(value.X) && !float.IsInfinity(value.Y) && !float.IsInfinity(value.Z);
    }
}
