/*
 * Turns campfire cell values into fire particles on a client replica and, on the host, turns
 * campfires that go out during the engine's update into queued events. On the client,
 * Present(value, x, y, z) hands each cell value to the tracking state and starts, replaces or
 * stops one particle per cell; Tick sweeps tracked cells at most once a second, and
 * Forget/ForgetChunk drop cells that leave view. On the host, BeginHostUpdate must run before the
 * engine's campfire update and EndHostUpdate after it, and Pump later raises the queued events
 * outside that update. Most entry points call EnsureWorld first, so a world switch discards all
 * per-world state before anything else runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Terrain;

namespace LanriZo.Engine;

/// <summary>
/// 篝火的两端表现桥（ICampfireEffectPort）。
///
/// 客户端：把主机权威格子里燃烧的篝火转成火焰粒子（按格去重，CampfireReplicaState），
/// 每秒有界扫除陈旧粒子；收到主机的熄灭事件时在该格播放 Audio/Sizzles。
/// 主机：包住引擎的篝火更新（Begin/EndHostUpdate），识别本次更新里熄灭的篝火，
/// 在 Pump 时发出 HostCampfireExtinguished。不写地形、不改引擎的篝火状态。
/// </summary>
public sealed class CampfireReplicaPresentation : ICampfireEffectPort
{
    /// <summary>
    /// Real-time seconds between stale sweeps in Tick.
    /// </summary>
    private const double SweepIntervalSeconds = 1.0;
    /// <summary>
    /// MaybeLog writes a summary at most once per this many seconds, and only when a counter
    /// changed.
    /// </summary>
    private const double SummaryLogSeconds = 10.0;
    /// <summary>
    /// LogProblem drops warnings that come within this many milliseconds of the last one written.
    /// </summary>
    private const long ProblemLogMs = 10000;

    private readonly CampfireReplicaState m_state = new CampfireReplicaState();
    private readonly CampfireExtinguishDetector m_detector = new CampfireExtinguishDetector();
    /// <summary>
    /// Live particle per tracked cell; the particle count is this map's size, and StopParticle is
    /// the only place a single entry is removed.
    /// </summary>
    private readonly Dictionary<Point3, FireParticleSystem> m_particles = new Dictionary<Point3, FireParticleSystem>();
    /// <summary>
    /// Reusable buffers, so that ForgetChunk, Tick and BeginHostUpdate do not allocate a list on
    /// each call.
    /// </summary>
    private readonly List<Point3> m_forget = new List<Point3>(8);
    private readonly List<Point3> m_stale = new List<Point3>(16);
    private readonly List<Point3> m_hostCandidates = new List<Point3>(16);
    /// <summary>
    /// Filled by EndHostUpdate and drained by Pump, so handlers never run inside the engine's
    /// campfire update.
    /// </summary>
    private readonly Queue<CampfireExtinguishData> m_pendingEvents = new Queue<CampfireExtinguishData>();
    private readonly global::Engine.Random m_random = new global::Engine.Random();

    private Project m_project;
    private SubsystemParticles m_particlesSubsystem;
    private SubsystemTerrain m_terrain;
    private double m_nextSweepTime;
    private double m_nextLogTime;
    private long m_lastLoggedAdded;
    private long m_lastLoggedRemoved;
    private long m_lastLoggedStale;
    private long m_lastLoggedExtinguished;
    private long m_lastProblemLogMs;
    /// <summary>
    /// True only between a BeginHostUpdate that got past its checks and the matching EndHostUpdate.
    /// </summary>
    private bool m_hostUpdateOpen;
    /// <summary>
    /// Starts at 1 and skips 0 when it wraps, so no event is ever given id 0.
    /// </summary>
    private uint m_nextEventId = 1;

    /// <summary>
    /// Diagnostic counters; they only grow and are printed by Describe.
    /// </summary>
    private long m_deniedWrites;
    private long m_skippedChunk;
    private long m_particleFaults;
    private long m_missingParticles;
    private long m_chunkForgets;
    private long m_hostExtinguished;
    private long m_hostEventsRaised;
    private long m_hostEventFaults;
    private long m_sizzlesPlayed;
    private long m_presentFailures;
    private long m_resets;

    public event Action<CampfireExtinguishData>? HostCampfireExtinguished;

    public bool IsClientReplica
    {
        get
        {
            // True only when the loaded project's terrain subsystem is the SuSubsystemTerrain
            // shell with ClientReplica set; with no project or the engine's own terrain this is
            // the host or single-player side.
            Project project = GameManager.Project;
            return project != null
                && project.FindSubsystem<SubsystemTerrain>(throwOnError: false) is SuSubsystemTerrain terrain
                && terrain.ClientReplica;
        }
    }

    public int ActiveCount => m_particles.Count;

    // ----- 客户端：火焰粒子 -----

    /// <summary>按格子当前值显示/更新/撤销该格的篝火火焰（只在客户端副本上）。</summary>
    public void Present(int value, int x, int y, int z)
    {
        // EnsureWorld runs before any lookup so a world switch clears the old world's particles
        // first.
        EnsureWorld();
        // A call on the host is counted as a denied write and changes nothing.
        if (!IsClientReplica)
        {
            m_deniedWrites++;
            return;
        }
        Point3 cell = new Point3(x, y, z);
        // A new flame is only created for a loaded chunk; the cell is retried by a later update.
        if (CampfirePresentationPolicy.IsBurningValue(value) && !m_state.IsTracked(cell) && !IsChunkLoaded(cell))
        {
            m_skippedChunk++;
            return;
        }
        // Each action returned by the state keeps the particle map in step with it; Replace stops
        // the old particle before adding one sized for the new data.
        switch (m_state.Apply(value, x, y, z))
        {
            case CampfirePresentationAction.Add:
                AddParticle(cell, CampfirePresentationPolicy.DataOf(value));
                break;
            case CampfirePresentationAction.Replace:
                StopParticle(cell);
                AddParticle(cell, CampfirePresentationPolicy.DataOf(value));
                break;
            case CampfirePresentationAction.Remove:
                StopParticle(cell);
                break;
            case CampfirePresentationAction.Rejected:
                // LogProblem throttles this, so a full cap logs about once per 10 s rather than on
                // every call.
                LogProblem("客户端篝火火焰数达到上限 " + CampfirePresentationPolicy.MaxTrackedParticles
                    + "（capHits=" + m_state.CapHits + "）→ 本格不建粒子");
                break;
        }
    }

    public void Forget(int x, int y, int z)
    {
        EnsureWorld();
        Point3 cell = new Point3(x, y, z);
        // Untracking before stopping means a later sweep or update never sees this cell as
        // tracked.
        m_state.Forget(cell);
        StopParticle(cell);
    }

    public void ForgetChunk(TerrainChunk chunk)
    {
        // Nothing to do with no particles; this returns before EnsureWorld, so an empty map skips
        // the world check.
        if (chunk == null || m_particles.Count == 0)
        {
            return;
        }
        EnsureWorld();
        int originX = chunk.Origin.X;
        // The chunk origin is two-dimensional; its Y holds the world Z coordinate.
        int originZ = chunk.Origin.Y;
        // Cells are gathered first because StopParticle removes map entries, and removing from a
        // Dictionary while enumerating its keys throws.
        m_forget.Clear();
        foreach (Point3 cell in m_particles.Keys)
        {
            // Covers a 16 by 16 column of any height; with origin (32, 48) that is X 32..47 and Z
            // 48..63.
            if (cell.X >= originX && cell.X < originX + 16 && cell.Z >= originZ && cell.Z < originZ + 16)
            {
                m_forget.Add(cell);
            }
        }
        for (int i = 0; i < m_forget.Count; i++)
        {
            m_state.Untrack(m_forget[i]);
            StopParticle(m_forget[i]);
        }
        m_chunkForgets += m_forget.Count;
        m_forget.Clear();
    }

    /// <summary>每秒最多一次的有界扫除：跟踪的格子不再是燃烧篝火时收掉粒子。</summary>
    public void Tick(float dt)
    {
        EnsureWorld();
        if (!IsClientReplica || m_particles.Count == 0)
        {
            return;
        }
        double now = Time.RealTime;
        // Example: a sweep at real time 10.3 sets the next one at 11.3, so calls at 10.9 return
        // here.
        if (now < m_nextSweepTime)
        {
            return;
        }
        m_nextSweepTime = now + SweepIntervalSeconds;
        m_stale.Clear();
        // The state reads each tracked cell through ReadCellValue and lists those whose particle
        // must go; the stale list is cleared before and after so leftovers never carry over.
        m_state.Sweep(ReadCellValue, m_stale);
        for (int i = 0; i < m_stale.Count; i++)
        {
            StopParticle(m_stale[i]);
        }
        m_stale.Clear();
    }

    private void AddParticle(Point3 cell, int data)
    {
        // The subsystem is looked up once per world and cached; a failed lookup is retried on the
        // next add.
        SubsystemParticles particles = EnsureParticlesSubsystem();
        if (particles == null)
        {
            m_missingParticles++;
            // A tracked cell always has a particle, so a cell that cannot get one is untracked.
            m_state.Untrack(cell);
            LogProblem("篝火火焰表现：找不到 SubsystemParticles → 本格不建粒子（累计 " + m_missingParticles + "）");
            return;
        }
        try
        {
            FireParticleSystem system = new FireParticleSystem(
                new Vector3(cell.X, cell.Y, cell.Z) + CampfirePresentationPolicy.ParticleOffset,
                CampfirePresentationPolicy.ParticleSize(data), CampfirePresentationPolicy.MaxVisibilityDistance);
            particles.AddParticleSystem(system);
            // The map entry is written only after the subsystem accepted the system, so a throw
            // leaves no entry.
            m_particles[cell] = system;
        }
        catch (Exception e)
        {
            // Untracked on failure for the same reason as a missing subsystem: the cell is tried
            // again by a later update.
            m_state.Untrack(cell);
            m_particleFaults++;
            LogProblem("篝火火焰粒子创建失败（" + cell.X + "," + cell.Y + "," + cell.Z + "）："
                + e.GetType().Name + " " + e.Message + "（累计 " + m_particleFaults + " 次）");
        }
    }

    private void StopParticle(Point3 cell)
    {
        // Unknown cells are ignored, so calling this for an untracked cell or twice in a row is
        // harmless.
        if (m_particles.TryGetValue(cell, out FireParticleSystem system))
        {
            m_particles.Remove(cell);
            if (system != null)
            {
                // The system is marked stopped rather than removed from the particle subsystem
                // here.
                system.IsStopped = true;
            }
        }
    }

    // ----- 主机：熄灭识别 -----

    /// <summary>引擎篝火更新前：登记本次可能熄灭的篝火格（引擎待减燃料表里的格子）。</summary>
    public void BeginHostUpdate(SubsystemCampfireBlockBehavior behavior)
    {
        // Cleared first so that an early return below also makes the matching EndHostUpdate a
        // no-op.
        m_hostUpdateOpen = false;
        // Runs only on the host; a client replica never detects extinguishing.
        if (behavior == null || IsClientReplica)
        {
            return;
        }
        EnsureWorld();
        m_hostCandidates.Clear();
        // The candidates are read from the behavior's private m_toReduce field; a dictionary
        // yields its keys, any other enumerable its items, and anything that is not a Point3 is
        // skipped.
        object table = ReplicaGates.GetField(behavior, "m_toReduce", typeof(SubsystemCampfireBlockBehavior));
        IEnumerable cells = table is IDictionary dictionary ? dictionary.Keys : table as IEnumerable;
        if (cells != null)
        {
            foreach (object item in cells)
            {
                if (item is Point3 point)
                {
                    m_hostCandidates.Add(point);
                }
            }
        }
        // The detector is handed the candidate cells before the engine update runs; the buffer is
        // then cleared for the next call.
        m_detector.Begin(m_hostCandidates);
        m_hostCandidates.Clear();
        m_hostUpdateOpen = true;
    }

    /// <summary>引擎篝火更新后：重读登记的格子，新熄灭的排队，等 Pump 时发出事件。</summary>
    public void EndHostUpdate()
    {
        if (!m_hostUpdateOpen)
        {
            return;
        }
        m_hostUpdateOpen = false;
        // The detector rereads the registered cells through ReadCellValue after the engine has run
        // and returns the ones now out.
        Point3[] extinguished = m_detector.End(ReadCellValue);
        for (int i = 0; i < extinguished.Length; i++)
        {
            Point3 cell = extinguished[i];
            m_hostExtinguished++;
            m_pendingEvents.Enqueue(new CampfireExtinguishData(0, Time.FrameIndex, m_nextEventId++, cell.X, cell.Y, cell.Z));
            // Example: the id handed out is 4294967295, the increment wraps to 0, and this resets
            // it to 1.
            if (m_nextEventId == 0u)
            {
                m_nextEventId = 1u;
            }
        }
    }

    public void Pump()
    {
        while (m_pendingEvents.Count > 0)
        {
            // Dequeued before invoking, so a throwing handler loses only its own event and the
            // loop goes on with the rest.
            CampfireExtinguishData data = m_pendingEvents.Dequeue();
            try
            {
                // With no subscriber the event is still dequeued and counted as raised.
                HostCampfireExtinguished?.Invoke(data);
                m_hostEventsRaised++;
            }
            catch (Exception e)
            {
                m_hostEventFaults++;
                LogProblem("篝火熄灭事件处理异常（" + data.Describe() + "）：" + e.GetType().Name + " " + e.Message);
            }
        }
    }

    // ----- 客户端：熄灭火声 -----

    public bool Present(in CampfireExtinguishData data, out string reason)
    {
        reason = null;
        EnsureWorld();
        // Only a client replica plays the sound; on the host the reason is "not-client".
        if (!IsClientReplica)
        {
            m_deniedWrites++;
            reason = "not-client";
            return false;
        }
        SubsystemAudio audio = m_project?.FindSubsystem<SubsystemAudio>(throwOnError: false);
        if (audio == null)
        {
            m_presentFailures++;
            reason = "no-audio";
            return false;
        }
        try
        {
            // Played at the cell's centre (+0.5 on each axis) with a random offset between -0.25
            // and 0.25 as the third argument, so repeated sizzles do not sound identical.
            audio.PlayRandomSound("Audio/Sizzles", 1f, m_random.Float(-0.25f, 0.25f),
                new Vector3(data.X + 0.5f, data.Y + 0.5f, data.Z + 0.5f), 3f, true);
        }
        catch (Exception e)
        {
            m_presentFailures++;
            reason = "audio-fault:" + e.GetType().Name;
            return false;
        }
        m_sizzlesPlayed++;
        return true;
    }

    // ----- 环境 -----

    private void EnsureWorld()
    {
        Project project = GameManager.Project;
        // Reference comparison: the same project object means the same world and keeps all state.
        if (ReferenceEquals(project, m_project))
        {
            return;
        }
        // A new world drops the old world's particles, tracked cells and undelivered host events.
        foreach (FireParticleSystem system in m_particles.Values)
        {
            if (system != null)
            {
                system.IsStopped = true;
            }
        }
        m_particles.Clear();
        m_state.ClearTracked();
        // Detector state and queued events belong to the old world too; an open host update is
        // closed below.
        m_detector.Reset();
        m_pendingEvents.Clear();
        m_project = project;
        // Cached subsystems are cleared so they are looked up again in the new project on first
        // use.
        m_particlesSubsystem = null;
        m_terrain = null;
        // Zero lets the first Tick in the new world sweep immediately.
        m_nextSweepTime = 0d;
        m_hostUpdateOpen = false;
        m_resets++;
    }

    private SubsystemParticles EnsureParticlesSubsystem()
    {
        if (m_particlesSubsystem == null)
        {
            m_particlesSubsystem = m_project?.FindSubsystem<SubsystemParticles>(throwOnError: false);
        }
        return m_particlesSubsystem;
    }

    private SubsystemTerrain EnsureTerrain()
    {
        if (m_terrain == null)
        {
            m_terrain = m_project?.FindSubsystem<SubsystemTerrain>(throwOnError: false);
        }
        return m_terrain;
    }

    private bool IsChunkLoaded(Point3 cell)
    {
        // Cells outside heights 0..255 never count as loaded, so no flame is created there.
        if (cell.Y < 0 || cell.Y > 255)
        {
            return false;
        }
        TerrainChunk chunk = EnsureTerrain()?.Terrain?.GetChunkAtCell(cell.X, cell.Z);
        // A chunk only counts once its content stage is valid, not merely when it exists.
        return chunk != null && ChunkContentStages.IsContentValid((int)chunk.State);
    }

    /// <summary>读地形：坐标非法、没有地形或区块不存在时返回 -1（调用方把它当作读不到）。</summary>
    private int ReadCellValue(int x, int y, int z)
    {
        // Out-of-range heights, no terrain or an absent chunk all give -1, which the state and
        // detector treat as unreadable.
        if (y < 0 || y > 255)
        {
            return -1;
        }
        SubsystemTerrain terrain = EnsureTerrain();
        if (terrain?.Terrain == null || terrain.Terrain.GetChunkAtCell(x, z) == null)
        {
            return -1;
        }
        return terrain.Terrain.GetCellValueFast(x, y, z);
    }

    // ----- 日志 -----

    public void MaybeLog(double realTime)
    {
        if (realTime < m_nextLogTime)
        {
            return;
        }
        // Unchanged counters skip the summary without moving the next log time, so after a quiet
        // spell the first change logs at once.
        if (m_state.Added == m_lastLoggedAdded && m_state.Removed == m_lastLoggedRemoved
            && m_state.StaleSwept == m_lastLoggedStale && m_hostExtinguished == m_lastLoggedExtinguished)
        {
            return;
        }
        // Example: a summary at 100 s blocks further summaries until 110 s.
        m_nextLogTime = realTime + SummaryLogSeconds;
        m_lastLoggedAdded = m_state.Added;
        m_lastLoggedRemoved = m_state.Removed;
        m_lastLoggedStale = m_state.StaleSwept;
        m_lastLoggedExtinguished = m_hostExtinguished;
        ModLog.Info("[ZalneRex] " + Describe());
    }

    private void LogProblem(string message)
    {
        long nowMs = (long)(Time.RealTime * 1000.0);
        // Zero means nothing has been logged yet, so the first warning always gets through.
        if (m_lastProblemLogMs != 0 && nowMs - m_lastProblemLogMs < ProblemLogMs)
        {
            return;
        }
        m_lastProblemLogMs = nowMs;
        ModLog.Warn("[ZalneRex] " + message);
    }

    public string Describe()
    {
        return "campfirePresentation " + m_state.Describe()
            + " particles=" + m_particles.Count
            + " skippedChunk=" + m_skippedChunk
            + " deniedWrites=" + m_deniedWrites
            + " chunkForgets=" + m_chunkForgets
            + " missingParticles=" + m_missingParticles
            + " particleFaults=" + m_particleFaults
            + " hostExtinguished=" + m_hostExtinguished
            + " hostEvents=" + m_hostEventsRaised
            + " hostEventFaults=" + m_hostEventFaults
            + " sizzles=" + m_sizzlesPlayed
            + " presentFailures=" + m_presentFailures
            + " detector(" + m_detector.Describe() + ")"
            + " resets=" + m_resets;
    }
}
