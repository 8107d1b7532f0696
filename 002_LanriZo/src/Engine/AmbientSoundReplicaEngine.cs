/*
 * Keeps ambient loop volumes (water, magma, fire, campfire) in step between the server and its
 * clients. On the server, TryCollectClients gets client ids and avatar positions from the spawner.
 * TryComputeVolumes then scans the terrain around each position with a cached cell source and a
 * water/magma mask, adds the nearest burning entity, and turns distances into per-track volumes
 * with SubsystemAudio.CalculateVolume. On a client, ApplyClientVolumes stores pushed volumes under
 * a strictly rising revision, and the attached SuSubsystemAmbientSounds reads them through
 * TryGetClientVolumes. Pump must have run with a live Project before either side does anything,
 * because only Pump sets m_project. Warnings are rate-limited per key by LogProblem.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>客户端环境音循环（海浪 / 岩浆 / 火 / 营火）的权威音量副本。
    /// 服务端按每个玩家端的位置扫描地形和着火实体，算出各轨音量；
    /// 客户端只施加收到的音量，没有数据时不发声。</summary>
    public sealed class AmbientSoundReplicaEngine : IAmbientSoundPort, IAmbientSoundVolumeSource
    {
        /// <summary>
        /// Minimum gap in milliseconds between two warnings that share a key, so a problem that
        /// repeats every frame logs at most once every ten seconds.
        /// </summary>
        private const int ProblemLogMs = 10000;
        /// <summary>单次火声计算最多遍历的实体数。</summary>
        private const int MaxOnFireEntitiesPerScan = 512;

        /// <summary>
        /// Source of the client id list and of each client's server-side avatar cell.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        /// <summary>
        /// May be null, in which case warnings and info messages are silently dropped.
        /// </summary>
        private readonly IModuleDiagnostics m_diagnostics;
        private readonly string m_ownerId;

        // ---- Project-bound 世界取值 ----
        private Project m_project;
        private SubsystemTerrain m_terrain;
        private SubsystemAudio m_audio;
        /// <summary>
        /// The ambient-sounds subsystem this object is currently attached to as a volume source. It
        /// is kept so DetachShell can unbind it when the Project or the shell instance changes.
        /// </summary>
        private SuSubsystemAmbientSounds m_shell;
        // 服务端扫描器：地形格子来源 + 流体内容表。
        private TerrainCellSource m_cellSource;
        /// <summary>
        /// Stays null until EnsureMask succeeds, and is cleared on a Project change so the next
        /// scan rebuilds it.
        /// </summary>
        private AmbientContentMask m_mask;

        // ---- 客户端副本状态 ----
        private bool m_clientReplica;
        /// <summary>
        /// Last accepted client volumes. These are not cleared when the Project changes, only by
        /// Shutdown or ResetClientVolumes.
        /// </summary>
        private AmbientVolumes m_clientVolumes;
        private bool m_hasClientVolumes;
        /// <summary>
        /// Revision of the last accepted push. 0 means none has been accepted yet, so the first
        /// push must carry revision 1 or more.
        /// </summary>
        private uint m_clientRevision;

        // ---- 有界诊断 ----
        private long m_projectResets;
        private long m_shellAttached;
        private long m_shellMissing;
        private long m_maskBuildFailures;
        private long m_scanFailures;
        private long m_scanCapped;
        private long m_onFireCapped;
        private long m_onFireEntities;
        private long m_computed;
        private long m_appliedMessages;
        private long m_rejectedMessages;
        private long m_resets;
        private long m_failures;
        /// <summary>
        /// Time of the last emitted warning per key, in real-time milliseconds. It gains one entry
        /// per distinct key, and keys embed exception type names.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs
            = new Dictionary<string, long>(StringComparer.Ordinal);

        public AmbientSoundReplicaEngine(NetworkAvatarSpawner spawner,
            IModuleDiagnostics diagnostics, string ownerId)
        {
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_diagnostics = diagnostics;
            // A null or empty owner id falls back to a fixed label used in every diagnostic
            // message.
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "ambient-sound" : ownerId;
        }

        /// <summary>
        /// Reflects the result of the most recent Pump.
        /// </summary>
        public bool IsClientReplica
        {
            get { return m_clientReplica; }
        }

        /// <summary>扫描硬上界被触发的次数。</summary>
        public long ScanCapped
        {
            get { return m_scanCapped; }
        }

        /// <summary>每帧调用：跟踪 Project 变化并清空世界引用，判断本端是否为客户端副本，
        /// 并把本对象作为音量源挂到当前的 SuSubsystemAmbientSounds 上。</summary>
        public void Pump()
        {
            // Compared by reference, so any new Project instance drops every cached subsystem, the
            // mask and the cell source, which then rebuild lazily.
            Project project = Game.GameManager.Project;
            if (!ReferenceEquals(project, m_project))
            {
                // Unbinds from the old shell before m_project is overwritten, so the old subsystem
                // no longer reads from this source.
                DetachShell();
                m_project = project;
                m_projectResets++;
                m_terrain = null;
                m_audio = null;
                m_cellSource = null;
                m_mask = null;
                m_clientReplica = false;
            }
            if (project == null)
            {
                m_clientReplica = false;
                return;
            }
            // True only when the terrain subsystem is the SuSubsystemTerrain variant and reports
            // ClientReplica. A stock SubsystemTerrain, or none at all, yields false.
            m_clientReplica = project.FindSubsystem<SubsystemTerrain>(throwOnError: false)
                is SuSubsystemTerrain terrain && terrain.ClientReplica;
            SuSubsystemAmbientSounds shell = project.FindSubsystem<SubsystemAmbientSounds>(
                throwOnError: false) as SuSubsystemAmbientSounds;
            if (shell != null)
            {
                // The same shell instance seen again each frame is a no-op. A different instance
                // is swapped in after detaching the old one.
                if (!ReferenceEquals(shell, m_shell))
                {
                    DetachShell();
                    m_shell = shell;
                    shell.AttachVolumeSource(this);
                    m_shellAttached++;
                }
            }
            else if (m_shell == null)
            {
                // This is counted and logged only while no shell has ever been bound for this
                // Project. If a shell was bound earlier and now cannot be found, m_shell is kept
                // and nothing is logged.
                m_shellMissing++;
                LogProblem("shell-missing", "没有找到注入后的 SuSubsystemAmbientSounds"
                    + "（Game.SubsystemAmbientSounds 的 Class 替换未生效）→ 客户端无法施加"
                    + "环境音音量（累计 " + m_shellMissing + " 次）");
            }
        }

        /// <summary>模块关闭：从 SuSubsystemAmbientSounds 解绑并清空全部状态。</summary>
        public void Shutdown()
        {
            DetachShell();
            m_project = null;
            m_terrain = null;
            m_audio = null;
            m_cellSource = null;
            m_mask = null;
            m_clientReplica = false;
            m_hasClientVolumes = false;
            m_clientVolumes = AmbientVolumes.Zero;
            m_clientRevision = 0;
        }

        /// <summary>从当前绑定的 SuSubsystemAmbientSounds 解绑音量源；
        /// 解绑时的异常被忽略（Project 可能已经关闭）。</summary>
        private void DetachShell()
        {
            if (m_shell == null)
            {
                return;
            }
            try
            {
                m_shell.DetachVolumeSource(this);
            }
            catch (Exception)
            {
                // Project 已关闭时解绑可能失败，忽略。
            }
            // Cleared even when the unbind threw, so a failed unbind is not retried.
            m_shell = null;
        }

        /// <summary>收集所有玩家端及其服务端位置（没有位置的端以 hasPosition=false 加入）。
        /// false = 本轮不向任何端扫描。</summary>
        public bool TryCollectClients(List<AmbientSoundPeer> target, out string reason)
        {
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return false;
            }
            // Cleared only after the null check. If the spawner throws mid-loop, entries already
            // added stay in the list, but the false return tells the caller to scan no client.
            target.Clear();
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            int total = 0;
            try
            {
                foreach (int clientId in m_spawner.ClientIds)
                {
                    // A client whose avatar cell is unknown is still listed, with hasPosition
                    // false and whatever position TryGetAvatarCell wrote; the caller must check
                    // the flag.
                    bool hasPosition = m_spawner.TryGetAvatarCell(clientId,
                        out Vector3 position, out _);
                    target.Add(new AmbientSoundPeer(clientId, hasPosition, position));
                    total++;
                }
            }
            catch (Exception exception)
            {
                reason = "spawner:" + exception.GetType().Name + " " + exception.Message;
                m_failures++;
                LogProblem("collect:" + exception.GetType().Name,
                    "收集玩家端位置失败（" + exception.GetType().Name + " " + exception.Message
                    + "）→ 本轮不扫描（不猜位置 / 不往原点发）");
                return false;
            }
            // Here total equals target.Count, so an empty spawner means there is nothing to scan.
            if (total == 0)
            {
                reason = "no-clients";
                return false;
            }
            return true;
        }

        /// <summary>以该端服务端权威位置计算各轨音量。世界未就绪 / 内容表构建失败 /
        /// 扫描失败或异常时返回 false，音量为 0。</summary>
        public bool TryComputeVolumes(int clientId, Vector3 position,
            out AmbientVolumes volumes, out string reason)
        {
            volumes = AmbientVolumes.Zero;
            reason = null;
            // EnsureWorld has already filled in reason; a world that is not ready counts as a scan
            // failure.
            if (!EnsureWorld(out reason))
            {
                m_scanFailures++;
                return false;
            }
            AmbientContentMask mask = EnsureMask(out string maskReason);
            if (mask == null)
            {
                m_scanFailures++;
                reason = "mask:" + maskReason;
                return false;
            }
            try
            {
                if (!AmbientSoundScanner.TryScan(position, m_cellSource, mask, out AmbientScanResult result,
                        out string scanReason))
                {
                    m_scanFailures++;
                    reason = "scan:" + scanReason;
                    return false;
                }
                // Hitting a cap does not fail the scan; the truncated result is still turned into
                // volumes below.
                if (result.CellCapHit || result.FireCellCapHit)
                {
                    m_scanCapped++;
                    LogProblem("scan-cap", "环境音扫描达到硬上界（cells=" + result.CellsRead
                        + " fireCells=" + result.FireCells + "）→ 结果被截断"
                        + "（累计 " + m_scanCapped + " 次；客户端可能在火格极密处听到偏低的火声）");
                }
                // 岩浆 (2, 3.5)、水 0.5 × (2, 3.5)、营火 (2, 2)；方块火声按扫描到的火强度。
                float magma = result.HasMagma
                    ? m_audio.CalculateVolume(result.MagmaDistance, 2f, 3.5f) : 0f;
                // Water is halved after the distance curve: if CalculateVolume returns 0.8 for the
                // water distance, the water track gets 0.4.
                float water = result.HasWater
                    ? 0.5f * m_audio.CalculateVolume(result.WaterDistance, 2f, 3.5f) : 0f;
                float campfire = result.HasCampfire
                    ? m_audio.CalculateVolume(result.CampfireDistance, 2f, 2f) : 0f;
                float fire = AmbientSoundPolicy.FireVolume(result.FireIntensity);
                // 着火实体的火声，与方块火声取较大者。
                float onFire = ComputeOnFireVolume(position, out bool onFireCapped);
                if (onFireCapped)
                {
                    m_onFireCapped++;
                    LogProblem("onfire-cap", "着火实体扫描达到上限 " + MaxOnFireEntitiesPerScan
                        + " 个实体 → 剩余实体未参与火声计算"
                        + "（累计 " + m_onFireCapped + " 次）");
                }
                // The louder of block fire and entity fire wins, so 0.3 from blocks and 0.6 from
                // entities gives 0.6. The other three tracks are clamped to [0, 1] with Saturate;
                // fire goes in as this maximum.
                fire = MathUtils.Max(fire, onFire);
                volumes = new AmbientVolumes(fire, MathUtils.Saturate(water), MathUtils.Saturate(magma),
                    MathUtils.Saturate(campfire));
                m_computed++;
                return true;
            }
            catch (Exception exception)
            {
                m_scanFailures++;
                reason = "exception:" + exception.GetType().Name + " " + exception.Message;
                LogProblem("scan-exception:" + exception.GetType().Name,
                    "环境音扫描异常（clientId=" + clientId + " " + exception.GetType().Name
                    + " " + exception.Message + "）→ 该端本轮按 0 处理（明确计数，不静默）");
                // Makes sure a caller that ignores the return value still sees silence for this
                // client.
                volumes = AmbientVolumes.Zero;
                return false;
            }
        }

        /// <summary>着火实体火声：最近着火实体距离 d 的 CalculateVolume(d, 2, 5)；
        /// 没有着火实体时为 0。capped = 遍历的实体数超过 MaxOnFireEntitiesPerScan
        /// 而提前停止。</summary>
        private float ComputeOnFireVolume(Vector3 position, out bool capped)
        {
            capped = false;
            float nearest = float.MaxValue;
            // Counts every entity visited, not only burning ones. The cap therefore covers the
            // first 512 entities in enumeration order: the 513th sets capped and stops the loop,
            // and any burning entity past it is ignored.
            int seen = 0;
            foreach (Entity entity in m_project.Entities)
            {
                if (++seen > MaxOnFireEntitiesPerScan)
                {
                    capped = true;
                    break;
                }
                ComponentOnFire onFire = entity.FindComponent<ComponentOnFire>();
                if (onFire == null || !onFire.IsOnFire)
                {
                    continue;
                }
                ComponentBody body = onFire.ComponentBody;
                if (body == null)
                {
                    continue;
                }
                m_onFireEntities++;
                // Squared distances are compared and the square root is taken once at the end. A
                // nearest squared distance of 16 becomes a distance of 4 for CalculateVolume.
                float distanceSquared = Vector3.DistanceSquared(position, body.Position);
                if (distanceSquared < nearest)
                {
                    nearest = distanceSquared;
                }
            }
            // MaxValue still being there means no burning entity with a body was found, so this
            // track contributes silence.
            if (nearest == float.MaxValue)
            {
                return 0f;
            }
            return m_audio.CalculateVolume(MathUtils.Sqrt(nearest), 2f, 5f);
        }

        private bool EnsureWorld(out string reason)
        {
            reason = null;
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            // The terrain subsystem is looked up once per Project, and again only while the lookup
            // keeps returning null.
            if (m_terrain == null)
            {
                m_terrain = m_project.FindSubsystem<SubsystemTerrain>(throwOnError: false);
            }
            if (m_terrain == null || m_terrain.Terrain == null)
            {
                reason = "no-terrain";
                return false;
            }
            // The cell source is rebuilt when the Terrain instance is replaced, even within the
            // same Project.
            if (m_cellSource == null || !ReferenceEquals(m_cellSource.Terrain, m_terrain.Terrain))
            {
                m_cellSource = new TerrainCellSource(m_terrain.Terrain);
            }
            if (m_audio == null)
            {
                // Audio is resolved last, so the call can fail here after the cell source has
                // already been built; that source is reused on the next call.
                m_audio = m_project.FindSubsystem<SubsystemAudio>(throwOnError: false);
                if (m_audio == null)
                {
                    reason = "no-audio-subsystem";
                    return false;
                }
            }
            return true;
        }

        /// <summary>块索引→水 / 岩浆内容表，懒构建并缓存到 Project 变化为止；
        /// 构建失败返回 null（下一轮重试）。</summary>
        private AmbientContentMask EnsureMask(out string reason)
        {
            reason = null;
            // After one successful build the mask is reused until a Project change. A failed build
            // leaves m_mask null, so the next call tries again.
            if (m_mask != null)
            {
                return m_mask;
            }
            try
            {
                Block[] blocks = BlocksManager.Blocks;
                // A missing or empty block table counts as a build failure rather than producing
                // an all-false mask.
                if (blocks == null || blocks.Length == 0)
                {
                    m_maskBuildFailures++;
                    reason = "blocks-not-loaded";
                    LogMaskFailure(reason);
                    return null;
                }
                // Both tables are indexed by block index and match BlocksManager.Blocks in length.
                // Water is tested first, so no index is marked as both water and magma.
                bool[] isWater = new bool[blocks.Length];
                bool[] isMagma = new bool[blocks.Length];
                for (int i = 0; i < blocks.Length; i++)
                {
                    Block block = blocks[i];
                    if (block is WaterBlock)
                    {
                        isWater[i] = true;
                    }
                    else if (block is MagmaBlock)
                    {
                        isMagma[i] = true;
                    }
                }
                m_mask = new AmbientContentMask(isWater, isMagma);
                return m_mask;
            }
            catch (Exception exception)
            {
                m_maskBuildFailures++;
                reason = exception.GetType().Name + " " + exception.Message;
                LogMaskFailure(reason);
                return null;
            }
        }

        private void LogMaskFailure(string reason)
        {
            LogProblem("mask:" + reason, "构建流体内容表失败（" + reason + "）"
                + "→ 环境音扫描无法区分水 / 岩浆（累计 " + m_maskBuildFailures
                + " 次；下一轮会重试）");
        }

        // ===================== 客户端副本（IAmbientSoundPort） =====================

        /// <summary>只接受有效且修订号严格更大的音量。
        /// 返回 true 表示已应用。</summary>
        public bool ApplyClientVolumes(uint revision, in AmbientVolumes volumes, out string reason)
        {
            reason = null;
            // Validity is checked before the revision, so an invalid message does not advance
            // m_clientRevision.
            if (!volumes.IsValid())
            {
                m_rejectedMessages++;
                reason = "volumes-invalid(" + volumes.Describe() + ")";
                return false;
            }
            // An equal revision is rejected too, which drops duplicates. After revision 5, another
            // 5 is refused and 6 is accepted; after a reset, 0 is still refused because 0 <= 0.
            if (revision <= m_clientRevision)
            {
                m_rejectedMessages++;
                reason = "stale-revision(" + revision + "<=" + m_clientRevision + ")";
                return false;
            }
            m_clientVolumes = volumes;
            m_hasClientVolumes = true;
            m_clientRevision = revision;
            m_appliedMessages++;
            return true;
        }

        /// <summary>清空客户端音量并把修订号重置为 0（下一个会话的首条推送会被接受）；
        /// 本来就没有数据时什么也不做。</summary>
        public void ResetClientVolumes(string reason)
        {
            // With nothing to clear there is no log entry and no count in m_resets.
            if (!m_hasClientVolumes && m_clientRevision == 0)
            {
                return;
            }
            m_hasClientVolumes = false;
            m_clientVolumes = AmbientVolumes.Zero;
            m_clientRevision = 0;
            m_resets++;
            m_diagnostics?.Info(m_ownerId, "客户端环境音已清零（" + reason + "）→ 三条循环下一帧暂停");
        }

        /// <summary>SuSubsystemAmbientSounds 的音量数据源：仅在客户端副本上且已收到
        /// 权威值时返回 true；volumes 总是当前保存的客户端音量。</summary>
        public bool TryGetClientVolumes(out AmbientVolumes volumes, out string reason)
        {
            // volumes is filled even when false is returned, so callers must check the result
            // before using it.
            volumes = m_clientVolumes;
            reason = null;
            if (!m_clientReplica)
            {
                reason = "not-client";
                return false;
            }
            if (!m_hasClientVolumes)
            {
                reason = "client-no-data";
                return false;
            }
            return true;
        }

        /// <summary>
        /// One-line snapshot of all counters for diagnostics output.
        /// </summary>
        public string Describe()
        {
            return "ambientEngine projects=" + m_projectResets
                + " shellAttached=" + m_shellAttached + " shellMissing=" + m_shellMissing
                + " maskFailures=" + m_maskBuildFailures
                + " computed=" + m_computed + " scanFailures=" + m_scanFailures
                + " scanCapped=" + m_scanCapped + " onFireCapped=" + m_onFireCapped
                + " onFireEntities=" + m_onFireEntities
                + " appliedMessages=" + m_appliedMessages
                + " rejectedMessages=" + m_rejectedMessages + " resets=" + m_resets
                + " failures=" + m_failures;
        }

        /// <summary>同一个 key 10 秒内最多一条警告。</summary>
        private void LogProblem(string key, string message)
        {
            long now = (long)(Time.RealTime * 1000.0);
            // The first warning for a key always goes out. If a key was logged at 1000 ms, the
            // same key at 9000 ms is suppressed and at 11000 ms is logged again.
            if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
            {
                return;
            }
            // The timestamp moves only when a warning is emitted, so the window runs from the last
            // emitted message, not the last suppressed one. It is recorded even when m_diagnostics
            // is null.
            m_lastProblemMs[key] = now;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>把 Terrain 的格子值提供给环境音扫描器；Terrain 被替换时在
        /// EnsureWorld 中重建。</summary>
        private sealed class TerrainCellSource : IAmbientCellSource
        {
            /// <summary>
            /// Bound to one Terrain instance; EnsureWorld compares it by reference to decide
            /// whether to rebuild.
            /// </summary>
            private readonly Game.Terrain m_terrain;

            public TerrainCellSource(Game.Terrain terrain)
            {
                m_terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
            }

            public Game.Terrain Terrain
            {
                get { return m_terrain; }
            }

            public int GetCellValue(int x, int y, int z)
            {
                // Coordinates pass straight to the terrain with no range check here.
                return m_terrain.GetCellValueFast(x, y, z);
            }
        }
    }
}
