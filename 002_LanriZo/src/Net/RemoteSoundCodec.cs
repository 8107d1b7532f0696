/*
 * Validates remote action sound events and converts them to and from the RemoteActionSound
 * protobuf message and its byte form. TryEncode runs TryValidate and then copies the event header
 * and each clip into the message; Encode wraps that call and throws instead of returning false.
 * Decoding goes from bytes through the protobuf parser into the message overload. That overload
 * re-checks every field against the RemoteSoundPolicy bounds and only then builds
 * RemoteSoundEventData. Every failure reports a reason string naming the field and, for clips, the
 * clip index.
 */
using System;
using Engine;
using Google.Protobuf;
using MathUtils = Engine.MathUtils;
using Vector3 = Engine.Vector3;
using LanriZo.Protocol.Position;
using LanriZo.Protocol.Remotesound;

namespace LanriZo.Net
{
    /// <summary>
    /// Pure codec/range guard for remote action sounds. It contains no network,
    /// threads, logging, Engine sound/block/world state, or game asset access.
    /// </summary>
    public static class RemoteSoundCodec
    {
        /// <summary>
        /// Returns false with message null if any check fails, so a partly filled message is never
        /// handed out. The attenuation enum is sent as its numeric value.
        /// </summary>
        public static bool TryEncode(in RemoteSoundEventData data,
                                     out RemoteActionSound message,
                                     out string reason)
        {
            message = null;
            if (!TryValidate(in data, out reason)) return false;
            message = new RemoteActionSound
            {
                SourceClientId = data.SourceClientId,
                ServerTickMs = data.ServerTickMs,
                EventId = data.EventId
            };
            // Clips are added in array order, and the decoder keeps that order, so clip index i in
            // a reason string refers to the same clip on both sides.
            for (int i = 0; i < data.Sounds.Length; i++)
            {
                RemoteSoundClipData sound = data.Sounds[i];
                message.Sounds.Add(new RemoteSoundClip
                {
                    Sound = sound.Sound,
                    Position = ToVec3(sound.Position),
                    Volume = sound.Volume,
                    Pitch = sound.Pitch,
                    MinDistance = sound.MinDistance,
                    AutoDelay = sound.AutoDelay,
                    AttenuationMode = (uint)sound.Attenuation,
                    SourceDistance = sound.SourceDistance
                });
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// For callers that treat invalid data as an error: the validation reason is put into the
        /// exception text.
        /// </summary>
        public static byte[] Encode(in RemoteSoundEventData data)
        {
            if (!TryEncode(in data, out RemoteActionSound message, out string reason))
                throw new InvalidOperationException(
                    "远程动作声音编解码失败：" + reason);
            return message.ToByteArray();
        }

        /// <summary>
        /// Checks run on the header first, then the clip count, then each clip in order. The first
        /// failure decides the reason, and data stays default.
        /// </summary>
        public static bool TryDecode(RemoteActionSound message,
                                     out RemoteSoundEventData data,
                                     out string reason)
        {
            data = default;
            reason = null;
            if (message == null) { reason = "remote-sound-null"; return false; }
            if (message.SourceClientId < 0)
            { reason = "remote-sound-source-" + message.SourceClientId; return false; }
            if (message.ServerTickMs < 0)
            { reason = "remote-sound-tick-" + message.ServerTickMs; return false; }
            if (message.EventId == 0)
            { reason = "remote-sound-event-id-zero"; return false; }

            // A null clip list counts as empty and is rejected like a list with zero clips.
            int count = message.Sounds == null ? 0 : message.Sounds.Count;
            if (count <= 0) { reason = "remote-sound-empty"; return false; }
            // Source client id 0 gets the host limit of 16 clips per message. Every other source
            // is held to 8 clips per event.
            int maxCount = message.SourceClientId == 0
                ? RemoteSoundPolicy.MaxHostSoundsPerMessage
                : RemoteSoundPolicy.MaxSoundsPerEvent;
            if (count > maxCount)
            { reason = "remote-sound-count-" + count; return false; }

            RemoteSoundClipData[] sounds = new RemoteSoundClipData[count];
            for (int i = 0; i < count; i++)
            {
                RemoteSoundClip clip = message.Sounds[i];
                if (clip == null)
                { reason = "remote-sound-clip-null-" + i; return false; }
                if (!RemoteSoundPolicy.IsValidSoundName(clip.Sound))
                { reason = "remote-sound-name-" + i; return false; }
                // Position must be finite and lie within a sphere of radius MaxPositionCoordinate
                // around the origin. The test uses squared length, so no square root is needed.
                if (!TryReadVec3(clip.Position, out Vector3 position))
                { reason = "remote-sound-position-" + i; return false; }
                if (!IsFinite(clip.Volume) || clip.Volume < 0f || clip.Volume > RemoteSoundPolicy.MaxVolume)
                { reason = "remote-sound-volume-" + i; return false; }
                if (!IsFinite(clip.Pitch) || clip.Pitch < RemoteSoundPolicy.MinPitch ||
                    clip.Pitch > RemoteSoundPolicy.MaxPitch)
                { reason = "remote-sound-pitch-" + i; return false; }
                if (!IsFinite(clip.MinDistance) ||
                    clip.MinDistance < RemoteSoundPolicy.MinMinDistance ||
                    clip.MinDistance > RemoteSoundPolicy.MaxMinDistance)
                { reason = "remote-sound-min-distance-" + i; return false; }
                // Attenuation values 0 to 3 are accepted. The check runs on the raw uint before
                // the narrowing cast below, so a large value such as 256 cannot wrap into range as
                // 0.
                if (clip.AttenuationMode > 3)
                { reason = "remote-sound-attenuation-" + i; return false; }
                if (!IsFinite(clip.SourceDistance) || clip.SourceDistance < 0f ||
                    clip.SourceDistance > RemoteSoundPolicy.HostSourceDistanceMax)
                { reason = "remote-sound-source-distance-" + i; return false; }
                RemoteSoundAttenuation attenuation = (RemoteSoundAttenuation)(byte)clip.AttenuationMode;
                // Source distance is kept only for RelativeToHost and SlotSource clips. For every
                // other mode it is zeroed, so a value sent with those clips has no effect after
                // decoding.
                float sourceDistance = attenuation == RemoteSoundAttenuation.RelativeToHost ||
                                       attenuation == RemoteSoundAttenuation.SlotSource
                    ? clip.SourceDistance
                    : 0f;
                // Decoded clips use the eight-argument constructor, so Delay is always 0 after
                // decoding.
                sounds[i] = new RemoteSoundClipData(clip.Sound, position, clip.Volume,
                                              clip.Pitch, clip.MinDistance, clip.AutoDelay,
                                              attenuation, sourceDistance);
            }
            data = new RemoteSoundEventData(message.SourceClientId, message.ServerTickMs,
                                            message.EventId, sounds);
            reason = null;
            return true;
        }

        /// <summary>
        /// Null or zero-length payloads are rejected before parsing. Any parser exception becomes a
        /// reason that carries only the exception type name; the message overload then performs the
        /// field checks.
        /// </summary>
        public static bool TryDecode(byte[] payload,
                                     out RemoteSoundEventData data,
                                     out string reason)
        {
            data = default;
            reason = null;
            if (payload == null || payload.Length == 0)
            { reason = "remote-sound-empty-payload"; return false; }
            RemoteActionSound message;
            try { message = RemoteActionSound.Parser.ParseFrom(payload); }
            catch (Exception ex)
            { reason = "remote-sound-parse-" + ex.GetType().Name; return false; }
            return TryDecode(message, out data, out reason);
        }

        // ------------------------------------------------------------ helpers

        private static bool TryValidate(in RemoteSoundEventData data, out string reason)
        {
            // Applies the same bounds as the message TryDecode, but to the in-memory data before
            // encoding. Here the attenuation check casts the enum to byte and allows 0 to 3.
            reason = null;
            if (data.SourceClientId < 0)
            { reason = "remote-sound-source-" + data.SourceClientId; return false; }
            if (data.ServerTickMs < 0)
            { reason = "remote-sound-tick-" + data.ServerTickMs; return false; }
            if (data.EventId == 0)
            { reason = "remote-sound-event-id-zero"; return false; }
            if (data.Sounds == null || data.Sounds.Length == 0)
            { reason = "remote-sound-empty"; return false; }
            int maxCount = data.SourceClientId == 0
                ? RemoteSoundPolicy.MaxHostSoundsPerMessage
                : RemoteSoundPolicy.MaxSoundsPerEvent;
            if (data.Sounds.Length > maxCount)
            { reason = "remote-sound-count-" + data.Sounds.Length; return false; }
            for (int i = 0; i < data.Sounds.Length; i++)
            {
                RemoteSoundClipData s = data.Sounds[i];
                if (!RemoteSoundPolicy.IsValidSoundName(s.Sound))
                { reason = "remote-sound-name-" + i; return false; }
                // The bound is on distance from the origin, not per axis. With the 30,000,000
                // limit the squared comparison is against 9e14, which is well within float range.
                if (!IsFinite(s.Position) || s.Position.LengthSquared() >
                        RemoteSoundPolicy.MaxPositionCoordinate *
                        RemoteSoundPolicy.MaxPositionCoordinate)
                { reason = "remote-sound-position-" + i; return false; }
                if (!IsFinite(s.Volume) || s.Volume < 0f || s.Volume > RemoteSoundPolicy.MaxVolume)
                { reason = "remote-sound-volume-" + i; return false; }
                if (!IsFinite(s.Pitch) || s.Pitch < RemoteSoundPolicy.MinPitch ||
                    s.Pitch > RemoteSoundPolicy.MaxPitch)
                { reason = "remote-sound-pitch-" + i; return false; }
                if (!IsFinite(s.MinDistance) ||
                    s.MinDistance < RemoteSoundPolicy.MinMinDistance ||
                    s.MinDistance > RemoteSoundPolicy.MaxMinDistance)
                { reason = "remote-sound-min-distance-" + i; return false; }
                if ((byte)s.Attenuation > 3)
                { reason = "remote-sound-attenuation-" + i; return false; }
                // SourceDistance is bounded to [0, HostSourceDistanceMax] for every attenuation
                // mode, including the modes whose source distance the decoder later zeroes.
                if (!IsFinite(s.SourceDistance) || s.SourceDistance < 0f ||
                    s.SourceDistance > RemoteSoundPolicy.HostSourceDistanceMax)
                { reason = "remote-sound-source-distance-" + i; return false; }
            }
            return true;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }

        private static Vec3 ToVec3(Vector3 value)
        {
            return new Vec3 { X = value.X, Y = value.Y, Z = value.Z };
        }

        /// <summary>
        /// Returns only pass or fail, and the caller builds the indexed reason. value is Zero when
        /// message is null.
        /// </summary>
        private static bool TryReadVec3(Vec3 message, out Vector3 value)
        {
            value = Vector3.Zero;
            if (message == null) return false;
            value = new Vector3(message.X, message.Y, message.Z);
            return IsFinite(value) && value.LengthSquared() <=
                RemoteSoundPolicy.MaxPositionCoordinate *
                RemoteSoundPolicy.MaxPositionCoordinate;
        }
    }
}
