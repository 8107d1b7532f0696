/*
 * Immutable tally of one packet-driven splash fan-out, recording what was presented, created and
 * played as well as what was skipped for distance or lacked audio. The constructor fixes every
 * value for offline checks.
 */
namespace LanriZo.Modules;

/// <summary>一次包驱动 fanout 的离线可验证计数。</summary>
public readonly struct WaterSplashPresentationResult
{
    public WaterSplashPresentationResult(int presented, int particlesCreated, int soundsPlayed, int skippedDistance, int missingAudio)
    {
        Presented = presented;
        ParticlesCreated = particlesCreated;
        SoundsPlayed = soundsPlayed;
        SkippedDistance = skippedDistance;
        MissingAudio = missingAudio;
    }

    public int Presented { get; }
    public int ParticlesCreated { get; }
    public int SoundsPlayed { get; }
    public int SkippedDistance { get; }
    public int MissingAudio { get; }
}
