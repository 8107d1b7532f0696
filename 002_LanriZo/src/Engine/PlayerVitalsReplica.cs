/*
 * Replicates player health, vital stats and death state between a host and its clients. On the
 * host, CaptureAuthorityVitals, PollAuthoritySlots and PollAuthorityEffects read the local player
 * slots (keyed with client id 0) and every avatar held by the spawner, always sorted by client id
 * and then slot. They return snapshots, slot samples and effect events for the caller to send. On
 * a client, ApplyLocalVitals and ApplyLocalVitalEvent validate incoming data, resolve the local
 * slot and hand it to ApplyLocalState, ApplyLocalDeath or ApplyLocalRespawn. Per-player state
 * lives in dictionaries that persist between calls, keyed by PlayerKey on the host side and by
 * slot index on the client side, and the long fields accumulate diagnostic counts.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LocalPort = LanriZo.Modules.IPlayerVitalsPort;

namespace LanriZo.Engine
{
    /// <summary>
    /// 玩家生命、饥饿、口渴、体温、病程，以及死亡 / 重生的权威同步面。
    /// 主机侧抓取本机玩家与联机化身的状态和表现事件；客户端侧把收到的快照与事件写回本机玩家。
    /// </summary>
    public sealed partial class PlayerVitalsReplica : LocalPort, IPlayerSleepPort, IPlayerSelfDamagePort
    {
        private const long ProblemLogMs = 10000L;
        private const float FullHealth = 1f;
        private const double EngineDeathTapGuardSeconds = 1.5;
        private const float DefaultTemperature = 12f;
        private readonly NetworkAvatarSpawner m_spawner;
        private readonly IModParentField m_parentField;
        private readonly IModuleDiagnostics m_diagnostics;
        private readonly string m_ownerId;
        private readonly Dictionary<string, long> m_lastProblemMs =
            new Dictionary<string, long>(StringComparer.Ordinal);

        private long m_respawnAnchorFailures;
        private SelfDamageGuard m_selfDamageGuard;
        private Project m_selfDamageGuardProject;
        private long m_selfDamageGuardInstalls;
        private long m_selfDamageGuardRemovals;
        private long m_selfDamageGuardFrames;
        private long m_selfDamageLocalPredictionsCanceled;
        private long m_selfDamageLocalDeathsRepaired;
        private long m_selfDamageGuardNoAuthority;
        private long m_selfDamageGuardFailures;
        private long m_selfDamageAuthorityApplies;
        private long m_selfDamageAuthorityFailures;
        private long m_selfDamageLocalResults;
        private long m_selfDamageLocalResultFailures;
        private long m_selfDamageRollbacks;
        private long m_selfDamageRollbackFailures;
        private long m_selfDamageFeedbackSounds;
        private long m_selfDamageRedoutArms;
        private long m_selfDamageRedoutFrames;
        private long m_selfDamageRedoutFailures;

        private long m_authorityCaptures;
        private long m_authorityCaptureFailures;
        private long m_slotPolls;
        private long m_healthWrites;
        private long m_vitalsWrites;
        private long m_conditionWrites;
        private long m_sleepWrites;
        private long m_deathVisuals;
        private long m_respawnResets;
        private long m_applyFailures;
        private long m_noAvatar;
        private long m_avatarReads;
        private long m_localApplies;
        private long m_localDeaths;
        private long m_localRespawns;
        private long m_deathScreensShown;
        private long m_terminalDeathTaps;
        private long m_deathTapLevelsIgnored;
        private long m_respawnRejectedMessages;
        private long m_replicaWindowOpened;
        private long m_replicaWindowDeadSuppressed;
        private long m_replicaWindowClosed;
        private long m_replicaWindowNewDeath;
        private long m_replicaWindowCleanupFailures;
        private long m_gateShown;
        private long m_gateHidden;
        private long m_gateFailures;
        private long m_gateCoverNeutralized;
        private long m_gateCoverMisses;
        private long m_engineRespawnExecuted;
        private long m_engineRespawnFailures;
        private long m_replayApplied;
        private long m_replayWaitFrames;
        private long m_replayFailures;
        private long m_respawnInventoryDroppedByEngine;
        private long m_staleDeathRejects;
        private long m_localPlayerDataRestores;
        private long m_hudWrites;
        private long m_hudPresentationRefreshes;
        private long m_hudTemperatureTextures;
        private long m_hudIceWrites;
        private long m_hudPresentationFailures;
        private long m_hudNonFinite;
        private float m_freezeHostValue;
        private long m_freezeClientApplied;
        private long m_freezeInterpolatedFrames;
        private long m_freezeStageChanges;
        private long m_freezeLegacy;
        private long m_freezeInvalid;
        private long m_freezeCaptureFailures;
        private long m_freezeSeeds;
        private long m_iceFactorWriteFailures;
        private long m_hurtFeedbackSound;
        private long m_hurtRedoutHits;
        private long m_hurtRedoutFrames;
        private long m_hurtRedoutFailures;
        private long m_hurtFlashes;
        private long m_effectPolls;
        private long m_effectPollFailures;
        private long m_effectEventsEmitted;
        private long m_effectPositionFailures;
        private long m_effectSoundReadFailures;
        private long m_fluEffectApplied;
        private long m_fluEffectSounds;
        private long m_fluEffectParticles;
        private long m_fluEffectRejected;
        private long m_fluEffectDuplicate;
        private long m_fluEffectStale;
        private long m_fluEffectSoundMismatch;
        private long m_fluEffectParticleFailures;
        private long m_fluBlackoutFrames;
        private long m_fluGreenoutFrames;
        private long m_effectSoundReadFailuresLocal;
        private long m_localSimDisableRuns;
        private long m_localSimDisabledNew;
        private long m_localSimRestores;
        private long m_suppressRuns;
        private long m_suppressedNew;
        private long m_suppressedMissing;
        private long m_deathParticleFailures;
        private long m_avatarRespawns;
        private long m_avatarRespawnFailures;
        private long m_authoritySleepReads;
        private long m_authorityWakes;
        private long m_authoritySleeps;
        private long m_sleepAuthoritySleepFailures;
        private long m_sleepLocalReverts;
        private long m_sleepLocalForcedRejected;
        private long m_sleepRejectMessages;
        private long m_sleepNoteFailures;
        private long m_sleepPresentationRuns;

        public System.Action<PlayerKey> AuthoritySpawnPointChanged { get; set; }

        private readonly Dictionary<PlayerKey, int> m_suppressedTokens = new Dictionary<PlayerKey, int>();
        private readonly Dictionary<int, int> m_disabledLocalSlots = new Dictionary<int, int>();
        private readonly Dictionary<int, OnFireParticleSystem> m_localFireParticles =
            new Dictionary<int, OnFireParticleSystem>();
        private readonly HashSet<int> m_localDeadSlots = new HashSet<int>();
        private readonly Dictionary<int, float> m_localAuthorityHealth = new Dictionary<int, float>();
        private readonly Dictionary<int, float> m_selfDamageRedout = new Dictionary<int, float>();
        private readonly List<PlayerData> m_selfDamageLocalBuffer = new List<PlayerData>(4);
        private readonly List<int> m_selfDamageRedoutSlots = new List<int>(4);
        private readonly Dictionary<int, LocalHudState> m_localHud = new Dictionary<int, LocalHudState>();
        private readonly List<PlayerData> m_localRefreshBuffer = new List<PlayerData>(4);
        private readonly Dictionary<int, LocalSleepState> m_localSleep = new Dictionary<int, LocalSleepState>();
        private readonly Dictionary<int, LocalDeathState> m_localDeathStates =
            new Dictionary<int, LocalDeathState>();
        private readonly Dictionary<int, uint> m_localDeathEpoch = new Dictionary<int, uint>();

        private readonly Dictionary<PlayerKey, uint> m_freezeHostStage = new Dictionary<PlayerKey, uint>();
        private readonly Dictionary<PlayerKey, float> m_flashHealth = new Dictionary<PlayerKey, float>();
        private readonly Dictionary<int, LocalEffectState> m_localEffects = new Dictionary<int, LocalEffectState>();
        /// <summary>
        /// Per-avatar baseline used by PollAuthorityEffects. An entry is created the first time a
        /// key with a body is polled. Later polls reuse it, and Seeded is cleared when the token
        /// changes or a read throws, so the next poll rebuilds the baseline instead of emitting
        /// events.
        /// </summary>
        private readonly Dictionary<PlayerKey, AuthorityEffectWatch> m_effectWatch =
            new Dictionary<PlayerKey, AuthorityEffectWatch>();
        /// <summary>
        /// Kept separate from the Sequence stored in each AuthorityEffectWatch.
        /// </summary>
        private readonly Dictionary<PlayerKey, uint> m_effectLastSequence = new Dictionary<PlayerKey, uint>();

        private readonly HostAvatarLevelAuthority m_hostLevelAuthority = new HostAvatarLevelAuthority();
        private readonly PlayerLevelCounters m_levelCounters = new PlayerLevelCounters();
        private readonly Dictionary<int, float> m_localAuthorityLevel = new Dictionary<int, float>();
        private readonly Dictionary<int, uint> m_localAuthorityLevelRevision = new Dictionary<int, uint>();
        private readonly Dictionary<int, uint> m_localLevelAppliedRevision = new Dictionary<int, uint>();
        private readonly HashSet<int> m_localLevelRespawnPending = new HashSet<int>();

        public PlayerVitalsReplica(
            NetworkAvatarSpawner spawner,
            IModParentField parentField,
            IModuleDiagnostics diagnostics,
            string ownerId)
        {
            // Spawner and parent-field access are required, and a null for either fails
            // construction at once. Diagnostics is stored as given, so it may be null.
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
            m_diagnostics = diagnostics;
            // A null or empty owner id falls back to "player-vitals".
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-vitals" : ownerId;
        }

        /// <summary>
        /// 主机侧：读本机玩家槽位 + 联机化身，封装成快照。
        /// 化身缺失或组件空 → 少一条而非抛异常 / 拿别的角色顶替。
        /// </summary>
        public int CaptureAuthorityVitals(List<PlayerVitalsSnapshot> target, out string reason)
        {
            reason = null;
            // A missing container returns 0 without touching the failure counter, because there is
            // nothing to clear or fill.
            if (target == null)
            {
                reason = "调用方没有给上报容器";
                return 0;
            }
            // The list is cleared first, so it holds only this call's snapshots even when the call
            // returns early below.
            target.Clear();
            var project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                m_authorityCaptureFailures++;
                return 0;
            }
            var written = 0;
            var locals = new List<PlayerData>(4);
            // If enumerating local players fails or finds none, capture still continues with the
            // network avatars. Only the local part is dropped.
            if (!m_spawner.TryCollectLocalPlayers(project, locals, out var localTooMany, out var localReason)
                || locals.Count == 0)
            {
                Problem("authority-local", "本机角色枚举失败：" + (localReason ?? "端口没有给原因") + " → 只抓联机化身（不拿别的角色顶替）");
            }
            else
            {
                // When too many local players are reported, the problem is logged, but every
                // player that was collected is still captured.
                if (localTooMany)
                {
                    Problem("authority-too-many", localReason);
                }
                // The loop index is the slot number. A skipped slot does not shift later ones:
                // with slot 1 missing, slot 2 is still keyed (0, 2).
                for (var i = 0; i < locals.Count; i++)
                {
                    var player = locals[i]?.ComponentPlayer;
                    // A slot is skipped if it lacks ComponentPlayer, ComponentHealth or
                    // ComponentVitalStats, which CaptureOne relies on.
                    if (player?.ComponentHealth == null || player.ComponentVitalStats == null)
                    {
                        Problem("authority-local-missing:" + i,
                            "本机槽位 " + i + " 还没有 ComponentPlayer / ComponentHealth / ComponentVitalStats → 本拍不报它（绝不拿别的角色的值顶替）");
                        m_authorityCaptureFailures++;
                        continue;
                    }
                    var key = new PlayerKey(0, i);
                    // The level is read before ExtinguishHostPlayerInWater runs. Because the
                    // extinguish step comes before CaptureOne, whatever it changes on the player
                    // is part of the snapshot.
                    var hostLevel = ReadCapturedLevel(locals[i], key);
                    ExtinguishHostPlayerInWater(player);
                    target.Add(CaptureOne(key, player, hostLevel));
                    written++;
                }
            }
            // The keys are copied out and sorted so the output order is deterministic. Keys (2,0),
            // (1,1), (1,0) come out as (1,0), (1,1), (2,0).
            var remoteKeys = new List<PlayerKey>();
            foreach (var key in m_spawner.Keys)
            {
                remoteKeys.Add(key);
            }
            remoteKeys.Sort(CompareKeys);
            for (var i = 0; i < remoteKeys.Count; i++)
            {
                var key = remoteKeys[i];
                // An avatar the spawner cannot return, or one without a player component, is
                // skipped and counted as a failure. Other avatars are still captured.
                if (!m_spawner.TryGet(key, out var data) || data?.ComponentPlayer == null)
                {
                    Problem("authority-avatar-missing:" + key,
                        "联机化身 " + key + " 还没有 ComponentPlayer → 本拍不报它（不拿别的角色的值顶替）");
                    m_authorityCaptureFailures++;
                    continue;
                }
                var player = data.ComponentPlayer;
                if (player.ComponentHealth == null || player.ComponentVitalStats == null)
                {
                    Problem("authority-avatar-components:" + key,
                        "联机化身 " + key + " 缺少 ComponentHealth / ComponentVitalStats → 本拍不报它");
                    m_authorityCaptureFailures++;
                    continue;
                }
                // Health at or below zero marks the avatar as dead for ReadHostAuthorityLevel.
                // This is the same rule SampleOne uses.
                var isDeadNow = player.ComponentHealth.Health <= 0f;
                var hostLevel = ReadHostAuthorityLevel(key, data, player, isDeadNow);
                ExtinguishHostPlayerInWater(player);
                target.Add(CaptureOne(key, player, hostLevel));
                written++;
            }
            // Only the early returns set reason, so it is still null here. A capture of zero
            // players therefore always gets this message, and m_authorityCaptures grows only when
            // something was written.
            if (written == 0 && reason == null)
            {
                reason = "主机没有任何可抓取的角色";
            }
            else
            {
                m_authorityCaptures += written;
            }
            return written;
        }

        /// <summary>
        /// 主机侧轮询每个槽位的健康、是否死亡、token、位置与死因。
        /// 本机槽位没有 ComponentPlayer 时仍报一条空样本；联机化身缺失则跳过。
        /// </summary>
        public int PollAuthoritySlots(List<PlayerVitalsSlotSample> target, out string reason)
        {
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给采样容器";
                return 0;
            }
            target.Clear();
            var project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return 0;
            }
            var written = 0;
            var locals = new List<PlayerData>(4);
            // The too-many flag is ignored here; unlike capture, polling does not log it.
            if (!m_spawner.TryCollectLocalPlayers(project, locals, out _, out var localReason)
                || locals.Count == 0)
            {
                Problem("poll-local", "本机角色枚举失败：" + (localReason ?? "端口没有给原因") + " → 只轮询联机化身");
            }
            else
            {
                // Every collected local slot yields exactly one sample, so the client sees each
                // slot index even before its player exists.
                for (var i = 0; i < locals.Count; i++)
                {
                    var key = new PlayerKey(0, i);
                    var player = locals[i]?.ComponentPlayer;
                    // A placeholder sample for a slot with no player has no health, is not dead,
                    // has token 0, a NaN position and no cause of death.
                    if (player == null)
                    {
                        target.Add(new PlayerVitalsSlotSample(
                            key, false, false, 0, new Vector3(float.NaN, float.NaN, float.NaN), null));
                        written++;
                        continue;
                    }
                    target.Add(SampleOne(key, player));
                    written++;
                }
            }
            var remoteKeys = new List<PlayerKey>();
            foreach (var key in m_spawner.Keys)
            {
                remoteKeys.Add(key);
            }
            remoteKeys.Sort(CompareKeys);
            for (var i = 0; i < remoteKeys.Count; i++)
            {
                var key = remoteKeys[i];
                // Unlike capture, a missing remote avatar is skipped silently, with no problem log
                // and no counter.
                if (!m_spawner.TryGet(key, out var data) || data?.ComponentPlayer == null)
                {
                    continue;
                }
                target.Add(SampleOne(key, data.ComponentPlayer));
                written++;
            }
            // The counter counts samples written, placeholders included.
            m_slotPolls += written;
            if (written == 0 && reason == null)
            {
                reason = "主机没有任何可轮询的角色";
            }
            return written;
        }

        /// <summary>
        /// 主机侧：对联机化身（ClientId &gt; 0）比较病程 / 火焰计时的变化，产出咳嗽、喷嚏、恶心、呕吐、
        /// 着火与熄火表现事件。token 变化或读取失败后，下一拍只重新建立基线而不发事件。
        /// </summary>
        public int PollAuthorityEffects(List<PlayerEffectEventSnapshot> target, out string reason)
        {
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给表现事件容器";
                return 0;
            }
            target.Clear();
            if (GameManager.Project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return 0;
            }
            m_effectPolls++;
            var remoteKeys = new List<PlayerKey>();
            foreach (var key in m_spawner.Keys)
            {
                // Only avatars with ClientId above 0 are watched. Local host slots never produce
                // effect events here.
                if (key.ClientId > 0)
                {
                    remoteKeys.Add(key);
                }
            }
            remoteKeys.Sort(CompareKeys);
            var emitted = 0;
            string firstFailure = null;
            for (var i = 0; i < remoteKeys.Count; i++)
            {
                var key = remoteKeys[i];
                if (!m_spawner.TryGet(key, out var data) || data?.ComponentPlayer == null)
                {
                    continue;
                }
                var player = data.ComponentPlayer;
                var body = player.ComponentBody;
                // An avatar without a body is skipped before its watch entry is created or
                // touched.
                if (body == null)
                {
                    continue;
                }
                var token = Token(player);
                if (!m_effectWatch.TryGetValue(key, out var watch))
                {
                    watch = new AuthorityEffectWatch();
                    m_effectWatch[key] = watch;
                }
                // A token change means the watch describes another life of this key. Seeded is
                // cleared so the old timers are not compared with the new ones. The watch object
                // is kept, so its Sequence keeps counting.
                if (watch.Token != token)
                {
                    watch.Token = token;
                    watch.Seeded = false;
                }
                // A component that is absent leaves its values at 0 or null. A missing
                // ComponentOnFire therefore reads as not burning, which can produce an extinguish
                // event if the baseline was burning.
                var cough = 0f;
                var sneeze = 0f;
                var blackout = 0f;
                var greenout = 0f;
                var fire = 0f;
                double? nausea = null;
                double? puke = null;
                // The timers are private engine fields read through the parent-field accessor. Any
                // failure drops the whole avatar for this poll.
                try
                {
                    var flu = player.Entity.FindComponent<ComponentFlu>();
                    if (flu != null)
                    {
                        cough = m_parentField.GetParentField<float>(flu, "m_coughDuration", typeof(ComponentFlu));
                        sneeze = m_parentField.GetParentField<float>(flu, "m_sneezeDuration", typeof(ComponentFlu));
                        blackout = m_parentField.GetParentField<float>(flu, "m_blackoutDuration", typeof(ComponentFlu));
                    }
                    var sickness = player.Entity.FindComponent<ComponentSickness>();
                    if (sickness != null)
                    {
                        greenout = m_parentField.GetParentField<float>(sickness, "m_greenoutDuration", typeof(ComponentSickness));
                        nausea = ReadNullableDouble(m_parentField.GetParentField(sickness, "m_lastNauseaTime", typeof(ComponentSickness)));
                        puke = ReadNullableDouble(m_parentField.GetParentField(sickness, "m_lastPukeTime", typeof(ComponentSickness)));
                    }
                    var onFire = player.Entity.FindComponent<ComponentOnFire>();
                    if (onFire != null)
                    {
                        fire = m_parentField.GetParentField<float>(onFire, "m_fireDuration", typeof(ComponentOnFire));
                    }
                }
                catch (Exception e)
                {
                    m_effectPollFailures++;
                    // Unseeding after a failure makes the next successful read only set a
                    // baseline. A timer that changed during the failed poll then does not fire a
                    // late event.
                    watch.Seeded = false;
                    // Only the first failure text is kept for the reason. Later failures only add
                    // to the counter.
                    if (firstFailure == null)
                    {
                        firstFailure = "玩家键 " + key + " 的病程 / 火焰计时读不到：" + e.GetType().Name + " " + e.Message;
                    }
                    continue;
                }
                // The first poll after creation, a token change or a failure records the current
                // values and emits nothing. This way a cough or fire that is already running is
                // not reported as new.
                if (!watch.Seeded)
                {
                    watch.Seeded = true;
                    watch.CoughDuration = cough;
                    watch.SneezeDuration = sneeze;
                    watch.HasNausea = nausea.HasValue;
                    watch.NauseaTime = nausea.GetValueOrDefault();
                    watch.HasPuke = puke.HasValue;
                    watch.PukeTime = puke.GetValueOrDefault();
                    watch.FireDuration = fire;
                    continue;
                }
                var hostTime = CurrentGameTime(player);
                var position = body.Position;
                var sounds = player.Entity.FindComponent<ComponentCreatureSounds>();
                // A cough fires only when the duration is above 0.0001 and rose by more than
                // 0.0001 over the last poll. For example, 0 to 1.5 emits an event, while 1.5
                // falling to 1.4 as it counts down does not. Its strength is the current blackout
                // duration.
                if (cough > 0.0001f && cough > watch.CoughDuration + 0.0001f)
                {
                    emitted += EmitEffect(target, key, watch, PlayerEffectKind.FluCough, position, hostTime,
                        blackout, ReadSoundName(sounds, "m_coughSound"));
                }
                // Sneezes follow the same rising-duration rule as coughs and also carry the
                // blackout duration as strength.
                if (sneeze > 0.0001f && sneeze > watch.SneezeDuration + 0.0001f)
                {
                    emitted += EmitEffect(target, key, watch, PlayerEffectKind.FluSneeze, position, hostTime,
                        blackout, ReadSoundName(sounds, "m_sneezeSound"));
                }
                // Nausea is detected by its timestamp, not by a duration. It fires when a time
                // appears where there was none, or when the time moves by more than 1e-6. Its
                // strength is the greenout duration.
                if (nausea.HasValue && (!watch.HasNausea || Math.Abs(nausea.Value - watch.NauseaTime) > 1e-06))
                {
                    emitted += EmitEffect(target, key, watch, PlayerEffectKind.SicknessNausea, position, hostTime,
                        greenout, ReadSoundName(sounds, "m_moanSound"));
                }
                // Puke uses the same timestamp rule as nausea, with a fixed strength of 0.8.
                if (puke.HasValue && (!watch.HasPuke || Math.Abs(puke.Value - watch.PukeTime) > 1e-06))
                {
                    emitted += EmitEffect(target, key, watch, PlayerEffectKind.SicknessPuke, position, hostTime,
                        0.8f, ReadSoundName(sounds, "m_pukeSound"));
                }
                // Fire events fire only on a crossing of the 0.0001 threshold. Going from 0 to 3
                // ignites, with the duration as strength, while 3 to 2.5 emits nothing.
                if (fire > 0.0001f && watch.FireDuration <= 0.0001f)
                {
                    emitted += EmitEffect(target, key, watch, PlayerEffectKind.FireIgnite, position, hostTime,
                        fire, string.Empty);
                }
                else if (fire <= 0.0001f && watch.FireDuration > 0.0001f)
                {
                    // An avatar counts as in water when it is more than half immersed in a
                    // WaterBlock fluid. The extinguish event then carries strength 1 instead of 0.
                    var inWater = body.ImmersionFactor > 0.5f && body.ImmersionFluidBlock is WaterBlock;
                    emitted += EmitEffect(target, key, watch, PlayerEffectKind.FireExtinguish, position, hostTime,
                        inWater ? 1f : 0f, "Audio/SizzleLong");
                }
                // The baseline advances even when EmitEffect dropped an event for a bad position,
                // so a dropped event is not retried on the next poll.
                watch.CoughDuration = cough;
                watch.SneezeDuration = sneeze;
                watch.HasNausea = nausea.HasValue;
                // When the timestamp goes missing, the old time is kept but HasNausea becomes
                // false. If that same time reappears later, it still fires, because the !HasNausea
                // test wins.
                watch.NauseaTime = nausea ?? watch.NauseaTime;
                watch.HasPuke = puke.HasValue;
                watch.PukeTime = puke ?? watch.PukeTime;
                watch.FireDuration = fire;
            }
            // The reason reports the first read failure even when other avatars emitted events. A
            // null reason with 0 returned means nothing changed.
            reason = firstFailure;
            return emitted;
        }

        private int EmitEffect(
            List<PlayerEffectEventSnapshot> target,
            PlayerKey key,
            AuthorityEffectWatch watch,
            PlayerEffectKind kind,
            Vector3 position,
            double hostTime,
            float strength,
            string sound)
        {
            // An event whose position has a NaN or infinite component is dropped before a sequence
            // number is used, so sequence numbers have no gaps from dropped events.
            if (!PlayerVitalsSnapshot.IsFiniteValue(position.X)
                || !PlayerVitalsSnapshot.IsFiniteValue(position.Y)
                || !PlayerVitalsSnapshot.IsFiniteValue(position.Z))
            {
                m_effectPositionFailures++;
                Problem("effect-position:" + key,
                    "玩家键 " + key + " 的表现事件坐标不是有限数 → 丢弃这一条（不拿 Zero 顶替）");
                return 0;
            }
            // The sequence is per key and shared by all kinds. It wraps from uint.MaxValue to 1,
            // so 0 is never issued after the first event.
            watch.Sequence = watch.Sequence == uint.MaxValue ? 1u : watch.Sequence + 1u;
            target.Add(new PlayerEffectEventSnapshot(
                key, watch.Sequence, kind, position, hostTime, MathUtils.Max(strength, 0f), sound ?? string.Empty));
            m_effectEventsEmitted++;
            return 1;
        }

        private string ReadSoundName(ComponentCreatureSounds sounds, string field)
        {
            // An avatar without a creature sounds component gets an empty name, with nothing
            // logged.
            if (sounds == null)
            {
                return string.Empty;
            }
            try
            {
                // A field value that is not a string, including null, also yields an empty name.
                return m_parentField.GetParentField(sounds, field, typeof(ComponentCreatureSounds)) as string
                       ?? string.Empty;
            }
            catch (Exception e)
            {
                m_effectSoundReadFailures++;
                Problem("effect-sound-read:" + field,
                    "读取主机角色 ComponentCreatureSounds." + field + " 失败：" + e.GetType().Name + " " + e.Message +
                    " → 该事件不带资源名（客户端仍用引擎同款方法发声，资源名只用于核对）");
                return string.Empty;
            }
        }

        /// <summary>
        /// Only a boxed finite double passes. Null, NaN, infinity, or a value of any other type
        /// such as a boxed float all become null, which the caller treats as no timestamp.
        /// </summary>
        private static double? ReadNullableDouble(object raw)
        {
            if (raw is double value && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Orders keys by client id and then by slot, both ascending. The poll methods use it so
        /// their output order does not depend on the spawner's key order.
        /// </summary>
        private static int CompareKeys(PlayerKey left, PlayerKey right)
        {
            if (left.ClientId == right.ClientId)
            {
                return left.Slot.CompareTo(right.Slot);
            }
            return left.ClientId.CompareTo(right.ClientId);
        }

        private PlayerVitalsSlotSample SampleOne(PlayerKey key, ComponentPlayer player)
        {
            var health = player.ComponentHealth;
            var body = player.ComponentBody;
            // A player without a body reports a NaN position rather than zero, which keeps it
            // distinguishable from a real origin.
            var position = body != null ? body.Position : new Vector3(float.NaN, float.NaN, float.NaN);
            var hasHealth = health != null;
            // Without a health component, the sample reports no health, not dead, and no cause of
            // death.
            var isDead = hasHealth && health.Health <= 0f;
            return new PlayerVitalsSlotSample(
                key, hasHealth, isDead, Token(player), position, health != null ? health.CauseOfDeath : null);
        }

        public PlayerVitalsApplyStatus ApplyLocalVitals(
            PlayerKey key, in PlayerVitalsSnapshot snapshot, out string reason)
        {
            reason = null;
            // Validation failures return Rejected without counting toward m_applyFailures. Only
            // failures after a slot was resolved are counted.
            if (!snapshot.TryValidate(out reason))
            {
                return PlayerVitalsApplyStatus.Rejected;
            }
            // Only the slot of the key is used to find the local player; its ClientId is not
            // checked here.
            if (!TryResolveLocal(key.Slot, out var data, out var player, out reason))
            {
                return PlayerVitalsApplyStatus.NoAvatar;
            }
            try
            {
                // ApplyLocalState reports soft problems through its out string. A non-null problem
                // turns the result into Rejected even though no exception was thrown.
                ApplyLocalState(key.Slot, player, in snapshot, out var problem);
                if (problem != null)
                {
                    reason = problem;
                    m_applyFailures++;
                    return PlayerVitalsApplyStatus.Rejected;
                }
                m_localApplies++;
                return PlayerVitalsApplyStatus.Applied;
            }
            catch (Exception e)
            {
                reason = "应用本机槽位 " + key.Slot + " 的生命状态时抛异常：" +
                         e.GetType().Name + " " + e.Message;
                m_applyFailures++;
                Error("local-apply:" + key.Slot, reason, e);
                return PlayerVitalsApplyStatus.Rejected;
            }
        }

        /// <summary>
        /// Applies a death or respawn event to a local slot, with the same validate-then-resolve
        /// order as ApplyLocalVitals. A successful event does not add to m_localApplies.
        /// </summary>
        public PlayerVitalsApplyStatus ApplyLocalVitalEvent(
            in PlayerVitalEventSnapshot evt, out string reason)
        {
            reason = null;
            if (!evt.TryValidate(out reason))
            {
                return PlayerVitalsApplyStatus.Rejected;
            }
            if (!TryResolveLocal(evt.Key.Slot, out var data, out var player, out reason))
            {
                return PlayerVitalsApplyStatus.NoAvatar;
            }
            try
            {
                // IsDeath selects the death path, which receives only the cause and revision. Any
                // other kind goes to the respawn path, which receives the whole event.
                if (evt.IsDeath)
                {
                    ApplyLocalDeath(evt.Key.Slot, player, evt.CauseOfDeath, evt.Revision);
                }
                else
                {
                    ApplyLocalRespawn(evt.Key.Slot, player, in evt);
                }
                return PlayerVitalsApplyStatus.Applied;
            }
            catch (Exception e)
            {
                reason = "应用本机槽位 " + evt.Key.Slot + " 的 " + evt.Kind +
                         " 事件时抛异常：" + e.GetType().Name + " " + e.Message;
                m_applyFailures++;
                Error("local-event:" + evt.Key.Slot, reason, e);
                return PlayerVitalsApplyStatus.Rejected;
            }
        }
    }
}
