using System;
using System.Linq;
using Engine;

namespace LanriZo.Net;

public readonly struct RemoteSoundQueueEntry
{
    public RemoteSoundQueueEntry(double time, string name, float volume, float pitch, float pan)
    {
        Time = time;
        Name = name;
        Volume = volume;
        Pitch = pitch;
        Pan = pan;
    }

    public double Time { get; }

    public string Name { get; }

    public float Volume { get; }

    public float Pitch { get; }

    public float Pan { get; }

    /// <summary>
    /// Compares with exact float equality, so values that differ only by rounding are treated as
    /// different entries.
    /// </summary>
    public bool SameAs(in RemoteSoundQueueEntry other)
    {
        return Time == other.Time && Volume == other.Volume && Pitch == other.Pitch && Pan == other.Pan &&
               string.Equals(Name, other.Name, StringComparison.Ordinal);
    }
}

/// <summary>
/// Policy that validates and normalises captured host sound queue entries into
/// slot-position sound clips for relay.
/// </summary>
public static class HostSlotSoundCapturePolicy
{
    /// <summary>Entries at or below this volume are treated as inaudible.</summary>
    public const float MinRelayVolume = 0.05f;

    public enum EntryRejection
    {
        None,
        EmptyName,
        InvalidName,
        InvalidVolume,
        Inaudible,
        TimeInactive,
        UiSound,
        InvalidPitch,
        InvalidHostDistance
    }

    /// <summary>
    /// Validates one captured queue entry for slot relay, clamping pitch and volume.
    /// </summary>
    public static EntryRejection Classify(
        in RemoteSoundQueueEntry entry,
        bool timeActive,
        out string name,
        out float volume,
        out float pitch,
        out bool clamped)
    {
        name = entry.Name;
        volume = entry.Volume;
        pitch = entry.Pitch;
        clamped = false;
        // The checks run in a fixed order, and the first failure decides which rejection is
        // reported.
        if (string.IsNullOrEmpty(name))
            return EntryRejection.EmptyName;
        // Whitelist only: a name failing here is dropped and never reaches the wire.
        if (!RemoteSoundPolicy.IsValidSoundName(name))
            return EntryRejection.InvalidName;
        // Zero, negative, NaN and infinite volumes count as invalid, while small positive volumes
        // fall through to the Inaudible check.
        if (float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f)
            return EntryRejection.InvalidVolume;
        if (volume <= MinRelayVolume)
            return EntryRejection.Inaudible;
        if (!timeActive)
            return EntryRejection.TimeInactive;
        // Interface sounds are local to the host and are never relayed.
        if (name.StartsWith("Audio/UI/", StringComparison.Ordinal))
            return EntryRejection.UiSound;
        if (float.IsNaN(pitch) || float.IsInfinity(pitch))
            return EntryRejection.InvalidPitch;

        // Pitch is clamped to -2..2 and volume is capped at 4. Either change sets clamped, but the
        // entry is still accepted.
        float clampedPitch = MathUtils.Clamp(pitch, -2f, 2f);
        if (clampedPitch != pitch)
        {
            pitch = clampedPitch;
            clamped = true;
        }
        if (volume > 4f)
        {
            volume = 4f;
            clamped = true;
        }
        return EntryRejection.None;
    }

    /// <summary>
    /// Builds a slot-position clip from a captured entry. The delay is taken from gameTime,
    /// and the host listener distance is capped to the maximum range.
    /// </summary>
    /// <param name="hostListenerDistance">
    /// Distance from the host's listener to the sound; NaN, infinite or negative values are rejected.
    /// </param>
    public static bool TryBuildSlotClip(
        in RemoteSoundQueueEntry entry,
        bool timeActive,
        double gameTime,
        Vector3 slotPosition,
        float hostListenerDistance,
        out RemoteSoundClipData clip,
        out EntryRejection rejection)
    {
        clip = default;
        // The clamped flag is discarded, and only the clamped values are used.
        rejection = Classify(entry, timeActive, out string name, out float volume, out float pitch, out _);
        if (rejection != EntryRejection.None)
            return false;
        if (float.IsNaN(hostListenerDistance) || float.IsInfinity(hostListenerDistance) || hostListenerDistance < 0f)
        {
            rejection = EntryRejection.InvalidHostDistance;
            return false;
        }

        double delay = entry.Time - gameTime;
        // A sound whose time has already passed plays at once rather than being dropped.
        if (delay < 0d)
            delay = 0d;
        // Delays of 1 ms or less count as immediate, so tiny timing differences are not sent as
        // scheduled sounds.
        bool scheduled = delay > 0.001;
        if (hostListenerDistance > 1024f)
            hostListenerDistance = 1024f;

        clip = new RemoteSoundClipData(
            name,
            slotPosition,
            volume,
            pitch,
            2f,
            scheduled,
            RemoteSoundAttenuation.SlotSource,
            hostListenerDistance);
        return true;
    }
}
