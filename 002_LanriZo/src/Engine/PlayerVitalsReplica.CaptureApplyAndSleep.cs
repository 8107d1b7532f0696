/*
 * Host code reads each player's health, vitals, conditions, freeze progress, sleep and level into
 * a PlayerVitalsSnapshot, reaching private engine fields by name through m_parentField. Client
 * code writes such snapshots onto remote avatars with ApplyRemoteState. For the local player, each
 * received sleep report is kept as a per-slot shadow in m_localSleep, which
 * RefreshSleepPresentation advances every tick through PlayerSleepRules before writing the
 * presentation. The polling methods read tap input and catch any sleep the local engine starts by
 * itself, report it as a request and undo it. Shadows are tied to an entity token, so a new local
 * entity resets them.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using SuAPI;

namespace LanriZo.Engine;

/// <summary>
/// 角色体征的主机捕获与客户端影子：主机永远是唯一权威源，客户端把主机的体征写进本机化身，
/// 并按主机的睡眠状态刷新本机睡眠表现。
/// </summary>
public sealed partial class PlayerVitalsReplica : IPlayerVitalsPort, IPlayerSleepPort, IPlayerSelfDamagePort
{
    // ── 主机权威等级 ──
    // 由 HostAvatarLevelAuthority 裁定本拍是否减半；减半结果写回 PlayerData.Level，
    // 写回失败时返回本拍读到的等级，下一拍重试。
    private float ReadHostAuthorityLevel(PlayerKey key, PlayerData playerData, ComponentPlayer player, bool dead)
    {
        // The observed level is read before the authority decides, and it is also what the method
        // returns when writing the halved value fails.
        var observed = ReadCapturedLevel(playerData, key);
        // When ShouldHalve returns false, `level` is the value to return unchanged, and `note` may
        // carry a problem to log.
        if (!m_hostLevelAuthority.ShouldHalve(key, Token(player), dead, observed, out var level, out var note))
        {
            if (!string.IsNullOrEmpty(note)) Problem("level-halve:" + key, note);
            // Only a living player is reported to the authority through NoteAlive. A dead player
            // that is not halved this tick is not reported.
            if (!dead) m_hostLevelAuthority.NoteAlive(key);
            return level;
        }
        // The PlayerData.Level setter can throw. In that case the observed level is returned and
        // CommitHalved is skipped, so the authority makes the same decision again next tick.
        try { playerData.Level = level; }
        catch (Exception e)
        {
            m_levelCounters.NoteCaptureFailure("halve-write");
            Error("level-halve-write:" + key, "把减半后的等级写回 PlayerData.Level 失败（下一拍重试，不假装成功）", e);
            return observed;
        }
        // The commit is recorded against the current entity token only after the write has
        // succeeded.
        m_hostLevelAuthority.CommitHalved(key, Token(player));
        m_levelCounters.NoteHostHalved();
        Info(note + " → 已写回 PlayerData.Level；NetworkAvatarSpawner.CapturePlayerRecord 会把它持久化到身份记录（累计减半死亡期 "
            + m_levelCounters.HostHalved + " 次）");
        return level;
    }

    /// <summary>
    /// 把 <see cref="PlayerData.Level"/> 读成网络安全值；读不出有效值或无玩家数据 → 0。
    /// </summary>
    private static float ReadObservedLevel(PlayerData? playerData)
    {
        if (playerData == null) return 0.0f;
        // A failed capture maps to 0, and the second output is discarded. The result is therefore
        // never a value that TryCapture rejected.
        return PlayerLevelCapture.TryCapture(playerData.Level, out var level, out _) ? level : 0.0f;
    }

    // ── 主机侧 ──

    /// <summary>
    /// 主机上仍在燃烧的角色若脚下所在方块是水，就把火灭掉。
    /// </summary>
    private void ExtinguishHostPlayerInWater(ComponentPlayer player)
    {
        // Both casts use null-conditional access, so a null player, entity or body leads to the
        // early return below instead of an exception.
        var fire = ((Component)player)?.Entity?.FindComponent<ComponentOnFire>();
        var body = ((ComponentCreature)player)?.ComponentBody;
        if (fire == null || !fire.IsOnFire || body == null) return;
        var terrain = GameManager.Project?.FindSubsystem<SubsystemTerrain>(false);
        if (terrain?.Terrain == null) return;
        var cellX = Game.Terrain.ToCell(body.Position.X);
        // Half a unit is added to the body Y before converting to a cell, so the sampled cell is
        // the one just above the body origin. For example, Y = 10.7 gives 11.2, which is cell 11.
        var cellYFeet = Game.Terrain.ToCell(body.Position.Y + 0.5f);
        var cellZ = Game.Terrain.ToCell(body.Position.Z);
        var contents = terrain.Terrain.GetCellContents(cellX, cellYFeet, cellZ);
        // Contents 0 is skipped, and the upper bound check keeps an out-of-range value from
        // indexing past BlocksManager.Blocks.
        if (contents > 0 && contents < BlocksManager.Blocks.Length
            && BlocksManager.Blocks[contents] is WaterBlock)
            fire.Extinguish();
    }

    /// <summary>
    /// Flu, sickness and fire components are optional, and each absent one contributes 0 for its
    /// durations. Health and vital stats are read directly, and position falls back to Vector3.Zero
    /// without a body.
    /// </summary>
    private PlayerVitalsSnapshot CaptureOne(PlayerKey key, ComponentPlayer player, float level)
    {
        var health = player.ComponentHealth;
        var vital = player.ComponentVitalStats;
        var sleep = player.ComponentSleep;
        var flu = player.Entity.FindComponent<ComponentFlu>();
        var sickness = player.Entity.FindComponent<ComponentSickness>();
        var onFire = player.Entity.FindComponent<ComponentOnFire>();
        var position = player.ComponentBody != null
            ? player.ComponentBody.Position
            : Vector3.Zero;
        // Sleep is captured first, so its start time, elapsed time and wake flags can be passed
        // positionally into the snapshot below.
        var sleepState = CaptureSleepState(player, sleep);

        // 冻结进度与阶段：Temperature 不可观测（非有限数）→ 这一拍下发 0/0。
        var host = 0f;
        var stage = 0u;
        // On success, the host value and per-key stage are stored. A stage change is logged only
        // when an earlier stage exists for this key, so the first capture of a player logs
        // nothing.
        if (!PlayerFreezePolicy.TryCapture(vital.Temperature, out host, out stage))
        {
            m_freezeCaptureFailures++;
            Problem("freeze-capture:" + key, "主机角色 " + key + " 的 Temperature 不是有限数 → 冻结进度按不可观测处理（下发 0/0）");
            host = 0f;
            stage = 0u;
        }
        else
        {
            // m_freezeHostValue is a single field, not per key, so after a capture pass it holds
            // the value of the last player captured successfully.
            m_freezeHostValue = host;
            if (m_freezeHostStage.TryGetValue(key, out var previous) && previous != stage)
            {
                m_freezeStageChanges++;
                Info("主机角色 " + key + " 冻结阶段 " + previous + " → " + stage + "（进度 " + host.ToString("F3") + "）");
            }
            m_freezeHostStage[key] = stage;
        }

        // Arguments are positional, so their order must stay in step with the PlayerVitalsSnapshot
        // constructor. Swapping two floats here would silently mix up values such as flu duration
        // and onset.
        return new PlayerVitalsSnapshot(
            key, 1u,
            health.Health, health.Air,
            vital.Food, vital.Stamina, vital.Sleep, vital.Temperature, vital.Wetness,
            // 冻结目标
            m_parentField.GetParentField<float>(vital, "m_targetTemperature", typeof(ComponentVitalStats)),
            flu != null ? m_parentField.GetParentField<float>(flu, "m_fluDuration", typeof(ComponentFlu)) : 0f,
            flu != null ? m_parentField.GetParentField<float>(flu, "m_fluOnset", typeof(ComponentFlu)) : 0f,
            sickness != null ? m_parentField.GetParentField<float>(sickness, "m_sicknessDuration", typeof(ComponentSickness)) : 0f,
            onFire != null ? m_parentField.GetParentField<float>(onFire, "m_fireDuration", typeof(ComponentOnFire)) : 0f,
            sleepState.Sleeping, health.CauseOfDeath,
            CaptureSatiation(vital),
            position,
            sleepState.SleepStartTime, sleepState.SleepElapsed, sleepState.AllowManualWake, sleepState.ForcedSleep,
            level,
            host, stage);
    }

    /// <summary>
    /// 从主机的 <see cref="ComponentSleep"/> 捕获睡眠状态（无睡眠组件或未睡 → 非睡眠）。
    /// 进度来自睡眠起始时刻到当前游戏时间的差（夹到 [0, 86400]）。
    /// </summary>
    private PlayerSleepState CaptureSleepState(ComponentPlayer player, ComponentSleep? sleep)
    {
        // A missing component and a component that is not sleeping both yield the same all-false,
        // zero-time state.
        if (sleep == null || !sleep.IsSleeping)
        {
            return new PlayerSleepState(false, false, false, false, 0.0, 0.0f);
        }
        var startTime = ReadSleepStartTime(sleep);
        // ReadSleepStartTime returns 0 for anything unreadable, so 0 here means the start time is
        // unknown rather than a real moment.
        if (startTime <= 0.0)
        {
            // 在睡但没有可读的起始时刻：只报告在睡。
            return new PlayerSleepState(true, false, false, false, 0.0, 0.0f);
        }

        var allowManualWake = m_parentField.GetParentField<bool>(sleep, "m_allowManualWakeUp", typeof(ComponentSleep));
        // Elapsed time is measured against the host's own game clock. For example, a start of 1000
        // with the current time at 1300 gives 300. If the current time is 900, the negative result
        // is reset to 0, and anything above the limit is clamped to it.
        var elapsed = CurrentGameTime(player) - startTime;
        if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0.0) elapsed = 0.0;
        if (elapsed > PlayerSleepLimits.MaxSleepElapsedSeconds) elapsed = PlayerSleepLimits.MaxSleepElapsedSeconds;
        // Dead is always false on this capture path. ForcedSleep is set exactly when manual
        // wake-up is not allowed, so the two flags are complements.
        return new PlayerSleepState(
            true, false,
            allowManualWake,
            !allowManualWake,
            startTime, (float)elapsed);
    }

    /// <summary>
    /// 睡眠起始时刻——读 <see cref="ComponentSleep"/> 的私有字段 <c>m_sleepStartTime</c>。
    /// 读不到、不是 double 或不是正的有限数时返回 0。
    /// </summary>
    private double ReadSleepStartTime(ComponentSleep sleep)
    {
        var raw = m_parentField.GetParentField(sleep, "m_sleepStartTime", typeof(ComponentSleep));
        double value;
        // The field is read as an object. A null value, which the wake paths in this file write,
        // or any non-double value falls to the 0 return.
        if (raw is double d) value = d;
        else return 0.0;
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0) return 0.0;
        return value;
    }

    /// <summary>
    /// Entries are visited in the dictionary's enumeration order. When more than 32 positive
    /// entries exist, that order decides which ones are kept.
    /// </summary>
    private IReadOnlyList<PlayerSatiation> CaptureSatiation(ComponentVitalStats vital)
    {
        // 只捕获正的条目，最多 32 条。
        var dictionary = m_parentField.GetParentField<Dictionary<int, float>>(vital, "m_satiation", typeof(ComponentVitalStats));
        if (dictionary == null || dictionary.Count == 0) return Array.Empty<PlayerSatiation>();
        // Capacity is capped at 32, matching the most entries the loop can add.
        var result = new List<PlayerSatiation>(Math.Min(dictionary.Count, 32));
        foreach (var entry in dictionary)
        {
            if (entry.Key <= 0 || entry.Value <= 0f) continue;
            // The count is checked before adding, so the list never exceeds 32 entries.
            // Non-positive keys or values are skipped without counting toward the cap.
            if (result.Count >= 32) break;
            result.Add(new PlayerSatiation(entry.Key, entry.Value));
        }
        return result;
    }

    // ── 消费侧（客户端） ──

    private ActivePlayerState ApplyRemoteState(PlayerKey key, ComponentPlayer player, in PlayerVitalsSnapshot snapshot)
    {
        // `applied` turns true once health, vitals or sleep is written. WriteConditions does not
        // affect it. A player with none of those three components yields ActivePlayerState.None.
        var applied = false;

        var health = player.ComponentHealth;
        var vital = player.ComponentVitalStats;
        if (health != null)
        {
            var oldHealth = health.Health;
            // A player who still had health goes through ApplyDeath. One already at 0 gets only a
            // death time if none is set, so the death is not applied twice.
            if (snapshot.Dead)
            {
                if (oldHealth > 0f) ApplyDeath(player, snapshot.CauseOfDeath);
                else if (!health.DeathTime.HasValue) SetDeathTime(player);
                // The auto-property backing field is written by name, together with m_lastHealth,
                // so local health is pinned to 0 whatever the snapshot's Health value is.
                WriteField(health, "<Health>k__BackingField", 0f, typeof(ComponentHealth));
                m_parentField.ModifyParentField(health, "m_lastHealth", 0f, typeof(ComponentHealth));
                // 死亡路径不播伤害闪红；记 0 作为复活后的基线。
                m_flashHealth[key] = 0f;
            }
            else
            {
                // Saturate clamps the host value into [0, 1] before any write.
                var newHealth = MathUtils.Saturate(snapshot.Health);
                // Local health at or below 0 while the host says alive means a revival, so the
                // death state is reset before the new health is written.
                if (oldHealth <= 0f) ResetDeathState(player);
                // m_lastHealth 与健康值一起改成主机的值。
                WriteField(health, "<Health>k__BackingField", newHealth, typeof(ComponentHealth));
                m_parentField.ModifyParentField(health, "m_lastHealth", newHealth, typeof(ComponentHealth));
                // 远端化身在本客户端掉血时播受伤闪红。
                ApplyRemoteHurtFlash(key, player, newHealth);
            }
            // Air is written on both the dead and alive paths, clamped to [0, 1].
            m_parentField.ModifyParentField(health, "<Air>k__BackingField", MathUtils.Saturate(snapshot.Air), typeof(ComponentHealth));
            m_healthWrites++;
            applied = true;
        }

        if (vital != null)
        {
            WriteVitalStats(vital, in snapshot);
            m_vitalsWrites++;
            applied = true;
        }

        if (player.ComponentSleep != null)
        {
            // Only the Sleeping flag is passed. The avatar's start time comes from local game time
            // inside ApplySleep, not from the host's start time.
            ApplySleep(player, snapshot.Sleeping);
            applied = true;
        }

        WriteConditions(player, in snapshot);

        if (!applied) return ActivePlayerState.None;
        // With a component written, the result follows only snapshot.Dead.
        return snapshot.Dead ? ActivePlayerState.Dead : ActivePlayerState.Alive;
    }

    /// <summary>
    /// 远端化身健康值比上次记下的低时，在本机播受伤闪红（直接写 m_injuryColorFactor）。
    /// </summary>
    private void ApplyRemoteHurtFlash(PlayerKey key, ComponentPlayer player, float health)
    {
        // A drop must exceed 0.0001 to flash. For example, 0.8 to 0.79995 does not flash, while
        // 0.8 to 0.7 does. Without an earlier entry for the key, nothing flashes and only the
        // baseline is stored. After death the baseline is 0, so a revival never flashes.
        if (m_flashHealth.TryGetValue(key, out var last) && health < last - 0.0001f)
        {
            var model = ((ComponentCreature)player)?.ComponentCreatureModel;
            if (model != null)
            {
                try
                {
                    m_parentField.ModifyParentField(model, "m_injuryColorFactor", 1f, typeof(ComponentCreatureModel));
                    m_hurtFlashes++;
                }
                catch (Exception e)
                {
                    Error("hurt-flash:" + key, "远端化身受伤闪红写入失败（" + key + "）：" + e.GetType().Name + " " + e.Message, e);
                }
            }
        }
        // The baseline is updated even when the flash write threw, so the same drop is not flashed
        // again next tick.
        m_flashHealth[key] = health;
    }

    /// <summary>
    /// Food, stamina, sleep and wetness are clamped to [0, 1], and both temperatures to [0, 24].
    /// Each m_last* field receives the same clamped value as its current field.
    /// </summary>
    private void WriteVitalStats(ComponentVitalStats vital, in PlayerVitalsSnapshot snapshot)
    {
        var food = MathUtils.Saturate(snapshot.Food);
        var stamina = MathUtils.Saturate(snapshot.Stamina);
        var sleep = MathUtils.Saturate(snapshot.Sleep);
        // For example, a host temperature of 30 is written as 24, and -3 is written as 0.
        var temperature = MathUtils.Clamp(snapshot.Temperature, 0f, 24f);
        var wetness = MathUtils.Saturate(snapshot.Wetness);
        var targetTemperature = MathUtils.Clamp(snapshot.TargetTemperature, 0f, 24f); // 冻结目标的范围 [0, 24]

        m_parentField.ModifyParentField(vital, "m_food", food, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_stamina", stamina, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_sleep", sleep, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_temperature", temperature, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_wetness", wetness, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_targetTemperature", targetTemperature, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_lastFood", food, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_lastStamina", stamina, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_lastSleep", sleep, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_lastTemperature", temperature, typeof(ComponentVitalStats));
        m_parentField.ModifyParentField(vital, "m_lastWetness", wetness, typeof(ComponentVitalStats));

        // 饱食度条目随快照同步。
        var satiation = m_parentField.GetParentField<Dictionary<int, float>>(vital, "m_satiation", typeof(ComponentVitalStats));
        if (satiation != null)
        {
            // The local dictionary is cleared and rebuilt, so entries the host no longer sends
            // disappear. Entries with non-positive contents or value are dropped, and a repeated
            // contents key keeps the later value.
            satiation.Clear();
            for (var i = 0; i < snapshot.Satiation.Count; i++)
            {
                if (snapshot.Satiation[i].Contents <= 0) continue;
                if (snapshot.Satiation[i].Value > 0f) satiation[snapshot.Satiation[i].Contents] = snapshot.Satiation[i].Value;
            }
        }
    }

    /// <summary>
    /// Each duration is floored at 0. Every component present is written and counted in
    /// m_conditionWrites, and absent ones are skipped silently.
    /// </summary>
    private void WriteConditions(ComponentPlayer player, in PlayerVitalsSnapshot snapshot)
    {
        var flu = player.Entity.FindComponent<ComponentFlu>();
        if (flu != null)
        {
            m_parentField.ModifyParentField(flu, "m_fluDuration", MathUtils.Max(snapshot.FluDuration, 0f), typeof(ComponentFlu));
            m_parentField.ModifyParentField(flu, "m_fluOnset", MathUtils.Max(snapshot.FluOnset, 0f), typeof(ComponentFlu));
            m_conditionWrites++;
        }

        var sickness = player.Entity.FindComponent<ComponentSickness>();
        if (sickness != null)
        {
            m_parentField.ModifyParentField(sickness, "m_sicknessDuration", MathUtils.Max(snapshot.SicknessDuration, 0f), typeof(ComponentSickness));
            m_conditionWrites++;
        }

        var onFire = player.Entity.FindComponent<ComponentOnFire>();
        if (onFire != null)
        {
            m_parentField.ModifyParentField(onFire, "m_fireDuration", MathUtils.Max(snapshot.FireDuration, 0f), typeof(ComponentOnFire));
            m_conditionWrites++;
        }
    }

    /// <summary>
    /// 把主机的睡眠状态写进本机角色的睡眠组件：在睡时写起始时刻与是否允许手动醒来，
    /// 不在睡时清掉起始时刻。
    /// </summary>
    private void ApplyLocalSleep(ComponentPlayer player, in PlayerVitalsSnapshot snapshot)
    {
        // Without a sleep component there is nothing to write, so the snapshot is ignored.
        var sleep = player.ComponentSleep;
        if (sleep == null) return;

        if (snapshot.Sleeping)
        {
            // A snapshot without a positive start time falls back to the current local game time.
            var startTime = snapshot.SleepStartTime > 0.0 ? snapshot.SleepStartTime : CurrentGameTime(player);
            // 只在未睡或起始时刻变了时重写起始时刻。
            var current = ReadSleepStartTime(sleep);
            // Rewriting only on a change keeps an unchanged start time, and its zeroed message
            // factor, from being reset every tick.
            if (!sleep.IsSleeping || !current.Equals(startTime))
            {
                m_parentField.ModifyParentField(sleep, "m_sleepStartTime", startTime, typeof(ComponentSleep));
                m_parentField.ModifyParentField(sleep, "m_messageFactor", 0f, typeof(ComponentSleep));
            }
            // The manual-wake flag is written on every sleeping snapshot, even when the start time
            // is unchanged.
            m_parentField.ModifyParentField(sleep, "m_allowManualWakeUp", snapshot.AllowManualWake, typeof(ComponentSleep));
            return;
        }

        // When the host says awake, the fields are cleared only if the local component still
        // reports sleeping.
        if (sleep.IsSleeping)
        {
            m_parentField.ModifyParentField(sleep, "m_sleepStartTime", null, typeof(ComponentSleep));
            m_parentField.ModifyParentField(sleep, "m_messageFactor", 0f, typeof(ComponentSleep));
        }
    }

    /// <summary>
    /// 睡眠状态消费：主机的睡眠状态与本机不同时，让远端化身入睡或醒来。
    /// </summary>
    private void ApplySleep(ComponentPlayer player, bool sleeping)
    {
        // Nothing is written when the local state already matches, so m_sleepWrites counts only
        // real transitions.
        var sleep = player.ComponentSleep;
        if (sleep == null) return;
        if (sleeping == sleep.IsSleeping) return;
        if (sleeping)
        {
            // The start time is the local game time at the moment of transition, so the avatar's
            // elapsed sleep is measured locally, not from the host's start.
            m_parentField.ModifyParentField(sleep, "m_sleepStartTime", CurrentGameTime(player), typeof(ComponentSleep));
            m_parentField.ModifyParentField(sleep, "m_sleepFactor", 1f, typeof(ComponentSleep)); // 直接进入睡眠而非渐入
        }
        else
        {
            // Waking clears the start time and sets both factors to 0 together, so the avatar
            // drops out of sleep at once rather than fading.
            m_parentField.ModifyParentField(sleep, "m_sleepStartTime", null, typeof(ComponentSleep));
            m_parentField.ModifyParentField(sleep, "m_sleepFactor", 0f, typeof(ComponentSleep));
            m_parentField.ModifyParentField(sleep, "m_messageFactor", 0f, typeof(ComponentSleep));
        }
        m_sleepWrites++;
    }

    /// <summary>当前游戏内时间（没有 Project 或 SubsystemGameInfo 时为 0）。</summary>
    private static double CurrentGameTime(ComponentPlayer player)
        => player.Project?.FindSubsystem<SubsystemGameInfo>(false)?.TotalElapsedGameTime ?? 0.0;

    /// <summary>
    /// 把收到的本机角色睡眠状态记成影子，由 <see cref="RefreshSleepPresentation"/> 按本机游戏
    /// 时间推进。
    /// </summary>
    /// <returns>true = 已记影子；false = 没有可写的落点。</returns>
    public bool NoteLocalSleepReport(PlayerKey key, in PlayerVitalsSnapshot snapshot, out string? reason)
    {
        // Failure reasons come from TryResolveLocal, from a missing sleep component, or from an
        // exception. The last two also count in m_sleepNoteFailures.
        reason = null;
        if (!TryResolveLocal(key.Slot, out _, out var player, out reason)) return false;
        try
        {
            if (!NoteLocalSleepState(key.Slot, player!, in snapshot))
            {
                reason = "本机槽位 " + key.Slot + " 没有 ComponentSleep（睡眠表现无法跟随主机）";
                m_sleepNoteFailures++;
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            m_sleepNoteFailures++;
            reason = "记录本机槽位 " + key.Slot + " 的睡眠状态时抛异常：" + e.GetType().Name + " " + e.Message;
            Error("local-sleep-note:" + key.Slot, reason, e);
            return false;
        }
    }

    /// <summary>把一份睡眠状态记成本机睡眠影子。只存事实,不碰引擎字段。</summary>
    private bool NoteLocalSleepState(int slot, ComponentPlayer player, in PlayerVitalsSnapshot snapshot)
    {
        // Returning false here is what NoteLocalSleepReport reports as a missing ComponentSleep.
        if (player.ComponentSleep == null) return false;
        var state = GetOrCreateLocalSleep(slot, player);
        var sleeping = snapshot.Sleeping;
        // The message factor resets when sleep begins, when the start time changes during sleep,
        // or when sleep ends. A repeated identical sleeping report keeps it.
        if ((sleeping && (!state.Sleeping || !state.SleepStartTime.Equals(snapshot.SleepStartTime))) || (!sleeping && state.Sleeping))
            state.MessageFactor = 0f;
        state.Sleeping = sleeping;
        state.Dead = snapshot.Dead;
        state.AllowManualWake = snapshot.AllowManualWake;
        state.ForcedSleep = snapshot.ForcedSleep;
        // HasPresentation records whether the host supplied a start time. RefreshSleepPresentation
        // uses it to count sleeping without a start time once.
        state.HasPresentation = snapshot.SleepStartTime > 0.0;
        state.SleepStartTime = snapshot.SleepStartTime;
        state.ElapsedAtReport = snapshot.SleepElapsed;
        // The local game time at the report is stored so EstimateSleepElapsed can add the time
        // that has passed locally since then.
        state.GameTimeAtReport = CurrentGameTime(player);
        return true;
    }

    /// <summary>取本机槽位的睡眠影子记录:令牌换了即本地角色建了新实体 → 旧影子重置。</summary>
    private LocalSleepState GetOrCreateLocalSleep(int slot, ComponentPlayer player)
    {
        // The first call for a slot creates and stores an entry. Later calls only mutate the
        // existing entry and never add to m_localSleep.
        if (!m_localSleep.TryGetValue(slot, out var state))
        {
            state = new LocalSleepState();
            m_localSleep[slot] = state;
        }
        var token = Token(player);
        // A token change resets the factors, control ownership, Sleeping and both once-only report
        // flags. Start time and report times stay until the next NoteLocalSleepState overwrites
        // them.
        if (state.EntityToken != token)
        {
            state.EntityToken = token;
            state.Factor = 0f;
            state.MessageFactor = 0f;
            state.ControlsOwned = false;
            state.Sleeping = false;
            state.ForcedReported = false;
            state.LegacyReported = false;
        }
        return state;
    }

    /// <summary>
    /// 每拍把本机睡眠表现刷新一次：判定在 <see cref="PlayerSleepRules"/> 内部，
    /// 进度按报告时刻的睡眠进度加上报告至今的本机游戏内流逝估算。
    /// </summary>
    public LanriZo.Modules.PlayerSleepPresentationCounts RefreshSleepPresentation(float dt, out string? reason)
    {
        // The result packs, in order: presentation runs, Zzz frames, blackout frames, first forced
        // sleeps, sleeps without a start time, failed writes and missing players, followed by a
        // constant 0.
        reason = null;
        var runs = 0;
        var zzz = 0;
        var blackout = 0;
        var forced = 0; // 强制睡眠在本拍首次表现（一次性记账）
        var unset = 0;  // 在睡却没有起始时刻（一次性记账）
        var unmet = 0;  // 表现写入失败的次数
        var missing = 0;// 记着影子却找不到本地角色（实体没了 / 槽位空了）
        // An empty shadow map means no sleep report has arrived, so the method returns before
        // touching the Project.
        if (m_localSleep.Count == 0) return LanriZo.Modules.PlayerSleepPresentationCounts.Empty; // 从未收到过睡眠状态：零开销退出
        if (GameManager.Project == null)
        {
            reason = "没有加载中的 Project（本机睡眠表现无法刷新）";
            // A missing Project is counted once in the missing-player position.
            return new LanriZo.Modules.PlayerSleepPresentationCounts(0, 0, 0, 0, 0, 0, 1, 0);
        }
        // Shadows are kept only while at least one slot has its local sleep removed. Otherwise all
        // are dropped, and a later report must rebuild them.
        if (m_disabledLocalSlots.Count == 0) // 没有已摘掉本地睡眠的槽位：清影子
        {
            m_localSleep.Clear();
            return LanriZo.Modules.PlayerSleepPresentationCounts.Empty;
        }
        string? firstMissing = null;
        // The loop does not add entries, because GetOrCreateLocalSleep finds each slot already
        // present. This keeps the dictionary unchanged during enumeration.
        foreach (var kv in m_localSleep)
        {
            var slot = kv.Key;
            var state = kv.Value;
            if (!TryResolveLocal(slot, out _, out var player, out var why))
            {
                // Only the first failure reason is kept. Later missing slots are still counted.
                missing++;
                firstMissing ??= "槽位 " + slot + "：" + why;
                continue;
            }
            // 令牌换了即本地角色建了新实体：旧影子重置
            if (state.EntityToken != Token(player)) state = GetOrCreateLocalSleep(slot, player);
            var inputs = new PlayerSleepState(state.Sleeping, state.Dead, state.AllowManualWake, state.ForcedSleep,
                state.SleepStartTime, state.ElapsedAtReport);
            // Elapsed time is only estimated while sleeping. When awake it is 0.
            var elapsed = state.Sleeping ? EstimateSleepElapsed(player, state) : 0f;
            var frame = PlayerSleepRules.Advance(in inputs, elapsed, state.Factor, state.MessageFactor, dt);
            // Writing is skipped only when no presentation is needed and controls were not taken.
            // While ControlsOwned is set, an inactive frame is still written, and ControlsOwned
            // then takes that frame's ControlsHidden.
            if (!frame.PresentationActive && !state.ControlsOwned)
            {
                // 无需表现：只推进系数，不写表现
                state.Factor = frame.Factor;
                state.MessageFactor = frame.MessageFactor;
                state.ControlsOwned = false;
                if (!state.Sleeping)
                {
                    state.ForcedReported = false;
                    state.LegacyReported = false;
                }
            }
            else if (!WriteSleepPresentation(player, in frame, out var sleepReason))
            {
                // After a failed write the factors are not advanced, so the next tick retries from
                // the same values.
                unmet++;
                firstMissing ??= "槽位 " + slot + "：" + sleepReason;
            }
            else
            {
                state.Factor = frame.Factor;
                state.MessageFactor = frame.MessageFactor;
                // 这一拍真播过了表现：记下是否接管了控件
                state.ControlsOwned = frame.ControlsHidden;
                runs++;
                if (frame.ZzzVisible) zzz++;
                if (frame.BlackoutFactor > 0f) blackout++;
                // Forced sleep and sleep without a start time are each counted once per sleep
                // period. Both flags are cleared when the shadow reports awake.
                if (state.Sleeping && state.ForcedSleep && !state.ForcedReported)
                {
                    forced++;
                    state.ForcedReported = true;
                }
                if (state.Sleeping && !state.HasPresentation && !state.LegacyReported)
                {
                    unset++;
                    state.LegacyReported = true;
                }
                if (!state.Sleeping)
                {
                    state.ForcedReported = false;
                    state.LegacyReported = false;
                }
            }
        }
        // This counter grows by at most one per call: once for any tick in which at least one slot
        // was written.
        if (runs > 0) m_sleepPresentationRuns++;
        // The reason carries the first missing slot or failed write, whichever came first in
        // enumeration.
        reason = firstMissing;
        return new LanriZo.Modules.PlayerSleepPresentationCounts(runs, zzz, blackout, forced, unset, unmet, missing, 0);
    }

    /// <summary>
    /// 本机睡眠进度的本地估算：报告时刻的睡眠进度 + 报告至今的游戏内流逝，夹到 [0, 86400]。
    /// </summary>
    private float EstimateSleepElapsed(ComponentPlayer player, LocalSleepState state)
    {
        // For example, with ElapsedAtReport 120, a report at game time 500 and the current time at
        // 530, the estimate is 150. A clock that went backwards adds nothing instead of
        // subtracting.
        var flowed = CurrentGameTime(player) - state.GameTimeAtReport;
        if (double.IsNaN(flowed) || double.IsInfinity(flowed) || flowed < 0.0) flowed = 0.0;
        var elapsed = state.ElapsedAtReport + flowed;
        if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0.0) elapsed = 0.0;
        if (elapsed > PlayerSleepLimits.MaxSleepElapsedSeconds) elapsed = PlayerSleepLimits.MaxSleepElapsedSeconds;
        return (float)elapsed;
    }

    // —— 睡眠输入的只读面 ——

    /// <summary>只读:本机角色当前的睡眠影子状态。</summary>
    public bool TryReadLocalSleep(PlayerKey key, out PlayerSleepViewState state, out string? reason)
    {
        // The checks match TryPollLocalSleepRequest, but a token mismatch here only fails. The
        // shadow is not reset, unlike in RefreshSleepPresentation.
        state = default;
        reason = null;
        if (!TryResolveLocal(key.Slot, out _, out var player, out reason)) return false;
        if (!m_localSleep.TryGetValue(key.Slot, out var local))
        {
            reason = "本机槽位 " + key.Slot + " 还没有收到主机的睡眠状态";
            return false;
        }
        if (local.EntityToken != Token(player))
        {
            reason = "本机槽位 " + key.Slot + " 的角色实体已换代（旧睡眠状态作废）";
            return false;
        }
        var elapsed = local.Sleeping ? EstimateSleepElapsed(player, local) : 0f;
        state = new PlayerSleepViewState(local.Sleeping, local.Dead, local.AllowManualWake, local.ForcedSleep,
            local.HasPresentation, local.SleepStartTime, elapsed);
        return true;
    }

    /// <summary>
    /// 读本机角色这一拍是否有点击输入（不清输入）。
    /// </summary>
    public bool TryPollLocalSleepTap(PlayerKey key, out bool tapped, out string? reason)
    {
        tapped = false;
        reason = null;
        // TryResolveLocal supplies the reason on failure, and a non-null player is assumed after
        // it succeeds.
        if (!TryResolveLocal(key.Slot, out _, out var player, out reason)) return false;
        var gameWidget = player!.GameWidget;
        if (gameWidget == null)
        {
            reason = "本机槽位 " + key.Slot + " 没有 GameWidget（无法读睡眠输入）";
            return false;
        }
        try
        {
            // 有对话框打开时不算点击
            tapped = !DialogsManager.HasDialogs(player.GuiWidget) && gameWidget.Input.Any;
            return true;
        }
        catch (Exception e)
        {
            reason = "读取睡眠输入异常：" + e.GetType().Name + " " + e.Message;
            return false;
        }
    }

    /// <summary>清掉本机角色挂着的输入。</summary>
    public bool TryConsumeLocalSleepInput(PlayerKey key, out string? reason)
    {
        // This has the same resolution and GameWidget checks as the tap poll, but clears all
        // pending input rather than only taps.
        reason = null;
        if (!TryResolveLocal(key.Slot, out _, out var player, out reason)) return false;
        var gameWidget = player!.GameWidget;
        if (gameWidget == null)
        {
            reason = "本机槽位 " + key.Slot + " 没有 GameWidget（无法清睡眠输入）";
            return false;
        }
        try
        {
            gameWidget.Input.Clear();
            return true;
        }
        catch (Exception e)
        {
            reason = "清睡眠输入异常：" + e.GetType().Name + " " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// 入睡申请检测：本机睡眠引擎自行入睡而影子里没睡时，报告申请并把本机睡眠收回。
    /// 状态可读才往下走。
    /// </summary>
    public bool TryPollLocalSleepRequest(PlayerKey key, out PlayerSleepRequestViewState state, out bool requested, out string? reason)
    {
        // A true result means `state` holds the shadow's sleeping and dead flags. `requested` is
        // true only for a local, manually wakeable sleep that the shadow does not already show.
        state = default;
        requested = false;
        reason = null;
        if (!TryResolveLocal(key.Slot, out _, out var player, out reason)) return false;
        var sleep = player!.ComponentSleep;
        if (sleep == null)
        {
            reason = "本机槽位 " + key.Slot + " 没有 ComponentSleep（无法判定入睡）";
            return false;
        }
        if (!m_localSleep.TryGetValue(key.Slot, out var local))
        {
            reason = "本机槽位 " + key.Slot + " 还没有收到主机的睡眠状态（不凭本地状态猜入睡）";
            return false;
        }
        if (local.EntityToken != Token(player))
        {
            reason = "本机槽位 " + key.Slot + " 的角色实体已换代（旧睡眠状态作废）";
            return false;
        }
        try
        {
            state = new PlayerSleepRequestViewState(local.Sleeping, local.Dead);
            // The local engine being awake means there is nothing to detect.
            if (!sleep.IsSleeping) return true;
            if (local.Sleeping) return true; // 主机的睡眠状态，不算本地入睡
            // 本地出现的强制睡眠不上报入睡，直接收回。
            if (!m_parentField.GetParentField<bool>(sleep, "m_allowManualWakeUp", typeof(ComponentSleep)))
            {
                // A local forced sleep is counted, logged and undone without setting `requested`,
                // so it never reaches the host as a request.
                m_sleepLocalForcedRejected++;
                Problem("local-forced-sleep:" + key.Slot, "本机槽位 " + key.Slot + " 出现了引擎本地的强制睡眠（allowManualWake=false）：客户端没有这条路径（ComponentVitalStats.Update 已摘掉）→ 已收回，睡眠只能由主机授予");
                RevertLocalSleep(sleep);
                return true;
            }
            // A manually wakeable local sleep becomes a request, and the local sleep is undone at
            // once, so only the host's answer can put the player to sleep.
            requested = true;
            // 入睡由主机授予：报告申请后收回本机睡眠。
            RevertLocalSleep(sleep);
            m_sleepLocalReverts++;
            return true;
        }
        catch (Exception e)
        {
            reason = "读取本机槽位 " + key.Slot + " 的入睡申请异常：" + e.GetType().Name + " " + e.Message;
            Error("local-sleep-request:" + key.Slot, reason, e);
            return false;
        }
    }

    /// <summary>只读核对：本机槽位有睡眠组件，且已有属于当前实体的睡眠影子。</summary>
    public bool TryDescribeLocalSleep(PlayerKey key, out string? reason)
    {
        // This runs the same three checks as TryPollLocalSleepRequest without reading or changing
        // any sleep state.
        reason = null;
        if (!TryResolveLocal(key.Slot, out _, out var player, out reason)) return false;
        if (player!.ComponentSleep == null)
        {
            reason = "本机槽位 " + key.Slot + " 没有 ComponentSleep（无法判定入睡）";
            return false;
        }
        if (!m_localSleep.TryGetValue(key.Slot, out var local))
        {
            reason = "本机槽位 " + key.Slot + " 还没有收到主机的睡眠状态（不凭本地状态猜入睡）";
            return false;
        }
        if (local.EntityToken != Token(player))
        {
            reason = "本机槽位 " + key.Slot + " 的角色实体已换代（旧睡眠状态作废）";
            return false;
        }
        return true;
    }

    // 把本机睡眠引擎扶回清醒（睡眠起始时刻 null）。
    private void RevertLocalSleep(ComponentSleep sleep)
    {
        // The start time is cleared, m_minWetness is set to float.MaxValue and the message factor
        // is reset, in that order.
        m_parentField.ModifyParentField(sleep, "m_sleepStartTime", null, typeof(ComponentSleep));
        m_parentField.ModifyParentField(sleep, "m_minWetness", float.MaxValue, typeof(ComponentSleep));
        m_parentField.ModifyParentField(sleep, "m_messageFactor", 0f, typeof(ComponentSleep));
    }

    /// <summary>
    /// This forwards to TryConsumeLocalSleepInput, so clearing input after a request clears all
    /// pending input.
    /// </summary>
    public bool TryConsumeLocalSleepRequestInput(PlayerKey key, out string? reason)
        => TryConsumeLocalSleepInput(key, out reason);
}
