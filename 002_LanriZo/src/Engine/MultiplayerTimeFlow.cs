/*
 * Keeps the world's game time factor positive during a multiplayer session. Each Maintain call
 * reaches the time subsystem's private factor field through a reference bound once in the
 * constructor and forces a zero or negative value back to 1. Binding failures are recorded instead
 * of thrown, which leaves the object inert. Counters and Describe report what happened.
 */
using System;
using SuAPI;
using GameManager = Game.GameManager;
using GameSubsystemTime = Game.SubsystemTime;

namespace LanriZo.Engine
{
    public sealed class MultiplayerTimeFlow
    {
        public const string GameTimeFactorField = "m_gameTimeFactor";

        private readonly IModParentField? m_parentField;
        private readonly ModFieldRef<GameSubsystemTime, float>? m_gameTimeFactorRef;
        private string? m_bindFailureReason;
        private long m_pullBackCount;
        private long m_unexpectedValueCount;
        private long m_lastProblemLogMs;
        private long m_missingSubsystemCount;

        public MultiplayerTimeFlow(IModParentField parentField)
        {
            m_parentField = parentField;
            // A null parent field or a failed binding leaves m_gameTimeFactorRef null and stores
            // the reason, so IsBound is false and Maintain does nothing.
            if (parentField is null) { m_bindFailureReason = "没有 IModParentField（组合根未注入 SuAPI）"; return; }
            try
            {
                m_gameTimeFactorRef = parentField.BindFieldRef<GameSubsystemTime, float>(GameTimeFactorField);
                if (m_gameTimeFactorRef is null) m_bindFailureReason = "BindFieldRef 返回 null（字段 m_gameTimeFactor 不存在？）";
            }
            catch (Exception ex) { m_bindFailureReason = ex.GetType().Name + ": " + ex.Message; }
        }

        public bool IsBound => m_gameTimeFactorRef is not null;
        public string BindFailureReason => m_bindFailureReason ?? string.Empty;
        public long PullBackCount => m_pullBackCount;
        public long MissingSubsystemCount => m_missingSubsystemCount;

        public void Maintain(bool multiplayerSessionActive, long nowMs)
        {
            if (!multiplayerSessionActive) return;
            if (m_gameTimeFactorRef is null) return;

            var project = GameManager.Project;
            if (project is null) return;

            var time = project.FindSubsystem<GameSubsystemTime>(false);
            // A missing time subsystem is counted rather than treated as an error, and nothing is
            // written.
            if (time is null) { m_missingSubsystemCount++; return; }

            ref float factor = ref m_gameTimeFactorRef(time);
            // Any positive value, whether a slowed or a sped-up rate, is left as set; only 0 or
            // below is pulled back.
            if (factor > 0f) return;

            float bad = factor;
            factor = 1f;
            m_pullBackCount++;
            // A zero is pulled back and counted without logging; only a negative value is also
            // counted as unexpected and logged.
            if (bad < 0f) { m_unexpectedValueCount++; LogProblem(nowMs, "世界时钟因子出现负值（" + bad + "）→ 已拉回 1；请检查是否有其它代码直接写 SubsystemTime.m_gameTimeFactor"); }
        }

        public string Describe()
        {
            return "multiplayerTimeFlow bound=" + (IsBound ? "yes" : "no") + (IsBound ? string.Empty : "（" + BindFailureReason + "）")
                + " pullBacks=" + m_pullBackCount + " missingSubsystem=" + m_missingSubsystemCount;
        }

        private void LogProblem(long nowMs, string message)
        {
            // Allows at most one warning per 10000 ms. After a log at 5000, a problem at 12000 is
            // dropped and one at 15000 is logged. A stored 0 means nothing has been logged yet.
            if (m_lastProblemLogMs != 0 && nowMs - m_lastProblemLogMs < 10000) return;
            m_lastProblemLogMs = nowMs;
            ModLog.Warn("[ZalneRex][time-flow] " + message);
        }
    }
}
