/*
 * Gates campfire evolution on each frame and, on the client, sends campfire cell events to a
 * presenter. Each frame, Update asks ReplicaGates whether campfire mutation is allowed. When it is
 * not, Update empties the base class's m_toReduce table, replays queued generated cells and ticks
 * the presenter. When it is, Update runs the base update between BeginHostUpdate and EndHostUpdate
 * and then calls RescueEvolutionCells. On the client the block callbacks skip the base behavior
 * and only tell the presenter to show or forget a cell, queuing generated cells while no presenter
 * can be reached through the terrain bridge.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// ClassicCampfire 的客户端演化门禁 + 表现桥接。
    ///
    /// 门关时不演化，清掉引擎的 m_toReduce 工作表，火焰表现由
    /// Bridge.CampfirePresenter 驱动；表现层接线前生成的格先排队，接线后按当前格子值重放。
    /// </summary>
    public sealed class SuSubsystemCampfireBlockBehavior : SubsystemCampfireBlockBehavior, IUpdateable
    {
        // 表现层接线前排队的生成格上限。
        private const int PendingGeneratedCap = 512;
        /// <summary>
        /// Count of generated cells refused because the queue was full. It is never reset, so the
        /// replay log reports the running total.
        /// </summary>
        private long m_pendingGeneratedDropped;
        /// <summary>
        /// Set on the first replay that reaches the log line, so the replay message appears at most
        /// once per instance.
        /// </summary>
        private bool m_pendingGeneratedReplayLogged;
        /// <summary>
        /// Positions from OnBlockGenerated held while Presentation is null. Values are not stored,
        /// because replay reads each cell again.
        /// </summary>
        private readonly List<Point3> m_pendingGenerated = new List<Point3>(16);

        /// <summary>
        /// Resolved again on every access through SuSubsystemTerrain's bridge. It returns null when
        /// the terrain is another type or the bridge or presenter is unset, and picks up a
        /// presenter wired later without extra bookkeeping.
        /// </summary>
        private CampfireReplicaPresentation Presentation
        {
            get { return (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.CampfirePresenter; }
        }

        /// <summary>
        /// Called only from the gated branch of Update. If the terrain is not available yet, the
        /// queue is kept for a later frame. Otherwise every queued cell is shown with its current
        /// value and the whole queue is emptied, including skipped cells, so nothing is retried.
        /// </summary>
        private void ReplayPendingGenerated(CampfireReplicaPresentation presentation)
        {
            if (m_pendingGenerated.Count == 0)
            {
                return;
            }
            if (SubsystemTerrain?.Terrain == null) { return; }
            int replayed = 0;
            for (int index = 0; index < m_pendingGenerated.Count; index++)
            {
                Point3 p = m_pendingGenerated[index];
                // Cells whose Y lies outside 0..255 are skipped before the read and then dropped
                // by the Clear below with the rest.
                if (p.Y < 0 || p.Y > 255) { continue; }
                // 按当前格子值重放，而不是生成时的值。
                int value = SubsystemTerrain.Terrain.GetCellValueFast(p.X, p.Y, p.Z);
                presentation.Present(value, p.X, p.Y, p.Z);
                replayed++;
            }
            // The long drop counter is clamped to int.MaxValue only for the log text.
            int dropped = (int)MathUtils.Min(m_pendingGeneratedDropped, int.MaxValue);
            m_pendingGenerated.Clear();
            if (!m_pendingGeneratedReplayLogged)
            {
                m_pendingGeneratedReplayLogged = true;
                ModLog.VerboseInfo("[ZalneRex] Campfire presentation: created before bridge injection "
                    + replayed + " 格已按当前格子值重放（超出上限丢弃 " + dropped + " 格）");
            }
        }

        /// <summary>
        /// With the gate closed no evolution runs, but the presenter is still driven so flames
        /// follow the replicated cells. With the gate open the presenter is told a host update is
        /// in progress around base.Update, and evolution cells are rescued after the base pass.
        /// </summary>
        void IUpdateable.Update(float dt)
        {
            // --- 状态门禁（Gate）：门关 → 不演化，清工作表；表现桥在门关时仍 Tick。
            if (!ReplicaGates.Allow(SubsystemTerrain,
                    ReplicaMutationSource.Campfire))
            {
                // Emptying m_toReduce on every gated frame keeps entries collected while gated
                // from being processed once the gate opens.
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toReduce", typeof(SubsystemCampfireBlockBehavior));
                CampfireReplicaPresentation gated = Presentation;
                if (gated != null)
                {
                    ReplayPendingGenerated(gated);
                    gated.Tick(dt);
                    gated.MaybeLog(Time.RealTime);
                }
                return;
            }
            // Presentation is resolved separately for each call, so if it turns null between calls
            // the remaining ones are skipped.
            Presentation?.BeginHostUpdate(this);
            base.Update(dt);
            Presentation?.EndHostUpdate();
            Presentation?.MaybeLog(Time.RealTime);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
        /// <summary>
        /// Client generation never reaches the base method. With 512 cells already queued, the
        /// 513th and later cells only raise m_pendingGeneratedDropped.
        /// </summary>
        public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
        {
            // 客户端：表现已接线时直接登记显示；未接线时排队（有上限），等接线后重放。
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                CampfireReplicaPresentation presentation = Presentation;
                if (presentation != null)
                {
                    presentation.Present(value, x, y, z);
                    return;
                }
                if (m_pendingGenerated.Count < PendingGeneratedCap)
                {
                    m_pendingGenerated.Add(new Point3(x, y, z));
                }
                else
                {
                    m_pendingGeneratedDropped++;
                }
                return;
            }
            // On the host the base behavior handles generation unchanged.
            base.OnBlockGenerated(value, x, y, z, isLoaded);
        }

        /// <summary>
        /// Client additions, and modifications below, are only shown. Without a presenter the event
        /// is dropped and nothing is queued.
        /// </summary>
        public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                Presentation?.Present(value, x, y, z);
                return;
            }
            base.OnBlockAdded(value, oldValue, x, y, z);
        }

        public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                Presentation?.Present(value, x, y, z);
                return;
            }
            base.OnBlockModified(value, oldValue, x, y, z);
        }

        /// <summary>
        /// Client removal only clears the presenter's record of the cell; the base removal logic
        /// runs only on the host.
        /// </summary>
        public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
        {
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                Presentation?.Forget(x, y, z);
                return;
            }
            base.OnBlockRemoved(value, newValue, x, y, z);
        }

        // 门关时跳过并清 m_toReduce 工作表。
        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Campfire))
            {
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toReduce", typeof(SubsystemCampfireBlockBehavior));
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            // The rescue runs after the base call, so it sees whatever that call changed.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        // 门关时清 m_toReduce 工作表并让表现层忘掉该 chunk。
        public override void OnChunkDiscarding(TerrainChunk chunk)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Campfire))
            {
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toReduce", typeof(SubsystemCampfireBlockBehavior));
                Presentation?.ForgetChunk(chunk);
                return;
            }
            base.OnChunkDiscarding(chunk); // 门开 = 原有引擎行为完整保留
            // The rescue runs only on the open path, after the base discard.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }
}
