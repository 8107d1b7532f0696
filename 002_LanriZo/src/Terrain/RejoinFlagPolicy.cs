/*
 * Decides whether a rejoining client may tell the host it already has the world. The checks run in
 * a fixed order, and the first that fails returns false with a readable reason. Only a client that
 * is in game, has the project loaded, and is playing a downloaded world whose stored session id
 * equals the host's latest one gets true.
 */
using System;

namespace LanriZo.Terrain;

public static class RejoinFlagPolicy
{
    /// <summary>
    /// reason is assigned on every return path.
    /// </summary>
    public static bool ShouldSendAlreadyHasWorld(
        bool inGame,
        bool projectLoaded,
        bool currentWorldDirectoryKnown,
        bool currentWorldIsDownloaded,
        string storedSessionId,
        string lastHostSessionId,
        out string reason)
    {
        if (!inGame)
        {
            reason = "不在游戏内（Play 屏 / 世界列表 / 加入或加载流程中）→ 按首次加入处理";
            return false;
        }

        if (!projectLoaded)
        {
            reason = "在游戏内但 Project 尚未加载完 → 按首次加入处理";
            return false;
        }

        if (!currentWorldDirectoryKnown)
        {
            reason = "在游戏内但读不到当前世界目录 → 无法证明这是下载世界，按首次加入处理";
            return false;
        }

        if (!currentWorldIsDownloaded)
        {
            reason = "在游戏内，但当前世界不是下载来的联机世界 → 按首次加入处理";
            return false;
        }

        if (string.IsNullOrEmpty(storedSessionId))
        {
            reason = "下载世界没有会话标识（旧世界 / 主机从未下发 / 已被判定过期）→ 按首次加入处理";
            return false;
        }

        if (string.IsNullOrEmpty(lastHostSessionId))
        {
            reason = "还没收到过主机的会话标识（HelloAck）→ 无法证明是同一会话，按首次加入处理";
            return false;
        }

        // Ordinal comparison, so ids that differ only in case count as different sessions.
        if (!string.Equals(storedSessionId, lastHostSessionId, StringComparison.Ordinal))
        {
            reason = "下载世界的会话 " + SessionIdentity.Short(storedSessionId)
                + " 与主机当前会话 " + SessionIdentity.Short(lastHostSessionId)
                + " 不一致（主机重启 / 换了房间）→ 按首次加入处理（整图重下）";
            return false;
        }

        reason = "正在游玩下载来的联机世界（GameScreen + Project + 下载登记匹配 + 会话一致 "
            + SessionIdentity.Short(storedSessionId) + "）→ 断线重连，不重下整图";
        return true;
    }
}
