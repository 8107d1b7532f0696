/*
 * Defines the contract a broadcast port offers for reaching player clients, plus a client id and
 * user key pair used for roster-based delivery. Implementers must provide BroadcastToPlayers and
 * the count, membership, hosting and connection members. The three other methods have default
 * bodies that throw NotSupportedException unless overridden, except that BroadcastToPlayersExcept
 * falls back to a plain broadcast when no client is to be excluded.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Modules;

/// <summary>
/// Pairs a client id with a user key; a null key is stored as an empty string, so UserKey is never
/// null.
/// </summary>
public readonly struct PlayerPeerUser
{
    public PlayerPeerUser(int clientId, string userKey)
    {
        ClientId = clientId;
        UserKey = userKey ?? string.Empty;
    }
    public int ClientId { get; }
    public string UserKey { get; }
}

public interface IPeerBroadcastPort
{
    int BroadcastToPlayers(LanriZo.Protocol.MessageType type, byte[] payload);

    /// <summary>
    /// 向除 <paramref name="excludeClientId"/> 外的所有玩家端广播。默认实现只在没有要排除的
    /// 发起者（负 id）时退回 <see cref="BroadcastToPlayers"/>；否则抛出，绝不静默投递包含发起者的范围。
    /// </summary>
    int BroadcastToPlayersExcept(int excludeClientId, LanriZo.Protocol.MessageType type, byte[] payload)
    {
        // Any id of zero or above counts as a real client to exclude, so only negative ids fall
        // back to the plain broadcast.
        if (excludeClientId >= 0)
        {
            throw new NotSupportedException(
                "IPeerBroadcastPort 的实现没有提供 BroadcastToPlayersExcept：不能安全地排除发起者");
        }

        return BroadcastToPlayers(type, payload);
    }

    /// <summary>
    /// 采集玩家端的稳定身份快照（clientId + 用户键）。默认实现不支持，必须由实现覆写。
    /// </summary>
    int CapturePlayerUsers(List<PlayerPeerUser> target)
    {
        throw new NotSupportedException(
            "IPeerBroadcastPort 的实现没有提供 CapturePlayerUsers：不能按稳定用户键投递");
    }

    /// <summary>
    /// 按名单掩码向玩家端发送。默认实现不支持，必须由实现覆写。
    /// </summary>
    /// <param name="type">消息类型。</param>
    /// <param name="payload">消息载荷。</param>
    /// <param name="roster">玩家名单快照。</param>
    /// <param name="mask">按名单位选择目标。</param>
    /// <param name="deliveredMask">实际投递到的名单位。</param>
    /// <returns>实际投递的对端数量。</returns>
    int BroadcastToPlayersMasked(
        LanriZo.Protocol.MessageType type,
        byte[] payload,
        IReadOnlyList<PlayerPeerUser> roster,
        ulong mask,
        out ulong deliveredMask)
    {
        throw new NotSupportedException(
            "IPeerBroadcastPort 的实现没有提供 BroadcastToPlayersMasked：不能按用户掩码投递");
    }

    /// <summary>当前在线玩家端数量。</summary>
    int PlayerPeerCount { get; }

    /// <summary>某个 clientId 是否仍是当前会话里的玩家端连接。</summary>
    bool IsPlayerClient(int clientId);

    /// <summary>本端是否为主机。</summary>
    bool IsHosting { get; }

    bool IsConnected { get; }
}
