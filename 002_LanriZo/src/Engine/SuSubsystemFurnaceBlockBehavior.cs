/*
 * Puts the client's furnace block behavior under a flame presenter reached through the terrain
 * bridge, while the host keeps the base behavior. On the client each block callback and chunk
 * discard goes to FurnaceReplicaPresentation instead of the base class. When no presenter is
 * wired, generated cells are queued up to 256 and a throttled warning is written. Update, on the
 * client only, replays the queue with current cell values and then ticks the presenter.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    public sealed class SuSubsystemFurnaceBlockBehavior : SubsystemFurnaceBlockBehavior, IUpdateable
    {
        /// <summary>表现层接线前排队的生成格上限。</summary>
        private const int PendingGeneratedCap = 256;
        /// <summary>
        /// Generated cells refused once the queue held 256; this count is never reset.
        /// </summary>
        private long m_pendingGeneratedDropped;
        /// <summary>
        /// Total number of calls that found no presenter, across all callbacks and Update.
        /// </summary>
        private long m_missingPresenter;
        private long m_lastMissingLogMs;
        /// <summary>
        /// Each of these two flags allows its log message only once per instance.
        /// </summary>
        private bool m_replayLogged;
        private bool m_dropLogged;
        private readonly List<Point3> m_pendingGenerated = new List<Point3>(16);

        public UpdateOrder UpdateOrder { get { return UpdateOrder.Default; } }

        private FurnaceReplicaPresentation Presentation
        {
            get { return (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.FurnacePresenter; }
        }

        /// <summary>
        /// On the host nothing is presented, so Update returns at once. On the client a missing
        /// presenter is reported every frame through the throttled warning.
        /// </summary>
        void IUpdateable.Update(float dt)
        {
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            FurnaceReplicaPresentation presentation = Presentation;
            if (presentation == null)
            {
                NoteMissingPresenter("Update", 0, 0, 0);
                return;
            }
            // 队列先重放，再 Tick。
            ReplayPendingGenerated(presentation);
            presentation.Tick(dt);
            presentation.MaybeLog(Time.RealTime);
        }

        /// <summary>按"当前格子值"（而非生成值）重放排队的格。越界 Y 直接丢弃；
        /// 所在 chunk 内容尚不可读的条目保留到下一帧。</summary>
        private void ReplayPendingGenerated(FurnaceReplicaPresentation presentation)
        {
            if (m_pendingGenerated.Count == 0)
            {
                return;
            }
            if (SubsystemTerrain?.Terrain == null) { return; }
            int replayed = 0;
            // Walks backward so RemoveAt does not shift entries that have not been visited yet.
            for (int index = m_pendingGenerated.Count - 1; index >= 0; index--)
            {
                Point3 p = m_pendingGenerated[index];
                if (p.Y < 0 || p.Y > 255)
                {
                    // Entries with Y outside 0..255 are removed without being shown.
                    m_pendingGenerated.RemoveAt(index);
                    continue;
                }
                TerrainChunk chunk = SubsystemTerrain.Terrain.GetChunkAtCell(p.X, p.Z);
                // An entry whose chunk is missing or whose content state is not yet valid stays
                // queued and is tried again on the next frame.
                if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                {
                    continue;
                }
                int value = SubsystemTerrain.Terrain.GetCellValueFast(p.X, p.Y, p.Z);
                presentation.PresentCell(value, p.X, p.Y, p.Z);
                m_pendingGenerated.RemoveAt(index);
                replayed++;
            }
            // The message is written once, on the first frame that shows at least one cell.
            if (replayed > 0 && !m_replayLogged)
            {
                m_replayLogged = true;
                ModLog.VerboseInfo("[ZalneRex] Furnace flame presentation: created before bridge injection "
                    + replayed + " 格已按当前格子值重放（超出上限丢弃 " + m_pendingGeneratedDropped + " 格）");
            }
        }

        /// <summary>
        /// Counts every miss but writes at most one warning per 10 s of Time.RealTime, naming the
        /// callback and cell of the miss that was logged.
        /// </summary>
        private void NoteMissingPresenter(string where, int x, int y, int z)
        {
            m_missingPresenter++;
            long now = (long)(Time.RealTime * 1000.0);
            if (m_lastMissingLogMs != 0 && now - m_lastMissingLogMs < 10_000L)
            {
                return;
            }
            m_lastMissingLogMs = now;
            ModLog.Warn("[ZalneRex] Furnace flame presentation is not wired (" + where + " @ "
                + x + "," + y + "," + z + "）→ 本格火焰暂不显示；累计 " + m_missingPresenter
                + " 次（TerrainBridge.FurnacePresenter == null，检查组合根装配）");
        }

        public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                FurnaceReplicaPresentation presentation = Presentation;
                if (presentation != null)
                {
                    presentation.PresentCell(value, x, y, z);
                    return;
                }
                // 表现未接线时只做有上限的重放队列 + 一次去重警告（不刷屏）。
                if (m_pendingGenerated.Count < PendingGeneratedCap)
                {
                    m_pendingGenerated.Add(new Point3(x, y, z));
                }
                else
                {
                    m_pendingGeneratedDropped++;
                    if (!m_dropLogged)
                    {
                        m_dropLogged = true;
                        ModLog.Warn("[ZalneRex] Furnace flame presentation: pending replay cells exceed the limit "
                            + PendingGeneratedCap + " → 之后的生成格不再排队（累计丢弃 " + m_pendingGeneratedDropped
                            + " 格；表现层接线后由炉况 / 格子变化重试）");
                    }
                }
                NoteMissingPresenter("OnBlockGenerated", x, y, z);
                return;
            }
            base.OnBlockGenerated(value, x, y, z, isLoaded);
        }

        /// <summary>
        /// Added, modified and removed cells are never queued when the presenter is missing; they
        /// are only counted and may be logged.
        /// </summary>
        public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                FurnaceReplicaPresentation presentation = Presentation;
                if (presentation != null)
                {
                    presentation.PresentCell(value, x, y, z);
                    return;
                }
                NoteMissingPresenter("OnBlockAdded", x, y, z);
                return;
            }
            base.OnBlockAdded(value, oldValue, x, y, z);
        }

        public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                FurnaceReplicaPresentation presentation = Presentation;
                if (presentation != null)
                {
                    presentation.PresentCell(value, x, y, z);
                    return;
                }
                NoteMissingPresenter("OnBlockModified", x, y, z);
                return;
            }
            base.OnBlockModified(value, oldValue, x, y, z);
        }

        public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                FurnaceReplicaPresentation presentation = Presentation;
                if (presentation != null)
                {
                    presentation.Forget(x, y, z);
                    return;
                }
                NoteMissingPresenter("OnBlockRemoved", x, y, z);
                return;
            }
            base.OnBlockRemoved(value, newValue, x, y, z);
        }

        /// <summary>
        /// On the client the presenter forgets every cell of the chunk; the base discard runs only
        /// on the host.
        /// </summary>
        public override void OnChunkDiscarding(TerrainChunk chunk)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                FurnaceReplicaPresentation presentation = Presentation;
                if (presentation != null)
                {
                    presentation.ForgetChunk(chunk);
                    return;
                }
                NoteMissingPresenter("OnChunkDiscarding", 0, 0, 0);
                return;
            }
            base.OnChunkDiscarding(chunk);
        }
    }
}
