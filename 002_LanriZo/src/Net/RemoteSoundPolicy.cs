using System;
using Engine;
using MathUtils = Engine.MathUtils;
using Vector3 = Engine.Vector3;

namespace LanriZo.Net
{
    /// <summary>
    /// Shared numeric bounds and pure listener-distance math for remote/spatial
    /// sound sync, so transports and the codec share one source of truth.
    ///
    /// A single client action event may carry up to 8 clips; a host message up
    /// to 16. The codec enforces the same bounds.
    /// </summary>
    public static class RemoteSoundPolicy
    {
        public const int MaxSoundsPerEvent = 8;
        public const int MaxSoundNameLength = 160;
        public const float MaxRelayDistance = 48f;
        public const int MaxEventsPerSecond = 20;
        public const int MaxReceiveEventsPerSecond = 20;
        public const float MaxPositionCoordinate = 30000000f;
        public const float MaxVolume = 4f;
        public const float MinPitch = -2f;
        public const float MaxPitch = 2f;
        public const float MinMinDistance = 0.05f;
        public const float MaxMinDistance = 1024f;
        public const int MaxHostSoundsPerMessage = 16;
        public const int MaxHostSoundsPerSecondPerPeer = 30;
        public const int MaxPendingHostSounds = 256;
        public const int HostPendingRetentionMs = 2000;
        public const int HostBatchIntervalMs = 100;
        public const float HostSourceDistanceMax = 1024f;
        public const float DefaultMinDistance = 2f;

        /// <summary>
        /// Inverse-distance attenuation:
        /// volume = min / (min + rolloff * (distance - min)).
        /// Rolloff defaults to 2.
        /// </summary>
        public static float CalculateVolume(float distance, float minDistance, float rolloffFactor = 2f)
        {
            // Inside or at minDistance the volume is 1. For min 2, distance 10 and rolloff 2: 2 /
            // (2 + 16) ≈ 0.111.
            if (distance > minDistance)
            {
                return minDistance / (minDistance +
                    MathUtils.Max(rolloffFactor * (distance - minDistance), 0f));
            }
            return 1f;
        }

        /// <summary>
        /// Inverse of <see cref="CalculateVolume(float,float,float)"/> with the
        /// default rolloff. Volumes at or above 1 map to 0; non-positive or
        /// too-quiet volumes map to <paramref name="maxDistance"/>; the result is
        /// clamped to [0, maxDistance].
        /// </summary>
        public static float InverseDistance(float volume, float minDistance, float maxDistance)
        {
            // Solving v = m / (m + 2(d − m)) for d gives d = m(1 + 1/v) / 2. For v = 0.111 and m =
            // 2: 2 × 10 / 2 ≈ 10, matching the example above.
            if (maxDistance < 0f) maxDistance = 0f;
            if (volume >= 1f) return 0f;
            // This floor avoids dividing by a value near zero. Anything this quiet is treated as
            // being at the edge.
            if (volume <= 0.0001f) return maxDistance;
            float value = minDistance * (1f + 1f / volume) * 0.5f;
            if (float.IsNaN(value) || float.IsInfinity(value)) return maxDistance;
            return MathUtils.Clamp(value, 0f, maxDistance);
        }

        /// <summary>
        /// Maps a host clip's volume to a client listener: the host's attenuation
        /// at <paramref name="sourceDistance"/> is divided out and the client's
        /// attenuation at <paramref name="clientDistance"/> applied. A
        /// non-positive source distance counts as on-source.
        /// </summary>
        public static float RelativeVolume(float hostVolume, float sourceDistance,
            float clientDistance, float minDistance)
        {
            // For host volume 1, source 10, client 2 and min 2: source scalar 0.111, client scalar
            // 1, raw 9, clamped to MaxVolume 4.
            if (hostVolume <= 0f) return 0f;
            float sourceScalar = sourceDistance <= 0f
                ? 1f
                : CalculateVolume(sourceDistance, minDistance);
            // A near-zero source scalar would blow up the division, so the clip is silenced
            // instead.
            if (sourceScalar <= 0.0001f) return 0f;
            float clientScalar = CalculateVolume(clientDistance, minDistance);
            float value = hostVolume * clientScalar / sourceScalar;
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            return MathUtils.Clamp(value, 0f, MaxVolume);
        }

