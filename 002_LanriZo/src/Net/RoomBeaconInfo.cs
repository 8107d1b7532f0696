/*
 * Holds the details shown for one advertised room, each field with a default before filling. It
 * formats a short subset into one line for logs.
 */
using System;

namespace LanriZo.Net;

/// <summary>
/// 房间信标显示信息（房间/主机/地图/玩家/模式/保存时间/环境模式/序列化版本）。
/// </summary>
public sealed class RoomBeaconInfo
{
    public string RoomName = "ZalneRex Room";
    public string HostName = string.Empty;
    public int Port;
    public int MaxPlayers = 8;
    public int Players;
    public string WorldName = string.Empty;
    public string GameMode = string.Empty;
    public DateTime LastSaveTimeUtc = DateTime.MinValue;
    public string EnvironmentMode = string.Empty;
    public string SerializationVersion = string.Empty;
    public byte Protocol = 1;
    /// <summary>
    /// World size in bytes; 0 until set.
    /// </summary>
    public long WorldSizeBytes;
    /// <summary>最近一次探活往返的延迟（ms）；未测得为 -1。</summary>
    public int PingMs = -1;

    /// <summary>
    /// Only room, host and port, world, player counts, mode and protocol appear. Save time,
    /// environment, serialization version, size and ping are left out.
    /// </summary>
    public override string ToString()
    {
        return "room=" + RoomName + " host=" + HostName + ":" + Port.ToString() +
               " world=" + WorldName + " players=" + Players.ToString() + "/" + MaxPlayers.ToString() +
               " mode=" + GameMode + " proto=" + Protocol.ToString();
    }
}
