/*
 * Handles sleep, death and self-damage for player avatars, on both the authority side (host) and
 * the local side (this device). On the authority side, player keys resolve through
 * TryResolveAuthorityPlayer. Engine ComponentSleep and ComponentHealth are driven through their
 * public calls, and successful sleep or wake raises AuthoritySpawnPointChanged. On the local side,
 * snapshot frames, death, respawn and host-accepted self-damage results are written into engine
 * components, largely through private fields by name via m_parentField and WriteField. Self-damage
 * state is shared through m_localAuthorityHealth, keyed by local slot.
 * TryApplyLocalSelfDamageResult records values there, and GuardLocalSelfDamage reads them to roll
 * local health back. The guard is installed into SubsystemUpdate only once
 * TryPollLocalSelfDamageClick runs.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using TemplatesDatabase;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using EngineMathUtils = global::Engine.MathUtils;

namespace LanriZo.Engine;

public sealed partial class PlayerVitalsReplica : IPlayerVitalsPort, IPlayerSleepPort, IPlayerSelfDamagePort
{
    /// <summary>★ 客户端把主机的入睡被拒理由作为本地提示显示出来：调用本机玩家的
    /// <c>ComponentGui.DisplaySmallMessage</c>。这是本地 UI 输出，不改动任何权威状态。</summary>
    public bool TryShowLocalSleepRejected(PlayerKey key, string detail, out string reason)
    {
        reason = null;
        // An empty or null detail is refused before the player is resolved, so nothing is ever
        // displayed with blank text.
        if (string.IsNullOrEmpty(detail))
        {
            reason = "主机拒绝了入睡请求但没有给出可显示的细节（不编造一句）";
            return false;
        }
        // On failure the resolver's own reason passes straight out to the caller unchanged.
        if (!TryResolveLocal(key.Slot, out PlayerData _, out ComponentPlayer player, out reason))
        {
            return false;
        }
        ComponentGui gui = player.ComponentGui;
        if (gui == null)
        {
            reason = "本机槽位 " + key.Slot + " 没有 ComponentGui（无法显示入睡被拒原因）";
            return false;
        }
        try
        {
            gui.DisplaySmallMessage(detail, Color.White, false, false);
            // The counter only advances after DisplaySmallMessage returns normally.
            m_sleepRejectMessages++;
            return true;
        }
        catch (Exception ex)
        {
            // GUI exceptions become the returned reason only; unlike the authority paths below, no
            // Error log is written here.
            reason = "显示入睡被拒原因异常：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
    }

    /// <summary>★ 权威侧 - 读玩家键对应角色当前的睡眠权威：引擎 <c>ComponentSleep.IsSleeping</c> + 是否已死亡 +
    /// <c>m_allowManualWakeUp</c> + <c>sleep_start_time</c> + 已睡秒数（上限 24 小时）。<b>只读</b>。
    /// 玩家键解析见 <see cref="TryResolveAuthorityPlayer"/>；解析不出 → 记原因返回失败。</summary>
    public bool TryReadAuthoritySleep(PlayerKey key, out PlayerSleepAuthorityState state, out string reason)
    {
        state = default;
        reason = null;
        if (!TryResolveAuthorityPlayer(key, out PlayerData _, out ComponentPlayer player, out reason))
        {
            return false;
        }
        ComponentSleep sleep = player.ComponentSleep;
        if (sleep == null)
        {
            reason = "玩家键 " + key + " 没有 ComponentSleep（无法读取睡眠权威）";
            return false;
        }
        bool sleeping = sleep.IsSleeping;
        // Incapacitated means health at or below zero; a player with no ComponentHealth counts as
        // not incapacitated.
        bool incapacitated = player.ComponentHealth != null && player.ComponentHealth.Health <= 0f;
        // The private engine field is read by name, so this name must match ComponentSleep's field
        // exactly or the read cannot find it.
        bool allowManualWakeUp = m_parentField.GetParentField<bool>(sleep, "m_allowManualWakeUp", typeof(ComponentSleep));
        double startTime = ReadSleepStartTime(sleep);
        float elapsed = 0f;
        // Elapsed time is only computed while sleeping and with a positive start time; a start
        // time of zero or below leaves elapsed at 0.
        if (sleeping && startTime > 0.0)
        {
            double diff = CurrentGameTime(player) - startTime;
            // A NaN, infinite or non-positive difference (clock at or behind the start) keeps
            // elapsed at 0. Example: start 100.0 and now 130.5 give 30.5 s, and any larger gap is
            // capped at PlayerSleepLimits.MaxSleepElapsedSeconds.
            if (!double.IsNaN(diff) && !double.IsInfinity(diff) && diff > 0.0)
            {
                elapsed = (float)Math.Min(diff, PlayerSleepLimits.MaxSleepElapsedSeconds);
            }
        }
        // The state and the read counter are only produced once every read above has succeeded.
        state = new PlayerSleepAuthorityState(sleeping, incapacitated, allowManualWakeUp, startTime, elapsed);
        m_authoritySleepReads++;
        return true;
    }

    /// <summary>★ 权威侧醒来：调用引擎 <c>ComponentSleep.WakeUp()</c>，成功后用当前键触发
    /// <see cref="AuthoritySpawnPointChanged"/> 通知。返回 <c>false</c> 时给出原因；调用异常时另记日志。</summary>
    public bool TryWakeAuthorityPlayer(PlayerKey key, out string reason)
    {
        reason = null;
        if (!TryResolveAuthorityPlayer(key, out PlayerData _, out ComponentPlayer player, out reason))
        {
            return false;
        }
        ComponentSleep sleep = player.ComponentSleep;
        if (sleep == null)
        {
            reason = "玩家键 " + key + " 没有 ComponentSleep（无法调用引擎 WakeUp）";
            return false;
        }
        try
        {
            // There is no IsSleeping check before or after this call, so the counter and the
            // notification follow any WakeUp that returns without throwing.
            sleep.WakeUp();
            m_authorityWakes++;
            AuthoritySpawnPointChanged?.Invoke(key);
            return true;
        }
        catch (Exception ex)
        {
            // ★ 失败：日志 + 返回 false。
            reason = "对玩家键 " + key + " 调用 ComponentSleep.WakeUp() 抛异常：" + ex.GetType().Name + " " + ex.Message;
            // The log key includes the player key, so failures for different players are reported
            // separately.
            Error("authority-wake:" + key, reason, ex);
            return false;
        }
    }

    /// <summary>★ 权威侧入睡：调用引擎 <c>ComponentSleep.Sleep(allowManualWake)</c>。
    /// 死亡 / 已经在睡 / 引擎 <c>CanSleep</c> 不通过时不触发入睡，返回拒绝代码与明确消息；
    /// 成功后核对 <c>IsSleeping</c> 并触发 <see cref="AuthoritySpawnPointChanged"/> 通知。</summary>
    public bool TrySleepAuthorityPlayer(PlayerKey key, bool allowManualWake, out string reasonCode, out string detail, out string reason)
    {
        reasonCode = null;
        detail = null;
        reason = null;
        // Every failure sets a short reasonCode for the caller to branch on, while reason carries
        // the readable detail; a resolution failure maps to "unknown-player".
        if (!TryResolveAuthorityPlayer(key, out PlayerData _, out ComponentPlayer player, out reason))
        {
            reasonCode = "unknown-player";
            return false;
        }
        ComponentSleep sleep = player.ComponentSleep;
        if (sleep == null)
        {
            reasonCode = "sleep-failed";
            reason = "玩家键 " + key + " 没有 ComponentSleep（无法调用引擎 Sleep）";
            return false;
        }
        // The death check runs before the try block, so a dead player is refused without touching
        // the engine sleep calls.
        if (player.ComponentHealth != null && player.ComponentHealth.Health <= 0f)
        {
            reasonCode = "dead";
            reason = "玩家键 " + key + " 已经死亡（尸体不能入睡）";
            return false;
        }
        string engineMessage;
        try
        {
            // This check runs ahead of CanSleep so that a repeated request always gets the
            // specific "already-sleeping" code rather than whatever message CanSleep would
            // produce.
            if (sleep.IsSleeping)
            {
                // ★ 重复入睡保护：引擎明确提供的状态（IsSleeping）- 重复入睡直接拒绝，给具体消息。
                reasonCode = "already-sleeping";
                reason = "玩家键 " + key + " 已经在睡（sleep_start_time="
                    + ReadSleepStartTime(sleep).ToString("0.##") + "）→ 不重复 Sleep()";
                return false;
            }
            // ★ 用引擎提供的 CanSleep 规则再做一次判定：
            bool canSleep = sleep.CanSleep(out engineMessage);
            if (!canSleep)
            {
                // Only this rejection fills detail, with the plain engine text; for every other
                // code detail stays null, which TryShowLocalSleepRejected would refuse to display.
                reasonCode = "can-sleep:" + engineMessage;
                detail = engineMessage;
                reason = "玩家键 " + key + " 不满足引擎 CanSleep：" + engineMessage;
                return false;
            }
            // allowManualWake is forwarded unchanged to the engine.
            sleep.Sleep(allowManualWake);
            // ★ Sleep() 之后显式核对一次 IsSleeping，不靠假设。
            if (!sleep.IsSleeping)
            {
                reasonCode = "sleep-failed";
                reason = "对玩家键 " + key + " 调用 ComponentSleep.Sleep(" + allowManualWake
                    + ") 之后 IsSleeping 仍为 false";
                // This failure counter is shared by the post-Sleep check and the exception path
                // below.
                m_sleepAuthoritySleepFailures++;
                return false;
            }
            m_authoritySleeps++;
            AuthoritySpawnPointChanged?.Invoke(key);
            return true;
        }
        catch (Exception ex)
        {
            reasonCode = "sleep-failed";
            reason = "对玩家键 " + key + " 调用 ComponentSleep.Sleep() 抛异常：" + ex.GetType().Name + " " + ex.Message;
            m_sleepAuthoritySleepFailures++;
            Error("authority-sleep:" + key, reason, ex);
            return false;
        }
    }

    /// <summary>★ 解析权威侧业务用的玩家键对应角色。clientId 0（本机）走 <see cref="TryResolveLocal"/>；
    /// 其余走 <see cref="TryResolveAvatar"/>。</summary>
    private bool TryResolveAuthorityPlayer(PlayerKey key, out PlayerData playerData, out ComponentPlayer player, out string reason)
    {
        // ClientId 0 means a player on this device; every other client id resolves through the
        // remote avatar lookup.
        if (key.ClientId == 0)
        {
            return TryResolveLocal(key.Slot, out playerData, out player, out reason);
        }
        return TryResolveAvatar(key, out playerData, out player, out reason);
    }

    /// <summary>稳定的睡眠表现：把主机快照记录的睡眠帧（<c>m_sleepFactor</c> 入睡/起床过渡系数、
    /// <see cref="ComponentScreenOverlays"/> 上的黑屏 / Zzz / 提示进度、<see cref="ComponentGui"/> 上的控件隐藏位）
    /// 写到这台设备的角色上，实现远端玩家的黑屏和控件隐藏。写的是显示层；返回 <c>false</c> 时给出原因。</summary>
    private bool WriteSleepPresentation(ComponentPlayer player, in PlayerSleepFrame frame, out string reason)
    {
        reason = null;
        if (player == null)
        {
            reason = "角色为空";
            return false;
        }
        // All four components are checked before anything is written, so a frame is never
        // half-applied to a player missing one of them.
        ComponentSleep sleep = player.ComponentSleep;
        if (sleep == null)
        {
            reason = "角色没有 ComponentSleep";
            return false;
        }
        ComponentScreenOverlays overlays = player.ComponentScreenOverlays;
        if (overlays == null)
        {
            reason = "角色没有 ComponentScreenOverlays（黑屏 / 提示无法显示）";
            return false;
        }
        ComponentGui gui = player.ComponentGui;
        if (gui == null || gui.ControlsContainerWidget == null)
        {
            reason = "角色没有 ComponentGui.ControlsContainerWidget（控件无法隐藏）";
            return false;
        }

        // ★ 次层分步状态（主机快照记录的入睡/起床过渡系数）：
        m_parentField.ModifyParentField(sleep, "m_sleepFactor", frame.Factor, typeof(ComponentSleep));

        // ★ 黑屏取 max，只做保护，不降低引擎自己写的值；Zzz 与提示文字直接写显示字段。
        overlays.BlackoutFactor = EngineMathUtils.Max(overlays.BlackoutFactor, frame.BlackoutFactor);
        // The Zzz text is cleared by writing null whenever the frame says it is not visible; its
        // factor is written either way.
        overlays.FloatingMessage = frame.ZzzVisible ? "Zzz..." : null;
        overlays.FloatingMessageFactor = frame.ZzzFactor;
        // The message text and its factor are overwritten every frame with whatever the snapshot
        // holds.
        overlays.Message = frame.MessageText;
        overlays.MessageFactor = frame.MessageFactor;

        // ★ 控件隐藏：镜像 ComponentGui 的可见性条件（PlayerData.IsReadyForPlaying &&
        //   GameWidget.ActiveCamera.IsEntityControlEnabled）再 AND 上主机快照的隐藏位。
        GameWidget gameWidget = player.GameWidget;
        PlayerData data = player.PlayerData;
        // A null PlayerData, GameWidget or ActiveCamera counts as not ready or not enabled, which
        // hides the controls.
        bool readyForPlaying = data != null && data.IsReadyForPlaying;
        bool entityControlEnabled = gameWidget != null && gameWidget.ActiveCamera != null && gameWidget.ActiveCamera.IsEntityControlEnabled;
        // Controls are shown only when all three conditions hold. Example: ready and control
        // enabled, but the frame's ControlsHidden is true, leaves the container hidden.
        gui.ControlsContainerWidget.IsVisible = readyForPlaying
            && entityControlEnabled
            && !frame.ControlsHidden;
        return true;
    }

    /// <summary>
    /// Writes the dead state into a player's health: Health, last health and health change set to
    /// 0, plus the cause of death, death time and kill particles. Without ComponentHealth it does
    /// nothing at all, including no particles.
    /// </summary>
    private void ApplyDeath(ComponentPlayer player, string cause)
    {
        ComponentHealth health = player.ComponentHealth;
        ComponentBody body = player.ComponentBody;
        if (health == null)
        {
            return;
        }
        WriteField(health, "<Health>k__BackingField", 0f, typeof(ComponentHealth));
        m_parentField.ModifyParentField(health, "m_lastHealth", 0f, typeof(ComponentHealth));
        m_parentField.ModifyParentField(health, "<HealthChange>k__BackingField", 0f, typeof(ComponentHealth));
        // A null or empty cause is stored as "Unknown", so CauseOfDeath is never left blank on
        // death.
        string causeText = string.IsNullOrEmpty(cause) ? "Unknown" : cause;
        m_parentField.ModifyParentField(health, "<CauseOfDeath>k__BackingField", causeText, typeof(ComponentHealth));
        // Death time is set before particles, so a particle failure still leaves a complete death
        // record.
        SetDeathTime(player);
        SpawnDeathParticles(player, body);
        m_deathVisuals++;
    }

    /// <summary>
    /// Stamps the health component's DeathTime with the current game time from CurrentGameTime;
    /// without ComponentHealth it is a no-op.
    /// </summary>
    private void SetDeathTime(ComponentPlayer player)
    {
        ComponentHealth health = player.ComponentHealth;
        if (health == null)
        {
            return;
        }
        double time = CurrentGameTime(player);
        m_parentField.ModifyParentField(health, "<DeathTime>k__BackingField", time, typeof(ComponentHealth));
    }

    /// <summary>
    /// Clears death markers on three separate components: health (DeathTime null, empty cause, zero
    /// change), creature model (death phase and offset) and spawn (DespawnTime null). Each
    /// component is skipped on its own if absent.
    /// </summary>
    private void ResetDeathState(ComponentPlayer player)
    {
        ComponentHealth health = player.ComponentHealth;
        if (health != null)
        {
            m_parentField.ModifyParentField(health, "<DeathTime>k__BackingField", null, typeof(ComponentHealth));
            m_parentField.ModifyParentField(health, "<CauseOfDeath>k__BackingField", string.Empty, typeof(ComponentHealth));
            m_parentField.ModifyParentField(health, "<HealthChange>k__BackingField", 0f, typeof(ComponentHealth));
        }
        ComponentCreatureModel model = player.ComponentCreatureModel;
        if (model != null)
        {
            m_parentField.ModifyParentField(model, "<DeathPhase>k__BackingField", 0f, typeof(ComponentCreatureModel));
            m_parentField.ModifyParentField(model, "<DeathCauseOffset>k__BackingField", Vector3.Zero, typeof(ComponentCreatureModel));
        }
        // ComponentSpawn is looked up on the entity and may be absent; only its despawn time is
        // cleared.
        ComponentSpawn spawn = player.Entity.FindComponent<ComponentSpawn>();
        if (spawn != null)
        {
            m_parentField.ModifyParentField(spawn, "<DespawnTime>k__BackingField", null, typeof(ComponentSpawn));
        }
    }

    /// <summary>
    /// Returns a respawned player to a fresh state by writing body, health, vital stats, sleep,
    /// flu, sickness and fire fields directly. There is no try block, so the respawn counter at the
    /// end is only reached if every write succeeds.
    /// </summary>
    private void ResetAfterRespawn(ComponentPlayer player, in PlayerVitalEventSnapshot evt)
    {
        ComponentBody body = player.ComponentBody;
        if (body != null)
        {
            // Position and zero velocity are only written when the snapshot carries a position;
            // the crouch factor is reset in every case.
            if (evt.HasPosition)
            {
                body.Position = evt.Position;
                body.Velocity = Vector3.Zero;
            }
            body.TargetCrouchFactor = 0f;
        }

        ComponentHealth health = player.ComponentHealth;
        if (health != null)
        {
            // Health is set to full before ResetDeathState runs, so the death markers are cleared
            // on a player that is already alive.
            WriteField(health, "<Health>k__BackingField", FullHealth, typeof(ComponentHealth));
            m_parentField.ModifyParentField(health, "<Air>k__BackingField", 1f, typeof(ComponentHealth));
            m_parentField.ModifyParentField(health, "m_lastHealth", FullHealth, typeof(ComponentHealth));
        }
        ResetDeathState(player);

        ComponentVitalStats vitals = player.ComponentVitalStats;
        if (vitals != null)
        {
            // Each vital is written together with its m_last* counterpart at the same value, along
            // with the temperature targets and blackout timers.
            m_parentField.ModifyParentField(vitals, "m_food", 1f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_stamina", 1f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_sleep", 1f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_temperature", DefaultTemperature, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_wetness", 0f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_lastFood", 1f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_lastStamina", 1f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_lastSleep", 1f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_lastTemperature", DefaultTemperature, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_lastWetness", 0f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_environmentTemperature", 8f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_targetTemperature", DefaultTemperature, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_targetTemperatureFlux", 0f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_sleepBlackoutFactor", 0f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_sleepBlackoutDuration", 0f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_temperatureBlackoutFactor", 0f, typeof(ComponentVitalStats));
            m_parentField.ModifyParentField(vitals, "m_temperatureBlackoutDuration", 0f, typeof(ComponentVitalStats));

            // The satiation dictionary is cleared in place rather than replaced; if the field
            // reads back null, nothing is done.
            var satiation = m_parentField.GetParentField<Dictionary<int, float>>(vitals, "m_satiation", typeof(ComponentVitalStats));
            satiation?.Clear();
        }

        ComponentSleep sleep = player.ComponentSleep;
        if (sleep != null)
        {
            // A null start time together with zero factors leaves the sleep component in its
            // not-sleeping form.
            m_parentField.ModifyParentField(sleep, "m_sleepStartTime", null, typeof(ComponentSleep));
            m_parentField.ModifyParentField(sleep, "m_sleepFactor", 0f, typeof(ComponentSleep));
            m_parentField.ModifyParentField(sleep, "m_messageFactor", 0f, typeof(ComponentSleep));
        }

        ComponentFlu flu = player.Entity.FindComponent<ComponentFlu>();
        if (flu != null)
        {
            // All six flu fields are floats reset to 0; the order of names does not matter.
            string[] names = { "m_fluOnset", "m_fluDuration", "m_coughDuration", "m_sneezeDuration", "m_blackoutDuration", "m_blackoutFactor" };
            for (int i = 0; i < names.Length; i++)
            {
                m_parentField.ModifyParentField(flu, names[i], 0f, typeof(ComponentFlu));
            }
        }

        ComponentSickness sickness = player.Entity.FindComponent<ComponentSickness>();
        if (sickness != null)
        {
            // Any existing puke particle system is stopped before its reference is dropped, so it
            // does not keep emitting after being detached.
            PukeParticleSystem particleSystem = m_parentField.GetParentField(sickness, "m_pukeParticleSystem", typeof(ComponentSickness)) as PukeParticleSystem;
            if (particleSystem != null)
            {
                particleSystem.IsStopped = true;
            }
            m_parentField.ModifyParentField(sickness, "m_pukeParticleSystem", null, typeof(ComponentSickness));
            m_parentField.ModifyParentField(sickness, "m_sicknessDuration", 0f, typeof(ComponentSickness));
            m_parentField.ModifyParentField(sickness, "m_greenoutDuration", 0f, typeof(ComponentSickness));
            m_parentField.ModifyParentField(sickness, "m_greenoutFactor", 0f, typeof(ComponentSickness));
        }

        // The fire component is optional; Extinguish is only called when one exists.
        player.Entity.FindComponent<ComponentOnFire>()?.Extinguish();
        m_respawnResets++;
    }

    /// <summary>
    /// Adds a KillParticleSystem centred on the body's stance box. Example: body Y 64 and stance
    /// height 1.8 place it at Y 64.9, with the box width as its size.
    /// </summary>
    private void SpawnDeathParticles(ComponentPlayer player, ComponentBody body)
    {
        if (body == null)
        {
            return;
        }
        Project project = player.Project;
        SubsystemParticles particles = project?.FindSubsystem<SubsystemParticles>(false);
        SubsystemTerrain terrain = project?.FindSubsystem<SubsystemTerrain>(false);
        // If either subsystem is absent, the failure is counted and reported, and no particles are
        // added.
        if (particles == null || terrain == null)
        {
            m_deathParticleFailures++;
            Problem("death-particles:" + player.PlayerData?.PlayerIndex,
                "死亡粒子没有生成：Project 缺少 SubsystemParticles / SubsystemTerrain（死亡姿势仍然由 Health == 0 驱动，不受影响）");
            return;
        }
        Vector3 position = body.Position + new Vector3(0f, body.StanceBoxSize.Y / 2f, 0f);
        particles.AddParticleSystem(new KillParticleSystem(terrain, position, body.StanceBoxSize.X));
    }

    /// <summary>
    /// Keeps exactly one SelfDamageGuard registered with the current project's SubsystemUpdate. It
    /// does nothing when already installed on that project, and otherwise moves the guard from any
    /// old project to the new one.
    /// </summary>
    private void EnsureSelfDamageGuard()
    {
        Project project = GameManager.Project;
        if (project == null)
        {
            return;
        }
        if (ReferenceEquals(m_selfDamageGuardProject, project) && m_selfDamageGuard != null)
        {
            return;
        }
        // Removal runs first, so a guard left on a previous project is unregistered there before
        // being added to the new one.
        RemoveSelfDamageGuard();
        SubsystemUpdate update = project.FindSubsystem<SubsystemUpdate>(false);
        if (update == null)
        {
            m_selfDamageGuardFailures++;
            Problem("self-damage-guard-subsystem",
                "找不到 SubsystemUpdate → 无法安装本地自我伤害预测回滚守卫（客户端可能在主机裁决前自己判死）");
            return;
        }
        // One guard instance is created on first use and reused across projects.
        m_selfDamageGuard ??= new SelfDamageGuard(this);
        try
        {
            update.AddUpdateable(m_selfDamageGuard);
        }
        catch (Exception ex)
        {
            m_selfDamageGuardFailures++;
            Error("self-damage-guard-install", "安装本地自我伤害预测回滚守卫失败", ex);
            return;
        }
        // The project is recorded only after AddUpdateable succeeds, so a failed install leaves it
        // null and is retried on the next call.
        m_selfDamageGuardProject = project;
        m_selfDamageGuardInstalls++;
    }

    /// <summary>
    /// Unregisters the guard from the project it was installed on; the guard instance itself is
    /// kept for reuse.
    /// </summary>
    private void RemoveSelfDamageGuard()
    {
        if (m_selfDamageGuardProject == null || m_selfDamageGuard == null)
        {
            return;
        }
        try
        {
            m_selfDamageGuardProject.FindSubsystem<SubsystemUpdate>(false)?.RemoveUpdateable(m_selfDamageGuard);
            m_selfDamageGuardRemovals++;
        }
        catch (Exception ex)
        {
            m_selfDamageGuardFailures++;
            Error("self-damage-guard-remove", "移除本地自我伤害预测回滚守卫失败", ex);
        }
        // The project reference is cleared even when removal threw, so the next
        // EnsureSelfDamageGuard will try a fresh install.
        m_selfDamageGuardProject = null;
    }

    /// <summary>
    /// Rolls back local health predictions on any frame where a local player's ChokeButton is
    /// clicked, restoring the health last recorded from the host.
    /// </summary>
    private void GuardLocalSelfDamage()
    {
        Project project = m_selfDamageGuardProject;
        // Returns unless the guard's project is still the current GameManager.Project, so a guard
        // left on an old project does nothing.
        if (project == null || !ReferenceEquals(GameManager.Project, project))
        {
            return;
        }
        m_selfDamageGuardFrames++;
        // The shared buffer is refilled each call; if collection fails, the whole frame is skipped
        // for every slot.
        if (!m_spawner.TryCollectLocalPlayers(project, m_selfDamageLocalBuffer, out bool truncated, out string detail))
        {
            m_selfDamageGuardFailures++;
            Problem("self-damage-guard-players",
                "读取本机角色失败：" + (detail ?? "端口没有给原因") + " → 本帧不回滚本地自我伤害预测");
            return;
        }
        // Truncation is only reported; the loop still checks whatever the buffer holds.
        if (truncated)
        {
            Problem("self-damage-guard-too-many", "本机角色数超过引擎上限（" + detail + "）→ 只检查前 "
                + 4 + " 个槽位");
        }
        // The loop index i is used as the slot key for m_localAuthorityHealth and
        // RestorePlayerDataToPlaying, so this relies on buffer order matching slot numbers.
        for (int i = 0; i < m_selfDamageLocalBuffer.Count; i++)
        {
            ComponentPlayer player = m_selfDamageLocalBuffer[i]?.ComponentPlayer;
            ComponentGui gui = player?.ComponentGui;
            // Only the frame in which ChokeButton reports IsClicked inside an open
            // VitalStatsWidget is acted on; every other case is skipped silently.
            if (!(gui?.ModalPanelWidget is VitalStatsWidget stats)
                || !(stats.Children.Find<ButtonWidget>("ChokeButton", false) is ButtonWidget choke)
                || !choke.IsClicked)
            {
                continue;
            }
            ComponentHealth health = player.ComponentHealth;
            if (health == null)
            {
                continue;
            }
            // Without a recorded authority value there is nothing to roll back to, so local health
            // is left untouched and the case is reported.
            if (!m_localAuthorityHealth.TryGetValue(i, out float authorityHealth))
            {
                m_selfDamageGuardNoAuthority++;
                Problem("self-damage-guard-no-authority:" + i,
                    "本机槽位 " + i + " 按了骷髅按钮，但还没有主机权威生命 → 无法安全回滚本地预测"
                    + "（本次点击不发 106；等下一份 95 上报）");
                continue;
            }
            try
            {
                // A tolerance of 0.001 avoids rewriting equal values. Example: local health 0.40
                // after a predicted choke and authority 0.75 differ by 0.35, so health, last
                // health and the bar become 0.75.
                if (Math.Abs(health.Health - authorityHealth) > 0.001f)
                {
                    WriteField(health, "<Health>k__BackingField", authorityHealth, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(health, "m_lastHealth", authorityHealth, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(health, "<HealthChange>k__BackingField", 0f, typeof(ComponentHealth));
                    // When the authority value is 0 the death markers are kept; they are only
                    // cleared for a living authority value.
                    if (authorityHealth > 0f)
                    {
                        m_parentField.ModifyParentField(health, "<CauseOfDeath>k__BackingField", string.Empty, typeof(ComponentHealth));
                        m_parentField.ModifyParentField(health, "<DeathTime>k__BackingField", null, typeof(ComponentHealth));
                    }
                    if (gui.HealthBarWidget != null)
                    {
                        gui.HealthBarWidget.Value = authorityHealth;
                    }
                    m_selfDamageLocalPredictionsCanceled++;
                    m_healthWrites++;
                }
                // This runs even when no health rewrite was needed: an authority value above zero
                // combined with a set player death time brings the PlayerData back to playing.
                if (authorityHealth > 0f
                    && player.PlayerData != null
                    && m_parentField.GetParentField(player.PlayerData, "m_playerDeathTime", typeof(PlayerData)) != null)
                {
                    m_selfDamageLocalDeathsRepaired++;
                    RestorePlayerDataToPlaying(i, player);
                }
            }
            catch (Exception ex)
            {
                // An exception only ends work on this slot; the remaining slots are still checked.
                m_selfDamageGuardFailures++;
                Error("self-damage-guard:" + i, "回滚本机槽位 " + i + " 的本地自我伤害预测失败", ex);
            }
        }
    }

    /// <summary>★ 只读选取本机某个玩家键的角色信息面板骷髅按钮（<c>ChokeButton</c>）当前是否被点击，
    /// 供输入意图发送路径检测。返回 <c>false</c> 表示本设备当前不能形成点击候选：键不是本机、没有角色、
    /// 没有 ComponentGui、或角色信息界面里找不到 ChokeButton。本方法不写引擎字段；
    /// 本地预测回滚由 GuardLocalSelfDamage 完成（本方法负责确保守卫已安装）。</summary>
    public bool TryPollLocalSelfDamageClick(PlayerKey key, out PlayerSelfDamagePressState state, out string reason)
    {
        state = default;
        reason = null;
        if (key.ClientId != 0)
        {
            reason = "自我伤害点击只读本机角色（clientId=0），收到玩家键 " + key;
            return false;
        }
        if (!TryResolveLocal(key.Slot, out PlayerData _, out ComponentPlayer player, out reason))
        {
            return false;
        }
        // Polling installs the guard, so the rollback guard is active from the first poll onward.
        EnsureSelfDamageGuard();
        ComponentHealth health = player.ComponentHealth;
        bool hasAuthority = m_localAuthorityHealth.TryGetValue(key.Slot, out float authorityHealth);
        // The authority value takes precedence over local health. Example: authority 0.2 with
        // local 0 counts as alive; without a record, local health is used, and a missing
        // ComponentHealth counts as alive.
        bool localDead = hasAuthority ? authorityHealth <= 0f : health != null && health.Health <= 0f;
        ComponentGui gui = player.ComponentGui;
        if (gui == null)
        {
            reason = "本机槽位 " + key.Slot + " 没有 ComponentGui（无法读骷髅按钮）";
            return false;
        }
        // A closed stats panel gives success with clicked false.
        bool clicked = false;
        // ★ 角色信息界面未打开时不报错（未打开就不可能点击）。
        if (gui.ModalPanelWidget is VitalStatsWidget stats)
        {
            if (stats.Children.Find<ButtonWidget>("ChokeButton", false) is ButtonWidget choke)
            {
                clicked = choke.IsClicked;
            }
            else
            {
                // ★ ChokeButton 按名找不到不是"未点击"，是检测到的问题（控件结构变了）→ 返回 false 并给出原因。
                reason = "本机槽位 " + key.Slot + " 的角色信息界面没有 ChokeButton（控件结构变化）";
                return false;
            }
        }
        // When no authority value is recorded, authorityHealth is the default 0 and hasAuthority
        // is false.
        state = new PlayerSelfDamagePressState(clicked, localDead, hasAuthority, authorityHealth);
        return true;
    }

    /// <summary>★ 权威侧接受一条自我伤害请求后，把它施加到主机侧化身：
    /// 调用引擎伤害入口 <c>ComponentHealth.Injure(amount, null, true, cause)</c>（无攻击者、忽略无敌、引擎死因字符串）。
    /// <para>成功 ⇒ <see cref="PlayerSelfDamageApplyStatus.Applied"/> + <paramref name="healthAfter"/> = 引擎当前
    ///   <c>ComponentHealth.Health</c>。</para>
    /// <para>失败 ⇒ 记下原因 ⇒ <see cref="PlayerSelfDamageApplyStatus.Invalid"/>（入参校验失败）/
    /// <see cref="PlayerSelfDamageApplyStatus.NoAvatar"/> / <see cref="PlayerSelfDamageApplyStatus.NotAlive"/> /
    /// <see cref="PlayerSelfDamageApplyStatus.ApplyFailed"/>（Injure 抛异常或 Health 没有下降）。</para></summary>
    public PlayerSelfDamageApplyStatus TryApplyAuthoritySelfDamage(PlayerKey key, float amount, string cause, out float healthAfter, out string reason)
    {
        healthAfter = 0f;
        reason = null;
        // All input checks run in order (key, client id, amount, cause, engine cause) and return
        // Invalid before the avatar is looked up.
        if (!key.IsValid)
        {
            reason = "玩家键 " + key + " 非法";
            return PlayerSelfDamageApplyStatus.Invalid;
        }
        if (key.ClientId <= 0)
        {
            // ★ 自我伤害请求只裁决 clientId>0 的客户端化身。
            reason = "玩家键 " + key + " 不是客户端化身（自我伤害请求只裁决 clientId>0）";
            return PlayerSelfDamageApplyStatus.Invalid;
        }
        if (!PlayerSelfDamageRules.IsAcceptedAmount(amount, out reason))
        {
            return PlayerSelfDamageApplyStatus.Invalid;
        }
        if (!PlayerSelfDamageCauses.TryNormalize(cause, out string normalizedCause, out string causeFailure))
        {
            // The normaliser's own message becomes the returned reason.
            reason = causeFailure;
            return PlayerSelfDamageApplyStatus.Invalid;
        }
        string engineCause = PlayerSelfDamageCauses.EngineDeathCause(normalizedCause);
        if (engineCause == null)
        {
            reason = "cause=" + normalizedCause + " 没有对应的引擎死因字符串";
            return PlayerSelfDamageApplyStatus.Invalid;
        }
        if (!TryResolveAvatar(key, out PlayerData _, out ComponentPlayer player, out reason))
        {
            // ★ 权威侧没有化身 — 返回 NoAvatar 由调用方区分日志。
            return PlayerSelfDamageApplyStatus.NoAvatar;
        }
        ComponentHealth health = player.ComponentHealth;
        if (health == null)
        {
            // ★ 化身存在但缺 ComponentHealth — 记下原因 + NoAvatar，不假装伤害发生。
            reason = "玩家键 " + key + " 的化身缺少 ComponentHealth";
            return PlayerSelfDamageApplyStatus.NoAvatar;
        }
        if (health.Health <= 0f)
        {
            // ★ 已经死亡 → 不施加（也不重复设 CauseOfDeath / DeathTime）。
            reason = "玩家键 " + key + " 已经死亡（Health=" + health.Health + "）→ 尸体不能再受自我伤害";
            return PlayerSelfDamageApplyStatus.NotAlive;
        }
        // Health before the call is captured so the drop can be verified afterwards.
        float healthBefore = health.Health;
        try
        {
            health.Injure(amount, null, true, engineCause);
        }
        catch (Exception ex)
        {
            m_selfDamageAuthorityFailures++;
            reason = "对主机侧角色 " + key + " 调用 ComponentHealth.Injure 抛异常："
                + ex.GetType().Name + " " + ex.Message;
            Error("self-damage-authority:" + key, reason, ex);
            return PlayerSelfDamageApplyStatus.ApplyFailed;
        }
        // healthAfter is set from the engine even when the result below is ApplyFailed.
        healthAfter = health.Health;
        // ★ Health 必须确实下降（> 0.001）— 否则 Injure 没改 Health ⇒ ApplyFailed，不假装施加成功。
        if (!(healthAfter < healthBefore - 0.001f))
        {
            m_selfDamageAuthorityFailures++;
            reason = "主机侧角色 " + key + " 的 Health 没有变化（before=" + healthBefore + " after=" + healthAfter
                + "）→ 不假装施加成功";
            return PlayerSelfDamageApplyStatus.ApplyFailed;
        }
        m_selfDamageAuthorityApplies++;
        return PlayerSelfDamageApplyStatus.Applied;
    }

    /// <summary>★ 客户端应用主机已接受的自我伤害结果：把本机角色的 Health 写为主机给出的值（限制在 0..1），
    /// 下降时播放受伤反馈并登记红屏强度；Health 降到 0 时写入引擎死因。</summary>
    public bool TryApplyLocalSelfDamageResult(PlayerKey key, in PlayerSelfDamageResultData result, out bool playedSound, out bool redoutArmed, out string reason)
    {
        playedSound = false;
        redoutArmed = false;
        reason = null;
        if (!result.Accepted)
        {
            reason = "只应用 accepted 的 107 结果（拒绝走 TryRestoreLocalAuthorityHealth）";
            return false;
        }
        // Only a local key (clientId 0) whose slot matches the result's slot is accepted.
        if (key.ClientId != 0 || result.Slot != key.Slot)
        {
            reason = "107 结果槽位 " + result.Slot + " 与本机键 " + key + " 不一致";
            return false;
        }
        if (!TryResolveLocal(key.Slot, out PlayerData _, out ComponentPlayer player, out reason))
        {
            return false;
        }
        ComponentHealth health = player.ComponentHealth;
        if (health == null)
        {
            reason = "本机槽位 " + key.Slot + " 缺少 ComponentHealth";
            return false;
        }
        try
        {
            // The host value is clamped to 0..1. Example: 1.3 becomes 1 and -0.2 becomes 0.
            float authorityHealth = EngineMathUtils.Saturate(result.HealthAfter);
            float damage = health.Health - authorityHealth;
            // Only a drop larger than 0.001 writes anything. If local health is already at or
            // below the host value, m_localAuthorityHealth is left unchanged, but the call still
            // counts as a result and returns true.
            if (damage > 0.001f)
            {
                // Recording the value here is what later lets GuardLocalSelfDamage and
                // TryPollLocalSelfDamageClick use it as the authority health for this slot.
                m_localAuthorityHealth[key.Slot] = authorityHealth;
                WriteField(health, "<Health>k__BackingField", authorityHealth, typeof(ComponentHealth));
                m_parentField.ModifyParentField(health, "<HealthChange>k__BackingField", 0f, typeof(ComponentHealth));
                // A living result clears the death markers and syncs last health. A result of 0
                // only sets the cause, falling back to "Choked" when the cause has no engine
                // mapping; DeathTime is not set on this path.
                if (authorityHealth > 0f)
                {
                    m_parentField.ModifyParentField(health, "m_lastHealth", authorityHealth, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(health, "<CauseOfDeath>k__BackingField", string.Empty, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(health, "<DeathTime>k__BackingField", null, typeof(ComponentHealth));
                }
                else
                {
                    string engineCause = PlayerSelfDamageCauses.EngineDeathCause(result.Cause);
                    m_parentField.ModifyParentField(health, "<CauseOfDeath>k__BackingField", engineCause ?? "Choked", typeof(ComponentHealth));
                }
                m_healthWrites++;
                ShowHurt(player, damage);
                // Both flags are set after ShowHurt returns; an exception from it lands in the
                // catch below with the flags still false.
                playedSound = true;
                redoutArmed = true;
                m_selfDamageFeedbackSounds++;
                m_selfDamageRedoutArms++;
                float previousRedout = m_selfDamageRedout.TryGetValue(key.Slot, out float redout) ? redout : 0f;
                // Redout strength is four times the damage, clamped to 1 and kept at the larger of
                // the old and new values. Example: damage 0.1 gives 0.4, and damage 0.3 gives 1.2,
                // clamped to 1.
                m_selfDamageRedout[key.Slot] = EngineMathUtils.Max(previousRedout, EngineMathUtils.Clamp(damage * 4f, 0f, 1f));
            }
            m_selfDamageLocalResults++;
            return true;
        }
        catch (Exception ex)
        {
            m_selfDamageLocalResultFailures++;
            reason = "应用已接受的自我伤害结果失败（玩家键 " + key + "）：" + ex.GetType().Name + " " + ex.Message;
            Error("self-damage-local-result:" + key, reason, ex);
            return false;
        }
    }
}
