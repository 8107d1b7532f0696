/*
 * Defers leaving a multiplayer world after the host is lost. TryExitWorldOnHostLost may be called
 * from another thread, so it only records a reason and raises a pending flag, and only while a
 * GameScreen is showing. DrainPendingExit is called from the polling side. It consumes the flag,
 * checks the screen again, then saves, unloads the world, switches to "Play" and shows a dialog.
 */
using Game;
using LanriZo.Modules;

namespace LanriZo.Engine;

/// <summary>
/// 房间断线时的会话退出。
/// <para>触发方可能不在本线程：<see cref="LanriZo.Modules.IClientSessionExitPort.TryExitWorldOnHostLost"/>
/// 只记下一个 pending 标志与原因，真正的退出动作由轮询线程在 <see cref="DrainPendingExit"/> 中执行。</para>
/// </summary>
public sealed class ClientSessionExit : IClientSessionExitPort
{
    bool IClientSessionExitPort.TryExitWorldOnHostLost(string reason)
    {
        // 玩家已经不在世界里 → 不接管。
        if (ScreensManager.CurrentScreen is not GameScreen) return false;
        // A null reason is stored as empty, so the log line falls back to its placeholder text.
        m_pendingReason = reason ?? string.Empty;
        m_pending = true;
        return true;
    }

    /// <summary>轮询时调用；有待处理的退出时保存并卸载世界、回到世界列表并提示玩家。</summary>
    public bool DrainPendingExit()
    {
        if (!m_pending) return false;
        // The flag and reason are cleared before any checks, so one request leads to at most one
        // exit attempt, even when the screen check below bails out.
        m_pending = false;
        var reason = m_pendingReason;
        m_pendingReason = null;
        if (ScreensManager.CurrentScreen is not GameScreen)
        {
            // 状态又变了（玩家已离开）：不动它。
            ModLog.Info("[ZalneRex][session] Host lost: the player already left the world, not leaving again");
            return false;
        }

        ModLog.Info($"[ZalneRex][session] Host lost, leaving the multiplayer room (save -> unload world -> world list). Reason: {(string.IsNullOrEmpty(reason) ? "(通道失效)" : reason)}");
        // Saving must come before DisposeProject, because the project is gone afterward. The
        // screen switch follows so the world list opens with no project loaded.
        GameManager.SaveProject(true, true);
        GameManager.DisposeProject();
        ScreensManager.SwitchScreen("Play");

        // 明示而非静默回世界列表：玩家没要求离开，必须看得见。
        DialogsManager.ShowDialog(null, new MessageDialog(
            "Multiplayer",
            "Connection to the host was lost. You have left the room.",
            "OK", null, null));
        return true;
    }

    private string m_pendingReason;
    private bool m_pending;
}
