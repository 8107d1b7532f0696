/*
 * Drives the local player's view of replicated vitals: health, food and temperature bars, the
 * temperature texture, the ice overlay and the death screen. Per-slot HUD, effect and death state
 * live in dictionaries, and an entity token resets a slot's interpolators whenever a different
 * entity takes that slot. WriteLocalHud stores host values and applies them at once, and
 * RefreshLocalPresentation advances them each frame through ApplyLocalHud. On death,
 * ArmNativeDeath shows a gate dialog over the player's GUI widget in every mode except Cruel.
 * ClearRespawnDeathPresentation later resets the engine's death fields, hides that dialog and
 * releases the slot's local death bookkeeping.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;

namespace LanriZo.Engine
{
    public sealed partial class PlayerVitalsReplica : IPlayerVitalsPort, IPlayerSleepPort, IPlayerSelfDamagePort
    {
        // 死亡屏输入里不算作复活点击的按键。
        private const global::Engine.Input.Key DeathTapIgnoredKey = (global::Engine.Input.Key)21;

        /// <summary>
        /// Per-frame HUD refresh for local slots. It returns how many slots were applied, and
        /// reason holds only the first per-slot failure, so it can be non-null while the count is
        /// positive. Only slots in m_disabledLocalSlots are touched, and each is used as an index
        /// into the freshly collected player buffer. Example: disabled slots {0, 2} with two
        /// collected players skips slot 2 on the bounds check; if slot 0 applies, the result is 1.
        /// </summary>
        public int RefreshLocalPresentation(float deltaTime, out string reason)
        {
            reason = null;
            // 无本机槽位曾被禁用/写过 HUD/在死 → 不读 Project、不碰任何控件（零成本空闲）。
            if (m_disabledLocalSlots.Count == 0 && m_localHud.Count == 0 && m_localDeadSlots.Count == 0 && m_localEffects.Count == 0)
            {
                // Idle returns 0 with a null reason, the same result as a frame in which nothing
                // applied but nothing failed.
                return 0;
            }
            GameEntitySystem.Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（HUD 无法刷新）";
                return 0;
            }
            bool overflow;
            string overflowReason;
            // The spawner fills m_localRefreshBuffer, and a player's position in that buffer is
            // the slot number used below.
            if (!m_spawner.TryCollectLocalPlayers(project, m_localRefreshBuffer, out overflow, out overflowReason))
            {
                reason = "读取本机角色失败：" + (overflowReason ?? "端口没有给原因");
                return 0;
            }
            // Overflow is only reported; the refresh still runs over whatever players were
            // collected.
            if (overflow)
            {
                Problem("hud-local-too-many", "本机角色数超过引擎上限（" + overflowReason + "）→ HUD 只刷新前 " + 4 + " 个槽位");
            }
            int refreshed = 0;
            string firstFailure = null;
            // 每个被禁用的本机槽位都刷新 HUD。
            foreach (int slot in m_disabledLocalSlots.Keys)
            {
                // A slot past the end of the buffer, or one whose entry has no player, is skipped
                // without counting as a failure.
                if (slot < 0 || slot >= m_localRefreshBuffer.Count) continue;
                ComponentPlayer player = m_localRefreshBuffer[slot]?.ComponentPlayer;
                if (player == null) continue;
                LocalHudState state;
                string reasonLocal;
                // A missing state or a changed token means this entity has never been seeded, so
                // bars and freeze would otherwise start from a previous entity's values.
                if (!m_localHud.TryGetValue(slot, out state) || state.EntityToken != Token(player))
                {
                    // 没有 HUD 状态或角色已换：以当前引擎值重新播种起点。
                    if (!SeedLocalHud(slot, player, out reasonLocal))
                    {
                        // Only the first failure is kept for the caller; later slots still run but
                        // their reasons are dropped.
                        if (firstFailure == null) firstFailure = "槽位 " + slot + "：" + reasonLocal;
                        continue;
                    }
                    // Re-read from the dictionary because state is null when TryGetValue missed,
                    // and SeedLocalHud has just created or restamped the entry.
                    state = m_localHud[slot];
                }
                if (!ApplyLocalHud(slot, player, state, deltaTime, out reasonLocal))
                {
                    if (firstFailure == null) firstFailure = "槽位 " + slot + "：" + reasonLocal;
                    continue;
                }
                refreshed++;
            }
            // Counts frames with at least one refreshed slot, not the number of slots.
            if (refreshed > 0) m_hudPresentationRefreshes++;
            reason = firstFailure;
            return refreshed;
        }

        /// <summary>
        /// Lazily creates the slot's effect state. A token change calls Reset before stamping the
        /// new token, so effects from the previous entity do not carry over to the new one.
        /// </summary>
        private PlayerVitalsReplica.LocalEffectState GetOrCreateLocalEffect(int slot, ComponentPlayer player)
        {
            LocalEffectState state;
            if (!m_localEffects.TryGetValue(slot, out state))
            {
                state = new LocalEffectState();
                m_localEffects[slot] = state;
            }
            int token = Token(player);
            if (state.EntityToken != token)
            {
                state.Reset();
                state.EntityToken = token;
            }
            return state;
        }

        /// <summary>
        /// Stores one host update for a slot and applies it immediately. The freeze target is
        /// resolved first and kept from the last valid update if this one is rejected. If the
        /// display values fail validation the method returns before touching state, so Values and
        /// Dead also keep their previous contents.
        /// </summary>
        private void WriteLocalHud(int slot, ComponentPlayer player, float healthValue, float foodValue,
            float temperature, float targetTemperature, bool dead, float freezeProgress, uint freezeStage)
        {
            LocalHudState state = GetOrCreateLocalHud(slot, player);
            float targetFreeze;
            uint targetStage;
            bool legacyStage;
            string freezeProblem;
            if (PlayerFreezePolicy.TryResolve(freezeProgress, freezeStage, temperature, out targetFreeze,
                out targetStage, out legacyStage, out freezeProblem))
            {
                if (legacyStage) m_freezeLegacy++;
                state.HasFreezeTarget = true;
                state.FreezeLegacy = legacyStage;
                // Counts stage transitions only. A fresh state starts at stage 0, so a first
                // update at stage 0 is not counted.
                if (state.TargetFreezeStage != targetStage) m_freezeStageChanges++;
                state.TargetFreezeProgress = targetFreeze;
                state.TargetFreezeStage = targetStage;
                // A single field shared across slots, so it holds the last resolved value from
                // whichever slot wrote most recently.
                m_freezeHostValue = targetFreeze;
                m_freezeClientApplied++;
            }
            else
            {
                // 非法值不假装权威值为 0；HUD 保持上一次有效冻结目标。
                m_freezeInvalid++;
                Problem("freeze-values:" + slot.ToString(), "本机槽位 " + slot + " 的主机冻结值非法：" + freezeProblem +
                    "（progress=" + freezeProgress + " stage=" + freezeStage + "）→ 保留上一次有效冻结目标" +
                    "（不拿 0 顶替、不改本机权威）");
            }
            // Uses the last valid host freeze target when one exists, otherwise the ice factor
            // from the previously stored display values.
            float freezeTarget = state.HasFreezeTarget ? state.TargetFreezeProgress : state.Values.IceFactor;
            PlayerVitalsHudValues values;
            if (!PlayerVitalsPresentation.TryCreateWithFreeze(healthValue, foodValue, temperature,
                targetTemperature, freezeTarget, dead, out values))
            {
                // 拒绝写 NaN/非有限显示值、不拿默认值顶替，保留上一次写入的显示值。
                m_hudNonFinite++;
                Problem("hud-values:" + slot.ToString(), "本机槽位 " + slot +
                    " 的体征 HUD 输入非法：health=" + healthValue + " food=" + foodValue + " temperature=" + temperature +
                    " target=" + targetTemperature + " freeze=" + freezeTarget +
                    " → 保留上一次有效显示（不写 NaN、不拿默认值顶替）");
                return;
            }
            state.Values = values;
            state.Dead = dead;
            string reasonLocal;
            // Passes zero elapsed time so this write adds no frame time to the interpolators;
            // per-frame time is added by RefreshLocalPresentation.
            if (!ApplyLocalHud(slot, player, state, 0f, out reasonLocal))
            {
                // 写失败已计数并记录。
                Problem("hud-apply:" + slot.ToString(), "本机槽位 " + slot + " 的体征 HUD 写入失败：" + reasonLocal);
                return;
            }
            // Counts only updates that both validated and applied.
            m_hudWrites++;
        }

        /// <summary>
        /// 以引擎当前体征值为本机槽位的 HUD 状态播种起点。
        /// </summary>
        private bool SeedLocalHud(int slot, ComponentPlayer player, out string reason)
        {
            reason = null;
            ComponentVitalStats vitals = player.ComponentVitalStats;
            ComponentHealth health = player.ComponentHealth;
            if (vitals == null || health == null)
            {
                m_hudPresentationFailures++;
                reason = "缺少 ComponentVitalStats / ComponentHealth（HUD 无法从当前权威值初始化）";
                return false;
            }
            // A slot already marked dead locally stays dead even if engine health is still
            // positive, and its health is seeded as 0. Example: health 0.4 with the slot in
            // m_localDeadSlots seeds dead values with health 0.
            bool dead = m_localDeadSlots.Contains(slot) || health.Health <= 0f;
            float targetTemperature = ReadTargetTemperature(vitals);
            PlayerVitalsHudValues values;
            if (!PlayerVitalsPresentation.TryCreate(dead ? 0f : health.Health, vitals.Food, vitals.Temperature, targetTemperature, dead, out values))
            {
                m_hudNonFinite++;
                reason = "当前体征不是有限数（health=" + health.Health + " food=" + vitals.Food +
                    " temperature=" + vitals.Temperature + " target=" + targetTemperature + "）";
                return false;
            }
            LocalHudState state = GetOrCreateLocalHud(slot, player);
            state.Values = values;
            state.Dead = dead;
            // Bars and freeze are seeded only while no host freeze target exists. Once
            // WriteLocalHud has set one, reseeding keeps the running interpolators. A token change
            // clears HasFreezeTarget, so a new entity is always seeded.
            if (!state.HasFreezeTarget)
            {
                state.TargetFreezeProgress = values.IceFactor;
                state.TargetFreezeStage = 0u;
                string freezeProblem;
                // TrySetImmediate places the interpolator directly on the value instead of easing
                // toward it.
                if (state.Freeze.TrySetImmediate(values.IceFactor, out freezeProblem))
                {
                    m_freezeSeeds++;
                }
                else
                {
                    Problem("hud-seed-freeze:" + slot.ToString(), "本机槽位 " + slot + " 的冰冻插值播种失败：" + freezeProblem);
                }
                string barProblem;
                state.HealthBar.TrySetImmediate(values.HealthBarValue, out barProblem);
                state.FoodBar.TrySetImmediate(values.FoodBarValue, out barProblem);
            }
            return true;
        }

        /// <summary>
        /// Lazily creates the slot's HUD state. On a token change it resets every field except
        /// Values and Dead, which every caller overwrites right after. TextureIndex is set to
        /// int.MinValue as a sentinel so that ApplyLocalHud's index comparison differs and the
        /// temperature texture is reloaded.
        /// </summary>
        private PlayerVitalsReplica.LocalHudState GetOrCreateLocalHud(int slot, ComponentPlayer player)
        {
            LocalHudState state;
            if (!m_localHud.TryGetValue(slot, out state))
            {
                state = new LocalHudState();
                m_localHud[slot] = state;
            }
            int token = Token(player);
            if (state.EntityToken != token)
            {
                state.EntityToken = token;
                state.TextureIndex = int.MinValue;
                state.HasFreezeTarget = false;
                state.TargetFreezeProgress = 0f;
                state.TargetFreezeStage = 0u;
                state.Freeze.Reset();
                state.HealthBar.Reset();
                state.FoodBar.Reset();
            }
            return state;
        }

        /// <summary>
        /// 把 HUD 状态写到本机角色的血条/食物条/温度条与冰冻覆盖上（带插值）。
        /// </summary>
        private bool ApplyLocalHud(int slot, ComponentPlayer player, LocalHudState state, float deltaTime, out string reason)
        {
            // Effects advance first, whether or not the GUI exists. A missing GUI, temperature
            // widget, texture or overlay component returns early and skips every later step. Bar
            // interpolation failures, missing bar widgets and a failed ice write are recorded but
            // let the remaining steps run. The result is true only when no step failed.
            reason = null;
            string effectReason;
            bool effectsOk = AdvanceLocalEffectPresentation(slot, player, GetOrCreateLocalEffect(slot, player), deltaTime, out effectReason);
            if (!effectsOk && reason == null) reason = effectReason;
            ComponentGui gui = player.ComponentGui;
            if (gui == null)
            {
                m_hudPresentationFailures++;
                if (reason == null) reason = "角色没有 ComponentGui";
                return false;
            }
            bool barsOk = true;
            // A dead slot drops the health bar instantly to 0 instead of easing down.
            if (state.Dead) state.HealthBar.Reset();
            float healthTarget = state.Dead ? 0f : state.Values.HealthBarValue;
            float healthShown;
            string healthProblem;
            if (!state.HealthBar.TryAdvance(healthTarget, deltaTime, out healthShown, out healthProblem))
            {
                m_hudPresentationFailures++;
                barsOk = false;
                if (reason == null) reason = "血条插值失败：" + healthProblem;
                // When interpolation fails, the widget shows the interpolator's current value
                // rather than jumping to the target.
                healthShown = state.HealthBar.Value;
            }
            if (gui.HealthBarWidget != null)
            {
                gui.HealthBarWidget.Value = healthShown;
            }
            else
            {
                m_hudPresentationFailures++;
                barsOk = false;
                if (reason == null) reason = "ComponentGui 没有 HealthBarWidget";
            }
            float foodShown;
            string foodProblem;
            if (!state.FoodBar.TryAdvance(state.Values.FoodBarValue, deltaTime, out foodShown, out foodProblem))
            {
                m_hudPresentationFailures++;
                barsOk = false;
                if (reason == null) reason = "食物条插值失败：" + foodProblem;
                foodShown = state.FoodBar.Value;
            }
            if (gui.FoodBarWidget != null)
            {
                gui.FoodBarWidget.Value = foodShown;
            }
            else
            {
                m_hudPresentationFailures++;
                barsOk = false;
                if (reason == null) reason = "ComponentGui 没有 FoodBarWidget";
            }
            ValueBarWidget temperatureBar = gui.TemperatureBarWidget;
            if (temperatureBar == null)
            {
                m_hudPresentationFailures++;
                reason = "ComponentGui 没有 TemperatureBarWidget（温度条无法显示）";
                return false;
            }
            temperatureBar.Value = state.Values.TemperatureBarValue;
            // The texture is loaded only when the index changes. TextureIndex is updated only
            // after a successful load, so a failed load is retried on the next apply.
            if (state.TextureIndex != state.Values.TemperatureTextureIndex)
            {
                string textureName = state.Values.TemperatureTextureName;
                Subtexture texture = null;
                try
                {
                    // A null texture name leaves texture null, and the next check reports it as
                    // missing.
                    if (textureName != null) texture = ContentManager.Get<Subtexture>(textureName);
                }
                catch (Exception ex)
                {
                    m_hudPresentationFailures++;
                    reason = "读取温度贴图 " + (textureName ?? "(null)") + " 抛异常：" + ex.GetType().Name + " " + ex.Message;
                    return false;
                }
                if (texture == null)
                {
                    m_hudPresentationFailures++;
                    reason = "温度贴图 " + (textureName ?? "(null)") + " 不存在";
                    return false;
                }
                temperatureBar.BarSubtexture = texture;
                state.TextureIndex = state.Values.TemperatureTextureIndex;
                m_hudTemperatureTextures++;
            }
            ComponentScreenOverlays overlays = player.ComponentScreenOverlays;
            if (overlays == null)
            {
                m_hudPresentationFailures++;
                m_iceFactorWriteFailures++;
                if (reason == null) reason = "角色没有 ComponentScreenOverlays（冰冻覆盖无法显示）";
                return false;
            }
            // When dead, the freeze interpolator is reset and its target forced to 0, so the
            // overlay clears immediately.
            if (state.Dead) state.Freeze.Reset();
            // The freeze target is chosen in this order: 0 when dead, then the host freeze target,
            // then the stored ice factor.
            float freezeTarget = state.Dead ? 0f : state.HasFreezeTarget ? state.TargetFreezeProgress : state.Values.IceFactor;
            float freezeShown;
            string freezeProblem;
            if (!state.Freeze.TryAdvance(freezeTarget, deltaTime, out freezeShown, out freezeProblem))
            {
                m_freezeInvalid++;
                Problem("freeze-advance:" + slot.ToString(), "本机槽位 " + slot + " 的冰冻插值推进失败：" + freezeProblem +
                    " → 保留当前值 " + state.Freeze.Value.ToString("F3"));
                freezeShown = state.Freeze.Value;
            }
            // A frame counts as freeze-interpolated when either the target or the shown value is
            // above zero, so the fade-out back to 0 is included.
            if (freezeTarget > 0f || freezeShown > 0f) m_freezeInterpolatedFrames++;
            try
            {
                // An exception thrown while writing the overlay is caught and counted. Values
                // already written to the bars stay in place.
                overlays.IceFactor = freezeShown;
                m_hudIceWrites++;
            }
            catch (Exception ex)
            {
                m_iceFactorWriteFailures++;
                barsOk = false;
                if (reason == null) reason = "写 IceFactor 失败：" + ex.GetType().Name + " " + ex.Message;
            }
            return barsOk && effectsOk && reason == null;
        }

        /// <summary>
        /// Reads the private m_targetTemperature field through the m_parentField helper. Null
        /// vitals yield DefaultTemperature.
        /// </summary>
        private float ReadTargetTemperature(ComponentVitalStats vital)
        {
            if (vital != null)
            {
                return m_parentField.GetParentField<float>(vital, "m_targetTemperature", typeof(ComponentVitalStats));
            }
            return DefaultTemperature;
        }

        /// <summary>
        /// Returns Unknown with a reason when no project or world settings are loaded. Otherwise
        /// the mode comes from PlayerRespawnRules.Evaluate, using the Cruel flag, the Adventure
        /// flag and the world's adventure-respawn setting.
        /// </summary>
        public PlayerRespawnMode GetRespawnMode(out string reason)
        {
            reason = null;
            GameEntitySystem.Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return PlayerRespawnMode.Unknown;
            }
            SubsystemGameInfo gameInfo = project.FindSubsystem<SubsystemGameInfo>(false);
            if (gameInfo?.WorldSettings == null)
            {
                reason = "Project 没有 SubsystemGameInfo.WorldSettings（无法读游戏模式）";
                return PlayerRespawnMode.Unknown;
            }
            WorldSettings settings = gameInfo.WorldSettings;
            // Cruel and Adventure are mutually exclusive values of GameMode, so at most one of the
            // first two arguments is true.
            return PlayerRespawnRules.Evaluate(settings.GameMode == GameMode.Cruel, settings.GameMode == GameMode.Adventure, settings.IsAdventureRespawnAllowed);
        }

        /// <summary>
        /// A slot with no recorded epoch reads as 0.
        /// </summary>
        private uint EpochOf(int slot)
        {
            uint epoch;
            if (!m_localDeathEpoch.TryGetValue(slot, out epoch)) return 0u;
            return epoch;
        }

        /// <summary>
        /// Counts active respawn windows across all slots, not just one slot.
        /// </summary>
        private int CountActiveRespawnWindows()
        {
            int count = 0;
            foreach (LocalDeathState state in m_localDeathStates.Values)
            {
                if (state.Window.Active) count++;
            }
            return count;
        }

        /// <summary>
        /// Unlike the HUD and effect states, the death state carries no entity token and is never
        /// reset here.
        /// </summary>
        private PlayerVitalsReplica.LocalDeathState GetOrCreateLocalDeathState(int slot)
        {
            LocalDeathState state;
            if (!m_localDeathStates.TryGetValue(slot, out state))
            {
                state = new LocalDeathState();
                m_localDeathStates[slot] = state;
            }
            return state;
        }

        /// <summary>
        /// Advances the slot's death revision using the incoming revision, then shows the gate
        /// dialog for every mode except Cruel. Unknown still gets a gate dialog, and its log text
        /// notes that no request path is offered.
        /// </summary>
        private void ArmNativeDeath(int slot, ComponentPlayer player, string cause, uint revision)
        {
            LocalDeathState state = GetOrCreateLocalDeathState(slot);
            state.DeathRevision = PlayerRespawnEpoch.Advance(state.DeathRevision, revision);
            m_deathScreensShown++;
            string modeReason;
            PlayerRespawnMode mode = GetRespawnMode(out modeReason);
            // In Cruel mode no gate dialog is shown and nothing else is done here.
            if (mode == PlayerRespawnMode.Cruel)
            {
                Info("本机槽位 " + slot + " 在 Cruel 模式死亡：不挂挡门对话框，点击后由引擎自己打开 GameMenuDialog（PlayerData.cs:308-311），不发复活请求");
                return;
            }
            ShowDeathGateDialog(slot, player, mode, modeReason);
        }

        /// <summary>
        /// 在死亡屏上挂一个挡门对话框，挡住引擎 PlayerDead 的点击分支，直到主机批准复活。
        /// </summary>
        private void ShowDeathGateDialog(int slot, ComponentPlayer player, PlayerRespawnMode mode, string modeReason)
        {
            LocalDeathState state = GetOrCreateLocalDeathState(slot);
            int token = Token(player);
            // A dialog is already up for this same entity, so the call does nothing; a repeated
            // arm never stacks dialogs for one entity.
            if (state.GateDialog != null && state.GateToken == token) return;
            // Without a GUI widget there is nowhere to attach the dialog. The failure is counted
            // and no state is recorded.
            ContainerWidget guiWidget = player.GameWidget?.GuiWidget;
            if (guiWidget == null)
            {
                m_gateFailures++;
                Problem("gate-widget:" + slot.ToString(), "挡门对话框挂不上：本机槽位 " + slot +
                    " 没有 GameWidget.GuiWidget → 引擎会在死亡后 1.5 秒内自己删实体并本地复活（主机裁决失效）");
                return;
            }
            try
            {
                Dialog dialog = new Dialog();
                // The dialog is a bare Dialog with no content. Its reference and the entity token
                // are recorded so it can be matched and hidden later.
                DialogsManager.ShowDialog(guiWidget, dialog);
                state.GateDialog = dialog;
                state.GateToken = token;
                m_gateShown++;
                // Must run after ShowDialog, because it looks for the widget that sits directly
                // before the dialog in the parent's children.
                NeutralizeDialogCover(slot, guiWidget, dialog);
                string describedMode = PlayerRespawnRules.Describe(mode);
                string modeNote;
                // The mode-specific note only extends the log line; it does not change behaviour.
                switch (mode)
                {
                    case PlayerRespawnMode.AdventureRestart:
                        modeNote = "；Adventure 未允许复活：引擎点击后会 SwitchScreen(\"GameLoading\", ..., \"AdventureRestart\") 重启本地世界（PlayerData.cs:312-315），联机不能照搬";
                        break;
                    case PlayerRespawnMode.Unknown:
                        modeNote = "；读不到世界复活模式（" + (modeReason ?? "端口没有给原因") + "）→ 不给请求路径（不猜模式）";
                        break;
                    default:
                        modeNote = string.Empty;
                        break;
                }
                Info("本机槽位 " + slot + " 已挂挡门对话框（模式=" + describedMode +
                    "）：引擎 PlayerDead 的点击分支被挡住（!DialogsManager.HasDialogs，PlayerData.cs:306），等主机批准后才执行 RemoveEntity" + modeNote);
            }
            catch (Exception ex)
            {
                m_gateFailures++;
                Error("gate-show:" + slot.ToString(), "挂挡门对话框失败（本机槽位 " + slot + "）：引擎可能自行删实体本地复活", ex);
            }
        }

        /// <summary>
        /// 把挡门对话框前面的遮罩改成透明，免得引擎死亡屏被压暗。
        /// </summary>
        private void NeutralizeDialogCover(int slot, ContainerWidget parent, Dialog dialog)
        {
            // Expects the sibling directly before the dialog to be a widget whose type is named
            // CoverWidget and which is a RectangleWidget, then makes its fill transparent. Every
            // miss is counted in m_gateCoverMisses, and the dialog stays shown either way.
            try
            {
                WidgetsList children = parent.Children;
                int index = children.IndexOf(dialog);
                // An index of -1 means the dialog is not among the children, and 0 means it is
                // first with nothing before it; both give up.
                if (index <= 0)
                {
                    m_gateCoverMisses++;
                    Problem("gate-cover-index:" + slot.ToString(), "挡门对话框在 GuiWidget.Children 里的位置是 " + index +
                        " → 找不到它前面的遮罩，引擎死亡屏会被压暗（不假装成功）");
                    return;
                }
                Widget cover = children[index - 1];
                // The type is matched by its simple name string.
                if (cover == null || cover.GetType().Name != "CoverWidget")
                {
                    m_gateCoverMisses++;
                    Problem("gate-cover-type:" + slot.ToString(), "挡门对话框前面的控件不是 DialogsManager.CoverWidget（实际=" +
                        (cover == null ? "null" : cover.GetType().Name) + "）→ 引擎死亡屏会被压暗（不假装成功）");
                    return;
                }
                RectangleWidget rectangle = cover as RectangleWidget;
                if (rectangle == null)
                {
                    m_gateCoverMisses++;
                    Problem("gate-cover-shape:" + slot.ToString(), "DialogsManager.CoverWidget 不是 RectangleWidget → 无法改成透明");
                    return;
                }
                rectangle.FillColor = Color.Transparent;
                m_gateCoverNeutralized++;
            }
            catch (Exception ex)
            {
                m_gateCoverMisses++;
                Error("gate-cover:" + slot.ToString(), "把挡门对话框的遮罩改成透明失败", ex);
            }
        }

        /// <summary>
        /// Returns false when the slot has no dialog or when hiding throws. On a throw the
        /// reference is kept so a later call can try again. On success, both the dialog reference
        /// and the token are cleared.
        /// </summary>
        private bool HideDeathGateDialog(int slot, string why)
        {
            LocalDeathState state;
            if (!m_localDeathStates.TryGetValue(slot, out state) || state.GateDialog == null) return false;
            Dialog dialog = state.GateDialog;
            try
            {
                DialogsManager.HideDialog(dialog);
            }
            catch (Exception ex)
            {
                m_gateFailures++;
                Problem("gate-hide:" + slot.ToString(), "关闭挡门对话框失败（本机槽位 " + slot + "：" + why + "）：" +
                    ex.GetType().Name + " " + ex.Message + " → 保留引用，下一次清理重试（不假装关掉）");
                return false;
            }
            state.GateDialog = null;
            state.GateToken = 0;
            m_gateHidden++;
            Info("已关掉本机槽位 " + slot + " 的挡门对话框（" + why + "）");
            return true;
        }

        /// <summary>
        /// Hides the gate dialog if one is recorded. A failed hide is only reported; the death
        /// state entry stays in place.
        /// </summary>
        private void ClearNativeDeath(int slot, string why)
        {
            LocalDeathState state;
            // Short-circuiting means HideDeathGateDialog runs only when a dialog is recorded.
            if (m_localDeathStates.TryGetValue(slot, out state) && state.GateDialog != null && !HideDeathGateDialog(slot, why))
            {
                Problem("gate-clear:" + slot.ToString(), "死亡期结束但挡门对话框没关掉（本机槽位 " + slot + "：" + why +
                    "）→ 保留引用，下一次清理重试（绝不假装已关）");
            }
        }

        /// <summary>
        /// 主机权威存活后清理本机死亡表现：PlayerData 回到 Playing、清 ComponentHealth 死亡字段、
        /// DeathPhase 归零、清死亡大消息、关挡门对话框、死亡相机切回第一人称。
        /// </summary>
        private bool ClearRespawnDeathPresentation(int slot, ComponentPlayer player, in PlayerVitalsSnapshot snapshot, out string reason)
        {
            // Runs only when the host snapshot is alive; the !(Health > 0f) form also rejects NaN.
            // Each engine component is reset in its own try block and read back, and failures are
            // collected so one broken step does not stop the others. Local dead, effect and HUD
            // bookkeeping is released even when failures exist, and the result is false with all
            // failures joined.
            reason = null;
            if (snapshot.Dead || !(snapshot.Health > 0f))
            {
                reason = "主机权威不是存活（health=" + snapshot.Health + "）→ 不清理死亡表现";
                return false;
            }
            List<string> failures = new List<string>(4);
            // Clamped to the 0 to 1 range. Example: a snapshot health of 1.7 writes 1, and 0.35
            // stays 0.35.
            float health = MathUtils.Saturate(snapshot.Health);
            try
            {
                RestorePlayerDataToPlaying(slot, player);
                PlayerData playerData = player.PlayerData;
                Game.StateMachine stateMachine = playerData != null
                    ? m_parentField.GetParentField<Game.StateMachine>(playerData, "m_stateMachine", typeof(PlayerData))
                    : null;
                object deathTime = playerData != null
                    ? m_parentField.GetParentField(playerData, "m_playerDeathTime", typeof(PlayerData))
                    : null;
                // Verifies the restore by reading back the private state machine and death time
                // instead of trusting the call.
                if (stateMachine == null || stateMachine.CurrentState != "Playing" || deathTime != null)
                {
                    failures.Add("PlayerData 未回到 Playing（state=" + (stateMachine != null ? stateMachine.CurrentState : "null") +
                        (deathTime != null ? "，m_playerDeathTime 仍有值" : string.Empty) + "）");
                }
            }
            catch (Exception ex)
            {
                failures.Add("恢复 PlayerData 异常：" + ex.GetType().Name + " " + ex.Message);
            }
            ComponentHealth componentHealth = player.ComponentHealth;
            if (componentHealth == null)
            {
                failures.Add("缺少 ComponentHealth");
            }
            else
            {
                try
                {
                    // The Health backing field is written through WriteField and the rest through
                    // ModifyParentField. Each value is then read back through the public
                    // properties.
                    WriteField(componentHealth, "<Health>k__BackingField", health, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(componentHealth, "m_lastHealth", health, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(componentHealth, "<CauseOfDeath>k__BackingField", string.Empty, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(componentHealth, "<DeathTime>k__BackingField", null, typeof(ComponentHealth));
                    m_parentField.ModifyParentField(componentHealth, "<HealthChange>k__BackingField", 0f, typeof(ComponentHealth));
                    // The negated comparison also reports a NaN health.
                    if (!(componentHealth.Health > 0f)) failures.Add("Health 仍为 " + componentHealth.Health);
                    if (!string.IsNullOrEmpty(componentHealth.CauseOfDeath)) failures.Add("CauseOfDeath 仍为 " + componentHealth.CauseOfDeath);
                    if (componentHealth.DeathTime.HasValue) failures.Add("DeathTime 仍为 " + componentHealth.DeathTime.ToString());
                    if (componentHealth.HealthChange != 0f) failures.Add("HealthChange 仍为 " + componentHealth.HealthChange);
                }
                catch (Exception ex)
                {
                    failures.Add("清 ComponentHealth 异常：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            ComponentCreatureModel model = player.ComponentCreatureModel;
            if (model == null)
            {
                failures.Add("缺少 ComponentCreatureModel");
            }
            else
            {
                try
                {
                    // DeathCauseOffset is reset along with DeathPhase, but only DeathPhase is
                    // checked afterward.
                    m_parentField.ModifyParentField(model, "<DeathPhase>k__BackingField", 0f, typeof(ComponentCreatureModel));
                    m_parentField.ModifyParentField(model, "<DeathCauseOffset>k__BackingField", Vector3.Zero, typeof(ComponentCreatureModel));
                    if (model.DeathPhase > 0f) failures.Add("DeathPhase 仍为 " + model.DeathPhase);
                }
                catch (Exception ex)
                {
                    failures.Add("清 DeathPhase 异常：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            ComponentGui gui = player.ComponentGui;
            if (gui == null)
            {
                failures.Add("缺少 ComponentGui");
            }
            else
            {
                try
                {
                    m_parentField.ModifyParentField(gui, "m_message", null, typeof(ComponentGui));
                    if (m_parentField.GetParentField(gui, "m_message", typeof(ComponentGui)) != null)
                    {
                        failures.Add("死亡大消息 m_message 未清空");
                    }
                }
                catch (Exception ex)
                {
                    failures.Add("清死亡大消息异常：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            LocalDeathState deathState;
            // Attempts a hide only when a dialog is recorded; a failed hide adds one failure and
            // keeps the reference.
            if (m_localDeathStates.TryGetValue(slot, out deathState) && deathState.GateDialog != null
                && !HideDeathGateDialog(slot, "复活窗口关闭：主机权威存活"))
            {
                failures.Add("挡门对话框关闭失败");
            }
            GameWidget gameWidget = player.GameWidget;
            if (gameWidget == null)
            {
                failures.Add("缺少 GameWidget");
            }
            else
            {
                try
                {
                    // The camera is switched only while the death camera is active. Any other
                    // active camera is left unchanged.
                    if (gameWidget.ActiveCamera is DeathCamera)
                    {
                        FppCamera fppCamera = gameWidget.FindCamera<FppCamera>(false);
                        if (fppCamera == null)
                        {
                            failures.Add("找不到 FppCamera");
                        }
                        else
                        {
                            gameWidget.ActiveCamera = fppCamera;
                            if (!(gameWidget.ActiveCamera is FppCamera))
                            {
                                failures.Add("ActiveCamera 仍是 " + gameWidget.ActiveCamera?.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    failures.Add("切回第一人称相机异常：" + ex.GetType().Name + " " + ex.Message);
                }
            }
            // From here on the slot is no longer tracked as dead and its effects are dropped,
            // whatever the failures above.
            m_localDeadSlots.Remove(slot);
            m_localEffects.Remove(slot);
            StopLocalFireParticles(slot);
            // Records the clamped host health as the slot's authority health.
            m_localAuthorityHealth[slot] = health;
            LocalHudState hudState;
            if (m_localHud.TryGetValue(slot, out hudState)) hudState.Dead = false;
            if (failures.Count > 0)
            {
                m_replicaWindowCleanupFailures++;
                reason = string.Join("；", failures);
                return false;
            }
            Info("本机槽位 " + slot + " 的死亡表现已清理（PlayerData=Playing / 死亡相机→Fpp / 死亡大消息=清 / 挡门框=关 / DeathPhase=0 / Health=" + health.ToString("F3") + "）");
            return true;
        }

        /// <summary>
        /// Looks for any dialog other than own whose parent is this GUI widget. A null widget gives
        /// false. A null own means every non-null dialog on the widget counts as foreign.
        /// </summary>
        private static bool HasForeignDialogs(Widget guiWidget, Dialog own)
        {
            if (guiWidget == null) return false;
            ReadOnlyList<Dialog> dialogs = DialogsManager.Dialogs;
            for (int i = 0; i < dialogs.Count; i++)
            {
                Dialog dialog = dialogs[i];
                if (dialog != null && dialog != own && dialog.ParentWidget == guiWidget) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever input was read, even when no tap is found. A tap needs a fresh
        /// press with no foreign dialog on the GUI. The slot's own gate dialog is excluded from
        /// that check, so it does not block its own tap.
        /// </summary>
        public bool TryPollLocalDeathTap(PlayerKey key, out bool tapped, out string reason)
        {
            tapped = false;
            reason = null;
            ComponentPlayer player;
            if (!TryResolveLocal(key.Slot, out _, out player, out reason)) return false;
            GameWidget gameWidget = player.GameWidget;
            if (gameWidget == null)
            {
                reason = "本机槽位 " + key.Slot + " 没有 GameWidget（无法读死亡屏输入）";
                return false;
            }
            try
            {
                PlayerDeathInputSample sample = ReadDeathInput(gameWidget.Input);
                LocalDeathState state;
                // The state is null for a slot that has never died, and then no dialog is
                // excluded.
                m_localDeathStates.TryGetValue(key.Slot, out state);
                bool noForeignDialog = !HasForeignDialogs(player.GuiWidget, state != null ? state.GateDialog : null);
                tapped = noForeignDialog && sample.IsFreshPress;
                if (!noForeignDialog && sample.IsFreshPress)
                {
                    Problem("death-tap-dialog:" + key.Slot.ToString(), "本机槽位 " + key.Slot +
                        " 的死亡屏上有**别的**对话框（退出菜单等）→ 本帧的按下不当作复活点击（与引擎 PlayerData.cs:306 同口径）");
                }
                // Held input or key auto-repeat with no fresh press is counted and reported. The
                // method still returns true with tapped false.
                if (noForeignDialog && sample.IsLevelOnly)
                {
                    m_deathTapLevelsIgnored++;
                    Problem("death-tap-level:" + key.Slot.ToString(), "本机槽位 " + key.Slot +
                        " 的死亡屏输入只有 Any 电平（按住 / 键盘自动重复），没有任何新的按下 → **不当作点击**（累计忽略 " +
                        m_deathTapLevelsIgnored + " 帧）：必须是按下沿（松手后再次按下）才发复活请求");
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = "读取死亡屏输入异常：" + ex.GetType().Name + " " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Null input yields the default sample. A last key equal to DeathTapIgnoredKey is treated
        /// as no key, so its press never sets the key flags.
        /// </summary>
        private static PlayerDeathInputSample ReadDeathInput(WidgetInput input)
        {
            if (input == null) return default(PlayerDeathInputSample);
            global::Engine.Input.Key? lastKey = input.LastKey;
            bool hasKey = lastKey.HasValue && lastKey.Value != DeathTapIgnoredKey;
            bool keyDownOnce = hasKey && input.IsKeyDownOnce(lastKey.Value);
            return new PlayerDeathInputSample(input.Any, input.Tap.HasValue, input.Click.HasValue, input.SpecialClick.HasValue, input.Ok, hasKey, keyDownOnce);
        }

        /// <summary>
        /// No branch sends a respawn request. Cruel counts the tap and returns false so the engine
        /// path handles it, AdventureRestart opens a GameMenuDialog and returns true, and every
        /// other mode returns false with a reason. An exception is counted as a gate failure.
        /// </summary>
        public bool TryHandleTerminalDeathTap(PlayerKey key, PlayerRespawnMode mode, out string reason)
        {
            reason = null;
            ComponentPlayer player;
            if (!TryResolveLocal(key.Slot, out _, out player, out reason)) return false;
            try
            {
                if (mode == PlayerRespawnMode.Cruel)
                {
                    m_terminalDeathTaps++;
                    reason = "cruel：引擎自己的 PlayerDead 点击分支就会打开 GameMenuDialog（PlayerData.cs:308-311），mod 不重复处理";
                    return false;
                }
                if (mode == PlayerRespawnMode.AdventureRestart)
                {
                    // Opens the game menu on the player's GUI widget instead of taking the
                    // engine's restart path.
                    DialogsManager.ShowDialog(player.GuiWidget, new GameMenuDialog(player));
                    m_terminalDeathTaps++;
                    Problem("adventure-restart:" + key.ToString(), "Adventure 未允许复活：引擎会在点击后 ScreensManager.SwitchScreen(\"GameLoading\", GameManager.WorldInfo, \"AdventureRestart\")（PlayerData.cs:312-315）重启冒险；联机客户端不能重启主机世界（会退出共享会话并造成主机侧状态分叉）→ 本次点击只打开 GameMenuDialog，不发送复活请求");
                    reason = "adventure-restart: 引擎路径会重启主机世界，联机客户端不执行；已打开 GameMenuDialog 并记录原因";
                    return true;
                }
                // Reached for respawnable and Unknown modes, which have no terminal tap handling
                // here.
                reason = "模式 " + PlayerRespawnRules.Describe(mode) + " 没有可复活的终止点击路径（不发送请求）";
                return false;
            }
            catch (Exception ex)
            {
                reason = "不可复活模式点击处理异常：" + ex.GetType().Name + " " + ex.Message;
                m_gateFailures++;
                Error("terminal-death-tap:" + key.ToString(), "不可复活模式点击处理失败", ex);
                return false;
            }
        }
    }
}
