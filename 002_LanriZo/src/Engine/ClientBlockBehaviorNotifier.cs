/*
 * Forwards block changes that the client applies to the behaviors of the old and new block
 * contents, and counts what happens along the way. Notify strips light, skips light-only changes
 * and resolves the behaviors subsystem through a per-project cache. It then picks a modify or a
 * remove-then-add sequence, and Dispatch de-duplicates the behaviors and calls only those the
 * policy accepts. Counters feed Describe, and two separate throttles, each at most once per 10
 * seconds, limit summary and fault logging.
 */
using System;
using System.Collections.Generic;
using Game;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    /// 客户端方块状态变化通知器。
    /// 客户端应用服务器下发的方块变化时，由调用方在写格前/后调用本类，把 OnBlockModified/Added/Removed
    /// 派发给该方块的 behavior。
    /// 只有 <see cref="BlockBehaviorNotifyPolicy.IsPresentationBehavior"/> 放行的表现型 behavior 会收到通知，
    /// 其余 behavior 被拒绝并计数。
    /// </summary>
    public sealed class ClientBlockBehaviorNotifier
    {
        /// <summary>
        /// Cache key: m_behaviors is valid only while terrain.Project is this exact reference.
        /// </summary>
        GameEntitySystem.Project m_project;
        SubsystemBlockBehaviors m_behaviors;

        /// <summary>
        /// One interval, in milliseconds, shared by the summary throttle and the fault throttle.
        /// </summary>
        const long SummaryLogMs = 10000;
        /// <summary>
        /// Reused by every Dispatch call and cleared at its start, so it holds only the current
        /// call's distinct behaviors.
        /// </summary>
        readonly List<SubsystemBlockBehavior> m_dispatched = new List<SubsystemBlockBehavior>(4);
        long m_notified;
        long m_deniedWrites;
        long m_missingSubsystem;
        long m_missingBehaviors;
        long m_notifyFaults;
        long m_cells;
        long m_lastLogMs;
        long m_lastProblemLogMs;
        /// <summary>
        /// Counter snapshots from the last summary; a summary is written only if notified or denied
        /// counts moved since then.
        /// </summary>
        long m_lastLoggedNotified;
        long m_lastLoggedDenied;
        /// <summary>
        /// Most recent denial, appended to each summary until another denial replaces it.
        /// </summary>
        string m_lastDeniedType;
        string m_lastDeniedReason;

        /// <summary>实际派发给表现型 behavior 的 OnBlock* 次数。</summary>
        public long Notified { get { return m_notified; } }
        /// <summary>非表现型 behavior 被拒绝分发次数。</summary>
        public long DeniedWrites { get { return m_deniedWrites; } }
        /// <summary>确属方块内容发生变化、真正走了通知管线的格子数。</summary>
        public long Cells { get { return m_cells; } }
        /// <summary>通知时拿不到 SubsystemTerrain 或 SubsystemBlockBehaviors 的次数。</summary>
        public long MissingSubsystem { get { return m_missingSubsystem; } }
        /// <summary>BlocksManager.Blocks 不可用或方块内容越界、无法取到方块 behavior 列表的次数。</summary>
        public long MissingBehaviors { get { return m_missingBehaviors; } }
        /// <summary>behavior 通知方法抛错次数。</summary>
        public long NotifyFaults { get { return m_notifyFaults; } }

        /// <summary>
        /// 写格前/后调用：oldValue 为写格前的值，新值由调用方给出。
        /// 内容没变（含只光照变化）不会触发任何通知，也不会把光照位混进比较。
        /// </summary>
        public void Notify(SubsystemTerrain terrain, int oldValue, int newValue, int x, int y, int z)
        {
            // A null terrain is counted like a missing subsystem, since neither the project nor
            // the behaviors can be reached.
            if (terrain == null)
            {
                m_missingSubsystem++;
                MaybeLog();
                return;
            }
            // Light bits are zeroed on both values so a light-only change compares equal, and the
            // values later passed to behaviors carry no light.
            oldValue = Game.Terrain.ReplaceLight(oldValue, 0);
            newValue = Game.Terrain.ReplaceLight(newValue, 0);
            // This early return skips MaybeLog as well, so light-only changes never trigger a
            // summary.
            if (oldValue == newValue) return; // 仅光照变化
            SubsystemBlockBehaviors behaviors = ResolveBehaviors(terrain);
            if (behaviors == null)
            {
                m_missingSubsystem++;
                MaybeLog();
                return;
            }
            int oldContents = Game.Terrain.ExtractContents(oldValue);
            int newContents = Game.Terrain.ExtractContents(newValue);
            BlockBehaviorNotifyKind kind = BlockBehaviorNotifyPolicy.Classify(oldContents, newContents);
            // Counted once behaviors are resolved, even if every dispatch is later denied or
            // faults.
            m_cells++;
            // Modified goes only to the new contents' behaviors. Any other kind means a contents
            // swap: the old contents' behaviors get OnBlockRemoved(old, new) first, then the new
            // contents' behaviors get OnBlockAdded(new, old).
            if (kind == BlockBehaviorNotifyKind.Modified)
            {
                Dispatch(terrain, behaviors, newContents, BlockBehaviorDispatch.Modified, newValue, oldValue, x, y, z);
            }
            else
            {
                Dispatch(terrain, behaviors, oldContents, BlockBehaviorDispatch.Removed, oldValue, newValue, x, y, z);
                Dispatch(terrain, behaviors, newContents, BlockBehaviorDispatch.Added, newValue, oldValue, x, y, z);
            }
            MaybeLog();
        }

        SubsystemBlockBehaviors ResolveBehaviors(SubsystemTerrain terrain)
        {
            GameEntitySystem.Project project = terrain.Project;
            // A different project reference drops the cached subsystem so one from an earlier
            // project is never reused.
            if (!object.ReferenceEquals(project, m_project))
            {
                m_project = project;
                m_behaviors = null; // 新会话：旧子系统不能被缓存继续使用
            }
            // A null lookup is not remembered as found; while m_behaviors stays null the search
            // repeats on every call.
            if (m_behaviors == null) m_behaviors = project?.FindSubsystem<SubsystemBlockBehaviors>(false);
            return m_behaviors;
        }

        void Dispatch(SubsystemTerrain terrain, SubsystemBlockBehaviors all, int contents,
                      BlockBehaviorDispatch dispatch, int value, int oldValue, int x, int y, int z)
        {
            // contents indexes the block behavior table, so an out-of-range value or an unloaded
            // block table is counted and skipped.
            if (BlocksManager.Blocks == null || contents < 0 || contents >= BlocksManager.Blocks.Length)
            {
                m_missingBehaviors++;
                return;
            }
            SubsystemBlockBehavior[] list = all.GetBlockBehaviors(contents);
            // Contents with no behaviors return silently and increase no counter.
            if (list == null || list.Length == 0) return;
            // 去重：同一 behavior 在一次通知里只派发一次
            m_dispatched.Clear();
            // Null entries are skipped, and Contains keeps a behavior listed twice from being
            // called twice for one dispatch.
            for (int i = 0; i < list.Length; i++)
            {
                SubsystemBlockBehavior b = list[i];
                if (b != null && !m_dispatched.Contains(b)) m_dispatched.Add(b);
            }
            for (int i = 0; i < m_dispatched.Count; i++)
            {
                SubsystemBlockBehavior behavior = m_dispatched[i];
                string typeName = behavior.GetType().Name;
                // Acceptance is decided from the runtime type's short name, not from the type
                // itself.
                if (!BlockBehaviorNotifyPolicy.IsPresentationBehavior(typeName))
                {
                    m_deniedWrites++;
                    m_lastDeniedType = typeName;
                    m_lastDeniedReason = BlockBehaviorNotifyPolicy.ExplainDenied(typeName);
                    continue;
                }
                try
                {
                    if (dispatch == BlockBehaviorDispatch.Modified) behavior.OnBlockModified(value, oldValue, x, y, z);
                    else if (dispatch == BlockBehaviorDispatch.Removed) behavior.OnBlockRemoved(value, oldValue, x, y, z);
                    else behavior.OnBlockAdded(value, oldValue, x, y, z);
                    // Only calls that return without throwing are counted as notified.
                    m_notified++;
                }
                catch (Exception ex)
                {
                    // 吞掉：一个坏方块的通知不能打断整格/整区块应用；计数 + 限速日志，不静默。
                    m_notifyFaults++;
                    // Every fault is counted, but LogProblem writes at most one warning per
                    // interval, so later faults within 10 s show only in the count.
                    LogProblem("behavior 通知异常（" + typeName + " @ " + x + "," + y + "," + z
                               + "）：" + ex.GetType().Name + " " + ex.Message + "（累计 " + m_notifyFaults
                               + " 次；本格表现可能缺失，明确失败不静默）");
                }
            }
        }

        void MaybeLog()
        {
            long now = (long)(global::Engine.Time.RealTime * 1000);
            // m_lastLogMs starts at 0, so no summary appears until RealTime reaches 10 s. For
            // example, at 4 s, now is 4000 and 4000 - 0 < 10000.
            if (now - m_lastLogMs < SummaryLogMs) return;
            if (m_notified == m_lastLoggedNotified && m_deniedWrites == m_lastLoggedDenied) return;
            m_lastLogMs = now;
            m_lastLoggedNotified = m_notified;
            m_lastLoggedDenied = m_deniedWrites;
            ModLog.Info("[ZalneRex] " + Describe() + (m_lastDeniedType == null ? "" : " · lastDenied=" + m_lastDeniedType + "（" + m_lastDeniedReason + "）"));
        }

        void LogProblem(string message)
        {
            long now = (long)(global::Engine.Time.RealTime * 1000);
            // The zero check lets the first problem log at once, whatever the current time.
            if (m_lastProblemLogMs != 0 && now - m_lastProblemLogMs < SummaryLogMs) return;
            m_lastProblemLogMs = now;
            ModLog.Warn("[ZalneRex] " + message);
        }

        /// <summary>
        /// Shared snapshot of all counters, used by the periodic summary and available to callers.
        /// </summary>
        public string Describe()
        {
            return "clientBehaviorNotify=" + m_notified + " clientBehaviorDeniedWrites=" + m_deniedWrites
                   + " cells=" + m_cells + " missingSubsystem=" + m_missingSubsystem
                   + " missingBehaviors=" + m_missingBehaviors + " notifyFaults=" + m_notifyFaults;
        }
    }
}
