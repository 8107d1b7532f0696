using System;

namespace LanriZo.Session
{
    /// <summary>One row of the Play screen's room list (LAN beacon, ServerDns or a personal server).</summary>
    public sealed class RoomEntry
    {
        /// <summary>Identity in the directory, e.g. "lan:192.168.1.5:51459"; an Upsert with the same key replaces the row.</summary>
        public string Key = string.Empty;
        public string Name = string.Empty;
        public string WorldName = string.Empty;
        public string GameMode = string.Empty;
        public string EnvironmentMode = string.Empty;
        public string HostAddress = string.Empty;
        /// <summary>Address as the user wrote it (personal servers); empty for LAN rooms.</summary>
        public string DisplayAddress = string.Empty;
        public string SerializationVersion = string.Empty;
        public int Port;
        public int PlayerCount;
        public int MaxPlayers;
        /// <summary>Probe round trip in ms; -1 when unknown.</summary>
        public int PingMs = -1;
        public bool Online;
        /// <summary>Persistent rows (personal servers) stay listed when they stop answering.</summary>
        public bool Persistent;
        public long LastSeenMs;
        public long WorldSizeBytes;
        public DateTime LastSaveTimeUtc = DateTime.MinValue;
        public RoomSource Source;

        public string Describe()
        {
            return "「" + Name + "」" + (Online ? string.Empty : "（离线）")
                + " 世界=" + WorldName + " 模式=" + GameMode
                + " 玩家=" + PlayerCount + "/" + MaxPlayers
                + " @" + HostAddress + ":" + Port
                + " 来源=" + Source
                + (PingMs >= 0 ? " ping=" + PingMs + "ms" : string.Empty);
        }
    }
}
