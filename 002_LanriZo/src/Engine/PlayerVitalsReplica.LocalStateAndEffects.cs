/*
 * Makes the local player slots follow the host's authority. A host vitals snapshot goes through
 * ApplyLocalState, which first settles the respawn window and stale deaths and then writes health,
 * air, vitals, conditions, fire, sleep, HUD and level. Per-slot dictionaries (death states, death
 * epoch, dead-slot set, cached health and level) are shared by ApplyLocalDeath, ApplyLocalRespawn
 * and ApplyCachedAuthorityLevel, so all of them agree on which revisions still count. Host effect
 * events go through ApplyEffect, which sets timers in LocalEffectState that
 * AdvanceLocalEffectPresentation fades each frame.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;

namespace LanriZo.Engine;

/// <summary>
/// 客户端本机槽位：把主机的体征快照、死亡 / 复活事件、等级与表现事件写回本机玩家，
/// 并推进本机的受伤红屏、流感黑屏、恶心绿屏等表现。主机是唯一权威，本机只跟随。
/// </summary>
public sealed partial class PlayerVitalsReplica : IPlayerVitalsPort, IPlayerSleepPort, IPlayerSelfDamagePort
{
    // ── 本机体征 ──

    /// <summary>
    /// 一份主机快照写进本机槽位：复活窗口与过期死亡先裁决，然后写生命、体征、病症、睡眠、HUD 与等级。
    /// problem 非空表示这份快照没有被写进去。
    /// </summary>
    private void ApplyLocalState(int slot, ComponentPlayer player, in PlayerVitalsSnapshot snapshot, out string problem)
    {
        problem = null;
        ComponentHealth health = player.ComponentHealth;
        ComponentVitalStats vital = player.ComponentVitalStats;
        if (health == null || vital == null)
        {
            // Nothing is written when either component is missing.
            problem = "本机槽位 " + slot + " 缺少 ComponentHealth / ComponentVitalStats";
            return;
        }
        bool dead = snapshot.Dead;
        // The window is settled before the epoch test below. A newer death closes an open window
        // and is still tested against the epoch afterwards.
        if (m_localDeathStates.TryGetValue(slot, out LocalDeathState deathState) && deathState.Window.Active)
        {
            if (dead)
            {
                // While respawning, only a death newer than the respawn counts; older ones must not
                // put the death screen back.
                if (!deathState.Window.IsDeathAfterRespawn(snapshot.Revision))
                {
                    m_replicaWindowDeadSuppressed++;
                    // This return leaves problem null, so the caller sees no failure even though
                    // nothing was written. Only the counter records the suppressed death.
                    return;
                }
                deathState.Window.Close();
                m_replicaWindowNewDeath++;
            }
            else if (deathState.Window.CanCloseOnAlive(snapshot.Revision, snapshot.Health))
            {
                deathState.Window.Close();
                m_replicaWindowClosed++;
                if (!ClearRespawnDeathPresentation(slot, player, in snapshot, out string cleanup))
                {
                    Problem("respawn-cleanup:" + slot, "复活窗口关闭时清理死亡表现不完整：" + cleanup);
                }
            }
        }
        // This test applies to every dead snapshot, whether or not a window was open. A death
        // whose revision is not later than the slot's respawn epoch is refused with a problem.
        if (dead && PlayerRespawnEpoch.IsStaleDead(EpochOf(slot), snapshot.Revision))
        {
            m_staleDeathRejects++;
            problem = "死亡快照 revision " + snapshot.Revision + " 不晚于本机复活水位 " + EpochOf(slot) + " → 丢弃（旧死亡不再挂死亡屏）";
            return;
        }

        // The hurt amount is measured from the last host health cached for the slot. When no
        // health is cached yet, the engine's current health is used instead.
        float previous = m_localAuthorityHealth.TryGetValue(slot, out float cached) ? cached : health.Health;
        if (dead)
        {
            ApplyLocalDeath(slot, player, snapshot.CauseOfDeath, snapshot.Revision);
        }
        else
        {
            // The host value is clamped to 0..1, so a host 1.3 becomes 1.
            float newHealth = MathUtils.Saturate(snapshot.Health);
            m_localAuthorityHealth[slot] = newHealth;
            // A slot the host has alive again leaves the local death state.
            if (m_localDeadSlots.Contains(slot))
            {
                if (!ClearRespawnDeathPresentation(slot, player, in snapshot, out string cleanup))
                {
                    Problem("alive-cleanup:" + slot, "主机权威存活但本机死亡表现清理不完整：" + cleanup);
                }
            }
            // Health has no public setter here, so its backing field is written by name.
            // m_lastHealth gets the same value.
            WriteField(health, "<Health>k__BackingField", newHealth, typeof(ComponentHealth));
            m_parentField.ModifyParentField(health, "m_lastHealth", newHealth, typeof(ComponentHealth));
            // Only a drop the host made is shown as a hurt; the engine itself sees no change.
            if (previous - newHealth > 0.001f)
            {
                ShowHurt(player, previous - newHealth);
            }
        }
        // Air is written for dead and alive snapshots alike.
        m_parentField.ModifyParentField(health, "<Air>k__BackingField", MathUtils.Saturate(snapshot.Air), typeof(ComponentHealth));
        m_healthWrites++;

        WriteVitalStats(vital, in snapshot);
        m_vitalsWrites++;
        WriteConditions(player, in snapshot);
        WriteLocalFire(player, slot, snapshot.FireDuration);
        // Sleep is applied only when the player has ComponentSleep, and m_sleepWrites counts only
        // those writes.
        if (player.ComponentSleep != null)
        {
            ApplyLocalSleep(player, in snapshot);
            m_sleepWrites++;
        }
        // The HUD gets health 0 on a dead snapshot. Its dead flag also stays set while the slot is
        // still listed in m_localDeadSlots.
        WriteLocalHud(slot, player, dead ? 0f : snapshot.Health, snapshot.Food, snapshot.Temperature,
            snapshot.TargetTemperature, dead || m_localDeadSlots.Contains(slot), snapshot.FreezeProgress, snapshot.FreezeStage);
        ApplyLocalLevel(slot, player, in snapshot);
    }

    /// <summary>
    /// 主机的等级写进本机 PlayerData.Level（按 PlayerLevelPolicy 裁决）；有效等级先缓存，
    /// 复活重放时由 <see cref="ApplyCachedAuthorityLevel"/> 补写到新实体。
    /// </summary>
    private void ApplyLocalLevel(int slot, ComponentPlayer player, in PlayerVitalsSnapshot snapshot)
    {
        PlayerData playerData = player.PlayerData;
        if (playerData == null)
        {
            return;
        }
        // Only a valid, positive level is cached for respawn replay. A zero or invalid value keeps
        // the older cache, while Decide below still sees the raw value.
        if (PlayerLevelPolicy.IsValid(snapshot.Level) && snapshot.Level > 0f)
        {
            m_localAuthorityLevel[slot] = snapshot.Level;
            m_localAuthorityLevelRevision[slot] = snapshot.Revision;
        }
        // The value is 0 when no level revision has been applied to the slot yet.
        uint lastApplied = m_localLevelAppliedRevision.TryGetValue(slot, out uint applied) ? applied : 0u;
        PlayerLevelDecision decision = PlayerLevelPolicy.Decide(snapshot.Level, playerData.Level, snapshot.Dead,
            snapshot.Revision, lastApplied, out string why);
        switch (decision)
        {
            case PlayerLevelDecision.Apply:
                try
                {
                    playerData.Level = snapshot.Level;
                }
                catch (Exception e)
                {
                    m_levelCounters.NoteWriteFailure();
                    Error("level-write:" + slot, "把主机等级写进本机 PlayerData.Level 失败（下一份快照重试）", e);
                    // The applied revision and the respawn-pending mark are both left as they
                    // were, so a later snapshot or the respawn replay can still write the level.
                    return;
                }
                m_localLevelAppliedRevision[slot] = snapshot.Revision;
                // A direct write makes the cached replay in ApplyCachedAuthorityLevel unnecessary.
                m_localLevelRespawnPending.Remove(slot);
                m_levelCounters.NoteApplied(false);
                Info("本机槽位 " + slot + " 的等级跟随主机：" + why);
                break;
            case PlayerLevelDecision.Unchanged:
                // An unchanged level still records the revision as applied, which moves the
                // lastApplied value that Decide compares against.
                m_localLevelAppliedRevision[slot] = snapshot.Revision;
                m_levelCounters.NoteUnchanged();
                break;
            // Deferred, stale and absent decisions are only counted and leave the applied revision
            // where it was.
            case PlayerLevelDecision.DeadDeferred:
                m_levelCounters.NoteDeadDeferred();
                break;
            case PlayerLevelDecision.Stale:
                m_levelCounters.NoteStale();
                break;
            case PlayerLevelDecision.Absent:
                m_levelCounters.NoteAbsent();
                break;
            // Any other decision is counted as invalid and reported.
            default:
                m_levelCounters.NoteInvalid(PlayerLevelPolicy.RejectionTag(snapshot.Level));
                Problem("level-invalid:" + slot, "主机给本机槽位 " + slot + " 的等级非法：" + why);
                break;
        }
    }

    /// <summary>
    /// 复活后把缓存的主机等级写到新实体。缓存的等级必须晚于这次死亡（否则是死亡前的旧值，
    /// 等复活后的下一份快照）。
    /// </summary>
    private void ApplyCachedAuthorityLevel(int slot, ComponentPlayer player, uint deathRevision, uint respawnRevision, string source)
    {
        // The method acts only between ApplyLocalRespawn marking the slot pending and some level
        // write clearing that mark.
        if (!m_localLevelRespawnPending.Contains(slot) || player?.PlayerData == null)
        {
            return;
        }
        if (!m_localAuthorityLevel.TryGetValue(slot, out float level)
            || !m_localAuthorityLevelRevision.TryGetValue(slot, out uint revision))
        {
            Info("本机槽位 " + slot + " 复活（" + source + "）时还没有主机等级缓存 → 等下一份快照");
            return;
        }
        // For example, with death rev 12, a cached rev of 10 is skipped and a cached rev of 13 is
        // written. A zero on either side skips this check.
        if (deathRevision != 0u && revision != 0u && revision <= deathRevision)
        {
            Info("本机槽位 " + slot + " 的等级缓存 rev=" + revision + " 不晚于死亡 rev=" + deathRevision
                + "（复活 rev=" + respawnRevision + "）→ 等复活后的主机等级");
            return;
        }
        try
        {
            player.PlayerData.Level = level;
        }
        catch (Exception e)
        {
            m_levelCounters.NoteWriteFailure();
            Error("level-respawn:" + slot, "复活时把缓存的主机等级写进 PlayerData.Level 失败", e);
            return;
        }
        // The cached level's own revision is recorded, not the respawn revision.
        m_localLevelAppliedRevision[slot] = revision;
        m_localLevelRespawnPending.Remove(slot);
        m_levelCounters.NoteApplied(true);
    }

    // ── 本机死亡 / 复活 ──

    /// <summary>
    /// 主机判本机槽位死亡：过期或复活窗口内的旧死亡丢弃；否则把生命写成 0、挂死亡屏挡门。
    /// 同一次死亡重复到达只处理一次。
    /// </summary>
    private void ApplyLocalDeath(int slot, ComponentPlayer player, string cause, uint revision)
    {
        // A death at or before the slot's respawn epoch is counted and dropped without touching
        // health or the dead set.
        if (PlayerRespawnEpoch.IsStaleDead(EpochOf(slot), revision))
        {
            m_staleDeathRejects++;
            return;
        }
        if (m_localDeathStates.TryGetValue(slot, out LocalDeathState state) && state.Window.Active)
        {
            if (!state.Window.IsDeathAfterRespawn(revision))
            {
                m_replicaWindowDeadSuppressed++;
                return;
            }
            state.Window.Close();
            m_replicaWindowNewDeath++;
        }
        // The health cache is zeroed before the duplicate test. After this, an alive snapshot
        // measures its change from 0 and so shows no hurt.
        m_localAuthorityHealth[slot] = 0f;
        // HashSet.Add returns false for a slot that is already dead, so a repeated death stops
        // here and the presentation below runs once per death.
        if (!m_localDeadSlots.Add(slot))
        {
            return;
        }
        ApplyDeath(player, cause);
        StopLocalFireParticles(slot);
        if (m_localHud.TryGetValue(slot, out LocalHudState hud))
        {
            hud.Dead = true;
        }
        m_localDeaths++;
        ArmNativeDeath(slot, player, cause, revision);
        Info("本机槽位 " + slot + " 按主机权威死亡（" + (string.IsNullOrEmpty(cause) ? "Unknown" : cause) + "，rev=" + revision + "）");
    }

    /// <summary>
    /// 主机的复活事件：把复活修订记进复活窗口，并把死亡水位推到这次复活，之后到达的旧死亡都是过期的。
    /// 新实体的状态由 TryReplayLocalRespawn 整体重放。
    /// </summary>
    private void ApplyLocalRespawn(int slot, ComponentPlayer player, in PlayerVitalEventSnapshot evt)
    {
        // The state is created if needed, so a respawn event with no earlier death still moves the
        // epoch.
        LocalDeathState state = GetOrCreateLocalDeathState(slot);
        if (state.Window.Active)
        {
            // The respawn revision goes into the window only when a window is already open.
            state.Window.NoteRespawnRevision(evt.Revision);
        }
        // Death snapshots that are not later than this new epoch are refused by IsStaleDead in
        // ApplyLocalState and ApplyLocalDeath.
        m_localDeathEpoch[slot] = PlayerRespawnEpoch.Advance(EpochOf(slot), evt.Revision);
        // This mark lets ApplyCachedAuthorityLevel write the cached level once the new entity
        // exists.
        m_localLevelRespawnPending.Add(slot);
        m_localRespawns++;
        Info("本机槽位 " + slot + " 收到主机复活事件 rev=" + evt.Revision + "（落点 "
            + (evt.HasPosition ? evt.Position.ToString() : "未提供") + "）→ 死亡水位 " + EpochOf(slot));
    }

    /// <summary>PlayerData 回到 Playing：状态机切回 Playing，清掉引擎的死亡时刻。</summary>
    private void RestorePlayerDataToPlaying(int slot, ComponentPlayer player)
    {
        PlayerData playerData = player?.PlayerData;
        if (playerData == null)
        {
            return;
        }
        StateMachine stateMachine = m_parentField.GetParentField<StateMachine>(playerData, "m_stateMachine", typeof(PlayerData));
        // The engine's recorded death time is cleared by writing null into its field.
        m_parentField.ModifyParentField(playerData, "m_playerDeathTime", null, typeof(PlayerData));
        // The transition is made only from another state, so repeated calls do not re-enter
        // Playing.
        if (stateMachine != null && stateMachine.CurrentState != "Playing")
        {
            stateMachine.TransitionTo("Playing");
        }
        m_localPlayerDataRestores++;
    }

    // ── 本机表现 ──

    /// <summary>本机受伤反馈：撞击声 + 红屏（按伤害 ×4，夹到 1），由每帧的表现推进淡出。</summary>
    private void ShowHurt(ComponentPlayer player, float damage)
    {
        // The negated test also rejects NaN damage.
        if (player == null || !(damage > 0f))
        {
            return;
        }
        ComponentBody body = player.ComponentBody;
        SubsystemAudio audio = player.Project?.FindSubsystem<SubsystemAudio>(false);
        if (audio != null && body != null)
        {
            // The sound plays whenever audio and body exist, even when the redout below fails.
            audio.PlayRandomSound("Audio/Impacts/Body", 1f, 0f, body.Position, 4f, false);
            m_hurtFeedbackSound++;
        }
        int token = Token(player);
        // A LocalEffectState for this entity takes the redout, so the per-frame fade owns it. For
        // example, damage 0.1 gives 0.4 and damage 0.3 gives 1.2, clamped to 1.
        foreach (LocalEffectState state in m_localEffects.Values)
        {
            if (state.EntityToken == token)
            {
                state.RedFactor = MathUtils.Max(state.RedFactor, MathUtils.Clamp(damage * 4f, 0f, 1f));
                m_hurtRedoutHits++;
                return;
            }
        }
        ComponentScreenOverlays overlays = player.ComponentScreenOverlays;
        if (overlays == null)
        {
            m_hurtRedoutFailures++;
            return;
        }
        // With no effect state for the entity, the overlay is raised once directly.
        overlays.RedoutFactor = MathUtils.Max(overlays.RedoutFactor, MathUtils.Clamp(damage * 4f, 0f, 1f));
        m_hurtRedoutHits++;
    }

    /// <summary>
    /// 每帧推进本机表现：红屏按每秒保留 20% 淡出；流感黑屏在持续期内升到 1、之后回落；
    /// 恶心绿屏同理，结束时停掉呕吐粒子。覆盖取 Max，不压低引擎本帧自己的值。
    /// </summary>
    private bool AdvanceLocalEffectPresentation(int slot, ComponentPlayer player, LocalEffectState state, float deltaTime, out string reason)
    {
        reason = null;
        // A negative delta counts as no time passing.
        float dt = MathUtils.Max(deltaTime, 0f);
        bool active = state.RedFactor > 0f || state.FluBlackoutFactor > 0f || state.FluBlackoutDuration > 0f
            || state.GreenoutFactor > 0f || state.GreenoutDuration > 0f;
        if (!active)
        {
            // When no effect is active, the overlays are left untouched and true is returned.
            return true;
        }
        ComponentScreenOverlays overlays = player.ComponentScreenOverlays;
        if (overlays == null)
        {
            m_hurtRedoutFailures++;
            reason = "角色没有 ComponentScreenOverlays（受伤 / 病症表现无法显示）";
            // The state is reset and false is returned with a reason.
            state.Reset();
            return false;
        }
        if (state.RedFactor > 0f)
        {
            overlays.RedoutFactor = MathUtils.Max(overlays.RedoutFactor, state.RedFactor);
            // Pow(0.2, dt) keeps 20% per second: 1 becomes 0.2 after 1 s and 0.04 after 2 s. The
            // factor snaps to 0 at 0.01 or below, about 2.9 s after starting from 1.
            state.RedFactor *= MathUtils.Pow(0.2f, dt);
            if (state.RedFactor <= 0.01f) state.RedFactor = 0f;
            m_hurtRedoutFrames++;
        }
        if (state.FluBlackoutDuration > 0f || state.FluBlackoutFactor > 0f)
        {
            // The duration counts down first. While it is positive, the blackout rises 1 per
            // second up to 1, and after that it falls 1 per second.
            state.FluBlackoutDuration = MathUtils.Max(state.FluBlackoutDuration - dt, 0f);
            state.FluBlackoutFactor = state.FluBlackoutDuration > 0f
                ? MathUtils.Min(state.FluBlackoutFactor + dt, 1f)
                : MathUtils.Max(state.FluBlackoutFactor - dt, 0f);
            overlays.BlackoutFactor = MathUtils.Max(overlays.BlackoutFactor, state.FluBlackoutFactor);
            m_fluBlackoutFrames++;
        }
        if (state.GreenoutDuration > 0f || state.GreenoutFactor > 0f)
        {
            state.GreenoutDuration = MathUtils.Max(state.GreenoutDuration - dt, 0f);
            // The greenout rises twice as fast, reaching full in 0.5 s, and falls at 1 per second.
            state.GreenoutFactor = state.GreenoutDuration > 0f
                ? MathUtils.Min(state.GreenoutFactor + 2f * dt, 1f)
                : MathUtils.Max(state.GreenoutFactor - dt, 0f);
            overlays.GreenoutFactor = MathUtils.Max(overlays.GreenoutFactor, state.GreenoutFactor);
            m_fluGreenoutFrames++;
            // Puke particles stop as soon as the duration runs out, while the green tint is still
            // fading.
            if (state.GreenoutDuration <= 0f && state.Puke != null)
            {
                state.Puke.IsStopped = true;
                state.Puke = null;
            }
        }
        return true;
    }

    /// <summary>
    /// 主机的表现事件（咳嗽、喷嚏、恶心、呕吐、着火、灭火）在本机角色上重放：同一键的序号不前进 = 重复，
    /// 超过该种类的生命期 = 过期；声音用本机角色自己的声音名（与主机不同只计数）。
    /// </summary>
    public PlayerEffectApplyStatus ApplyEffect(in PlayerEffectEventSnapshot evt, out string reason)
    {
        reason = null;
        if (!evt.TryValidate(out reason))
        {
            m_fluEffectRejected++;
            return PlayerEffectApplyStatus.Rejected;
        }
        // An event whose sequence equals the last one recorded for its key is reported as a
        // duplicate.
        if (m_effectLastSequence.TryGetValue(evt.Key, out uint last) && evt.Sequence == last)
        {
            m_fluEffectDuplicate++;
            reason = "sequence " + evt.Sequence + " 已处理";
            return PlayerEffectApplyStatus.Duplicate;
        }
        if (!TryResolveLocal(evt.Key.Slot, out _, out ComponentPlayer player, out reason))
        {
            // The sequence is not recorded here, so the same event can be applied once an avatar
            // exists.
            return PlayerEffectApplyStatus.NoAvatar;
        }
        // Age is local game time minus host time, in seconds. For example, with a TTL of 3, an age
        // of 4.2 makes the event stale.
        double age = CurrentGameTime(player) - evt.HostTime;
        if (age > PlayerEffectPolicy.TtlSeconds(evt.Kind))
        {
            m_fluEffectStale++;
            // A stale event still records its sequence, so a resend of it is treated as a
            // duplicate.
            m_effectLastSequence[evt.Key] = evt.Sequence;
            reason = PlayerEffectPolicy.Describe(evt.Kind) + " 已过去 " + age.ToString("F1") + " 秒（生命期 "
                + PlayerEffectPolicy.TtlSeconds(evt.Kind) + " 秒）";
            return PlayerEffectApplyStatus.Stale;
        }
        m_effectLastSequence[evt.Key] = evt.Sequence;
        int slot = evt.Key.Slot;
        ComponentBody body = player.ComponentBody;
        // Effects are placed at 0.9 of the stance height above the body. Without a body, the
        // host's position is used.
        Vector3 position = body != null ? body.Position + new Vector3(0f, body.StanceBoxSize.Y * 0.9f, 0f) : evt.Position;
        Project project = player.Project;

        if (PlayerEffectPolicy.UsesCreatureSound(evt.Kind) || evt.Kind == PlayerEffectKind.FireExtinguish)
        {
            string sound = evt.Sound;
            // Extinguish always keeps the host's sound. Other creature-sound kinds switch to the
            // local voice when it differs from the host's.
            if (evt.Kind != PlayerEffectKind.FireExtinguish)
            {
                string local = ReadLocalSoundName(player, evt.Kind);
                if (!string.IsNullOrEmpty(local) && !string.Equals(local, sound, StringComparison.Ordinal))
                {
                    m_fluEffectSoundMismatch++;
                    sound = local;
                }
            }
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            if (audio != null && !string.IsNullOrEmpty(sound))
            {
                audio.PlaySound(sound, 1f, 0f, position, 4f, false);
                m_fluEffectSounds++;
            }
        }

        if (PlayerEffectPolicy.UsesOverlay(evt.Kind))
        {
            LocalEffectState state = GetOrCreateLocalEffect(slot, player);
            if (evt.Kind == PlayerEffectKind.FluCough || evt.Kind == PlayerEffectKind.FluSneeze)
            {
                // For a cough or sneeze, Strength is the blackout duration in seconds. Taking the
                // Max stops a shorter event from cutting a running one short.
                state.FluBlackoutDuration = MathUtils.Max(state.FluBlackoutDuration, evt.Strength);
            }
            else
            {
                // Puke uses the fixed PukeGreenoutSeconds, and other overlay kinds use Strength.
                state.GreenoutDuration = MathUtils.Max(state.GreenoutDuration,
                    evt.Kind == PlayerEffectKind.SicknessPuke ? PlayerEffectPolicy.PukeGreenoutSeconds : evt.Strength);
            }
        }

        if (PlayerEffectPolicy.UsesParticles(evt.Kind))
        {
            try
            {
                if (evt.Kind == PlayerEffectKind.SicknessPuke)
                {
                    SubsystemParticles particles = project?.FindSubsystem<SubsystemParticles>(false);
                    if (particles != null)
                    {
                        LocalEffectState state = GetOrCreateLocalEffect(slot, player);
                        // Any running puke system is stopped before it is replaced, so the slot
                        // holds at most one.
                        if (state.Puke != null) state.Puke.IsStopped = true;
                        state.Puke = new PukeParticleSystem { Position = position };
                        particles.AddParticleSystem(state.Puke);
                        m_fluEffectParticles++;
                    }
                }
                else if (evt.Kind == PlayerEffectKind.FireIgnite)
                {
                    // This counts only when TryEnsureLocalFireParticles reports success.
                    if (TryEnsureLocalFireParticles(player, slot)) m_fluEffectParticles++;
                }
                else
                {
                    // Any remaining particle kind stops the slot's fire particles.
                    StopLocalFireParticles(slot);
                    m_fluEffectParticles++;
                }
            }
            catch (Exception e)
            {
                // A particle failure is counted and reported, but the event still returns Applied.
                m_fluEffectParticleFailures++;
                Problem("effect-particles:" + slot, "本机槽位 " + slot + " 的 " + PlayerEffectPolicy.Describe(evt.Kind)
                    + " 粒子创建失败：" + e.GetType().Name + " " + e.Message);
            }
        }
        m_fluEffectApplied++;
        return PlayerEffectApplyStatus.Applied;
    }

    /// <summary>本机角色自己的咳嗽 / 喷嚏 / 呻吟 / 呕吐声名；读不到返回 null。</summary>
    private string ReadLocalSoundName(ComponentPlayer player, PlayerEffectKind kind)
    {
        ComponentCreatureSounds sounds = player.Entity.FindComponent<ComponentCreatureSounds>();
        if (sounds == null)
        {
            return null;
        }
        // The default arm maps puke, and any other kind, to m_pukeSound.
        string field = kind switch
        {
            PlayerEffectKind.FluCough => "m_coughSound",
            PlayerEffectKind.FluSneeze => "m_sneezeSound",
            PlayerEffectKind.SicknessNausea => "m_moanSound",
            _ => "m_pukeSound",
        };
        try
        {
            // A missing or non-string value gives null through the cast, and a thrown exception is
            // counted and also gives null.
            return m_parentField.GetParentField(sounds, field, typeof(ComponentCreatureSounds)) as string;
        }
        catch (Exception)
        {
            m_effectSoundReadFailuresLocal++;
            return null;
        }
    }
}
