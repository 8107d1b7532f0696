/*
 * Turns furnace state that the client has received into fire particles drawn above furnaces,
 * without changing any furnace, terrain or entity data. Snapshots come in through Present and
 * single cell changes through PresentCell; both first ask m_state whether the cell should be added
 * or removed, then create or stop particles to match. Forget, ForgetChunk and the throttled Tick
 * sweep take tracked cells back out. Every public entry except Describe and MaybeLog first calls
 * EnsureWorld, which clears all caches when GameManager.Project changes, so particles from one
 * world never live on into the next.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Net;
using LanriZo.Terrain;

namespace LanriZo.Engine;

/// <summary>
/// 客户端侧：把已应用的熔炉快照转成只读火焰表现。
///
/// 不改 Furnace.IsOnFire / Heat / FireTimeRemaining，不写地形、实体或
/// SubsystemFurnaces，只通过 SubsystemParticles 创建和停止火焰粒子。
/// </summary>
public sealed class FurnaceReplicaPresentation
{
    private const double SweepIntervalSeconds = 1.0;   // 越界扫描节奏
    private const double SummaryLogSeconds = 10.0;     // 计数变化摘要节流
    private const long ProblemLogMs = 10000;           // 同类问题日志节奏

    /// <summary>
    /// Holds the tracked set and the Added, Removed, StaleSwept and CapHits counters; m_particles
    /// should hold a particle system for exactly the cells it tracks.
    /// </summary>
    private readonly FurnaceFlameState m_state = new FurnaceFlameState();
    private readonly Dictionary<Point3, FireParticleSystem> m_particles = new Dictionary<Point3, FireParticleSystem>();
    /// <summary>
    /// Scratch lists that are reused on each call to avoid allocating; m_forget is also borrowed by
    /// StopAllParticles, so it is cleared before and after each use.
    /// </summary>
    private readonly List<Point3> m_forget = new List<Point3>(8);
    private readonly List<Point3> m_stale = new List<Point3>(16);

    private Project m_project;
    private SubsystemParticles m_particlesSubsystem;
    private SubsystemTerrain m_terrain;
    private double m_nextSweepTime;
    private double m_nextLogTime;
    private long m_lastLoggedAdded;
    private long m_lastLoggedRemoved;
    private long m_lastLoggedStale;
    private long m_lastLoggedSkippedChunk;
    private long m_lastProblemLogMs;
    private bool m_missingTerrainLogged;
    private bool m_missingParticlesLogged;

    private long m_skippedChunk;
    private long m_deniedWrites;
    private long m_cellMismatch;
    private long m_invalidCell;
    private long m_missingParticles;
    private long m_missingTerrain;
    private long m_rejectedStates;
    private long m_particleFaults;
    private long m_chunkForgets;
    private long m_resets;

    public int ActiveCount => m_particles.Count;
    public long Added => m_state.Added;
    public long Removed => m_state.Removed;
    public long StaleSwept => m_state.StaleSwept;
    public long SkippedChunk => m_skippedChunk;
    public long DeniedWrites => m_deniedWrites;

    /// <summary>应用一份 <see cref="FurnaceStateData"/>。</summary>
    public bool Present(FurnaceStateData state, out string reason)
    {
        reason = null;
        // Runs before the null check, so a project switch is handled even when the call is
        // rejected.
        EnsureWorld();
        if (state == null)
        {
            reason = "state-null";
            return false;
        }
        if (!IsClientReplica())
        {
            m_deniedWrites++;
            LogProblem("熔炉火焰表现被非客户端调用（" + state.Describe() + "）→ 拒绝（furnaceFlameDeniedWrites=" + m_deniedWrites + "；主机火焰由引擎维护）");
            reason = "not-client";
            return false;
        }
        if (!FurnaceFlamePolicy.IsFurnaceContents(state.Contents))
        {
            m_rejectedStates++;
            LogProblem("FurnaceState 的格子不是熔炉（contents=" + state.Contents + " @ " + state.X + "," + state.Y + "," + state.Z + "）→ 不建火焰（累计 " + m_rejectedStates + " 次）");
            reason = "not-furnace-contents:" + state.Contents;
            return false;
        }
        // Passes heat and fire time from the snapshot; PresentCell passes zeros and false instead,
        // because a bare cell value carries only contents.
        bool burning = FurnaceFlamePolicy.IsBurning(state.Contents, state.HeatLevel, state.FireTimeRemaining, true);
        ApplyAndExecute(burning, state.X, state.Y, state.Z);
        // Returns true whenever the snapshot was accepted, even if the apply step made no change
        // or hit the cap; reason then stays null.
        return true;
    }

    /// <summary>应用一次格子变化：按格子值判断该熔炉是否点燃。</summary>
    public FurnaceFlameAction PresentCell(int value, int x, int y, int z)
    {
        EnsureWorld();
        if (!IsClientReplica())
        {
            m_deniedWrites++;
            LogProblem("熔炉火焰表现被非客户端调用（cell " + x + "," + y + "," + z + "）→ 拒绝（furnaceFlameDeniedWrites=" + m_deniedWrites + "）");
            return FurnaceFlameAction.None;
        }
        bool burning = FurnaceFlamePolicy.IsBurning(
            Game.Terrain.ExtractContents(value), 0f, 0f, false);
        return ApplyAndExecute(burning, x, y, z);
    }

    /// <summary>解除某格 / 某区块的跟踪，并停掉该格的粒子（格子归普通方块时用）。</summary>
    public void Forget(int x, int y, int z)
    {
        EnsureWorld();
        Point3 cell = new Point3(x, y, z);
        // Cleared from the tracked set before the particle lookup, so a cell that is tracked but
        // has no particle is still forgotten.
        bool mismatch = m_state.Forget(x, y, z);
        if (!m_particles.TryGetValue(cell, out FireParticleSystem system))
        {
            return;
        }
        m_particles.Remove(cell);
        Stop(system);
        if (!mismatch)
        {
            // 跟踪集与粒子集不一致：仍然收掉粒子，但记一次，便于核对。
            m_cellMismatch++;
        }
    }

    /// <summary>
    /// Forgets every cell with a live particle inside the chunk's 16×16 column; Origin.Y is the
    /// chunk's Z origin, so origin (32, 48) covers X 32–47 and Z 48–63 at any height.
    /// </summary>
    public void ForgetChunk(TerrainChunk chunk)
    {
        if (chunk == null || m_particles.Count == 0)
        {
            return;
        }
        EnsureWorld();
        int originX = chunk.Origin.X;
        int originZ = chunk.Origin.Y;
        m_forget.Clear();
        // Matching keys are copied out first, because removing from a Dictionary while enumerating
        // it throws.
        foreach (Point3 cell in m_particles.Keys)
        {
            if (cell.X >= originX && cell.X < originX + 16
                && cell.Z >= originZ && cell.Z < originZ + 16)
            {
                m_forget.Add(cell);
            }
        }
        for (int i = 0; i < m_forget.Count; i++)
        {
            Point3 cell = m_forget[i];
            m_state.Forget(cell.X, cell.Y, cell.Z);
            if (m_particles.TryGetValue(cell, out FireParticleSystem system))
            {
                m_particles.Remove(cell);
                Stop(system);
            }
        }
        if (m_forget.Count > 0)
        {
            m_chunkForgets += m_forget.Count;
        }
        m_forget.Clear();
    }

    /// <summary>
    /// 每秒最多一次的越界扫除：核对本模块跟踪的格子现在仍是不是
    /// 点燃的熔炉，不是就停掉粒子。每次最多检查 64 格。
    /// </summary>
    public void Tick(float dt)
    {
        EnsureWorld();
        if (!IsClientReplica() || m_particles.Count == 0)
        {
            return;
        }
        double now = Time.RealTime;
        if (now < m_nextSweepTime)
        {
            return;
        }
        m_nextSweepTime = now + SweepIntervalSeconds;
        m_stale.Clear();
        // Sweep checks at most 64 tracked cells against the live terrain and appends the ones no
        // longer valid to m_stale; the rest wait for later ticks.
        m_state.Sweep(ReadCellValue, m_stale, 64);
        for (int i = 0; i < m_stale.Count; i++)
        {
            Point3 cell = m_stale[i];
            if (m_particles.TryGetValue(cell, out FireParticleSystem system))
            {
                m_particles.Remove(cell);
                Stop(system);
            }
        }
        if (m_stale.Count > 0)
        {
            LogProblem("熔炉火焰越界扫除：收掉 " + m_stale.Count + " 个格子的陈旧粒子（furnaceFlameStaleSweep 累计 " + m_state.StaleSwept + "；有界检查 " + 64 + " 格/秒）");
        }
        // Runs only when a sweep actually happened, so the summary log is also limited to at most
        // one check per second.
        MaybeLog(now);
    }

    /// <summary>
    /// Returns the action so that PresentCell callers can tell whether a flame was added, removed
    /// or refused.
    /// </summary>
    private FurnaceFlameAction ApplyAndExecute(bool burning, int x, int y, int z)
    {
        Point3 cell = new Point3(x, y, z);
        // 只有"点燃"请求且该格尚未跟踪时才需要建粒子，
        // 此时没有可建的位置就不动跟踪集。
        if (burning && !m_state.IsTracked(cell) && !CanCreateFlame(cell, out _))
        {
            return FurnaceFlameAction.None;
        }
        FurnaceFlameAction action = m_state.Apply(burning, x, y, z);
        switch (action)
        {
            case FurnaceFlameAction.Add:
                AddParticle(cell);
                break;
            case FurnaceFlameAction.Remove:
                // TryGetValue guards the case where the cell was tracked but AddParticle had
                // failed, so it has no particle.
                if (m_particles.TryGetValue(cell, out FireParticleSystem system))
                {
                    m_particles.Remove(cell);
                    Stop(system);
                }
                break;
            case FurnaceFlameAction.Rejected:
                LogProblem("客户端熔炉火焰数达到上限 " + 512 + "（capHits=" + m_state.CapHits + "）→ 本格不建粒子");
                break;
        }
        return action;
    }

    /// <summary>检查火焰位置能否建粒子：跳过非法坐标、未加载区块和非燃烧熔炉格。</summary>
    private bool CanCreateFlame(Point3 cell, out string reason)
    {
        reason = null;
        // Heights outside 0–255 are refused before any terrain lookup.
        if (cell.Y < 0 || cell.Y > 255)
        {
            m_invalidCell++;
            reason = "cell-y:" + cell.Y;
            LogProblem("熔炉火焰格坐标非法（" + cell.X + "," + cell.Y + "," + cell.Z + "）→ 不建粒子（累计 " + m_invalidCell + "）");
            return false;
        }
        SubsystemTerrain terrain = EnsureTerrain();
        if (terrain?.Terrain == null)
        {
            m_missingTerrain++;
            reason = "no-terrain";
            LogProblemOnce(ref m_missingTerrainLogged,
                "熔炉火焰表现：当前没有 SubsystemTerrain → 本帧不建粒子（累计 " + m_missingTerrain + "；等世界加载后由格子 / 炉况重试）");
            return false;
        }
        TerrainChunk chunk = terrain.Terrain.GetChunkAtCell(cell.X, cell.Z);
        // A chunk that exists but whose stage is not content-valid is treated the same as one that
        // is absent.
        if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
        {
            m_skippedChunk++;
            reason = "chunk-not-loaded";
            LogProblem("熔炉火焰跳过未加载区块（" + cell.X + "," + cell.Y + "," + cell.Z + "）→ 不建粒子（furnaceFlameSkippedChunk=" + m_skippedChunk + "；区块加载后由格子 / 炉况重试）");
            return false;
        }
        // Reads the live cell rather than trusting the message, so a flame is built only where the
        // loaded terrain already shows a lit furnace.
        int value = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValueFast(cell.X, cell.Y, cell.Z));
        if (value != LitFurnaceBlock.Index)
        {
            m_cellMismatch++;
            reason = "cell-not-lit:" + value;
            LogProblem("熔炉火焰的目标格此刻不是燃烧熔炉（" + cell.X + "," + cell.Y + "," + cell.Z + " contents=" + value + "，期望 65）→ 不建粒子（cellMismatch=" + m_cellMismatch + "）");
            return false;
        }
        return true;
    }

    private void AddParticle(Point3 cell)
    {
        // A missing subsystem is looked up again on every call, because EnsureParticlesSubsystem
        // does not cache null.
        SubsystemParticles particles = EnsureParticlesSubsystem();
        if (particles == null)
        {
            m_missingParticles++;
            LogProblemOnce(ref m_missingParticlesLogged,
                "熔炉火焰表现：找不到 SubsystemParticles → 客户端火焰不可用（主机格子仍同步；累计 " + m_missingParticles + "）");
            m_state.Untrack(cell); // 没有粒子却记着它在火焰集合里 = 集合自欺
            return;
        }
        try
        {
            FireParticleSystem system = new FireParticleSystem(
                new Vector3(cell.X, cell.Y, cell.Z) + FurnaceFlamePolicy.ParticleOffset,
                0.15f, 16f);
            particles.AddParticleSystem(system);
            // Stored only after AddParticleSystem succeeds; if either step throws, the catch
            // untracks the cell so the tracked set and m_particles stay matched.
            m_particles[cell] = system;
        }
        catch (Exception e)
        {
            m_state.Untrack(cell);
            m_particleFaults++;
            LogProblem("熔炉火焰粒子创建失败（" + cell.X + "," + cell.Y + "," + cell.Z + "）："
                + e.GetType().Name + " " + e.Message + "（累计 " + m_particleFaults + " 次）");
        }
    }

    /// <summary>
    /// Marks the system stopped and leaves it to SubsystemParticles; it is not removed from that
    /// subsystem here.
    /// </summary>
    private static void Stop(FireParticleSystem system)
    {
        if (system == null)
        {
            return;
        }
        system.IsStopped = true;
    }

    // ----- 环境 -----

    private bool IsClientReplica()
    {
        Project project = GameManager.Project;
        if (project == null)
        {
            return false;
        }
        // True only when the project's terrain subsystem is a SuSubsystemTerrain with
        // ClientReplica set; no project, or any other terrain type, counts as not a client.
        return project.FindSubsystem<SubsystemTerrain>(throwOnError: false) is SuSubsystemTerrain terrain
            && terrain.ClientReplica;
    }

    /// <summary>
    /// Compares object identity, so loading a new Project resets everything even when it describes
    /// the same world.
    /// </summary>
    private void EnsureWorld()
    {
        Project project = GameManager.Project;
        if (ReferenceEquals(project, m_project))
        {
            return;
        }
        StopAllParticles();
        m_project = project;
        m_particlesSubsystem = null;
        m_terrain = null;
        m_state.ClearTracked();
        m_missingTerrainLogged = false;
        m_missingParticlesLogged = false;
        m_forget.Clear();
        m_stale.Clear();
        m_nextSweepTime = 0d;
        // The log baselines are moved to the current totals, so the next summary reports only what
        // happened after the switch.
        m_lastLoggedAdded = m_state.Added;
        m_lastLoggedRemoved = m_state.Removed;
        m_lastLoggedStale = m_state.StaleSwept;
        m_lastLoggedSkippedChunk = m_skippedChunk;
        m_resets++;
    }

    private SubsystemParticles EnsureParticlesSubsystem()
    {
        if (m_particlesSubsystem != null)
        {
            return m_particlesSubsystem;
        }
        // Caches the result only when one is found; a null result leads to another lookup on the
        // next call.
        m_particlesSubsystem = m_project?.FindSubsystem<SubsystemParticles>(throwOnError: false);
        return m_particlesSubsystem;
    }

    private SubsystemTerrain EnsureTerrain()
    {
        if (m_terrain != null)
        {
            return m_terrain;
        }
        m_terrain = m_project?.FindSubsystem<SubsystemTerrain>(throwOnError: false);
        return m_terrain;
    }

    /// <summary>扫除用的读地形：坐标非法、没有地形或区块不存在时返回 -1。</summary>
    private int ReadCellValue(int x, int y, int z)
    {
        if (y < 0 || y > 255)
        {
            return -1;
        }
        SubsystemTerrain terrain = EnsureTerrain();
        if (terrain?.Terrain == null)
        {
            return -1;
        }
        TerrainChunk chunk = terrain.Terrain.GetChunkAtCell(x, z);
        if (chunk == null)
        {
            return -1;
        }
        return terrain.Terrain.GetCellValueFast(x, y, z);
    }

    private void StopAllParticles()
    {
        m_forget.Clear();
        // Copies the keys before stopping them; m_particles is then cleared in one step, after all
        // systems have been stopped.
        foreach (Point3 cell in m_particles.Keys)
        {
            m_forget.Add(cell);
        }
        for (int i = 0; i < m_forget.Count; i++)
        {
            if (m_particles.TryGetValue(m_forget[i], out FireParticleSystem system))
            {
                Stop(system);
            }
        }
        m_forget.Clear();
        m_particles.Clear();
    }

    // ----- 日志 -----

    public void MaybeLog(double now)
    {
        if (now < m_nextLogTime)
        {
            return;
        }
        bool changed = m_state.Added != m_lastLoggedAdded
            || m_state.Removed != m_lastLoggedRemoved
            || m_state.StaleSwept != m_lastLoggedStale
            || m_skippedChunk != m_lastLoggedSkippedChunk;
        if (!changed)
        {
            return;
        }
        m_nextLogTime = now + SummaryLogSeconds;
        m_lastLoggedAdded = m_state.Added;
        m_lastLoggedRemoved = m_state.Removed;
        m_lastLoggedStale = m_state.StaleSwept;
        m_lastLoggedSkippedChunk = m_skippedChunk;
        ModLog.Info("[ZalneRex] " + Describe());
    }

    /// <summary>
    /// Warns once per flag; EnsureWorld and Reset clear the flags, so each world can warn again.
    /// </summary>
    private void LogProblemOnce(ref bool logged, string message)
    {
        if (logged)
        {
            return;
        }
        logged = true;
        ModLog.Warn("[ZalneRex] " + message);
    }

    /// <summary>
    /// One 10000 ms window is shared by all problem messages, and messages inside it are dropped,
    /// not queued. Example: a log at 3000 ms blocks every other problem log until 13000 ms. Zero
    /// means nothing has been logged yet.
    /// </summary>
    private void LogProblem(string message)
    {
        long nowMs = (long)(Time.RealTime * 1000.0);
        if (m_lastProblemLogMs != 0 && nowMs - m_lastProblemLogMs < ProblemLogMs)
        {
            return;
        }
        m_lastProblemLogMs = nowMs;
        ModLog.Warn("[ZalneRex] " + message);
    }

    // ----- 诊断 -----

    public string Describe()
    {
        return "furnacePresentation " + m_state.Describe()
            + " active=" + m_particles.Count
            + " furnaceFlameSkippedChunk=" + m_skippedChunk
            + " furnaceFlameDeniedWrites=" + m_deniedWrites
            + " cellMismatch=" + m_cellMismatch
            + " invalidCell=" + m_invalidCell
            + " rejectedStates=" + m_rejectedStates
            + " chunkForgets=" + m_chunkForgets
            + " missingParticles=" + m_missingParticles
            + " missingTerrain=" + m_missingTerrain
            + " particleFaults=" + m_particleFaults
            + " resets=" + m_resets;
    }

    /// <summary>断线 / 项目切换：停掉全部粒子，清空的只是表现缓存（主机权威的格子不受影响）。</summary>
    public void Reset()
    {
        // Setting m_project to null means the next call under a loaded project goes through
        // EnsureWorld's switch path again, which counts one more reset.
        StopAllParticles();
        m_state.ClearTracked();
        m_project = null;
        m_particlesSubsystem = null;
        m_terrain = null;
        m_missingTerrainLogged = false;
        m_missingParticlesLogged = false;
        m_nextSweepTime = 0d;
        m_nextLogTime = 0d;
        m_lastLoggedAdded = m_state.Added;
        m_lastLoggedRemoved = m_state.Removed;
        m_lastLoggedStale = m_state.StaleSwept;
        m_lastLoggedSkippedChunk = m_skippedChunk;
        m_resets++;
    }
}
