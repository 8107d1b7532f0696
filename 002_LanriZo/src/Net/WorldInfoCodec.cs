/*
 * Converts between the in-memory world info snapshot and its protobuf wire message. Encode copies
 * every field and the settings list into a new message and serializes it. TryConvert goes the
 * other way: it checks the revision and every floating-point clock and weather value before
 * building a snapshot, and it reports the first problem as a short error string instead of
 * throwing. Settings travel as key/value text pairs, and decoding routes them through SetSetting,
 * so a repeated key ends up as one entry.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.WorldInfo;
using WorldInfoMessage = LanriZo.Protocol.WorldInfo.WorldInfo;

namespace LanriZo.Net
{
    /// <summary><see cref="WorldInfoSnapshot"/> ↔ WorldInfo（MT 26）。</summary>
    public static class WorldInfoCodec
    {
        public static byte[] Encode(WorldInfoSnapshot snapshot)
        {
            // A null snapshot throws; there is no fallback to an empty message.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var message = new WorldInfoMessage
            {
                ServerTick = snapshot.ServerTick,
                WorldTimeRevision = snapshot.WorldTimeRevision,
                TotalElapsedGameTime = snapshot.TotalElapsedGameTime,
                InitialGameTime = snapshot.InitialGameTime,
                TimeOfDayOffset = snapshot.TimeOfDayOffset,
                TimeOfDayMode = snapshot.TimeOfDayMode,
                TimeAccelerated = snapshot.TimeAccelerated,
                TimeFactor = snapshot.TimeFactor,
                PrecipitationStarted = snapshot.PrecipitationStarted,
                PrecipitationIntensity = snapshot.PrecipitationIntensity,
                PrecipitationRampTime = snapshot.PrecipitationRampTime,
                FogStarted = snapshot.FogStarted,
                FogProgress = snapshot.FogProgress,
                FogIntensity = snapshot.FogIntensity,
                FogRampTime = snapshot.FogRampTime,
                FogSeed = snapshot.FogSeed,
                HasLightning = snapshot.HasLightning,
                LightningX = snapshot.LightningX,
                LightningY = snapshot.LightningY,
                LightningZ = snapshot.LightningZ,
                LightningRevision = snapshot.LightningRevision,
            };
            foreach (WorldSettingEntry entry in snapshot.WorldSettings)
            {
                // WorldSettings is a plain IList that callers fill directly, so null entries are
                // possible and are dropped here rather than sent.
                if (entry == null) continue;
                message.WorldSettings.Add(new WorldInfoSetting { Key = entry.Key, Value = entry.Value });
            }
            return message.ToByteArray();
        }

        /// <summary>
        /// Refuses what the client must not guess around: no message, a revision below 1, a
        /// non-finite clock or weather number, or a setting without a key.
        /// </summary>
        public static bool TryConvert(WorldInfoMessage wire, out WorldInfoSnapshot snapshot, out string error)
        {
            // Both outs are cleared first. A false return therefore leaves snapshot null with
            // error set, and a true return leaves error null.
            snapshot = null;
            error = null;
            if (wire == null) { error = "worldinfo-null"; return false; }
            // The revision must be at least 1. A message that only sets ServerTick decodes with
            // revision 0 and fails with "world_time_revision=0".
            if (wire.WorldTimeRevision <= 0) { error = "world_time_revision=" + wire.WorldTimeRevision; return false; }
            // NaN or infinity in any of the three clock doubles refuses the whole message, and one
            // error string covers all three fields.
            if (!double.IsFinite(wire.TotalElapsedGameTime) || !double.IsFinite(wire.InitialGameTime) || !double.IsFinite(wire.TimeOfDayOffset))
            { error = "时钟数值非有限"; return false; }
            // The six float weather values get the same check. Integer fields such as the
            // lightning position, fog seed and lightning revision pass through unchecked.
            if (!float.IsFinite(wire.TimeFactor) || !float.IsFinite(wire.PrecipitationIntensity) || !float.IsFinite(wire.PrecipitationRampTime)
                || !float.IsFinite(wire.FogProgress) || !float.IsFinite(wire.FogIntensity) || !float.IsFinite(wire.FogRampTime))
            { error = "天气数值非有限"; return false; }
            var result = new WorldInfoSnapshot
            {
                ServerTick = wire.ServerTick,
                WorldTimeRevision = wire.WorldTimeRevision,
                TotalElapsedGameTime = wire.TotalElapsedGameTime,
                InitialGameTime = wire.InitialGameTime,
                TimeOfDayOffset = wire.TimeOfDayOffset,
                TimeOfDayMode = wire.TimeOfDayMode,
                TimeAccelerated = wire.TimeAccelerated,
                TimeFactor = wire.TimeFactor,
                PrecipitationStarted = wire.PrecipitationStarted,
                PrecipitationIntensity = wire.PrecipitationIntensity,
                PrecipitationRampTime = wire.PrecipitationRampTime,
                FogStarted = wire.FogStarted,
                FogProgress = wire.FogProgress,
                FogIntensity = wire.FogIntensity,
                FogRampTime = wire.FogRampTime,
                FogSeed = wire.FogSeed,
                HasLightning = wire.HasLightning,
                LightningX = wire.LightningX,
                LightningY = wire.LightningY,
                LightningZ = wire.LightningZ,
                LightningRevision = wire.LightningRevision,
            };
            // Settings are applied in wire order, and a repeated key replaces the earlier value:
            // a=1 then a=2 yields one entry a=2. An empty key aborts the conversion and discards
            // the partly built result.
            foreach (WorldInfoSetting setting in wire.WorldSettings)
            {
                if (string.IsNullOrEmpty(setting.Key)) { error = "世界设置缺少 key"; return false; }
                result.SetSetting(setting.Key, setting.Value);
            }
            // The snapshot is published only after every check has passed, so a caller never
            // receives a half-filled object.
            snapshot = result;
            return true;
        }
    }
}
