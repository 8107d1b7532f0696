using System;

namespace LanriZo.Session
{
    /// <summary>
    /// The client's join stages as data. Every transition raises <see cref="StageChanged"/> once;
    /// a call that would not change the stage raises nothing.
    /// </summary>
    public sealed class JoinFlow
    {
        public event Action<JoinStage, JoinStage, string> StageChanged;

        public JoinStage Stage { get; private set; } = JoinStage.Idle;

        /// <summary>Key of the room being joined; empty when no join was begun.</summary>
        private string m_targetKey = string.Empty;
        /// <summary>Why the last attempt failed; None unless Stage is Failed.</summary>
        private JoinAbortReason m_abortReason;
        /// <summary>TickCount64 of the last transition.</summary>
        private long m_stageSinceMs;

        /// <summary>A join is under way: from Connecting up to (not including) Ready.</summary>
        public bool IsActive => Stage >= JoinStage.Connecting && Stage < JoinStage.Ready;

        /// <summary>Idle or a finished attempt → Discovering; a join under way is left alone.</summary>
        public void Discover(long nowMs)
        {
            if (IsActive || Stage == JoinStage.Discovering) return;
            Move(JoinStage.Discovering, nowMs, "寻找房间");
        }

        /// <summary>Rooms are listed; the count only shows in the transition detail.</summary>
        public void FoundRooms(int count, long nowMs)
        {
            if (Stage != JoinStage.Idle) return;
            Move(JoinStage.Discovering, nowMs, "已发现 " + count + " 个房间");
        }

        public void BeginConnect(string key, long nowMs)
        {
            m_targetKey = key ?? string.Empty;
            m_abortReason = JoinAbortReason.None;
            Move(JoinStage.Connecting, nowMs, "连接 " + m_targetKey);
        }

        /// <summary>The link is up: the join request goes to the host next.</summary>
        public void Connected(long nowMs)
        {
            if (Stage != JoinStage.Connecting) return;
            Move(JoinStage.Requesting, nowMs, "已连上 " + m_targetKey);
        }

        public void Fail(JoinAbortReason reason, long nowMs, string detail)
        {
            m_abortReason = reason;
            Move(JoinStage.Failed, nowMs, reason + (string.IsNullOrEmpty(detail) ? string.Empty : "：" + detail));
        }

        public void Reset(long nowMs)
        {
            m_targetKey = string.Empty;
            m_abortReason = JoinAbortReason.None;
            Move(JoinStage.Idle, nowMs, "重置");
        }

        private void Move(JoinStage to, long nowMs, string detail)
        {
            JoinStage from = Stage;
            if (from == to) return;
            Stage = to;
            m_stageSinceMs = nowMs;
            StageChanged?.Invoke(from, to, detail);
        }
    }
}
