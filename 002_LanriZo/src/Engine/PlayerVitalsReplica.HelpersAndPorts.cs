/*
 * Holds shared helpers and self-damage handling for a replica that applies player vitals and sleep
 * state, plus the adapters that expose them through three port interfaces. Remote players are
 * resolved by key and local players by slot, both through m_spawner. Warnings and errors are
 * throttled per key through a shared timestamp map. Self-damage handling rolls a local slot's
 * health back to a cached authority value, decays per-slot red-screen residuals each frame, and
 * clears all of its caches on detach. The Describe methods flatten the counters into one
 * diagnostic line, and the explicit interface members forward to the class's own methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using Engine;
using Engine.Graphics;
using Game;
using GameEntitySystem;

namespace LanriZo.Engine
{
    public sealed partial class PlayerVitalsReplica : IPlayerVitalsPort, IPlayerSleepPort, IPlayerSelfDamagePort
    {
        /// <summary>
        /// Resolves a player key to its avatar. The outputs are nulled first, so a caller that gets
        /// false always sees null data and player. m_noAvatar counts a missing avatar or a missing
        /// ComponentPlayer, but not an invalid key.
        /// </summary>
        bool TryResolveAvatar(PlayerKey key, out PlayerData playerData, out ComponentPlayer player, out string reason)
        {
            playerData = null;
            player = null;
            reason = null;

            if (!key.IsValid)
            {
                reason = "玩家键 " + key.ToString() + " 非法";
                return false;
            }

            if (!m_spawner.TryGet(key, out playerData) || playerData == null)
            {
                m_noAvatar++;
                reason = "本机没有玩家键 " + key.ToString() + " 的联机角色（还没建好或已经移除）";
                return false;
            }

            player = playerData.ComponentPlayer;
            if (player == null)
            {
                m_noAvatar++;
                reason = "玩家键 " + key.ToString() + " 的联机角色还没有 ComponentPlayer";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves a local slot to its player. A loaded Project is required first. When the
        /// spawner refuses, its own reason is passed through unchanged, so this method adds text
        /// only for the missing-project and missing-ComponentPlayer cases.
        /// </summary>
        bool TryResolveLocal(int slot, out PlayerData playerData, out ComponentPlayer player, out string reason)
        {
            playerData = null;
            player = null;
            reason = null;

            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return false;
            }

            if (!m_spawner.TryGetLocalPlayer(project, slot, out playerData, out reason))
            {
                return false;
            }

            player = playerData.ComponentPlayer;
            if (player == null)
            {
                reason = "本机槽位 " + slot.ToString() + " 还没有 ComponentPlayer";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Yields an identity value for the player's entity, or 0 when the player or its entity is
        /// null. RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, so this tells
        /// entity instances apart by reference and not by value equality.
        /// </summary>
        static int Token(ComponentPlayer player)
        {
            return player?.Entity == null ? 0 : RuntimeHelpers.GetHashCode(player.Entity);
        }

        /// <summary>
        /// Every field write goes through m_parentField with an explicit declaring type, so the
        /// field name is looked up on that type and not on the runtime type of target.
        /// </summary>
        void WriteField(object target, string field, object value, Type declaringType)
        {
            m_parentField.ModifyParentField(target, field, value, declaringType);
        }

        /// <summary>
        /// Unlike Problem and Error, this is not throttled, and it does nothing when no diagnostics
        /// sink is attached.
        /// </summary>
        void Info(string message)
        {
            m_diagnostics?.Info(m_ownerId, message);
        }

        /// <summary>
        /// Logs at most once per key within each ProblemLogMs window. The timestamp is stored only
        /// when a message passes, so suppressed calls do not push the window out. With a window of
        /// 5000 ms, calls at 0, 3000 and 6000 ms log only at 0 and 6000. The timestamp is recorded
        /// even when m_diagnostics is null.
        /// </summary>
        void Problem(string key, string message)
        {
            long now = Environment.TickCount64;
            if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = now;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Shares m_lastProblemMs with Problem, so a warning and an error under the same key also
        /// throttle each other.
        /// </summary>
        void Error(string key, string message, Exception exception)
        {
            long now = Environment.TickCount64;
            if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = now;
            m_diagnostics?.Error(m_ownerId, message, exception);
        }

        /// <summary>
        /// A mutable per-player record of sleep flags, timing and fade factors, kept as a class so
        /// it can be updated in place through a stored reference.
        /// </summary>
        sealed class LocalSleepState
        {
            public int EntityToken;
            public bool Sleeping;
            public bool Dead;
            public bool AllowManualWake;
            public bool ForcedSleep;
            public bool HasPresentation;
            public double SleepStartTime;
            public float ElapsedAtReport;
            public double GameTimeAtReport;
            public float Factor;
            public float MessageFactor;
            public bool ControlsOwned;
            public bool ForcedReported;
            public bool LegacyReported;
        }

        /// <summary>
        /// TextureIndex starts at int.MinValue and not 0, so it cannot equal a real texture index
        /// of 0 before one is assigned. Each state owns its own readonly interpolators, created
        /// once with the state. The health and food bars are built with different second arguments.
        /// </summary>
        sealed class LocalHudState
        {
            public int EntityToken;
            public PlayerVitalsHudValues Values;
            public bool Dead;
            public float TargetFreezeProgress;
            public uint TargetFreezeStage;
            public bool HasFreezeTarget;
            public bool FreezeLegacy;
            public int TextureIndex = int.MinValue;
            public readonly PlayerPresentationInterpolator Freeze = new PlayerPresentationInterpolator();
            public readonly PlayerPresentationInterpolator HealthBar = new PlayerPresentationInterpolator(0.12f, 6f);
            public readonly PlayerPresentationInterpolator FoodBar = new PlayerPresentationInterpolator(0.12f, 2f);
        }

        sealed class LocalEffectState
        {
            public int EntityToken;
            public float RedFactor;
            public float FluBlackoutDuration;
            public float FluBlackoutFactor;
            public float GreenoutDuration;
            public float GreenoutFactor;
            public PukeParticleSystem Puke;
            /// <summary>
            /// The puke particle system is marked stopped before its reference is dropped, so a
            /// running system is told to end instead of only being forgotten.
            /// </summary>
            public void Reset()
            {
                RedFactor = 0f;
                FluBlackoutDuration = 0f;
                FluBlackoutFactor = 0f;
                GreenoutDuration = 0f;
                GreenoutFactor = 0f;
                if (Puke != null)
                {
                    Puke.IsStopped = true;
                    Puke = null;
                }
            }
        }

        /// <summary>
        /// Per-player record of the last effect values seen on an authority player, together with a
        /// sequence counter.
        /// </summary>
        sealed class AuthorityEffectWatch
        {
            public int Token;
            public bool Seeded;
            public float CoughDuration;
            public float SneezeDuration;
            public bool HasNausea;
            public double NauseaTime;
            public bool HasPuke;
            public double PukeTime;
            public float FireDuration;
            public uint Sequence;
        }

        /// <summary>
        /// Groups the death gate dialog, the entity tokens and the revision for one local death,
        /// with a respawn window owned for the life of this record.
        /// </summary>
        sealed class LocalDeathState
        {
            public Dialog GateDialog;
            public int GateToken;
            public int DeathToken;
            public readonly PlayerRespawnWindow Window = new PlayerRespawnWindow();
            public int ReplayedToken;
            public uint DeathRevision;
        }

        /// <summary>
        /// Adapter that lets the engine's update loop drive GuardLocalSelfDamage once per Update
        /// call. It keeps only a reference to its owner.
        /// </summary>
        sealed class SelfDamageGuard : IUpdateable
        {
            readonly PlayerVitalsReplica m_owner;

            public SelfDamageGuard(PlayerVitalsReplica owner)
            {
                m_owner = owner;
            }

            /// <summary>
            /// A raw negative value cast to UpdateOrder and not a named member; the engine uses it
            /// to place this guard in its update sequence.
            /// </summary>
            public UpdateOrder UpdateOrder => (UpdateOrder)(-100);

            public void Update(float dt)
            {
                m_owner.GuardLocalSelfDamage();
            }
        }

        enum ActivePlayerState
        {
            /// <summary>
            /// None is the zero value, so a default-initialized field of this type reads as None.
            /// </summary>
            None = 0,
            Alive = 1,
            Dead = 2
        }

        /// <summary>
        /// Rolls a local slot's health back to the authority value cached for that slot. The steps
        /// are: look up the cache, resolve the player, write health and the related fields only if
        /// they differ, then repair a lingering death state. If the cache lookup succeeds but a
        /// later step fails, health still carries the cached value while false is returned.
        /// </summary>
        public bool TryRestoreLocalAuthorityHealth(
            PlayerKey key, out float health, out string reason)
        {
            health = 0f;
            reason = null;

            // 只有这一槽接管过【主机权威】才有可回滚的目标值
            if (!m_localAuthorityHealth.TryGetValue(key.Slot, out health))
            {
                reason = "本机槽位 " + key.Slot + " 还没有主机权威生命缓存"
                    + "（没有可回滚的目标值）";
                return false;
            }

            if (!TryResolveLocal(key.Slot, out _, out ComponentPlayer player, out reason))
            {
                return false;
            }

            ComponentHealth health_component = player.ComponentHealth;
            if (health_component == null)
            {
                reason = "本机槽位 " + key.Slot + " 缺少 ComponentHealth";
                return false;
            }

            try
            {
                // The 0.001 tolerance skips redundant reflective writes: a current 80.0005 against
                // a cached 80 writes nothing. The death-state repair below still runs in that
                // case.
                if (MathUtils.Abs(health_component.Health - health) > 0.001f)
                {
                    // 退场直接写字段——绝不挂衰减动画（扣血也不挂），
                    // 否则 change 会继续把生命带偏
                    WriteField(health_component, "<Health>k__BackingField", health,
                        typeof(ComponentHealth));
                    // 基类私有自动属性的字段名由 C# 编译器生成，不作兼容承诺：
                    // HealthChange = 0（ComponentHealth.Health setter 的同步写法）、
                    // m_lastHealth = 权威值（setter 的 value > 0 分支）、
                    // <DeathTime>k__BackingField = null（setter.Health > 0 → SetDeathTime(null)）。
                    m_parentField.ModifyParentField(health_component,
                        "<HealthChange>k__BackingField", 0f, typeof(ComponentHealth));
                    // Only a positive cached value clears the last-health, cause-of-death and
                    // death-time fields. A value of zero or less writes only Health and
                    // HealthChange, which leaves any death record in place.
                    if (health > 0f)
                    {
                        m_parentField.ModifyParentField(health_component,
                            "m_lastHealth", health, typeof(ComponentHealth));
                        m_parentField.ModifyParentField(health_component,
                            "<CauseOfDeath>k__BackingField", string.Empty,
                            typeof(ComponentHealth));
                        m_parentField.ModifyParentField(health_component,
                            "<DeathTime>k__BackingField", null, typeof(ComponentHealth));
                    }

                    // The HUD bar is set straight away, so the display matches the rolled-back
                    // value in the same frame.
                    ComponentGui gui = player.ComponentGui;
                    if (gui?.HealthBarWidget != null)
                    {
                        gui.HealthBarWidget.Value = health;
                    }

                    m_healthWrites++;
                    m_selfDamageRollbacks++;
                }

                // 被预测压成 true 的引擎死亡状态也属同一次错误：
                // 生命回到正值时必须清除 PlayerData 的死亡状态。
                // 这只修正本机呈现，不把本机槽位伪装成远端镜像。
                if (health > 0f && player.PlayerData != null &&
                    m_parentField.GetParentField(player.PlayerData, "m_playerDeathTime",
                        typeof(PlayerData)) != null)
                {
                    // This is checked separately from the health write, so a slot whose health
                    // already matched but whose PlayerData still carries a death time is repaired
                    // too.
                    m_selfDamageLocalDeathsRepaired++;
                    RestorePlayerDataToPlaying(key.Slot, player);
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from the reflective reads or writes lands here, is counted, and is
                // logged once per throttle window under a key that includes the player key.
                m_selfDamageRollbackFailures++;
                reason = "回滚本机槽位 " + key.Slot
                    + " 的权威生命失败：" + exception.GetType().Name + " "
                    + exception.Message;
                Error("self-damage-rollback:" + key, reason, exception);
                return false;
            }
        }

        /// <summary>每帧把 m_selfDamageRedout 的残差刷进本机 ComponentScreenOverlays.RedoutFactor。
        /// 只遍历本机玩家——远端角色的红屏不归这里管。</summary>
        public int RefreshLocalSelfDamagePresentation(float deltaTime, out string reason)
        {
            reason = null;
            // With nothing pending, this returns before collecting local players at all.
            if (m_selfDamageRedout.Count == 0)
            {
                return 0;
            }
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（自我伤害红屏无法刷新）";
                return 0;
            }

            // Local players are collected into a reused buffer. hasMore means more local players
            // exist than the buffer took, and only those collected can be refreshed.
            if (!m_spawner.TryCollectLocalPlayers(project, m_selfDamageLocalBuffer,
                    out bool hasMore, out string collectReason))
            {
                m_selfDamageRedoutFailures++;
                reason = "读取本机角色失败："
                    + (collectReason ?? "端口没有给原因");
                return 0;
            }
            if (hasMore)
            {
                Problem("self-damage-redout-too-many",
                    "本机角色数超过引擎上限（" + collectReason
                    + "）→ 红屏只刷新前 " + 4 + " 个槽位");
            }

            // Decay per second is a factor of 0.2, and a negative dt is clamped so the factor
            // becomes 1. At dt 0.016 the factor is about 0.975, so a residual of 0.5 becomes about
            // 0.487. A residual of 0.05 held for one second drops to about 0.01 and is removed.
            float decay = MathUtils.Pow(0.2f, MathUtils.Max(deltaTime, 0f));
            int refreshed = 0;
            string problem = null;
            // 残差每帧乘以 Pow(0.2, dt)，不高于 0.01 时移除。
            // 写值时再取 Max——某帧引擎把红屏抬得更高时不压低它。
            m_selfDamageRedoutSlots.Clear();
            foreach (int slot in m_selfDamageRedout.Keys)
            {
                m_selfDamageRedoutSlots.Add(slot);
            }
            for (int report = 0; report < m_selfDamageRedoutSlots.Count; report++)
            {
                int slot = m_selfDamageRedoutSlots[report];
                // Decay and removal happen before the player lookup, so a slot with no usable
                // player still fades out and leaves the map.
                float residual = m_selfDamageRedout[slot] * decay;
                if (residual <= 0.01f)
                {
                    m_selfDamageRedout.Remove(slot);
                    continue;
                }
                m_selfDamageRedout[slot] = residual;
                // The slot number is used as an index into the collected buffer, so this relies on
                // buffer position matching slot. A slot outside the buffer resolves to null and
                // counts as a failure.
                ComponentPlayer player = slot >= 0 && slot < m_selfDamageLocalBuffer.Count
                    ? m_selfDamageLocalBuffer[slot]?.ComponentPlayer
                    : null;
                if (player == null)
                {
                    m_selfDamageRedoutFailures++;
                    problem ??= "槽位 " + slot + " 还没有 ComponentPlayer";
                    continue;
                }
                ComponentScreenOverlays overlays = player.ComponentScreenOverlays;
                if (overlays == null)
                {
                    m_selfDamageRedoutFailures++;
                    problem ??= "槽位 " + slot + " 缺少 ComponentScreenOverlays";
                    continue;
                }
                // Example: with the engine at 0.6 and a residual of 0.4, the value stays 0.6; at
                // 0.2 it is raised to 0.4.
                overlays.RedoutFactor = MathUtils.Max(overlays.RedoutFactor, residual);
                refreshed++;
                m_selfDamageRedoutFrames++;
            }
            // Only the first problem text is kept as the reason, while the failure counter records
            // every miss. The return value counts slots actually written this frame.
            reason = problem;
            return refreshed;
        }
        /// <summary>
        /// Removes the guard and empties every self-damage cache. Afterwards
        /// TryRestoreLocalAuthorityHealth fails for each slot and no residual is refreshed until
        /// new entries are added.
        /// </summary>
        public void DetachSelfDamage()
        {
            RemoveSelfDamageGuard();
            m_selfDamageRedout.Clear();
            m_selfDamageRedoutSlots.Clear();
            m_localAuthorityHealth.Clear();
            m_selfDamageLocalBuffer.Clear();
        }

        /// <summary>
        /// Besides the counters, this reports the current sizes of the authority-health cache and
        /// the pending red-screen map.
        /// </summary>
        public string DescribeSelfDamage()
        {
            return "selfDamageEngine{guardInstalls=" + m_selfDamageGuardInstalls
                + " guardRemovals=" + m_selfDamageGuardRemovals
                + " guardFrames=" + m_selfDamageGuardFrames
                + " localPredictionsCanceled=" + m_selfDamageLocalPredictionsCanceled
                + " localDeathsRepaired=" + m_selfDamageLocalDeathsRepaired
                + " noAuthority=" + m_selfDamageGuardNoAuthority
                + " guardFailures=" + m_selfDamageGuardFailures
                + " authorityApplied=" + m_selfDamageAuthorityApplies
                + " authorityFailures=" + m_selfDamageAuthorityFailures
                + " localResults=" + m_selfDamageLocalResults
                + " localResultFailures=" + m_selfDamageLocalResultFailures
                + " rollbacks=" + m_selfDamageRollbacks
                + " rollbackFailures=" + m_selfDamageRollbackFailures
                + " feedbackSounds=" + m_selfDamageFeedbackSounds
                + " redoutArms=" + m_selfDamageRedoutArms
                + " redoutFrames=" + m_selfDamageRedoutFrames
                + " redoutFailures=" + m_selfDamageRedoutFailures
                + " authorityHealthSlots=" + m_localAuthorityHealth.Count
                + " redoutPending=" + m_selfDamageRedout.Count + "}";
        }

        /// <summary>
        /// This does more than read fields: it calls CountActiveRespawnWindows and the level
        /// counters' Describe, and it appends DescribeSelfDamage at the end. The effect sound-read
        /// failures shown are the sum of two counters, and the freeze host value is formatted to
        /// three decimals.
        /// </summary>
        public string Describe()
        {
            return "vitalsEngine{authorityCap=" + m_authorityCaptures + "/" + m_authorityCaptureFailures
                + " polls=" + m_slotPolls + " healthWrites=" + m_healthWrites
                + " vitalWrites=" + m_vitalsWrites + " condWrites=" + m_conditionWrites
                + " sleepWrites=" + m_sleepWrites + " deathVisuals=" + m_deathVisuals
                + " respawnResets=" + m_respawnResets + " localApply=" + m_localApplies
                + " localDeaths=" + m_localDeaths + " localRespawns=" + m_localRespawns
                + " engineDeaths=" + m_deathScreensShown
                + " terminalTaps=" + m_terminalDeathTaps
                + " deathTapLevels=" + m_deathTapLevelsIgnored
                + " playerDataRestores=" + m_localPlayerDataRestores
                + " rejectedUi=" + m_respawnRejectedMessages
                + " gateShown=" + m_gateShown + " gateHidden=" + m_gateHidden
                + " gateFail=" + m_gateFailures
                + " gateCover=" + m_gateCoverNeutralized
                + " gateCoverMiss=" + m_gateCoverMisses
                + " gateOpen=" + m_localDeathStates.Count
                + " deathEpochs=" + m_localDeathEpoch.Count
                + " engineRemove=" + m_engineRespawnExecuted + "/" + m_engineRespawnFailures
                + " replay=" + m_replayApplied + "/" + m_replayFailures
                + " replayWait=" + m_replayWaitFrames
                + " respawnInventoryDroppedByEngine="
                + m_respawnInventoryDroppedByEngine
                + " staleDeathRejects=" + m_staleDeathRejects
                + " replicaWindowOpened=" + m_replicaWindowOpened
                + " replicaWindowSuppressed="
                + m_replicaWindowDeadSuppressed
                + " replicaWindowClosed=" + m_replicaWindowClosed
                + " replicaWindowNewDeath=" + m_replicaWindowNewDeath
                + " replicaWindowCleanupFail="
                + m_replicaWindowCleanupFailures
                + " replicaWindowActive=" + CountActiveRespawnWindows()
                + " hudWrites=" + m_hudWrites
                + " hudRefresh=" + m_hudPresentationRefreshes
                + " tempTex=" + m_hudTemperatureTextures
                + " ice=" + m_hudIceWrites
                + " hudFail=" + m_hudPresentationFailures
                + " hudNonFinite="
                + m_hudNonFinite
                + " freezeHostValue="
                + m_freezeHostValue.ToString("F3")
                + " freezeClientApplied="
                + m_freezeClientApplied
                + " freezeInterpolatedFrames="
                + m_freezeInterpolatedFrames
                + " freezeStageChanges="
                + m_freezeStageChanges
                + " freezeLegacy="
                + m_freezeLegacy
                + " freezeInvalid="
                + m_freezeInvalid
                + " freezeCaptureFailures="
                + m_freezeCaptureFailures
                + " freezeSeeds="
                + m_freezeSeeds
                + " iceFactorWriteFailures="
                + m_iceFactorWriteFailures
                + " hurtFeedbackSound=" + m_hurtFeedbackSound
                + " hurtFeedbackRedout=" + m_hurtRedoutHits
                + " hurtFeedbackFrames=" + m_hurtRedoutFrames
                + " hurtFeedbackFailures=" + m_hurtRedoutFailures
                + " remoteHurtFlash=" + m_hurtFlashes
                + " fluEffectApplied=" + m_fluEffectApplied
                + " fluEffectSound=" + m_fluEffectSounds
                + " fluEffectParticles=" + m_fluEffectParticles
                + " fluEffectParticleFail=" + m_fluEffectParticleFailures
                + " fluEffectRejected=" + m_fluEffectRejected
                + " fluEffectDuplicate=" + m_fluEffectDuplicate
                + " fluEffectStale=" + m_fluEffectStale
                + " fluEffectSoundMismatch=" + m_fluEffectSoundMismatch
                + " fluBlackoutFrames=" + m_fluBlackoutFrames
                + " fluGreenoutFrames=" + m_fluGreenoutFrames
                + " fluEffectPolls=" + m_effectPolls
                + " fluEffectEmitted=" + m_effectEventsEmitted
                + " fluEffectPollFailures=" + m_effectPollFailures
                + " fluEffectPositionFailures=" + m_effectPositionFailures
                + " fluEffectSoundReadFailures=" + (m_effectSoundReadFailures + m_effectSoundReadFailuresLocal)
                + " effectStates=" + m_localEffects.Count
                + " localSimOff=" + m_localSimDisabledNew + "/" + m_localSimDisableRuns
                + " localSimOn=" + m_localSimRestores
                + " avatarReads=" + m_avatarReads + " noAvatar=" + m_noAvatar
                + " applyFail=" + m_applyFailures
                + " avatarRespawns=" + m_avatarRespawns + "/" + m_avatarRespawnFailures
                + " respawnAnchorFail=" + m_respawnAnchorFailures
                + " suppressRuns=" + m_suppressRuns
                + " suppressedNew=" + m_suppressedNew
                + " suppressed=" + m_suppressedTokens.Count
                + " missing=" + m_suppressedMissing
                + " deathParticleFail=" + m_deathParticleFailures
                + " sleepStates=" + m_localSleep.Count
                + " sleepRuns=" + m_sleepPresentationRuns
                + " sleepNoteFail=" + m_sleepNoteFailures
                + " authoritySleepReads=" + m_authoritySleepReads
                + " authorityWakes=" + m_authorityWakes
                + " authoritySleeps=" + m_authoritySleeps
                + " sleepAuthorityFail=" + m_sleepAuthoritySleepFailures
                + " localSleepReverts=" + m_sleepLocalReverts
                + " localSleepForced=" + m_sleepLocalForcedRejected
                + " sleepRejectMsg=" + m_sleepRejectMessages
                + " " + m_levelCounters.Describe()
                + " levelHalvedDeaths=" + m_hostLevelAuthority.ActiveDeaths + "} "
                + DescribeSelfDamage();
        }

        /// <summary>
        /// The explicit interface members below all pass their arguments, including in and out
        /// parameters, straight to the class's same-named methods, which adds nothing of its own.
        /// </summary>
        PlayerEffectApplyStatus IPlayerVitalsPort.ApplyEffect(
            in PlayerEffectEventSnapshot evt,
            out string reason)
        {
            return ApplyEffect(evt, out reason);
        }

        PlayerVitalsApplyStatus IPlayerVitalsPort.ApplyLocalVitals(
            PlayerKey key,
            in PlayerVitalsSnapshot snapshot,
            out string reason)
        {
            return ApplyLocalVitals(key, snapshot, out reason);
        }

        PlayerVitalsApplyStatus IPlayerVitalsPort.ApplyLocalVitalEvent(
            in PlayerVitalEventSnapshot evt,
            out string reason)
        {
            return ApplyLocalVitalEvent(evt, out reason);
        }

        PlayerVitalsApplyStatus IPlayerVitalsPort.ApplyRemoteVitals(
            PlayerKey key,
            in PlayerVitalsSnapshot snapshot,
            out string reason)
        {
            return ApplyRemoteVitals(key, snapshot, out reason);
        }

        PlayerVitalsApplyStatus IPlayerVitalsPort.ApplyVitalEvent(
            in PlayerVitalEventSnapshot evt,
            out string reason)
        {
            return ApplyVitalEvent(evt, out reason);
        }

        PlayerRespawnReplayStatus IPlayerVitalsPort.TryReplayLocalRespawn(
            PlayerKey key,
            in PlayerRespawnReplayRequest request,
            out string reason)
        {
            return TryReplayLocalRespawn(key, request, out reason);
        }

        bool IPlayerSleepPort.NoteLocalSleepReport(
            PlayerKey key,
            in PlayerVitalsSnapshot snapshot,
            out string reason)
        {
            return NoteLocalSleepReport(key, snapshot, out reason);
        }

        /// <summary>
        /// All three out values come unchanged from the class method, so the port reports sound and
        /// red-screen arming exactly as that method decided.
        /// </summary>
        bool IPlayerSelfDamagePort.TryApplyLocalSelfDamageResult(
            PlayerKey key,
            in PlayerSelfDamageResultData result,
            out bool playedSound,
            out bool redoutArmed,
            out string reason)
        {
            return TryApplyLocalSelfDamageResult(
                key,
                result,
                out playedSound,
                out redoutArmed,
                out reason);
        }

    }
}
