/*
 * Producer shells bracket their own Update with BeginSplashCapture and EndSplashCapture, and the
 * engine compares the particle table's keys before and after to find splashes that appeared in
 * between. The splashes it finds go out through HostSplash on the host, and Present rebuilds
 * incoming ones on a client replica. Pump owns the shared state: it records the current Project
 * and role, caches subsystems and binds the shells. BeginSplashCapture refuses until Pump has seen
 * the current Project and SetHostCaptureEnabled has succeeded, and every reset disables capture
 * again. Counters from both sides accumulate for Describe, and warnings go through a once-only set
 * or a per-key cooldown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine;

/// <summary>
/// 水花表现引擎。
///
/// <para>主机侧：拾取物 / 投射物外壳在各自 Update 前后调用 <see cref="BeginSplashCapture"/> / <see cref="EndSplashCapture"/>，
/// 引擎用反射读取 <c>SubsystemParticles.m_particleSystems</c>（非泛型 IDictionary），窗口前后两次枚举并按引用相等找出新增的粒子；
/// 其中的 WaterSplashParticleSystem 读取构造位置 <c>m_position</c>，经 <see cref="HostSplash"/> 广播 (Position, Large=false, Sound)。</para>
///
/// <para>客户端侧：<see cref="Present"/> 用听者位置与 48u 截断距离经 <see cref="WaterSplashPresentationPolicy"/> 筛选后，
/// 用本端 terrain 重建 <see cref="WaterSplashParticleSystem"/>，并在 sound=true 时播放 <c>Audio/Splashes</c>。
/// 任何异常都被捕获、计数，并按 key 冷却记入诊断。</para>
///
/// <para><see cref="Pump"/> 在 Project 或角色变化时清空全部状态（解绑外壳、关闭捕获、清子系统缓存）；
/// <see cref="SetHostCaptureEnabled"/> 只在非客户端副本、能找到 SubsystemParticles 且反射成功时启用捕获。</para>
/// </summary>
public sealed class WaterSplashReplicaEngine : IWaterSplashPort, IWaterSplashHostSink
{
    /// <summary>
    /// Cooldown used by LogProblem. Example: a key logged at 5000 ms is suppressed at 14000 ms
    /// (9000 &lt; 10000) and logged again at 15000 ms.
    /// </summary>
    private const int ProblemLogMs = 10000;

    private readonly NetworkAvatarSpawner m_spawner;
    private readonly IModuleDiagnostics m_diagnostics;
    /// <summary>
    /// Source id passed to every Warn call; the constructor falls back to "water-splash" when it
    /// gets null or an empty string.
    /// </summary>
    private readonly string m_ownerId;

    /// <summary>每 Project 缓存的子系统引用（客户端 / 主机通用）。</summary>
    private Project m_project;

    /// <summary>
    /// Set by Pump and also by a successful SetHostCaptureEnabled; BeginSplashCapture reads only
    /// this cache and does not look the subsystem up again.
    /// </summary>
    private SubsystemParticles m_particles;
    /// <summary>
    /// At EndSplashCapture, whether this cache is non-null decides the sound flag for every splash
    /// captured in that window.
    /// </summary>
    private SubsystemAudio m_audio;

    /// <summary>主机侧拾取物 / 投射物外壳：绑定时把 <c>SplashSink</c> 指向本实例，解绑时清掉。</summary>
    private SuSubsystemPickables m_pickables;
    /// <summary>
    /// Bound and released exactly like m_pickables, through the same SplashSink pattern.
    /// </summary>
    private SuSubsystemProjectiles m_projectiles;

    /// <summary>本次生命周期是否处于客户端副本角色（见 Pump）。</summary>
    private bool m_clientReplica;

    /// <summary>主机侧捕获是否已启用（见 SetHostCaptureEnabled）。</summary>
    private bool m_hostCaptureEnabled;

    /// <summary>反射缓存：<c>SubsystemParticles.m_particleSystems</c> 字段（非泛型 IDictionary）与
    /// <c>WaterSplashParticleSystem.m_position</c> 字段（构造位置）。</summary>
    private FieldInfo m_particleTableField;
    private FieldInfo m_splashPositionField;
    /// <summary>
    /// Becomes true only after both fields are found; from then on ResolveReflection returns at
    /// once and these FieldInfo objects are reused for every later Project.
    /// </summary>
    private bool m_reflectionResolved;
    private string m_reflectionProblem;

    /// <summary>主机捕获窗口打开时读到的粒子表；EndSplashCapture 再枚举一遍，对比引用相等，找出窗口内新登记的粒子。
    /// null 表示窗口未打开。</summary>
    private IDictionary m_captureTable;

    /// <summary>
    /// True only between a successful BeginSplashCapture and its EndSplashCapture; it blocks nested
    /// windows, and ResetEngineState clears it and counts the abandoned window.
    /// </summary>
    private bool m_captureActive;

    /// <summary>窗口打开时的粒子引用快照与窗口内新增的粒子引用。</summary>
    private readonly HashSet<ParticleSystemBase> m_beforeParticles = new();
    /// <summary>
    /// Reused buffer so no list is allocated per window; it is cleared before and after use.
    /// </summary>
    private readonly List<ParticleSystemBase> m_newParticles = new();

    /// <summary>主机侧标量计数。</summary>
    private long m_captureWindows;
    private long m_captureSplashes;
    /// <summary>
    /// Counts windows that added no particles at all; a window whose new particles are all
    /// non-splash adds to neither this counter nor m_captureSplashes.
    /// </summary>
    private long m_captureEmpty;
    private long m_captureTableFailures;
    private long m_captureOverlap;
    private long m_captureProjectChanged;
    private long m_capturePositionFailures;
    private long m_emitFailures;
    private long m_emitWithoutListener;

    /// <summary>客户端侧标量计数。</summary>
    private long m_presentCalls;
    private long m_presentEvents;
    private long m_particlesCreated;
    private long m_soundsPlayed;
    /// <summary>
    /// Sum of plan.SkippedDistance across all Present calls, so one call can add several.
    /// </summary>
    private long m_skippedDistance;
    private long m_missingAudio;
    private long m_particleFaults;
    private long m_audioFaults;
    private long m_noListener;
    private long m_resets;

    /// <summary>客户端播放水花音的随机数源（音高在 -0.2 ~ 0.2 之间）。</summary>
    private readonly global::Engine.Random m_random = new();

    /// <summary>每 key 问题冷却窗口（ms）：一个持续性问题只 Warn 一次，避免刷屏。</summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);

    /// <summary>已记录过的一次性诊断 key。</summary>
    private readonly HashSet<string> m_loggedOnce = new(StringComparer.Ordinal);

    private readonly List<Vector3> m_listeners = new(4);

    /// <summary>主机侧：每捕获到一个水花就触发一次。</summary>
    public event Action<WaterSplashData> HostSplash;

    /// <summary>主机侧声音覆盖端口：捕获到带声音的水花时登记 <c>Audio/Splashes</c>。</summary>
    public IHostSoundCoverPort SoundCover { get; set; }

    /// <summary>当前引擎实例是否处于客户端副本角色。</summary>
    public bool IsClientReplica => m_clientReplica;

    /// <summary>
    /// spawner and diagnostics may be null: the peer and listener lookups check m_spawner, and both
    /// log helpers use ?. on m_diagnostics.
    /// </summary>
    public WaterSplashReplicaEngine(NetworkAvatarSpawner spawner, IModuleDiagnostics diagnostics, string ownerId)
    {
        m_spawner = spawner;
        m_diagnostics = diagnostics;
        m_ownerId = string.IsNullOrEmpty(ownerId) ? "water-splash" : ownerId;
    }

    // ============================== 生命周期 ==============================

    public void Pump()
    {
        // The global Project is read on every call; BeginSplashCapture rejects windows until this
        // method has recorded the current Project.
        Project project = GameManager.Project;

        // 只按 Project 对象身份切换。
        if (project != m_project)
        {
            // Also runs when the Project becomes null, so shells are detached and capture is
            // disabled before the early return below.
            ResetEngineState("project-change");
            m_project = project;
        }

        if (project == null)
        {
            return;
        }

        bool replica;
        {
            // The role comes from the terrain shell's ClientReplica flag; a missing terrain or a
            // plain SubsystemTerrain counts as host.
            SuSubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false) as SuSubsystemTerrain;
            replica = terrain != null && terrain.ClientReplica;
            if (replica != m_clientReplica)
            {
                // A role change disables host capture and detaches both shells; the code further
                // down rebinds the shells in this same call, but capture stays off until
                // SetHostCaptureEnabled is called again.
                ResetEngineState("role-change");
                // ResetEngineState 清掉了 m_project 之外的子系统缓存，这里重新记下 Project 与角色。
                m_project = project;
                // Assigned after the reset because ResetEngineState forces m_clientReplica to
                // false.
                m_clientReplica = replica;
            }
        }

        // The cache is compared with a fresh lookup on every call, so a replaced subsystem is
        // picked up; the missing warning appears once per engine instance because m_loggedOnce is
        // never cleared.
        if (!ReferenceEquals(m_particles, project.FindSubsystem<SubsystemParticles>(false)))
        {
            m_particles = project.FindSubsystem<SubsystemParticles>(false);
            if (m_particles == null)
            {
                LogOnce("particles-missing", "没有找到 SubsystemParticles（引擎注入可能未生效）→ 水花表现同步不可用（主机无法捕获，客户端无法重建）");
            }
        }

        if (!ReferenceEquals(m_audio, project.FindSubsystem<SubsystemAudio>(false)))
        {
            m_audio = project.FindSubsystem<SubsystemAudio>(false);
        }

        // 绑定产生者外壳：外壳的 SplashSink 指向本实例后，其 Update 会被捕获窗口包住。
        SubsystemPickables pickables = project.FindSubsystem<SubsystemPickables>(false);
        // The cast gives null when the Project holds the plain base type; the reference then
        // differs from any bound shell, and the old shell is released.
        SuSubsystemPickables suPickables = pickables as SuSubsystemPickables;
        if (!ReferenceEquals(suPickables, m_pickables))
        {
            DetachPickables();
            m_pickables = suPickables;
            if (m_pickables != null)
            {
                m_pickables.SplashSink = this;
            }
        }
        else if (m_pickables != null && m_pickables.SplashSink == null)
        {
            // Restores the sink if something cleared SplashSink while the same shell is still
            // bound.
            m_pickables.SplashSink = this;
        }

        // Warns only when a pickables subsystem exists but is not the shell type; a Project with
        // no pickables at all stays silent.
        if (pickables != null && suPickables == null)
        {
            LogOnce("pickable-shell-missing", "没有注入 SuSubsystemPickables（当前：" + pickables.GetType().Name + "）→ 拾取物落水的水花无法被主机捕获（请检查 Game.SubsystemPickables 注入）");
        }

        SubsystemProjectiles projectiles = project.FindSubsystem<SubsystemProjectiles>(false);
        SuSubsystemProjectiles suProjectiles = projectiles as SuSubsystemProjectiles;
        if (!ReferenceEquals(suProjectiles, m_projectiles))
        {
            DetachProjectiles();
            m_projectiles = suProjectiles;
            if (m_projectiles != null)
            {
                m_projectiles.SplashSink = this;
            }
        }
        else if (m_projectiles != null && m_projectiles.SplashSink == null)
        {
            m_projectiles.SplashSink = this;
        }

        if (projectiles != null && suProjectiles == null)
        {
            LogOnce("projectile-shell-missing", "没有注入 SuSubsystemProjectiles（当前：" + projectiles.GetType().Name + "）→ 投射物入水的水花无法被主机捕获（请检查 Game.SubsystemProjectiles 注入）");
        }
    }

    public void Shutdown()
    {
        // The reset closes any open window and detaches the shells; clearing m_project afterwards
        // makes the next Pump see a change and run a second reset.
        ResetEngineState("shutdown");
        // Project 引用在下一次 Pump 时重找。
        m_project = null;
    }

    /// <summary>
    /// Clears everything tied to the current world except m_project; counters, the reflection cache
    /// and the diagnostic cooldowns survive.
    /// </summary>
    private void ResetEngineState(string reason)
    {
        // An open window here means EndSplashCapture was never reached, so the splashes of that
        // window are dropped and counted.
        if (m_captureActive)
        {
            // 窗口未正常关闭：记入诊断但不发送，丢弃本次水花。
            m_captureActive = false;
            m_captureProjectChanged++;
            LogProblem("capture-reset:" + reason, "捕获窗口在 " + reason + " 时仍未关闭 → 丢弃本次水花（不会跨 Project 复用）");
        }

        m_captureTable = null;
        m_beforeParticles.Clear();
        m_newParticles.Clear();
        // After any reset, host capture stays off until SetHostCaptureEnabled(true) is called
        // again.
        m_hostCaptureEnabled = false;

        DetachPickables();
        DetachProjectiles();

        m_particles = null;
        m_audio = null;
        m_clientReplica = false;
        m_resets++;
    }

    /// <summary>
    /// The setter's exceptions are swallowed so that the reference is dropped in every case and a
    /// later rebind starts clean.
    /// </summary>
    private void DetachPickables()
    {
        if (m_pickables == null)
        {
            return;
        }

        try
        {
            m_pickables.SplashSink = null;
        }
        catch (Exception) { }
        m_pickables = null;
    }

    /// <summary>
    /// Same release pattern as DetachPickables, for the projectile shell.
    /// </summary>
    private void DetachProjectiles()
    {
        if (m_projectiles == null)
        {
            return;
        }

        try
        {
            m_projectiles.SplashSink = null;
        }
        catch (Exception) { }
        m_projectiles = null;
    }

    // ============================== 端口 IWaterSplashPort ==============================

    /// <summary>启用 / 关闭主机水花捕获。关闭总是成功；启用只在非客户端副本、当前有 Project、
    /// 能找到 SubsystemParticles 且反射成功时生效，否则返回 false 并在 <paramref name="reason"/> 给出原因。</summary>
    public bool SetHostCaptureEnabled(bool enabled, out string reason)
    {
        reason = null;
        // Disabling does not close a window that is already open; EndSplashCapture does not check
        // m_hostCaptureEnabled, so that window still completes.
        if (!enabled)
        {
            m_hostCaptureEnabled = false;
            return true;
        }

        // Reflects the role from the last Pump; before the first Pump it is false, so enabling can
        // succeed, but BeginSplashCapture still waits for Pump to record the Project.
        if (m_clientReplica)
        {
            reason = "client-replica";
            return false;
        }

        Project project = GameManager.Project;
        if (project == null)
        {
            reason = "no-project";
            return false;
        }

        SubsystemParticles particles = project.FindSubsystem<SubsystemParticles>(false);
        if (particles == null)
        {
            reason = "no-particles-subsystem";
            return false;
        }

        if (!ResolveReflection(particles, out reason))
        {
            return false;
        }

        // Caches the subsystem looked up here; a later Pump replaces it if the Project then holds
        // a different one.
        m_particles = particles;
        m_hostCaptureEnabled = true;
        return true;
    }

    /// <summary>主机侧外壳在自己 Update 前调用：快照当前粒子引用并打开窗口。
    /// 窗口已打开时重入返回 false（并计数 / 记诊断），不覆盖窗口状态。</summary>
    public bool BeginSplashCapture(out string reason)
    {
        reason = null;
        if (!m_hostCaptureEnabled)
        {
            reason = "capture-disabled";
            return false;
        }

        if (m_captureActive)
        {
            m_captureOverlap++;
            reason = "capture-overlap";
            LogProblem("capture-overlap", "水花捕获窗口重入（拾取物 / 投射物外壳不应嵌套）→ 本帧内层不捕获（累计 splashCaptureOverlap=" + m_captureOverlap.ToString() + "）");
            return false;
        }

        Project project = GameManager.Project;
        if (project == null)
        {
            reason = "no-project";
            return false;
        }

        // 当前 Project 必须已经被 Pump 过一次。
        if (!ReferenceEquals(project, m_project))
        {
            reason = "project-not-pumped";
            return false;
        }

        SubsystemParticles particles = m_particles;
        if (particles == null)
        {
            reason = "no-particles-subsystem";
            return false;
        }

        if (!ResolveReflection(particles, out reason))
        {
            return false;
        }

        object table;
        IDictionary captureTable;
        try
        {
            // The dictionary object itself is captured, and EndSplashCapture enumerates that same
            // object again; the particle systems are its keys.
            table = m_particleTableField.GetValue(particles);
        }
        catch (Exception ex)
        {
            reason = "particle-table-read-" + ex.GetType().Name;
            m_captureTableFailures++;
            return false;
        }
        captureTable = table as IDictionary;
        if (captureTable == null)
        {
            reason = "particle-table-not-dictionary";
            m_captureTableFailures++;
            return false;
        }

        // The snapshot must be taken before the shell's Update adds particles. Example: keys {A,
        // B} now, then C (a splash) and D are added during Update; End collects C and D and
        // broadcasts only C.
        m_beforeParticles.Clear();
        try
        {
            foreach (object key in captureTable.Keys)
            {
                if (key is ParticleSystemBase particle)
                {
                    m_beforeParticles.Add(particle);
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the window stays closed; any partial snapshot is cleared by the next
            // BeginSplashCapture.
            reason = "particle-table-enumerate-" + ex.GetType().Name;
            m_captureTableFailures++;
            return false;
        }

        m_captureTable = captureTable;
        m_captureActive = true;
        m_captureWindows++;
        return true;
    }
    /// <summary>主机侧外壳在自己 Update 后调。关闭捕获窗口、找出新增粒子、广播落到 WaterSplashParticleSystem 上的那些。
    /// 窗口未打开时直接返回。</summary>
    public void EndSplashCapture()
    {
        if (!m_captureActive)
        {
            return;
        }

        // The flag is cleared first, so every early return below leaves the window closed.
        m_captureActive = false;
        IDictionary beforeTable = m_captureTable;
        m_captureTable = null;

        Project project = GameManager.Project;
        if (beforeTable == null)
        {
            m_captureTableFailures++;
            return;
        }

        // This is a switch that Pump has not handled yet; a Pump would already have closed the
        // window through ResetEngineState.
        if (!ReferenceEquals(project, m_project))
        {
            // Project 已经换了：丢弃，不发到不相关的世界里。
            m_captureProjectChanged++;
            m_beforeParticles.Clear();
            LogProblem("capture-project-changed", "结束水花捕获时 Project 已变化 → 丢弃本窗口（不会把旧世界的水花发给新世界）");
            return;
        }

        m_newParticles.Clear();
        try
        {
            // Only membership after the window is checked, so particles removed during the window
            // are ignored; anything added is new if its reference was not in the snapshot.
            foreach (object key in beforeTable.Keys)
            {
                if (key is ParticleSystemBase particle && !m_beforeParticles.Contains(particle))
                {
                    m_newParticles.Add(particle);
                }
            }
        }
        catch (Exception ex)
        {
            m_captureTableFailures++;
            LogProblem("capture-enumerate:" + ex.GetType().Name, "结束水花捕获时无法枚举粒子表（" + ex.GetType().Name + " " + ex.Message + "）→ 本窗口水花不下发（累计 splashCaptureTableFailures=" + m_captureTableFailures.ToString() + "）");
            m_beforeParticles.Clear();
            return;
        }
        m_beforeParticles.Clear();

        if (m_newParticles.Count == 0)
        {
            m_captureEmpty++;
            return;
        }

        // Decided once per window from the audio cache; it sets the flag carried by each splash
        // and controls the SoundCover registration.
        bool sound = m_audio != null;
        if (!sound)
        {
            m_missingAudio++;
            LogProblem("capture-no-audio", "捕获窗口内本端没有 SubsystemAudio → 水花只发粒子、sound=false（客户端听不到；累计 splashMissingAudio=" + m_missingAudio.ToString() + "）");
        }

        for (int i = 0; i < m_newParticles.Count; i++)
        {
            ParticleSystemBase particle = m_newParticles[i];
            // Only splash particle systems are broadcast; other particles added in the window are
            // skipped without being counted.
            if (particle is WaterSplashParticleSystem)
            {
                Vector3 position;
                try
                {
                    object value = m_splashPositionField.GetValue(particle);
                    if (value is Vector3 v)
                    {
                        position = v;
                    }
                    else
                    {
                        m_capturePositionFailures++;
                        LogProblem("capture-position-type", "WaterSplashParticleSystem.m_position 不是 Vector3 → 本个水花丢弃（累计 splashCapturePositionFailures=" + m_capturePositionFailures.ToString() + "）");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    m_capturePositionFailures++;
                    LogProblem("capture-position:" + ex.GetType().Name, "读不出 WaterSplashParticleSystem 的构造位置（" + ex.GetType().Name + " " + ex.Message + "）→ 本个水花丢弃（累计 " + m_capturePositionFailures.ToString() + "）");
                    continue;
                }

                // IsFinite rejects a NaN or infinite component, so such a splash is dropped before
                // it is counted or sent.
                if (!IsFinite(position))
                {
                    m_capturePositionFailures++;
                    LogProblem("capture-position-nonfinite", "WaterSplashParticleSystem 位置非有限 → 本个水花丢弃");
                    continue;
                }

                m_captureSplashes++;
                // Large is always false here because the captured particle's size is never read.
                WaterSplashData splash = new(position, false, sound);
                if (sound)
                {
                    // 把本端已播出的水花声登记到声音覆盖端口。
                    SoundCover?.CoverPlayedSoundDirectory("Audio/Splashes", position, WaterSplashPolicy.SplashSoundVolume, WaterSplashPolicy.SplashSoundMinDistance, 1, "water-splash");
                }
                // Copying the delegate to a local keeps the null check and the call on the same
                // snapshot of subscribers.
                Action<WaterSplashData> host = HostSplash;
                if (host == null)
                {
                    m_emitWithoutListener++;
                    LogProblem("capture-no-listener", "捕获到水花 " + splash.Describe() + "，但还没有监听者（模块未装配）→ 只计数不广播（累计 " + m_emitWithoutListener.ToString() + "）");
                    continue;
                }

                // A handler exception drops only this splash; the loop goes on with the remaining
                // new particles.
                try
                {
                    host(splash);
                }
                catch (Exception ex)
                {
                    m_emitFailures++;
                    LogProblem("emit:" + ex.GetType().Name, "水花广播处理器异常（" + splash.Describe() + "）：" + ex.GetType().Name + " " + ex.Message + " → 本个水花丢弃，本帧其余捕获不受影响（累计 " + m_emitFailures.ToString() + "）");
                }
            }
        }

        m_newParticles.Clear();
    }

    // ============================== 反射 ==============================

    private bool ResolveReflection(SubsystemParticles particles, out string reason)
    {
        // reason stays null on success; on failure it names which field lookup failed.
        reason = null;
        if (m_reflectionResolved)
        {
            return true;
        }

        // The fields are looked up on the static types, so the particles argument is only
        // null-checked afterwards. Any failure leaves m_reflectionResolved false, and every later
        // call retries.
        Type type = typeof(SubsystemParticles);
        m_particleTableField = type.GetField("m_particleSystems", BindingFlags.Instance | BindingFlags.NonPublic);
        // The field's type must be assignable to the non-generic IDictionary, because capture
        // enumerates its Keys through that interface.
        if (m_particleTableField == null || !typeof(IDictionary).IsAssignableFrom(m_particleTableField.FieldType))
        {
            m_reflectionProblem = "m_particleSystems-not-dictionary";
            reason = m_reflectionProblem;
            return false;
        }

        m_splashPositionField = typeof(WaterSplashParticleSystem).GetField("m_position", BindingFlags.Instance | BindingFlags.NonPublic);
        if (m_splashPositionField == null || m_splashPositionField.FieldType != typeof(Vector3))
        {
            m_reflectionProblem = "WaterSplashParticleSystem.m_position-not-vector3";
            reason = m_reflectionProblem;
            return false;
        }

        if (particles == null)
        {
            reason = "no-particles-subsystem";
            return false;
        }

        m_reflectionResolved = true;
        return true;
    }

    // ============================== 客户端 Present ==============================

    /// <summary>从 NetworkAvatarSpawner 收集所有客户端 id 及其化身位置（取不到位置时标记为无位置）。
    /// 没有任何客户端时返回 false。</summary>
    public bool TryCollectPeers(List<RemoteSoundPeer> target, out string reason)
    {
        reason = null;
        if (target == null)
        {
            reason = "target-null";
            return false;
        }
        target.Clear();
        if (m_spawner == null)
        {
            reason = "no-spawner";
            return false;
        }

        // Each client id yields one entry even when TryGetAvatarCell fails; that entry is marked
        // as having no position and keeps whatever position the call returned.
        int seen = 0;
        foreach (int id in m_spawner.ClientIds)
        {
            bool has = m_spawner.TryGetAvatarCell(id, out Vector3 position, out _);
            target.Add(new RemoteSoundPeer(id, has, position));
            seen++;
        }
        if (seen == 0)
        {
            reason = "no-avatars";
        }
        // An empty client list returns false with reason "no-avatars", while target is left
        // cleared.
        return seen > 0;
    }

    /// <summary>听者位置：SubsystemAudio.ListenerPositions 的第一个优先，退到本地玩家身体坐标。
    /// 两者都不可用 → false。</summary>
    public bool TryGetListenerPosition(out Vector3 position, out string reason)
    {
        position = Vector3.Zero;
        reason = null;
        Project project = GameManager.Project;
        if (project == null)
        {
            reason = "no-project";
            return false;
        }

        SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);
        if (audio != null)
        {
            // Only the first listener is used, even when the audio subsystem reports several.
            ReadOnlyList<Vector3> listeners = audio.ListenerPositions;
            if (listeners.Count > 0)
            {
                position = listeners[0];
                return true;
            }
        }

        // 没有听者时退到本地玩家身体坐标。
        if (m_spawner != null && m_spawner.TryGetLocalPlayer(project, out PlayerData data, out _))
        {
            // The local player is a fallback used when there is no audio subsystem or it has no
            // listener; a player without a body still ends in "no-listener".
            ComponentPlayer player = data?.ComponentPlayer;
            if (player?.ComponentBody != null)
            {
                position = player.ComponentBody.Position;
                return true;
            }
        }

        reason = "no-listener";
        return false;
    }

    /// <summary>
    /// Returns true whenever planning ran, even if nothing was created. Example: if every splash
    /// lies beyond 48 units, the result holds 0 created and true is returned.
    /// </summary>
    public bool Present(in WaterSplashEventData data, out WaterSplashPresentationResult result, out string reason)
    {
        result = default;
        reason = null;
        // Counts every call, including those that return early.
        m_presentCalls++;

        Project project = GameManager.Project;
        if (project == null)
        {
            reason = "no-project";
            return false;
        }

        // Pump runs first so that the role and subsystem caches match the current Project before
        // the role check below.
        if (!ReferenceEquals(project, m_project))
        {
            Pump();
        }

        if (!m_clientReplica)
        {
            // 主机 / offline 不把广播重建成表现（水花是主机本地已经播出去的东西）。
            reason = "not-client-replica";
            return false;
        }

        // Falls back to a fresh lookup when the cache is empty, for example when Pump found no
        // particles subsystem earlier.
        SubsystemParticles particles = m_particles ?? project.FindSubsystem<SubsystemParticles>(false);
        if (particles == null)
        {
            reason = "no-particles-subsystem";
            return false;
        }

        SubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false);
        if (terrain == null)
        {
            reason = "no-terrain-subsystem";
            return false;
        }

        SubsystemAudio audio = m_audio ?? project.FindSubsystem<SubsystemAudio>(false);

        // On failure the reason from TryGetListenerPosition is passed straight to the caller.
        if (!TryGetListenerPosition(out Vector3 listener, out reason))
        {
            m_noListener++;
            return false;
        }

        // The policy keeps only splashes within the 48-unit cutoff of the listener and reports how
        // many it dropped.
        WaterSplashPresentationPlan plan = WaterSplashPresentationPolicy.Plan(data.Splashes, listener, 48f);
        m_skippedDistance += plan.SkippedDistance;

        int created = 0;
        int sounds = 0;
        int missing = 0;
        for (int i = 0; i < plan.Splashes.Length; i++)
        {
            WaterSplashData splash = plan.Splashes[i];

            // A particle failure does not skip the sound step below for the same splash.
            try
            {
                particles.AddParticleSystem(new WaterSplashParticleSystem(terrain, splash.Position, splash.Large));
                created++;
                m_particlesCreated++;
            }
            catch (Exception ex)
            {
                m_particleFaults++;
                LogProblem("particle:" + ex.GetType().Name, "客户端创建 WaterSplashParticleSystem 失败（" + splash.Describe() + "）：" + ex.GetType().Name + " " + ex.Message + " → 本个水花没有粒子（累计 splashParticleFaults=" + m_particleFaults.ToString() + "）");
            }

            if (splash.Sound)
            {
                // Missing audio is counted per splash that wanted sound, and the loop then moves
                // to the next splash.
                if (audio == null)
                {
                    // sound=true 但本端没有 audio：只计数。
                    missing++;
                    m_missingAudio++;
                    continue;
                }
                try
                {
                    // Pitch is drawn at random between the policy's minimum and maximum for each
                    // splash.
                    audio.PlayRandomSound("Audio/Splashes", WaterSplashPolicy.SplashSoundVolume, m_random.Float(WaterSplashPolicy.SplashSoundPitchMin, WaterSplashPolicy.SplashSoundPitchMax), splash.Position, WaterSplashPolicy.SplashSoundMinDistance, true);
                    sounds++;
                    m_soundsPlayed++;
                }
                catch (Exception ex)
                {
                    m_audioFaults++;
                    LogProblem("audio:" + ex.GetType().Name, "客户端播放 Audio/Splashes 失败（" + splash.Describe() + "）：" + ex.GetType().Name + " " + ex.Message + " → 本个水花没有声音（累计 splashAudioFaults=" + m_audioFaults.ToString() + "）");
                }
            }
        }

        // m_presentEvents counts only calls that created at least one particle, while
        // m_presentCalls counts every call.
        if (created > 0)
        {
            m_presentEvents++;
        }
        // created fills both of the first two result fields; skipped counts come from the plan,
        // and missing counts sound requests that had no audio.
        result = new WaterSplashPresentationResult(created, created, sounds, plan.SkippedDistance, missing);
        return true;
    }

    public string Describe()
    {
        // One line holding all counters; the "·" separates host-side capture counters from
        // client-side presentation counters.
        return "splashCaptureWindows=" + m_captureWindows.ToString() +
               " splashCaptureSplashes=" + m_captureSplashes.ToString() +
               " splashCaptureEmpty=" + m_captureEmpty.ToString() +
               " splashCaptureTableFailures=" + m_captureTableFailures.ToString() +
               " splashCaptureOverlap=" + m_captureOverlap.ToString() +
               " splashCaptureProjectChanged=" + m_captureProjectChanged.ToString() +
               " splashCapturePositionFailures=" + m_capturePositionFailures.ToString() +
               " splashEmitFailures=" + m_emitFailures.ToString() +
               " splashEmitWithoutListener=" + m_emitWithoutListener.ToString() +
               " · splashPresentCalls=" + m_presentCalls.ToString() +
               " splashPresentEvents=" + m_presentEvents.ToString() +
               " splashParticlesCreated=" + m_particlesCreated.ToString() +
               " splashSoundsPlayed=" + m_soundsPlayed.ToString() +
               " splashSkippedDistance=" + m_skippedDistance.ToString() +
               " splashMissingAudio=" + m_missingAudio.ToString() +
               " splashParticleFaults=" + m_particleFaults.ToString() +
               " splashAudioFaults=" + m_audioFaults.ToString() +
               " splashNoListener=" + m_noListener.ToString() +
               " splashResets=" + m_resets.ToString();
    }

    /// <summary>
    /// Component-wise check; any NaN or positive or negative infinity makes the vector non-finite.
    /// </summary>
    private bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
               !float.IsNaN(value.Y) && !float.IsInfinity(value.Y) &&
               !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);
    }

    /// <summary>
    /// The key set is never cleared, so each key warns at most once for the engine's lifetime,
    /// across resets and Project changes.
    /// </summary>
    private void LogOnce(string key, string message)
    {
        if (!m_loggedOnce.Add(key))
        {
            return;
        }
        m_diagnostics?.Warn(m_ownerId, message);
    }

    private void LogProblem(string key, string message)
    {
        // RealTime in seconds is turned into milliseconds. The first occurrence of a key always
        // logs, and suppressed calls leave the timestamp unchanged, so a persistent problem warns
        // about once every 10 s.
        long now = (long)(global::Engine.Time.RealTime * 1000.0);
        if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
        {
            return;
        }
        m_lastProblemMs[key] = now;
        m_diagnostics?.Warn(m_ownerId, message);
    }

    #region 接口匹配（原始形状成员）

    /// <summary>
    /// Explicit interface member that only forwards to the public Present, so both call paths share
    /// the same counters and behaviour.
    /// </summary>
    bool IWaterSplashPort.Present(in WaterSplashEventData data, out WaterSplashPresentationResult result, out string reason)
    {
        return Present(in data, out result, out reason);
    }

    #endregion
}
