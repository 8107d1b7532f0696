/*
 * Relays fire burn-away effects between an injected fire subsystem and the network. Pump must run
 * every frame: it treats a changed project as a new session, derives host or client-replica mode
 * from the terrain subsystem, and installs itself as the fire subsystem's BurnAwayReplica. On the
 * host, OnHostBurnAwayBatch counts each batch, hands locally heard sizzles to SoundCover, numbers
 * the batch and raises HostBurnAwayBatch. On a client replica, Present asks
 * BurnAwayPresentationPolicy which cells to show near the local player, then spawns debris
 * particles and sizzle sounds. Counters appear in Describe, and warnings are limited by LogOnce
 * and LogProblem.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine;

/// <summary>
/// 烧尽碎屑与 Sizzle 声的同步。
///
/// 主机侧：注入后的火子系统（<see cref="SuSubsystemFireBlockBehavior"/>）把烧尽批次
/// 上报到这里，这里编号后交给监听者广播。
/// 客户端副本侧：收到的批次在本地播碎屑和嘶嘶声。
///
/// 每帧确认上报点仍挂在火子系统上；项目指针变化视为换局，重新挂接。
/// </summary>
public sealed class BurnAwayEffectReplicaEngine : IBurnAwayEffectPort, IBurnAwayEffectSink
{
    /// <summary>
    /// Minimum real-time gap, in milliseconds, between two warnings with the same problem key.
    /// </summary>
    private const int ProblemLogMs = 5000;

    private readonly NetworkAvatarSpawner m_spawner;
    private readonly IModuleDiagnostics? m_diagnostics;
    private readonly string m_ownerId;

    /// <summary>
    /// Compared by reference with GameManager.Project on every Pump to detect a new session.
    /// </summary>
    private GameEntitySystem.Project? m_project;
    private SuSubsystemFireBlockBehavior? m_fire;

    /// <summary>
    /// Refreshed on every Pump and false until a Pump sees a project; Present refuses to run while
    /// it is false.
    /// </summary>
    private bool m_clientReplica;

    /// <summary>
    /// 64-bit counter whose low 32 bits become the event id; an id of 0 is skipped.
    /// </summary>
    private long m_nextEventId;
    /// <summary>
    /// Last tick handed out, which keeps emitted ticks from going backwards.
    /// </summary>
    private long m_lastEmittedTick;

    private long m_hostBatches;
    private long m_hostCells;
    private long m_hostDropped;
    private long m_hostEmitted;
    private long m_emitWithoutListener;
    private long m_emitFailures;
    private long m_hostRejected;

    private long m_presentBatches;
    private long m_presentCells;
    private long m_debris;
    private long m_sounds;
    private long m_skippedDistance;
    private long m_skippedCap;
    private long m_missingAudio;
    private long m_particleFaults;
    private long m_audioFaults;
    private long m_resets;

    private readonly global::Engine.Random m_random = new();
    private readonly HashSet<string> m_loggedOnce = new(StringComparer.Ordinal);
    /// <summary>
    /// Last real time, in milliseconds, at which each problem key was logged.
    /// </summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);

    public BurnAwayEffectReplicaEngine(
        NetworkAvatarSpawner spawner,
        IModuleDiagnostics? diagnostics,
        string ownerId)
    {
        // The spawner is not null-checked here; Present checks it before use.
        m_spawner = spawner;
        m_diagnostics = diagnostics;
        m_ownerId = string.IsNullOrEmpty(ownerId) ? "effects-sync" : ownerId;
    }

    public event Action<BurnAwayEffectData>? HostBurnAwayBatch;

    public IHostSoundCoverPort? SoundCover { get; set; }

    /// <summary>当前是否按客户端副本工作。</summary>
    public bool IsClientReplica => m_clientReplica;

    // ---- 挂接 ----------------------------------------

    /// <summary>每帧确认注入火子系统仍挂着上报点（换局或被清空时重新挂接）。</summary>
    public void Pump()
    {
        GameEntitySystem.Project? project = GameManager.Project;
        // A changed project detaches the old fire subsystem and counts a reset. Starting with no
        // project and still having none does not count.
        if (!ReferenceEquals(project, m_project))
        {
            DetachFire();
            m_project = project;
            m_resets++;
        }

        if (project == null)
        {
            return;
        }

        // Client-replica mode requires the terrain to be a SuSubsystemTerrain with ClientReplica
        // set; any other terrain means host mode.
        m_clientReplica = project.FindSubsystem<SubsystemTerrain>(throwOnError: false)
            is SuSubsystemTerrain terrain && terrain.ClientReplica;

        SuSubsystemFireBlockBehavior? fire =
            project.FindSubsystem<SuSubsystemFireBlockBehavior>(throwOnError: false);
        if (fire == null)
        {
            // Logged once per instance, even though every Pump reaches this point while the
            // subsystem is missing.
            LogOnce("fire-subsystem-missing", "没有找到注入后的 SuSubsystemFireBlockBehavior"
                + "（引擎注入可能未生效）→ 烧尽表现同步无法挂接"
                + "（主机照常本地烧尽，客户端不会有碎屑/声音）");
            return;
        }

        // A new fire instance is detached from the old one first, so only the current subsystem
        // reports here.
        if (!ReferenceEquals(fire, m_fire))
        {
            DetachFire();
            m_fire = fire;
            m_fire.BurnAwayReplica = this;
            Log("已挂接注入后的火子系统（"
                + (m_clientReplica ? "客户端=表现" : "主机=权威") + "）："
                + fire.GetType().Name);
            return;
        }

        // Reattaches if the hook was cleared while the same instance stayed in place.
        if (m_fire.BurnAwayReplica == null)
        {
            m_fire.BurnAwayReplica = this;
            Log("火子系统的烧尽上报点被清空 → 已重新挂接：" + m_fire.GetType().Name);
        }
    }

    public void Shutdown()
    {
        DetachFire();
        m_project = null;
        m_clientReplica = false;
    }

    private void DetachFire()
    {
        if (m_fire == null)
        {
            return;
        }

        try
        {
            m_fire.BurnAwayReplica = null;
        }
        catch (Exception)
        {
            // 子系统可能已被换局释放；忽略即可。
        }

        // Cleared even when the setter above threw, so a later Pump can attach again.
        m_fire = null;
    }

    // ---- 主机侧：注入变体的上报点 ----------------------------------------

    /// <summary>注入后的火子系统每次烧尽批次调用。</summary>
    public void OnHostBurnAwayBatch(BurnAwayCellData[] cells, int droppedCells)
    {
        // Empty or null batches are ignored and not counted.
        if (cells == null || cells.Length == 0)
        {
            return;
        }

        m_hostBatches++;
        m_hostCells += cells.Length;
        // Dropped cells are only counted and warned about, at most once per 5 seconds.
        if (droppedCells > 0)
        {
            m_hostDropped += droppedCells;
            LogProblem("host-dropped", "烧尽批次超过单条消息上限："
                + cells.Length + " 格已上报，" + droppedCells
                + " 格本批未带上（累计丢弃 " + m_hostDropped
                + "；引擎本端每批也只表现 15 碎屑 / 4 声音，计数 burnEffectHostDropped）");
        }

        // Counts above include batches rejected here, so hostBatches and hostCells also cover
        // client-side reports.
        if (m_clientReplica)
        {
            m_hostRejected++;
            LogProblem("host-batch-on-client", "客户端副本上的火外壳上报了烧尽批次（"
                + cells.Length + " 格）→ 丢弃（客户端绝不广播）");
            return;
        }

        // Sizzles are handed to the cover port before the batch is numbered and before anyone is
        // notified.
        CoverPlayedSizzles(cells);

        long nextId = m_nextEventId + 1;
        m_nextEventId = nextId;
        uint eventId = (uint)nextId;
        // Skips id 0 on 32-bit wraparound; for example, 4294967295 becomes 4294967296, which casts
        // to 0, so the counter moves to 4294967297 and the id is 1.
        if (eventId == 0)
        {
            nextId = m_nextEventId + 1;
            m_nextEventId = nextId;
            eventId = (uint)nextId;
        }

        long tick = CurrentTick();
        BurnAwayEffectData effect = new(0, tick, eventId, cells);

        // Copied to a local so the null check and the call use the same subscriber list.
        Action<BurnAwayEffectData>? subscribers = HostBurnAwayBatch;
        if (subscribers == null)
        {
            m_emitWithoutListener++;
            LogOnce("no-listener", "火外壳上报了烧尽批次，但还没有监听者"
                + "（模块未装配）→ 本批只计数，不广播（累计 " + m_emitWithoutListener + " 批）");
            return;
        }

        // If a subscriber throws, the multicast call stops there, later subscribers do not run for
        // this batch, and one failure is counted.
        try
        {
            subscribers(effect);
            m_hostEmitted++;
        }
        catch (Exception ex)
        {
            m_emitFailures++;
            LogProblem("emit:" + ex.GetType().Name,
                "烧尽批次广播处理器异常（" + effect.Describe() + "）："
                + ex.GetType().Name + " " + ex.Message + " → 本帧其余批次与本地"
                + "引擎表现不受影响");
        }
    }

    /// <summary>
    /// 把本端听得到（16 m 内或没有音频子系统）的嘶嘶声格交给声音端口盖掉，
    /// 每批最多 4 声。
    /// </summary>
    private void CoverPlayedSizzles(BurnAwayCellData[] cells)
    {
        IHostSoundCoverPort? cover = SoundCover;
        if (cover == null)
        {
            return;
        }

        // With no audio subsystem, outOfHearing stays false, so every sizzle cell qualifies until
        // the budget runs out.
        SubsystemAudio? audio = m_project?.FindSubsystem<SubsystemAudio>(throwOnError: false);
        int budget = BurnAwayEffectPolicy.MaxSoundsPerBatch;
        for (int i = 0; i < cells.Length && budget > 0; i++)
        {
            BurnAwayCellData cell = cells[i];
            if (!cell.Sizzle)
            {
                continue;
            }

            Vector3 position = new(cell.X, cell.Y, cell.Z);
            bool outOfHearing = audio != null
                && audio.CalculateListenerDistance(position) >= BurnAwayEffectPolicy.SoundDistance;
            if (outOfHearing)
            {
                continue;
            }

            cover.CoverPlayedSoundDirectory(
                "Audio/Sizzles",
                position,
                1f,
                3f,
                1,
                "burn-away");
            budget--;
        }
    }

    // ---- 客户端副本侧：IBurnAwayEffectPort ------------------------------

    /// <inheritdoc/>
    public bool Present(in BurnAwayEffectData effect, out BurnAwayPresentationResult result, out string? reason)
    {
        result = default;
        if (!m_clientReplica)
        {
            reason = "not-client-replica";
            return false;
        }

        GameEntitySystem.Project? project = GameManager.Project;
        if (project == null)
        {
            reason = "no-project";
            return false;
        }

        SubsystemParticles? particles = project.FindSubsystem<SubsystemParticles>(throwOnError: false);
        if (particles == null)
        {
            reason = "no-particles";
            return false;
        }

        SubsystemTerrain? terrain = project.FindSubsystem<SubsystemTerrain>(throwOnError: false);
        if (terrain == null)
        {
            reason = "no-terrain";
            return false;
        }

        if (m_spawner == null)
        {
            reason = "no-spawner";
            return false;
        }

        // TryGetLocalPlayer fills reason when it fails.
        if (!m_spawner.TryGetLocalPlayer(project, out PlayerData localData, out reason))
        {
            return false;
        }

        ComponentCreature? creature = localData.ComponentPlayer;
        ComponentBody? localBody = creature?.ComponentBody;
        if (localBody == null)
        {
            reason = "no-local-body";
            return false;
        }

        Vector3 listener = localBody.Position;
        // The policy decides which cells get debris or sound and how many were skipped for
        // distance or cap, measured from the local player's body.
        BurnAwayPresentationPlan plan = BurnAwayPresentationPolicy.Plan(effect.Cells, listener);

        // Distinct cells that got debris or sound; a cell with both counts once. For example,
        // debris on A and B plus sound on A gives 2.
        HashSet<Point3> covered = new();
        int debrisCreated = 0;
        foreach (BurnAwayCellData cell in plan.DebrisCells)
        {
            try
            {
                particles.AddParticleSystem(
                    new BurntDebrisParticleSystem(terrain, cell.X, cell.Y, cell.Z));
                debrisCreated++;
                covered.Add(new Point3(cell.X, cell.Y, cell.Z));
            }
            catch (Exception ex)
            {
                m_particleFaults++;
                LogProblem("particle-fault:" + ex.GetType().Name,
                    "烧尽碎屑粒子创建失败（" + cell.Describe() + "）："
                    + ex.GetType().Name + " " + ex.Message + " → 本格没有碎屑（明确计数）");
            }
        }

        int soundsPlayed = 0;
        int missingAudio = 0;
        SubsystemAudio? audio = project.FindSubsystem<SubsystemAudio>(throwOnError: false);
        foreach (BurnAwayCellData cell in plan.SoundCells)
        {
            if (audio == null)
            {
                // Each planned sound cell is counted as missing when there is no audio subsystem.
                missingAudio++;
                continue;
            }

            try
            {
                // Pitch varies randomly by up to 0.25 either way for each cell.
                audio.PlayRandomSound(
                    "Audio/Sizzles",
                    1f,
                    m_random.Float(-0.25f, 0.25f),
                    new Vector3(cell.X, cell.Y, cell.Z),
                    3f,
                    true);
                soundsPlayed++;
                covered.Add(new Point3(cell.X, cell.Y, cell.Z));
            }
            catch (Exception ex)
            {
                m_audioFaults++;
                LogProblem("audio-fault:" + ex.GetType().Name,
                    "烧尽嘶嘶声播放失败（" + cell.Describe() + "）："
                    + ex.GetType().Name + " " + ex.Message + " → 本格没有声音（明确计数）");
            }
        }

        result = new BurnAwayPresentationResult(
            covered.Count,
            debrisCreated,
            soundsPlayed,
            plan.SkippedDistance,
            plan.SkippedCap,
            missingAudio);

        // Totals accumulate only when presentation reaches this point; the early returns above
        // leave them unchanged.
        m_presentBatches++;
        m_presentCells += effect.Cells.Length;
        m_debris += debrisCreated;
        m_sounds += soundsPlayed;
        m_skippedDistance += plan.SkippedDistance;
        m_skippedCap += plan.SkippedCap;
        m_missingAudio += missingAudio;
        reason = null;
        return true;
    }

    public string Describe()
    {
        return "burnAwayEffect host batches=" + m_hostBatches
            + " cells=" + m_hostCells
            + " emitted=" + m_hostEmitted
            + " dropped=" + m_hostDropped
            + " emitFailed=" + m_emitFailures
            + " noListener=" + m_emitWithoutListener
            + " rejected=" + m_hostRejected
            + " · client batches=" + m_presentBatches
            + " cells=" + m_presentCells
            + " debris=" + m_debris
            + " sounds=" + m_sounds
            + " skippedDistance=" + m_skippedDistance
            + " skippedCap=" + m_skippedCap
            + " missingAudio=" + m_missingAudio
            + " particleFaults=" + m_particleFaults
            + " audioFaults=" + m_audioFaults
            + " resets=" + m_resets;
    }

    // ---- 小工具 ----

    private long CurrentTick()
    {
        // Game time in milliseconds, or 0 with no game info, clamped so it never drops below the
        // last value; for example, a last tick of 5000 and a current 4800 yield 5000.
        SubsystemGameInfo? gameInfo = m_project?.FindSubsystem<SubsystemGameInfo>(throwOnError: false);
        long fromTime = gameInfo == null ? 0L : (long)(gameInfo.TotalElapsedGameTime * 1000);
        if (fromTime < m_lastEmittedTick)
        {
            fromTime = m_lastEmittedTick;
        }

        m_lastEmittedTick = fromTime;
        return fromTime;
    }

    private void Log(string message)
    {
        m_diagnostics?.Info(m_ownerId, message);
    }

    private void LogOnce(string key, string message)
    {
        // Warns only the first time a key is seen; Log above writes at info level with no limit.
        if (!m_loggedOnce.Add(key))
        {
            return;
        }

        m_diagnostics?.Warn(m_ownerId, message);
    }

    /// <summary>
    /// Keys include the exception type name in callers, so different exception types are limited
    /// separately.
    /// </summary>
    private void LogProblem(string key, string message)
    {
        long now = (long)(Time.RealTime * 1000);
        if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
        {
            return;
        }

        m_lastProblemMs[key] = now;
        m_diagnostics?.Warn(m_ownerId, message);
    }
}
