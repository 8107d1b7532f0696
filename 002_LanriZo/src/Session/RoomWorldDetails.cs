using System;

namespace LanriZo.Session
{
    /// <summary>Facts about the hosted world that each discovery reply carries (read per probe).</summary>
    public sealed class RoomWorldDetails
    {
        public long SizeBytes;
        public DateTime LastSaveTimeUtc = DateTime.MinValue;
        public string EnvironmentMode = string.Empty;
        public string SerializationVersion = string.Empty;
    }
}
