/*
 * Shows smoke on this machine for lit gunpowder kegs, using the cell samples a client replica
 * receives. Apply turns a chunk batch into world coordinates and calls Present for each cell.
 * Present adds a FuseParticleSystem only for a lit keg on a client replica, and calls Forget in
 * every other case. A single dictionary keyed by cell holds the live systems. ForgetChunk and
 * Reset go through the same Forget path, which drops the entry and then stops the system. Present
 * checks the cached world against GameManager.Project first, so after a project change the old
 * table is gone before any lookup.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>client-replica 端的导火装饰呈现：把主机权威格子里点燃导火的炸药桶转成
    /// Survivalcraft 原版 `FuseParticleSystem`。
    ///
    /// **这层不碰世界真相**：主机仍是格子 `Data` 的唯一权威；本类只消费 replica 收到的格子样本，
    /// 用 `FuseCellState.IsLit` 由同一 `data` 派生是否继续显示烟尘，不另存 lit/fuse 状态。
    ///
    /// 生命周期：
    /// - `Present` 维护一个 `Point3 -> FuseParticleSystem` 内存表，重复调用幂等；
    /// - `GameManager.Project` 变化时由 `EnsureWorld` 丢弃旧表，不残留上一世界的粒子句柄；
    /// - 格子变为非导火、区块回收、`Reset` 都会撤销对应粒子。</summary>
    public sealed class FuseReplicaPresentation
    {
        /// <summary>导火命中格子 → 本机正在显示的 `FuseParticleSystem`。
        /// key 用 `Point3`（值相等），保证撤销路径能精确找到同一条粒子。</summary>
        readonly Dictionary<Point3, FuseParticleSystem> m_particles =
            new Dictionary<Point3, FuseParticleSystem>();
        /// <summary>`ForgetChunk` / `Reset` 临时收集区域。</summary>
        readonly List<Point3> m_forget = new List<Point3>(8);

        /// <summary>当前 replica 所属的 Project；变化时丢弃旧的粒子句柄。</summary>
        Project m_project;
        /// <summary>当前世界的 SubsystemParticles；世界变化时重查。</summary>
        SubsystemParticles m_particlesSubsystem;
        /// <summary>
        /// Project for which m_shell was last looked up. It is kept apart from m_project so
        /// IsClientReplica can re-query on its own, without EnsureWorld clearing the particle
        /// table.
        /// </summary>
        Project m_shellProject;
        /// <summary>当前世界的 `SubsystemTerrain`（仅当它是 `SuSubsystemTerrain` 时缓存），用来判断是否处于 replica 模式。</summary>
        SuSubsystemTerrain m_shell;

        /// <summary>
        /// Running counters shown by the properties below and by Describe; m_resets appears only in
        /// Describe. None of them is cleared by Reset.
        /// </summary>
        long m_presented;
        long m_removed;
        long m_chunkForgets;
        long m_missingParticlesSubsystem;
        long m_resets;
        /// <summary>
        /// Limits the missing-subsystem warning to one log line. Only Reset clears it, so a world
        /// change alone does not allow a second warning.
        /// </summary>
        bool m_missingLogged;

        /// <summary>一个收到的格子样本批次 -> 本机 replica 重新评估 keg 导火装饰。</summary>
        public void Apply(ChunkKey key, IReadOnlyList<CellEdit> edits)
        {
            // A null or empty batch returns before EnsureWorld runs, so it cannot trigger a world
            // change.
            if (edits == null || edits.Count == 0)
            {
                return;
            }
            // Edit X and Z are local to the chunk, and a chunk spans 16 cells. For example, key
            // (2,-1) with edit X=3, Z=5 gives world cell (35, y, -11).
            int originX = key.X * 16;
            int originZ = key.Z * 16;
            for (int i = 0; i < edits.Count; i++)
            {
                CellEdit edit = edits[i];
                Present(originX + edit.X, edit.Y, originZ + edit.Z, edit.Contents, edit.Data);
            }
        }

        /// <summary>单格显隐判定：keg 且 `FuseCellState.IsLit(data)` → 建/留粒子；其它 → 撤销已有粒子。</summary>
        public void Present(int x, int y, int z, int contents, int data)
        {
            // Runs before any dictionary access, so a table from a previous project is never
            // matched against a cell in the new one.
            EnsureWorld();
            Point3 cell = new Point3(x, y, z);
            // Cells outside heights 0..255 are treated like non-fuse cells: any particle already
            // shown there is removed.
            if (y < 0 || y > 255)
            {
                Forget(cell);
                return;
            }
            // On a host or non-replica world every sample removes smoke, so stale particles do not
            // survive a switch out of replica mode.
            if (!IsClientReplica())
            {
                Forget(cell);
                return;
            }
            Block block = BlockOf(contents);
            GunpowderKegBlock keg = block as GunpowderKegBlock;
            if (keg == null || !FuseCellState.IsLit(data))
            {
                Forget(cell);
                return;
            }
            // An existing entry means the smoke is already running. Repeated samples of the same
            // lit cell therefore add no second system.
            if (m_particles.ContainsKey(cell))
            {
                return;
            }
            SubsystemParticles particles = EnsureParticlesSubsystem();
            if (particles == null)
            {
                // Counted on every attempt, but logged only the first time. The cell stays out of
                // the table, so the next sample of it tries again.
                m_missingParticlesSubsystem++;
                if (!m_missingLogged)
                {
                    m_missingLogged = true;
                    ModLog.Warn("[ZalneRex] fusePresentation: SubsystemParticles not found -> client fuse presentation unavailable（主机权威格子 data 仍然同步；计数 "
                        + m_missingParticlesSubsystem + "）");
                }
                return;
            }
            // Places the emitter at the cell's integer corner plus the keg block's own FuseOffset.
            Vector3 worldPos = new Vector3(x, y, z) + keg.FuseOffset;
            FuseParticleSystem system = new FuseParticleSystem(worldPos);
            particles.AddParticleSystem(system);
            // Recorded only after AddParticleSystem returns, so a throwing add leaves no entry
            // behind.
            m_particles[cell] = system;
            m_presented++;
        }

        /// <summary>撤销该格子的导火粒子（若有）。本类不回写格子。</summary>
        public void Forget(int x, int y, int z)
        {
            Forget(new Point3(x, y, z));
        }

        void Forget(Point3 cell)
        {
            FuseParticleSystem system;
            if (!m_particles.TryGetValue(cell, out system))
            {
                return;
            }
            // The entry is removed before Stop runs. Even though Stop swallows failures, the cell
            // is never left mapped to a stopped system.
            m_particles.Remove(cell);
            m_removed++;
            Stop(system);
        }

        /// <summary>区块要被回收前撤销这一块里所有导火粒子；这里只负责粒子，不动 chunk 本体。</summary>
        public void ForgetChunk(TerrainChunk chunk)
        {
            if (chunk == null || m_particles.Count == 0)
            {
                return;
            }
            // TerrainChunk.Origin is two-dimensional, so its Y holds the world Z of the chunk
            // corner.
            int originX = chunk.Origin.X;
            int originZ = chunk.Origin.Y;
            // Matching cells are collected first because Forget removes dictionary entries, and
            // doing that while enumerating Keys would throw.
            m_forget.Clear();
            foreach (Point3 cell in m_particles.Keys)
            {
                // Half-open ranges cover exactly 16 columns per axis. With origin X=32, cells
                // 32..47 match and 48 belongs to the next chunk. Height is not checked.
                if (cell.X >= originX && cell.X < originX + 16
                    && cell.Z >= originZ && cell.Z < originZ + 16)
                {
                    m_forget.Add(cell);
                }
            }
            for (int i = 0; i < m_forget.Count; i++)
            {
                Forget(m_forget[i]);
            }
            m_forget.Clear();
            // Counted for every non-null chunk while any particle is live, even when none of them
            // lay in this chunk.
            m_chunkForgets++;
        }

        /// <summary>撤销全部导火粒子并清空世界缓存。</summary>
        public void Reset()
        {
            // Uses the same copy-then-forget pattern as ForgetChunk, so each live system is
            // actually removed from SubsystemParticles, not just dropped.
            m_forget.Clear();
            foreach (Point3 cell in m_particles.Keys)
            {
                m_forget.Add(cell);
            }
            for (int i = 0; i < m_forget.Count; i++)
            {
                Forget(m_forget[i]);
            }
            m_forget.Clear();
            m_particles.Clear();
            // Clearing the cached project makes the next EnsureWorld treat the current project as
            // new, so both subsystems get looked up again.
            m_project = null;
            m_particlesSubsystem = null;
            m_shellProject = null;
            m_shell = null;
            m_missingLogged = false;
            m_resets++;
        }

        public long Presented { get { return m_presented; } }
        public long Removed { get { return m_removed; } }
        public long ChunkForgets { get { return m_chunkForgets; } }
        public long MissingParticlesSubsystem { get { return m_missingParticlesSubsystem; } }
        public int ActiveCount { get { return m_particles.Count; } }

        public string Describe()
        {
            return "fusePresentation presented=" + m_presented
                + " active=" + m_particles.Count
                + " removed=" + m_removed
                + " chunkForgets=" + m_chunkForgets
                + " missingParticles=" + m_missingParticlesSubsystem
                + " resets=" + m_resets;
        }

        /// <summary>停粒子：只从 SubsystemParticles 移除。</summary>
        void Stop(FuseParticleSystem system)
        {
            if (system == null)
            {
                return;
            }
            try
            {
                // 优先用粒子自己记录的 subsystem，回退 EnsureParticlesSubsystem。
                SubsystemParticles sink = system.SubsystemParticles ?? EnsureParticlesSubsystem();
                if (sink == null)
                {
                    return;
                }
                sink.RemoveParticleSystem(system);
            }
            catch (Exception)
            {
                // 粒子移除时抛出的异常不能连累主线程。
            }
        }

        SubsystemParticles EnsureParticlesSubsystem()
        {
            EnsureWorld();
            Project project = m_project;
            // A failed lookup is not remembered, so each call retries FindSubsystem until it finds
            // the subsystem or the project changes.
            if (m_particlesSubsystem == null && project != null)
            {
                m_particlesSubsystem = project.FindSubsystem<SubsystemParticles>(false);
            }
            return m_particlesSubsystem;
        }

        void EnsureWorld()
        {
            Project project = GameManager.Project;
            // Reference comparison, so a null project stays null and does not clear the table
            // again.
            if (ReferenceEquals(project, m_project))
            {
                return;
            }
            // 换世界 / 世界重挂 / 断世界（project==null）：旧句柄直接丢弃，不做 Stop。
            m_project = project;
            m_particles.Clear();
            m_particlesSubsystem = null;
        }

        /// <summary>本机是否处于 replica 模式；还没找到 `SuSubsystemTerrain` 时视为否，下一次调用再重查。</summary>
        bool IsClientReplica()
        {
            Project project = GameManager.Project;
            // Runs the lookup again whenever the project differs or the cached shell is null. A
            // world whose terrain is not SuSubsystemTerrain is therefore queried on every call.
            if (!ReferenceEquals(project, m_shellProject) || m_shell == null)
            {
                m_shellProject = project;
                m_shell = project != null
                    ? project.FindSubsystem<SubsystemTerrain>(false) as SuSubsystemTerrain
                    : null;
            }
            return m_shell != null && m_shell.ClientReplica;
        }

        /// <summary>`BlocksManager.Blocks[contents]`；`contents` 越界 / 为 0 都安全返回 null。</summary>
        static Block BlockOf(int contents)
        {
            // Also returns null while BlocksManager.Blocks is not yet set up, so Present then
            // simply forgets the cell.
            if (contents <= 0 || BlocksManager.Blocks == null || contents >= BlocksManager.Blocks.Length)
            {
                return null;
            }
            return BlocksManager.Blocks[contents];
        }
    }
}
