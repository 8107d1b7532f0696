using System;
using System.Collections.Generic;

namespace LanriZo.Net
{
    /// <summary>
    /// One capture of the host world's clock, time of day, weather, last lightning strike and
    /// world settings, as carried by the WorldInfo channel. The host fills it, the client writes it
    /// into its own project.
    /// </summary>
    public sealed class WorldInfoSnapshot
    {
        public int ServerTick { get; set; }
        public long WorldTimeRevision { get; set; }

        public double TotalElapsedGameTime { get; set; }
        public double InitialGameTime { get; set; }
        public double TimeOfDayOffset { get; set; }
        public int TimeOfDayMode { get; set; }
        public bool TimeAccelerated { get; set; }
        public float TimeFactor { get; set; } = 1f;

        public bool PrecipitationStarted { get; set; }
        public float PrecipitationIntensity { get; set; }
        public float PrecipitationRampTime { get; set; }
        public bool FogStarted { get; set; }
        public float FogProgress { get; set; }
        public float FogIntensity { get; set; }
        public float FogRampTime { get; set; }
        public int FogSeed { get; set; }

        public bool HasLightning { get; set; }
        public int LightningX { get; set; }
        public int LightningY { get; set; }
        public int LightningZ { get; set; }
        public int LightningRevision { get; set; }

        /// <summary>World setting fields by name, values in invariant text.</summary>
        public IList<WorldSettingEntry> WorldSettings { get; } = new List<WorldSettingEntry>();

        /// <summary>
        /// A key that is already present gets its value replaced, so each setting appears once.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            for (int i = 0; i < WorldSettings.Count; i++)
            {
                if (!string.Equals(WorldSettings[i].Key, key, StringComparison.Ordinal)) continue;
                WorldSettings[i].Value = value ?? string.Empty;
                return;
            }
            WorldSettings.Add(new WorldSettingEntry(key, value));
        }
    }

    /// <summary>One world setting field: its name and its value in invariant text.</summary>
    public sealed class WorldSettingEntry
    {
        public WorldSettingEntry(string key, string value)
        {
            Key = key ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Key { get; }
        public string Value { get; set; }
    }
}
