/*
 * Keeps the client's players in step with the host's health, vitals, sleep, sickness, fire and
 * level, instead of letting the engine simulate them locally. DisableLocalSimulation and
 * SuppressRemoteAvatars suspend the engine's vitals updateables and set invulnerability on each
 * local or remote player entity, recording an entity token per slot or key so a rebuilt entity is
 * handled again. A host-approved local respawn takes two steps in order: TryExecuteLocalRespawn
 * deletes the dead entity so the engine runs its own spawn sequence, then TryReplayLocalRespawn,
 * polled until the new entity exists, writes the host's state onto it. EnableLocalSimulation
 * undoes the suspension and clears the per-slot dictionaries that these methods share.
 */
namespace LanriZo.Engine;
public sealed partial class PlayerVitalsReplica : global::LanriZo.Modules.IPlayerVitalsPort, global::LanriZo.Modules.IPlayerSleepPort, global::LanriZo.Modules.IPlayerSelfDamagePort {
    /// <summary>
    /// Deletes the local slot's dead entity so the engine rebuilds the player. It returns true
    /// after the removal, and also on a later call that finds no ComponentPlayer while DeathToken
    /// is still set, so repeated calls during the engine's spawn sequence keep succeeding. Every
    /// false result increments m_engineRespawnFailures and sets reason.
    /// </summary>
    public bool TryExecuteLocalRespawn(global::LanriZo.Players.PlayerKey key, out string reason) {
        reason = null;
        int slot = key.Slot;
        global::GameEntitySystem.Project project = global::Game.GameManager.Project;
        if ((project is null)) {
            this.m_engineRespawnFailures++;
            reason = "没有加载中的 Project（还没进世界）";
            return false;
        }
        global::Game.PlayerData playerData;
        if ((this.m_spawner.TryGetLocalPlayer(project, slot, out playerData, out reason) == false)) {
            this.m_engineRespawnFailures++;
            return false;
        }
        // Per-slot state is created on first use. A nonzero DeathToken means this method removed
        // an entity and TryReplayLocalRespawn has not yet cleared the token.
        global::LanriZo.Engine.PlayerVitalsReplica.LocalDeathState state = this.GetOrCreateLocalDeathState(slot);
        global::Game.ComponentPlayer player = playerData?.ComponentPlayer;
        if ((player is null)) {
            // DeathToken is set just before RemoveEntity below and reset to 0 when a replay
            // succeeds. A missing player with a nonzero token is therefore the expected gap while
            // the engine builds the new entity, not an error.
            if ((state.DeathToken != 0)) {
                reason = "本机槽位 " + slot + " 的旧实体已经删除（引擎在 PrepareSpawn / WaitForTerrain 中）";
                return true;
            }
            this.m_engineRespawnFailures++;
            reason = "本机槽位 " + slot + " 没有 ComponentPlayer，也没有执行过删除 → 不能推进复活流程";
            return false;
        }
        // The engine's private m_playerDeathTime is read through m_parentField. A null value is
        // taken to mean the engine has not judged this player dead, and a live entity must never
        // be deleted.
        object deathTime;
        try {
            deathTime = this.m_parentField.GetParentField(playerData, "m_playerDeathTime", typeof(global::Game.PlayerData));
        }
        catch (global::System.Exception ex) {
            this.m_engineRespawnFailures++;
            Error("execute-death-time:" + slot, "读取引擎 PlayerData.m_playerDeathTime 失败（无法确认引擎已判死）", ex);
            reason = "读取 m_playerDeathTime 失败：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
        if ((deathTime is null)) {
            this.m_engineRespawnFailures++;
            reason = "引擎 PlayerData 不在 PlayerDead（m_playerDeathTime 为空）：本机槽位 " + slot + " 还没被引擎判死 → 不删实体";
            return false;
        }
        // The order matters. The gate dialog is hidden first. The token of the entity about to be
        // disposed is saved while it still exists. ReplayedToken is reset so the next entity is
        // treated as not yet replayed. Only then is the entity removed and the window opened.
        try {
            this.HideDeathGateDialog(slot, "主机已批准复活");
            state.DeathToken = global::LanriZo.Engine.PlayerVitalsReplica.Token(player);
            state.ReplayedToken = 0;
            project.RemoveEntity(player.Entity, true);
            this.m_engineRespawnExecuted++;
            this.m_localDeadSlots.Remove(slot);
            // The window opens with the known death revision and a respawn revision of 0.
            // TryReplayLocalRespawn fills in the respawn revision through NoteRespawnRevision once
            // a request carries it.
            state.Window.Open(state.DeathRevision, 0u);
            this.m_replicaWindowOpened++;
            Info("本机槽位 " + slot + " 进入复活窗口（respawnInProgress）：死亡 rev=" + state.DeathRevision + " / epoch=" + state.Window.Epoch + "（复活裁决 revision 等重放请求 / 主机复活事件带入）→ 第一份权威存活快照之前拒绝任何死亡状态（旧死亡不得再挂死亡屏）");
            Info("本机槽位 " + slot + " 已执行引擎 RemoveEntity(disposeEntity: true) → 引擎开始原生 PrepareSpawn → SpawnDialog → WaitForTerrain → SpawnPlayer（出生后由 TryReplayLocalRespawn 整体重放主机权威状态）");
            return true;
        }
        catch (global::System.Exception ex) {
            this.m_engineRespawnFailures++;
            Error("execute-respawn:" + slot, "执行引擎 RemoveEntity 失败（本机槽位 " + slot + "）", ex);
            reason = "执行 RemoveEntity 异常：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
    }
    /// <summary>
    /// Writes host-authoritative state onto the entity the engine built after
    /// TryExecuteLocalRespawn. It returns Waiting while no ComponentPlayer exists yet, NoPending if
    /// this exact entity was already replayed, Applied when the whole replay succeeds, and Failed
    /// when there is no project or local player, or on any exception.
    /// </summary>
    public global::LanriZo.Net.PlayerRespawnReplayStatus TryReplayLocalRespawn(global::LanriZo.Players.PlayerKey key, in global::LanriZo.Net.PlayerRespawnReplayRequest request, out string reason) {
        reason = null;
        int slot = key.Slot;
        global::GameEntitySystem.Project project = global::Game.GameManager.Project;
        if ((project is null)) {
            reason = "没有加载中的 Project（还没进世界）";
            return global::LanriZo.Net.PlayerRespawnReplayStatus.Failed;
        }
        global::Game.PlayerData playerData;
        if ((this.m_spawner.TryGetLocalPlayer(project, slot, out playerData, out reason) == false)) {
            return global::LanriZo.Net.PlayerRespawnReplayStatus.Failed;
        }
        global::LanriZo.Engine.PlayerVitalsReplica.LocalDeathState state = this.GetOrCreateLocalDeathState(slot);
        // Revisions are noted before the entity check, so calls that end in Waiting still feed the
        // active window the request's death and respawn revisions.
        if (state.Window.Active) {
            state.Window.NoteDeathRevision(@request.DeathRevision);
            state.Window.NoteRespawnRevision(@request.RespawnRevision);
        }
        global::Game.ComponentPlayer player = playerData?.ComponentPlayer;
        if ((player is null)) {
            // This counter grows by one on each Waiting call and is never reset here, so it counts
            // all waiting calls, not only those of the current respawn.
            this.m_replayWaitFrames++;
            reason = "引擎还没建出新实体（ComponentPlayer 为空：PrepareSpawn / WaitForTerrain 中；已等待 " + this.m_replayWaitFrames + " 帧）";
            return global::LanriZo.Net.PlayerRespawnReplayStatus.Waiting;
        }
        int token = global::LanriZo.Engine.PlayerVitalsReplica.Token(player);
        // The token guard makes the replay run once per entity. Example: the first successful call
        // stores token T in ReplayedToken, and a later call that still sees the entity with token
        // T returns NoPending without writing anything.
        if ((state.ReplayedToken == token)) {
            reason = "本机槽位 " + slot + " 的这个实体已经重放过";
            return global::LanriZo.Net.PlayerRespawnReplayStatus.NoPending;
        }
        try {
            // The host position is used only when it is present and finite. Velocity and crouch
            // are reset so the body does not keep motion or posture from the engine's spawn.
            // SpawnPosition is set to the same point. Otherwise the engine-chosen position stays
            // and only a problem is logged.
            if ((request.HasPosition && request.HasFinitePosition)) {
                global::Game.ComponentBody body = player.ComponentBody;
                if ((body is not null)) {
                    body.Position = request.Position;
                    body.Velocity = global::Engine.Vector3.Zero;
                    body.TargetCrouchFactor = 0f;
                }
                playerData.SpawnPosition = request.Position;
            }
            else {
                Problem("replay-no-position:" + slot, "主机没有给出有限落点（" + request.Describe() + "）→ 落点保持引擎 FindNoIntroSpawnPosition 的结果，其余状态照常重放");
            }
            // Counts each replay in which inventory, held items, clothing and crafting slots are
            // left to the engine's death drop rather than restored.
            this.m_respawnInventoryDroppedByEngine++;
            int disabled;
            string simReason;
            // The new entity's vitals components are running again, so the disable pass is
            // repeated. Its token differs from the recorded one, which makes the pass suspend and
            // reseed this slot.
            if ((this.DisableLocalSimulation(out disabled, out simReason) < 0)) {
                Problem("replay-sim:" + slot, "摘模拟失败：" + simReason);
            }
            // DisableLocalSimulation can fill simReason while still returning 0, for example when
            // no local player is enumerated, so a non-empty reason is logged separately.
            if ((false == string.IsNullOrEmpty(simReason))) {
                Problem("replay-sim:" + slot, "重放时重新摘本机模拟失败：" + simReason + "（已摘 " + disabled + " 个）");
            }
            // The HUD entry is dropped before seeding so it is rebuilt from the new entity, even
            // if the disable pass above already seeded it.
            this.m_localHud.Remove(slot);
            string localHudReason;
            if ((this.SeedLocalHud(slot, player, out localHudReason) == false)) {
                Problem("replay-hud:" + slot, "重放时初始化 HUD 失败：" + (localHudReason ?? "端口没有给原因"));
            }
            // Death, sleep, effect and fire state left over from the previous entity is cleared.
            // Authority health is set to FullHealth for the new entity.
            this.m_localSleep.Remove(slot);
            this.m_localDeadSlots.Remove(slot);
            this.m_localEffects.Remove(slot);
            this.StopLocalFireParticles(slot);
            this.m_localAuthorityHealth[slot] = FullHealth;
            // The slot's epoch advances from its current value together with the request's epoch.
            // The slot is then marked as awaiting a respawn level overwrite before the cached host
            // level is applied with the request's revisions.
            this.m_localDeathEpoch[slot] = global::LanriZo.Net.PlayerRespawnEpoch.Advance(this.EpochOf(slot), @request.Epoch);
            this.m_localLevelRespawnPending.Add(slot);
            this.ApplyCachedAuthorityLevel(slot, player, @request.DeathRevision, @request.RespawnRevision, "respawn-replay");
            // These tokens are set only after every step has succeeded. If an exception occurs,
            // ReplayedToken still differs from the entity token, so the next call runs the whole
            // replay again.
            state.ReplayedToken = token;
            state.DeathToken = 0;
            this.m_replayApplied++;
            Info("本机槽位 " + slot + " 的复活权威重放完成（落点=" + (request.HasPosition ? request.Position.ToString() : "未提供") + "，死亡 rev=" + request.DeathRevision + " / 复活 rev=" + (request.RespawnRevision != 0u ? request.RespawnRevision.ToString() : "0（事件未到，epoch 先取死亡 rev 下界）") + " / 复活 epoch=" + this.EpochOf(slot) + "，背包/手持/衣服/合成格=跳过（引擎死亡掉落，累计跳过 " + this.m_respawnInventoryDroppedByEngine + " 次））");
            return global::LanriZo.Net.PlayerRespawnReplayStatus.Applied;
        }
        catch (global::System.Exception ex) {
            this.m_replayFailures++;
            Error("replay:" + slot, "本机槽位 " + slot + " 的复活权威重放失败", ex);
            reason = "重放异常：" + ex.GetType().Name + " " + ex.Message;
            return global::LanriZo.Net.PlayerRespawnReplayStatus.Failed;
        }
    }
    /// <summary>
    /// Shows a short "Respawn requested" message on the local player's GUI. It returns false with a
    /// reason when the slot does not resolve or the player has no ComponentGui.
    /// </summary>
    public bool TryShowLocalRespawnPending(global::LanriZo.Players.PlayerKey key, out string reason) {
        reason = null;
        global::Game.PlayerData playerData;
        global::Game.ComponentPlayer player;
        if ((this.TryResolveLocal(key.Slot, out playerData, out player, out reason) == false)) {
            return false;
        }
        global::Game.ComponentGui gui = player.ComponentGui;
        if ((gui is null)) {
            reason = "本机槽位 " + key.Slot + " 没有 ComponentGui（无法显示等待提示）";
            return false;
        }
        gui.DisplaySmallMessage("Respawn requested", global::Engine.Color.White, false, true);
        return true;
    }
    /// <summary>
    /// Shows the host's rejection code on the local GUI. A null or empty code is shown as
    /// "unknown". Only messages actually displayed are counted.
    /// </summary>
    public bool TryShowLocalRespawnRejected(global::LanriZo.Players.PlayerKey key, string reasonCode, out string reason) {
        reason = null;
        global::Game.PlayerData playerData;
        global::Game.ComponentPlayer player;
        if ((this.TryResolveLocal(key.Slot, out playerData, out player, out reason) == false)) {
            return false;
        }
        global::Game.ComponentGui gui = player.ComponentGui;
        if ((gui is null)) {
            reason = "本机槽位 " + key.Slot + " 没有 ComponentGui（无法显示拒绝原因）";
            return false;
        }
        gui.DisplaySmallMessage("Respawn rejected: " + (string.IsNullOrEmpty(reasonCode) ? "unknown" : reasonCode), global::Engine.Color.White, false, true);
        this.m_respawnRejectedMessages++;
        return true;
    }
    /// <summary>
    /// Writes the host's fire duration into the engine's private m_fireDuration, with negative
    /// values clamped to 0, and keeps the visual particles in step with it. Example: 0.005 is
    /// written as 0.005, but because it is at or below 0.01 the particles stop. 2.0 keeps or
    /// creates them. Nothing is written or counted when the entity has no ComponentOnFire.
    /// </summary>
    private void WriteLocalFire(global::Game.ComponentPlayer player, int slot, float fireDuration) {
        global::Game.ComponentOnFire fire = player.Entity.FindComponent<global::Game.ComponentOnFire>();
        if ((fire is null)) {
            return;
        }
        this.m_parentField.ModifyParentField(fire, "m_fireDuration", global::Engine.MathUtils.Max(fireDuration, 0f), typeof(global::Game.ComponentOnFire));
        if ((fireDuration > 0.01f)) {
            this.TryEnsureLocalFireParticles(player, slot);
        }
        else {
            this.StopLocalFireParticles(slot);
        }
        this.m_conditionWrites++;
    }
    /// <summary>
    /// Keeps one particle system per slot. A new one is created and registered only when the slot
    /// has none or holds null. Each call moves it to the centre of the body's bounding box and sets
    /// the radius to half the smaller horizontal extent. Example: a box 0.8 wide in X and 0.6 in Z
    /// gives a radius of 0.3.
    /// </summary>
    private bool TryEnsureLocalFireParticles(global::Game.ComponentPlayer player, int slot) {
        global::Game.ComponentBody body = player.ComponentBody;
        global::Game.SubsystemParticles particles = player.Project?.FindSubsystem<global::Game.SubsystemParticles>(throwOnError: false);
        if (((body is null) || (particles is null))) {
            Problem("local-fire-particles:" + slot, "本机角色火焰粒子无法创建（缺少 ComponentBody / SubsystemParticles）（火焰状态仍然跟随主机）");
            return false;
        }
        global::Game.OnFireParticleSystem fireParticles;
        if (((this.m_localFireParticles.TryGetValue(slot, out fireParticles) == false) || (fireParticles is null))) {
            fireParticles = new global::Game.OnFireParticleSystem();
            particles.AddParticleSystem(fireParticles);
            this.m_localFireParticles[slot] = fireParticles;
        }
        global::Engine.BoundingBox bounds = body.BoundingBox;
        fireParticles.Position = (0.5f * (bounds.Min + bounds.Max));
        fireParticles.Radius = (0.5f * global::Engine.MathUtils.Min((bounds.Max.X - bounds.Min.X), (bounds.Max.Z - bounds.Min.Z)));
        return true;
    }
    /// <summary>
    /// The entry is removed from the map before the system is flagged as stopped, so a later
    /// TryEnsureLocalFireParticles call creates a fresh system instead of reusing the stopped one.
    /// </summary>
    private void StopLocalFireParticles(int slot) {
        global::Game.OnFireParticleSystem fireParticles;
        if ((this.m_localFireParticles.TryGetValue(slot, out fireParticles) == false)) {
            return;
        }
        this.m_localFireParticles.Remove(slot);
        if ((fireParticles is not null)) {
            fireParticles.IsStopped = true;
        }
    }
    /// <summary>
    /// Suspends the engine's vitals simulation for every local player and makes their health
    /// invulnerable, so only host-sent values change them. It returns how many slots were newly
    /// suspended on this call and reports in totalDisabled how many slots are tracked after
    /// pruning. It is safe to call repeatedly: a slot is processed again only when its entity token
    /// changes.
    /// </summary>
    public int DisableLocalSimulation(out int totalDisabled, out string reason) {
        reason = null;
        totalDisabled = 0;
        global::GameEntitySystem.Project project = global::Game.GameManager.Project;
        if ((project is null)) {
            reason = "没有加载中的 Project（还没进世界）";
            return 0;
        }
        global::Game.SubsystemUpdate update = project.FindSubsystem<global::Game.SubsystemUpdate>(throwOnError: false);
        if ((update is null)) {
            reason = "找不到 SubsystemUpdate（无法摘掉本机角色的生命 / 体征模拟）";
            return 0;
        }
        global::System.Collections.Generic.List<global::Game.PlayerData> players = new global::System.Collections.Generic.List<global::Game.PlayerData>(4);
        bool overflowed;
        string collectReason;
        // An enumeration failure or an empty list returns 0 with a reason. An overflow only logs
        // collectReason and carries on with the players that were collected.
        if ((this.m_spawner.TryCollectLocalPlayers(project, players, out overflowed, out collectReason) == false) || (players.Count == 0)) {
            reason = collectReason ?? "本机角色枚举失败";
            return 0;
        }
        if (overflowed) {
            Problem("local-sim-too-many", collectReason);
        }
        this.m_localSimDisableRuns++;
        int newlyDisabled = 0;
        global::System.Collections.Generic.HashSet<int> present = new global::System.Collections.Generic.HashSet<int>();
        // The index in the collected list is used as the slot key for every per-slot dictionary in
        // this class.
        for (int slot = 0; (slot < players.Count); slot++) {
            global::Game.ComponentPlayer component = players[slot]?.ComponentPlayer;
            if ((component?.Entity is null)) {
                continue;
            }
            present.Add(slot);
            int token = global::LanriZo.Engine.PlayerVitalsReplica.Token(component);
            int disabledToken;
            // The same token means this entity's components are already suspended. A different
            // token, for example a respawned entity, is suspended again.
            if (this.m_disabledLocalSlots.TryGetValue(slot, out disabledToken) && (disabledToken == token)) {
                continue;
            }
            foreach (global::Game.IUpdateable updateable in component.Entity.FindComponents<global::Game.IUpdateable>()) {
                // The empty branches select exactly six component types: ComponentHealth,
                // ComponentVitalStats, ComponentSleep, ComponentFlu, ComponentSickness and
                // ComponentOnFire. Every other updateable is skipped.
                if ((((updateable is global::Game.ComponentHealth) || (updateable is global::Game.ComponentVitalStats)) || (updateable is global::Game.ComponentSleep)) || (updateable is global::Game.ComponentFlu)) {
                }
                else if ((updateable is global::Game.ComponentSickness)) {
                }
                else if ((updateable is global::Game.ComponentOnFire)) {
                }
                else {
                    continue;
                }
                global::LanriZo.Engine.MultiplayerUpdateScheduling.Suspend("LanriZo.LocalVitals", updateable);
            }
            if ((component.ComponentHealth is not null)) {
                // Invulnerability is set through m_parentField on the IsInvulnerable auto-property
                // field, so that local engine damage does not change health while the host is in
                // charge of it.
                this.m_parentField.ModifyParentField(component.ComponentHealth, "<IsInvulnerable>k__BackingField", true, typeof(global::Game.ComponentHealth));
            }
            this.m_disabledLocalSlots[slot] = token;
            PlayerVitalsReplica.LocalHudState seeded;
            // The HUD is seeded only when there is no entry, or when the entry belongs to another
            // entity token. A failed seed is logged and does not undo the suspension.
            if ((this.m_localHud.TryGetValue(slot, out seeded) == false) || (seeded.EntityToken != token)) {
                string seedReason;
                if ((this.SeedLocalHud(slot, component, out seedReason) == false)) {
                    Problem("hud-seed:" + slot, "本机槽位 " + slot + " 的 HUD 初始值未能建立：" + seedReason);
                }
            }
            newlyDisabled++;
            this.m_localSimDisabledNew++;
        }
        // Slots that were not seen this pass are collected first and removed afterwards, because
        // removing entries while enumerating the dictionary's keys would throw.
        global::System.Collections.Generic.List<int> gone = new global::System.Collections.Generic.List<int>();
        foreach (int disabledSlot in this.m_disabledLocalSlots.Keys) {
            if ((present.Contains(disabledSlot) == false)) {
                gone.Add(disabledSlot);
            }
        }
        // Every per-slot cache is dropped for a vanished slot, including the level caches, so a
        // player who later takes that slot starts with no stale state.
        for (int i = 0; (i < gone.Count); i++) {
            this.m_disabledLocalSlots.Remove(gone[i]);
            this.StopLocalFireParticles(gone[i]);
            this.m_localDeadSlots.Remove(gone[i]);
            this.m_localHud.Remove(gone[i]);
            this.m_localEffects.Remove(gone[i]);
            this.m_localSleep.Remove(gone[i]);
            this.m_localAuthorityLevel.Remove(gone[i]);
            this.m_localAuthorityLevelRevision.Remove(gone[i]);
            this.m_localLevelAppliedRevision.Remove(gone[i]);
            this.m_localLevelRespawnPending.Remove(gone[i]);
        }
        totalDisabled = this.m_disabledLocalSlots.Count;
        if ((newlyDisabled > 0)) {
            Info("已摘掉 " + newlyDisabled + " 个本机角色的生命 / 体征 / 睡眠 / 病程 / 火焰模拟（当前 " + totalDisabled + " 个）：客户端只跟随主机下发的值");
        }
        return newlyDisabled;
    }
    /// <summary>
    /// Reverses DisableLocalSimulation and clears all client-side vitals state. With no project
    /// there are no entities to resume, so only the tracking, death and level state is cleared and
    /// the method returns true.
    /// </summary>
    public bool EnableLocalSimulation(out string reason) {
        reason = null;
        global::GameEntitySystem.Project project = global::Game.GameManager.Project;
        if ((project is null)) {
            this.m_disabledLocalSlots.Clear();
            this.m_localDeadSlots.Clear();
            this.m_localFireParticles.Clear();
            this.m_localHud.Clear();
            this.m_localSleep.Clear();
            this.ResetNativeDeathStates("没有加载中的 Project");
            this.ResetLocalLevelState("没有加载中的 Project");
            this.m_hostLevelAuthority.Reset();
            return true;
        }
        global::Game.SubsystemUpdate update = project.FindSubsystem<global::Game.SubsystemUpdate>(throwOnError: false);
        if ((update is null)) {
            reason = "找不到 SubsystemUpdate（无法恢复本机角色的生命 / 体征模拟）";
            return false;
        }
        // Components are resumed only where the slot still resolves and its entity has the
        // recorded token. A rebuilt or missing entity's components were never suspended under that
        // token, so they are skipped.
        foreach (global::System.Collections.Generic.KeyValuePair<int, int> entry in this.m_disabledLocalSlots) {
            global::Game.PlayerData playerData;
            global::Game.ComponentPlayer component;
            if ((this.TryResolveLocal(entry.Key, out playerData, out component, out _) == false)) {
                continue;
            }
            global::GameEntitySystem.Entity entity = component.Entity;
            if (((entity is null) || (global::LanriZo.Engine.PlayerVitalsReplica.Token(component) != entry.Value))) {
                continue;
            }
            foreach (global::Game.IUpdateable updateable in entity.FindComponents<global::Game.IUpdateable>()) {
                if ((((updateable is global::Game.ComponentHealth) || (updateable is global::Game.ComponentVitalStats)) || (updateable is global::Game.ComponentSleep)) || (updateable is global::Game.ComponentFlu)) {
                }
                else if ((updateable is global::Game.ComponentSickness)) {
                }
                else if ((updateable is global::Game.ComponentOnFire)) {
                }
                else {
                    continue;
                }
                // The first Resume failure returns false immediately, before any of the
                // dictionaries below are cleared.
                if ((TryQueueUpdateableRestore(updateable, out reason) == false)) {
                    return false;
                }
            }
            // Invulnerability is cleared and fire particles are stopped only for entities that
            // were resumed. m_localSimRestores accumulates across calls.
            if ((component.ComponentHealth is not null)) {
                this.m_parentField.ModifyParentField(component.ComponentHealth, "<IsInvulnerable>k__BackingField", false, typeof(global::Game.ComponentHealth));
            }
            this.StopLocalFireParticles(entry.Key);
            this.m_localSimRestores++;
        }
        this.m_disabledLocalSlots.Clear();
        this.m_localDeadSlots.Clear();
        this.RemoveSelfDamageGuard();
        this.m_localAuthorityHealth.Clear();
        this.m_selfDamageRedout.Clear();
        // Each effect state is Reset before the dictionary holding it is cleared.
        foreach (global::System.Collections.Generic.KeyValuePair<int, PlayerVitalsReplica.LocalEffectState> effectEntry in this.m_localEffects) {
            effectEntry.Value.Reset();
        }
        this.m_localEffects.Clear();
        this.m_effectLastSequence.Clear();
        this.m_effectWatch.Clear();
        this.m_flashHealth.Clear();
        this.m_freezeHostStage.Clear();
        this.m_localHud.Clear();
        this.m_localSleep.Clear();
        this.ResetNativeDeathStates("本机模拟恢复（退出客户端角色）");
        this.ResetLocalLevelState("本机模拟恢复（退出客户端角色）");
        this.m_hostLevelAuthority.Reset();
        if ((this.m_localSimRestores > 0)) {
            Info("本机角色的生命 / 体征 / 睡眠 / 病程 / 火焰模拟已恢复（累计恢复 " + this.m_localSimRestores + " 个槽位）");
        }
        return true;
    }
    /// <summary>
    /// Resumes a suspended updateable under the same owner name that Suspend used. Any exception is
    /// turned into a false result with a reason string.
    /// </summary>
    private static bool TryQueueUpdateableRestore(global::Game.IUpdateable updateable, out string reason) {
        reason = null;
        try {
            global::LanriZo.Engine.MultiplayerUpdateScheduling.Resume("LanriZo.LocalVitals", updateable);
            return true;
        }
        catch (global::System.Exception ex) {
            reason = "恢复组件 " + updateable.GetType().Name + " 的联机暂停登记失败：" + ex?.ToString();
            return false;
        }
    }
    /// <summary>
    /// Hides every stored gate dialog and then clears both death maps. When both maps are empty it
    /// returns early without logging. A failure to hide one dialog is counted and logged, and the
    /// loop continues to the next dialog.
    /// </summary>
    private void ResetNativeDeathStates(string why) {
        if ((this.m_localDeathStates.Count == 0) && (this.m_localDeathEpoch.Count == 0)) {
            return;
        }
        Info("清空本机死亡期状态（" + why + "）：挡门对话框 " + this.m_localDeathStates.Count + " 个，死亡 epoch " + this.m_localDeathEpoch.Count + " 个");
        foreach (global::System.Collections.Generic.KeyValuePair<int, PlayerVitalsReplica.LocalDeathState> entry in this.m_localDeathStates) {
            if ((entry.Value.GateDialog is not null)) {
                try {
                    global::Game.DialogsManager.HideDialog(entry.Value.GateDialog);
                    this.m_gateHidden++;
                }
                catch (global::System.Exception ex) {
                    this.m_gateFailures++;
                    Error("gate-reset:" + entry.Key, "清空死亡期状态时关闭挡门对话框失败", ex);
                }
            }
        }
        this.m_localDeathStates.Clear();
        this.m_localDeathEpoch.Clear();
    }
    /// <summary>
    /// Clears all four level caches together, logging their sizes first. When all four are already
    /// empty it returns without logging.
    /// </summary>
    private void ResetLocalLevelState(string why) {
        if ((((this.m_localAuthorityLevel.Count == 0) && (this.m_localAuthorityLevelRevision.Count == 0)) && (this.m_localLevelAppliedRevision.Count == 0)) && (this.m_localLevelRespawnPending.Count == 0)) {
            return;
        }
        Info("清空本机等级权威缓存（" + why + "）：权威 " + this.m_localAuthorityLevel.Count + " 个，已应用 " + this.m_localLevelAppliedRevision.Count + " 个，待复活覆盖 " + this.m_localLevelRespawnPending.Count + " 个");
        this.m_localAuthorityLevel.Clear();
        this.m_localAuthorityLevelRevision.Clear();
        this.m_localLevelAppliedRevision.Clear();
        this.m_localLevelRespawnPending.Clear();
    }
    /// <summary>
    /// Reads a remote avatar's vitals into a snapshot together with its observed level. It fails
    /// with a reason when the key does not resolve or when ComponentHealth or ComponentVitalStats
    /// is missing.
    /// </summary>
    public bool TryGetAvatarVitals(global::LanriZo.Players.PlayerKey key, out global::LanriZo.Net.PlayerVitalsSnapshot snapshot, out string reason) {
        snapshot = default(global::LanriZo.Net.PlayerVitalsSnapshot);
        reason = null;
        global::Game.PlayerData playerData;
        global::Game.ComponentPlayer player;
        if ((this.TryResolveAvatar(key, out playerData, out player, out reason) == false)) {
            return false;
        }
        if (((player.ComponentHealth is null) || (player.ComponentVitalStats is null))) {
            reason = "玩家键 " + key + " 的化身缺少 ComponentHealth / ComponentVitalStats";
            return false;
        }
        snapshot = this.CaptureOne(key, player, global::LanriZo.Engine.PlayerVitalsReplica.ReadObservedLevel(playerData));
        this.m_avatarReads++;
        return true;
    }
    /// <summary>
    /// Validates the snapshot before touching the avatar. A result of ActivePlayerState.None from
    /// ApplyRemoteState means no field could be written, and that case is reported as Rejected just
    /// like an exception. A missing avatar gives NoAvatar.
    /// </summary>
    public global::LanriZo.Modules.PlayerVitalsApplyStatus ApplyRemoteVitals(global::LanriZo.Players.PlayerKey key, in global::LanriZo.Net.PlayerVitalsSnapshot snapshot, out string reason) {
        reason = null;
        if ((snapshot.TryValidate(out reason) == false)) {
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.Rejected;
        }
        global::Game.PlayerData playerData;
        global::Game.ComponentPlayer player;
        if ((this.TryResolveAvatar(key, out playerData, out player, out reason) == false)) {
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.NoAvatar;
        }
        try {
            if ((this.ApplyRemoteState(key, player, in snapshot) == global::LanriZo.Engine.PlayerVitalsReplica.ActivePlayerState.None)) {
                reason = "玩家键 " + key + " 的化身在这批字段上什么都没写成（组件缺失）";
                this.m_applyFailures++;
                return global::LanriZo.Modules.PlayerVitalsApplyStatus.Rejected;
            }
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.Applied;
        }
        catch (global::System.Exception ex) {
            reason = "应用玩家键 " + key + " 的生命状态时抛异常：" + ex.GetType().Name + " " + ex.Message;
            this.m_applyFailures++;
            Error("apply:" + key, reason, ex);
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.Rejected;
        }
    }
    /// <summary>
    /// After validation, a respawn event resets the avatar through ResetAfterRespawn. Any other
    /// event kind is applied as a death with the event's cause.
    /// </summary>
    public global::LanriZo.Modules.PlayerVitalsApplyStatus ApplyVitalEvent(in global::LanriZo.Net.PlayerVitalEventSnapshot evt, out string reason) {
        reason = null;
        if ((evt.TryValidate(out reason) == false)) {
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.Rejected;
        }
        global::Game.PlayerData playerData;
        global::Game.ComponentPlayer player;
        if ((this.TryResolveAvatar(evt.Key, out playerData, out player, out reason) == false)) {
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.NoAvatar;
        }
        try {
            if (evt.IsRespawn) {
                this.ResetAfterRespawn(player, in evt);
            }
            else {
                this.ApplyDeath(player, evt.CauseOfDeath);
            }
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.Applied;
        }
        catch (global::System.Exception ex) {
            reason = "应用玩家键 " + evt.Key + " 的 " + evt.Kind + " 事件时抛异常：" + ex.GetType().Name + " " + ex.Message;
            this.m_applyFailures++;
            Error("event:" + evt.Key, reason, ex);
            return global::LanriZo.Modules.PlayerVitalsApplyStatus.Rejected;
        }
    }
    /// <summary>
    /// The remote counterpart of DisableLocalSimulation, keyed by PlayerKey instead of slot. It
    /// suspends only ComponentHealth, ComponentVitalStats and ComponentSleep, under the
    /// "LanriZo.RemoteVitals" owner, and makes health invulnerable. It returns the number of
    /// entities newly suspended on this call.
    /// </summary>
    public int SuppressRemoteAvatars(out int suppressedTotal, out string reason) {
        reason = null;
        suppressedTotal = 0;
        global::GameEntitySystem.Project project = global::Game.GameManager.Project;
        if ((project is null)) {
            reason = "没有加载中的 Project（还没进世界）";
            return 0;
        }
        global::Game.SubsystemUpdate update = project.FindSubsystem<global::Game.SubsystemUpdate>(throwOnError: false);
        if ((update is null)) {
            reason = "找不到 SubsystemUpdate（无法摘掉远端化身的生命 / 体征模拟）";
            return 0;
        }
        this.m_suppressRuns++;
        global::System.Collections.Generic.List<global::LanriZo.Players.PlayerKey> present = new global::System.Collections.Generic.List<global::LanriZo.Players.PlayerKey>(this.m_suppressedTokens.Count + 4);
        int newlySuppressed = 0;
        foreach (global::LanriZo.Players.PlayerKey key in this.m_spawner.Keys) {
            present.Add(key);
            global::Game.PlayerData data;
            global::Game.ComponentPlayer component;
            // A key without data or a ComponentPlayer is counted as missing. It stays in present,
            // so an entry already tracked for it is kept.
            if ((this.m_spawner.TryGet(key, out data) == false) || ((data?.ComponentPlayer) is null)) {
                this.m_suppressedMissing++;
                continue;
            }
            component = data.ComponentPlayer;
            int token = global::LanriZo.Engine.PlayerVitalsReplica.Token(component);
            int knownToken;
            if (this.m_suppressedTokens.TryGetValue(key, out knownToken) && (knownToken == token)) {
                continue;
            }
            // The token is recorded even when the entity is null. In that case newlySuppressed is
            // not incremented, and the key is skipped on later calls until its token changes.
            this.m_suppressedTokens[key] = token;
            global::GameEntitySystem.Entity entity = component.Entity;
            if ((entity is not null)) {
                foreach (global::Game.IUpdateable updateable in entity.FindComponents<global::Game.IUpdateable>()) {
                    if (((updateable is global::Game.ComponentHealth) || (updateable is global::Game.ComponentVitalStats)) || (updateable is global::Game.ComponentSleep)) {
                    }
                    else {
                        continue;
                    }
                    global::LanriZo.Engine.MultiplayerUpdateScheduling.Suspend("LanriZo.RemoteVitals", updateable);
                }
                if ((component.ComponentHealth is not null)) {
                    this.m_parentField.ModifyParentField(component.ComponentHealth, "<IsInvulnerable>k__BackingField", true, typeof(global::Game.ComponentHealth));
                }
                newlySuppressed++;
                this.m_suppressedNew++;
            }
        }
        // Pruning runs only when more keys are tracked than were enumerated on this pass. present
        // is a List, so each Contains check is a linear scan.
        if ((this.m_suppressedTokens.Count > present.Count)) {
            global::System.Collections.Generic.List<global::LanriZo.Players.PlayerKey> gone = new global::System.Collections.Generic.List<global::LanriZo.Players.PlayerKey>();
            foreach (global::LanriZo.Players.PlayerKey key in this.m_suppressedTokens.Keys) {
                if ((present.Contains(key) == false)) {
                    gone.Add(key);
                }
            }
            for (int i = 0; (i < gone.Count); i++) {
                this.m_suppressedTokens.Remove(gone[i]);
            }
        }
        suppressedTotal = this.m_suppressedTokens.Count;
        return newlySuppressed;
    }
    public bool TryRespawnAvatar(global::LanriZo.Players.PlayerKey key, out global::Engine.Vector3 position, out string reason) {
        return this.TryRespawnAvatarCore(key, out position, out reason);
    }
    /// <summary>
    /// Respawns a remote avatar at a resolved anchor. It builds a respawn event carrying the
    /// anchor, applies it through the same ResetAfterRespawn path as ApplyVitalEvent, stores the
    /// anchor as SpawnPosition and tells the host level authority the key is alive. The anchor is
    /// also returned in position.
    /// </summary>
    private bool TryRespawnAvatarCore(global::LanriZo.Players.PlayerKey key, out global::Engine.Vector3 position, out string reason) {
        position = global::Engine.Vector3.Zero;
        reason = null;
        global::Game.PlayerData playerData;
        global::Game.ComponentPlayer player;
        if ((this.TryResolveAvatar(key, out playerData, out player, out reason) == false)) {
            return false;
        }
        if ((player.ComponentBody is null)) {
            reason = "玩家键 " + key + " 的化身没有 ComponentBody（无法设置复活落点）";
            this.m_avatarRespawnFailures++;
            return false;
        }
        global::Engine.Vector3 anchor = this.ResolveHostRespawnAnchor(playerData);
        // A zero vector counts as "no spawn point". Example: a SpawnPosition of (0,0,0) with no
        // SubsystemPlayers resolves to zero and fails here instead of placing the avatar at the
        // origin.
        if ((IsFinite(anchor) == false) || (anchor == global::Engine.Vector3.Zero)) {
            reason = "玩家键 " + key + " 没有可用的出生点（PlayerData.SpawnPosition 与 SubsystemPlayers.GlobalSpawnPosition 都是零 / 非有限值）→ 不猜落点";
            this.m_avatarRespawnFailures++;
            this.m_respawnAnchorFailures++;
            return false;
        }
        try {
            global::LanriZo.Net.PlayerVitalEventSnapshot respawn = new global::LanriZo.Net.PlayerVitalEventSnapshot(key, 1u, global::LanriZo.Net.PlayerVitalEventKind.Respawn, string.Empty, true, anchor);
            this.ResetAfterRespawn(player, in respawn);
            playerData.SpawnPosition = anchor;
            this.m_hostLevelAuthority.NoteAlive(key);
            position = anchor;
            this.m_avatarRespawns++;
            return true;
        }
        catch (global::System.Exception ex) {
            reason = "复活玩家键 " + key + " 的化身时抛异常：" + ex.GetType().Name + " " + ex.Message;
            this.m_avatarRespawnFailures++;
            Error("respawn:" + key, reason, ex);
            return false;
        }
    }
    /// <summary>
    /// Prefers the player's own finite, nonzero SpawnPosition. Otherwise it returns
    /// SubsystemPlayers.GlobalSpawnPosition without checking it, or zero when that subsystem is
    /// absent, and the caller performs the final check.
    /// </summary>
    private global::Engine.Vector3 ResolveHostRespawnAnchor(global::Game.PlayerData playerData) {
        global::Engine.Vector3 stored = playerData is null ? global::Engine.Vector3.Zero : playerData.SpawnPosition;
        if ((IsFinite(stored) && (stored != global::Engine.Vector3.Zero))) {
            return stored;
        }
        global::Game.SubsystemPlayers players = global::Game.GameManager.Project?.FindSubsystem<global::Game.SubsystemPlayers>(throwOnError: false);
        if ((players is null)) {
            return global::Engine.Vector3.Zero;
        }
        return players.GlobalSpawnPosition;
    }
    /// <summary>
    /// True only when X, Y and Z each pass PlayerVitalsSnapshot.IsFiniteValue.
    /// </summary>
    private static bool IsFinite(global::Engine.Vector3 value) {
        return (((global::LanriZo.Net.PlayerVitalsSnapshot.IsFiniteValue(value.X) && global::LanriZo.Net.PlayerVitalsSnapshot.IsFiniteValue(value.Y)) && global::LanriZo.Net.PlayerVitalsSnapshot.IsFiniteValue(value.Z)));
    }
    /// <summary>
    /// Returns the captured level, or 0 when there is no PlayerData or the capture is refused. 0
    /// means no level is carried, and a refused value is not clamped. Each failure is counted under
    /// a tag and logged together with the running totals.
    /// </summary>
    private float ReadCapturedLevel(global::Game.PlayerData playerData, global::LanriZo.Players.PlayerKey key) {
        if ((playerData is null)) {
            this.m_levelCounters.NoteCaptureFailure("no-player-data");
            Problem("level-capture:" + key, "玩家键 " + key + " 没有 PlayerData → 等级按 0（未携带）上报（累计抓取失败 " + this.m_levelCounters.CaptureFailures + " 次）");
            return 0f;
        }
        float captured;
        string captureReject;
        if ((global::LanriZo.Net.PlayerLevelCapture.TryCapture(playerData.Level, out captured, out captureReject) == false)) {
            string tag = global::LanriZo.Net.PlayerLevelPolicy.RejectionTag(playerData.Level);
            this.m_levelCounters.NoteCaptureFailure(tag);
            Problem("level-capture:" + key, "玩家键 " + key + " 的 " + captureReject + " → 等级按 0（未携带）上报，不夹紧（累计抓取失败 " + this.m_levelCounters.CaptureFailures + " 次，原因 " + this.m_levelCounters.CaptureFailuresByText + "）");
            return 0f;
        }
        return captured;
    }
}