        public static bool IsValidSoundName(string sound)
        {
            if (string.IsNullOrWhiteSpace(sound)) return false;
            if (sound.Length > MaxSoundNameLength) return false;
            for (int i = 0; i < sound.Length; i++)
            {
                char c = sound[i];
                // Control characters below space and DEL are refused. Other characters, including
                // non-ASCII, pass.
                if (c < 32 || c == 0x7f) return false;
            }
            return true;
        }
    }

    /// <summary>One clip from an already-authorised remote action event.</summary>
    public readonly struct RemoteSoundClipData
    {
        /// <summary>
        /// The shorter constructors default to Absolute attenuation, zero source distance and zero
        /// delay.
        /// </summary>
        public RemoteSoundClipData(string sound, Vector3 position, float volume,
            float pitch, float minDistance, bool autoDelay)
            : this(sound, position, volume, pitch, minDistance, autoDelay,
                   RemoteSoundAttenuation.Absolute, 0f)
        {
        }

        public RemoteSoundClipData(string sound, Vector3 position, float volume,
            float pitch, float minDistance, bool autoDelay,
            RemoteSoundAttenuation attenuation, float sourceDistance)
            : this(sound, position, volume, pitch, minDistance, autoDelay,
                   attenuation, sourceDistance, 0f)
        {
        }

        public RemoteSoundClipData(string sound, Vector3 position, float volume,
            float pitch, float minDistance, bool autoDelay,
            RemoteSoundAttenuation attenuation, float sourceDistance, float delay)
        {
            Sound = sound;
            Position = position;
            Volume = volume;
            Pitch = pitch;
            MinDistance = minDistance;
            AutoDelay = autoDelay;
            Attenuation = attenuation;
            SourceDistance = sourceDistance;
            Delay = delay;
        }

        public string Sound { get; }
        public Vector3 Position { get; }
        public float Volume { get; }
        public float Pitch { get; }
        public float MinDistance { get; }
        public bool AutoDelay { get; }
        public RemoteSoundAttenuation Attenuation { get; }
        public float SourceDistance { get; }
        public float Delay { get; }

        public string Describe()
        {
            return Sound + "@(" + Position.X.ToString("F2") + "," +
                   Position.Y.ToString("F2") + "," + Position.Z.ToString("F2") +
                   ") vol=" + Volume.ToString("F3") + " pitch=" + Pitch.ToString("F2") +
                   " min=" + MinDistance.ToString("F2") +
                   (AutoDelay ? " autoDelay" : string.Empty) +
                   (Attenuation == RemoteSoundAttenuation.Absolute ? string.Empty
                        : " mode=" + Attenuation + " src=" + SourceDistance.ToString("F2")) +
                   (Delay > 0.0001f ? " delay=" + Delay.ToString("F3") : string.Empty);
        }
    }

    /// <summary>Single event id and server/host tick for a bounded clip group.</summary>
    public readonly struct RemoteSoundEventData
    {
        public RemoteSoundEventData(int sourceClientId, long serverTickMs, uint eventId,
                                    RemoteSoundClipData[] sounds)
        {
            SourceClientId = sourceClientId;
            ServerTickMs = serverTickMs;
            EventId = eventId;
            // Sounds is never null. A null array becomes an empty one, which the codec then
            // rejects as empty.
            Sounds = sounds ?? Array.Empty<RemoteSoundClipData>();
        }

        public int SourceClientId { get; }
        public long ServerTickMs { get; }
        public uint EventId { get; }
        public RemoteSoundClipData[] Sounds { get; }

        public string Describe()
        {
            return "id=" + EventId + " tick=" + ServerTickMs + " source=" +
                   SourceClientId + " sounds=" + Sounds.Length;
        }
    }
}
