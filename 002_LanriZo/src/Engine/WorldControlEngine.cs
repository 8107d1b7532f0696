/*
 * Captures the creative-mode world controls (time of day, precipitation, fog, lightning) on a
 * client replica, turns them into a request, executes such requests on the host, and shows the
 * host's result on the client. Pump calls RefreshInputBinding each cycle, which registers this
 * object as the world-control sink on the local player's multiplayer GUI extension while the
 * terrain is a client replica, and unregisters it otherwise. The GUI then calls
 * TryAcceptWorldControl after its update; after a successful submit, the button clicks and raw
 * input flags are cleared through reflected private fields in the same frame. ExecuteHost applies
 * actions to the weather and time subsystems and returns an outcome, and ShowClientResult turns
 * the returned values into small on-screen messages. Counters track captures and failures and are
 * reported by DescribeCounters.
 */
using System;
using System.Reflection;
using Engine;
using Game;
using LanriZo.Modules;
using GameEntitySystem;

namespace LanriZo.Engine
{
    /// 创意模式世界控制（时间/降水/雾/闪电）：客户端拦截旧按钮并提交请求，主机执行，客户端按回执提示。
    public sealed class WorldControlEngine : IWorldControlPort, IWorldControlGuiSink
    {
        /// <summary>
        /// Source of the local player, used both to bind input and to find the GUI when a result
        /// arrives.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        private readonly MultiplayerComponentExtensions m_components;
        private readonly IModuleDiagnostics m_diagnostics;
        private readonly string m_ownerId;

        /// <summary>
        /// Last project passed to RefreshInputBinding.
        /// </summary>
        private Project m_project;
        /// <summary>
        /// Replica state from the previous refresh; a change from true to false is what triggers
        /// detaching the sink.
        /// </summary>
        private bool m_clientReplica;
        /// <summary>
        /// GUI extension currently holding this object as its WorldControlSink; null while
        /// detached.
        /// </summary>
        private SuComponentGuiExtension m_gui;
        /// <summary>
        /// Set by SetRequestSink; while null, TryAcceptWorldControl returns false for every
        /// capture.
        /// </summary>
        private IWorldControlRequestSink m_requestSink;

        /// <summary>
        /// Counters below are only read by DescribeCounters and are never reset.
        /// </summary>
        private long m_captured;
        private long m_consumeClickFailures;
        private long m_aimMissing;
        private long m_showFailures;
        /// <summary>
        /// Incremented together with the one-time warning in UpdateInput, so it stays at 0 or 1 for
        /// the life of this object.
        /// </summary>
        private long m_inputShellMissing;
        private bool m_inputShellMissingLogged;
        /// 反射绑定失败只记录一次。
        private bool m_reflectionFaultLogged;

        /// ComponentGui 里四个旧世界控制按钮的字段名。
        private readonly string[] m_buttonNames = new string[] { "m_timeOfDayButtonWidget", "m_precipitationButtonWidget", "m_fogButtonWidget", "m_lightningButtonWidget" };

        // 私有字段反射绑定（类型初始化时一次；绑定不到→拒绝按钮拦截）。
        // 注意：按钮是 BitmapButtonWidget，IsClicked 在其内部 m_clickableWidget（ClickableWidget）上。
        private static readonly FieldInfo s_guiTimeButton = typeof(ComponentGui).GetField("m_timeOfDayButtonWidget", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_guiPrecipButton = typeof(ComponentGui).GetField("m_precipitationButtonWidget", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_guiFogButton = typeof(ComponentGui).GetField("m_fogButtonWidget", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_guiLightningButton = typeof(ComponentGui).GetField("m_lightningButtonWidget", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_inputPlayerInput = typeof(ComponentInput).GetField("m_playerInput", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Reached through the bitmap button to write its inner clickable's IsClicked backing field
        /// in ConsumeClick.
        /// </summary>
        private static readonly FieldInfo s_bitmapClickable = typeof(BitmapButtonWidget).GetField("m_clickableWidget", BindingFlags.NonPublic | BindingFlags.Instance);
        // IsClicked 是 ClickableWidget 的自动属性：编译器以 <IsClicked>k__BackingField 暴露字段。
        private static readonly FieldInfo s_clickableIsClicked = typeof(ClickableWidget).GetField("<IsClicked>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

        public WorldControlEngine(
            NetworkAvatarSpawner spawner,
            IModuleDiagnostics diagnostics,
            string ownerId,
            MultiplayerComponentExtensions components)
        {
            // A null spawner, diagnostics or components argument fails construction immediately;
            // only ownerId is optional.
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_components = components ?? throw new ArgumentNullException(nameof(components));
            m_diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
            // Tag passed with every diagnostic message; null or empty falls back to
            // "world-control".
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "world-control" : ownerId;
        }

        private void Info(string message)
        {
            m_diagnostics.Info(m_ownerId, message);
        }

        private void Warn(string message)
        {
            m_diagnostics.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Builds a one-line snapshot of the five counters; ExecuteHost appends it to each
        /// successful execution log.
        /// </summary>
        public string DescribeCounters()
        {
            return "captured=" + m_captured
                + " consumeClickFailures=" + m_consumeClickFailures
                + " aimMissing=" + m_aimMissing
                + " showFailures=" + m_showFailures
                + " inputShellMissing=" + m_inputShellMissing;
        }

        /// <summary>
        /// Per-cycle entry point; it reads the current GameManager project, so when no world is
        /// loaded the next call detaches the sink.
        /// </summary>
        public void Pump()
        {
            RefreshInputBinding(GameManager.Project);
        }

        internal void RefreshInputBinding(Project project)
        {
            // All seven reflected fields must resolve; if any is null, this branch throws on every
            // call, while the warning inside is written only the first time.
            if (s_guiTimeButton == null || s_guiPrecipButton == null
                || s_guiFogButton == null || s_guiLightningButton == null
                || s_inputPlayerInput == null || s_bitmapClickable == null || s_clickableIsClicked == null)
            {
                // 绑定失败记录一次（循环会重复调用这条分支）。
                if (m_reflectionFaultLogged == false)
                {
                    m_reflectionFaultLogged = true;
                    Warn("引擎私有字段反射绑定失败（字段名变化？）→ 世界控制捕获不可用："
                        + "time=" + (s_guiTimeButton != null) + " precip=" + (s_guiPrecipButton != null)
                        + " fog=" + (s_guiFogButton != null) + " lightning=" + (s_guiLightningButton != null)
                        + " playerInput=" + (s_inputPlayerInput != null) + " clickable=" + (s_bitmapClickable != null)
                        + " isClicked=" + (s_clickableIsClicked != null));
                }
                // 反射绑定失败拒绝启动按钮拦截（不静默）：缺任何一个都不能保证"同帧吃掉点击"。
                throw new InvalidOperationException(
                    "[ZalneRex] 世界控制 GUI 私有字段绑定失败，不能运行同帧按钮拦截。");
            }

            if (!ReferenceEquals(project, m_project))
            {
                m_project = project;
            }

            // Without a project there is no local player or GUI to bind, so any existing
            // registration is dropped.
            if (project == null)
            {
                DetachInput();
                return;
            }

            // Replica mode is read from the custom terrain subsystem; if the terrain is missing or
            // not of that type, this side counts as not a replica and capture stays off.
            SuSubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false) as SuSubsystemTerrain;
            bool clientReplica = terrain != null && terrain.ClientReplica;
            // Detaching happens only on the transition to non-replica; entering replica mode is
            // handled by UpdateInput below on the same call.
            if (clientReplica != m_clientReplica)
            {
                m_clientReplica = clientReplica;
                if (!clientReplica)
                {
                    DetachInput();
                }
            }

            if (clientReplica)
            {
                // Runs on every cycle while a replica, so a replaced player or GUI is picked up on
                // the next call.
                UpdateInput(project);
            }
        }

        public void SetRequestSink(IWorldControlRequestSink sink)
        {
            m_requestSink = sink;
        }

        /// <summary>
        /// Resolves local player, then its ComponentGui, then the multiplayer GUI extension, and
        /// registers this object as that extension's sink. When the extension differs from the
        /// stored one, the old one is released first, so two GUIs never both point here. Any break
        /// in that chain detaches instead.
        /// </summary>
        private void UpdateInput(Project project)
        {
            PlayerData playerData;
            string reason;
            if (m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
            {
                ComponentPlayer player = playerData == null ? null : playerData.ComponentPlayer;
                SuComponentGuiExtension gui;
                if (m_components.TryGetGui(player == null ? null : player.ComponentGui, out gui))
                {
                    if (!ReferenceEquals(gui, m_gui))
                    {
                        DetachInput();
                        m_gui = gui;
                    }
                    // Assigned on every cycle, not only on change, so the registration is restored
                    // if it was cleared or overwritten elsewhere.
                    gui.WorldControlSink = this;
                    return;
                }

                DetachInput();
                // The warning requires a player, so nothing is logged while the player is still
                // absent; after the first warning this stays silent.
                if (player != null && m_inputShellMissingLogged == false)
                {
                    m_inputShellMissingLogged = true;
                    m_inputShellMissing = m_inputShellMissing + 1;
                    Warn("客户端的 ComponentGui 无法取得联机附加 controller（原类型被替换、实体未加入或附加已停用；当前："
                        + (player.ComponentGui == null ? "null" : player.ComponentGui.GetType().Name)
                        + "）→ 联机创意按钮附加未生效");
                }
            }
            else
            {
                // No local player: drop the registration so a stale GUI stops calling back.
                DetachInput();
            }
        }

        /// <summary>
        /// Clears the GUI's sink only if it still points to this object, leaving a sink set by
        /// anything else in place; m_gui is dropped either way, so calling it with nothing attached
        /// has no effect.
        /// </summary>
        private void DetachInput()
        {
            if (m_gui != null && ReferenceEquals(m_gui.WorldControlSink, this))
            {
                m_gui.WorldControlSink = null;
            }
            m_gui = null;
        }

        // ---------------------------------------------------------------
        // IWorldControlGuiSink — GUI Update 后处理回调
        // ---------------------------------------------------------------

        bool IWorldControlGuiSink.TryAcceptWorldControl(ComponentGui gui, ComponentPlayer player)
        {
            // Called by the GUI after its update. False means nothing was captured and clicks are
            // left as they are; true means a request was submitted and the clicks were consumed.
            if (gui == null || player == null)
            {
                return false;
            }

            IWorldControlRequestSink sink = m_requestSink;
            if (sink == null)
            {
                return false;
            }

            // A field that is unset or holds something other than a ButtonWidget yields null and
            // counts as not clicked.
            ButtonWidget timeButton = s_guiTimeButton == null ? null : s_guiTimeButton.GetValue(gui) as ButtonWidget;
            ButtonWidget precipButton = s_guiPrecipButton == null ? null : s_guiPrecipButton.GetValue(gui) as ButtonWidget;
            ButtonWidget fogButton = s_guiFogButton == null ? null : s_guiFogButton.GetValue(gui) as ButtonWidget;
            ButtonWidget lightningButton = s_guiLightningButton == null ? null : s_guiLightningButton.GetValue(gui) as ButtonWidget;

            ComponentInput input = player.Entity == null ? null : player.Entity.FindComponent<ComponentInput>();
            // Without an input component the default PlayerInput is used, whose flags are all
            // false, so only button clicks can request actions then.
            PlayerInput playerInput = input == null ? default(PlayerInput) : input.PlayerInput;
            bool timeClicked = timeButton != null && timeButton.IsClicked;
            bool precipClicked = precipButton != null && precipButton.IsClicked;
            bool fogClicked = fogButton != null && fogButton.IsClicked;
            bool lightningClicked = lightningButton != null && lightningButton.IsClicked;

            // Raw input flags and button clicks are merged per action; for example, the fog input
            // flag plus a time-button click gives TimeOfDay | Fog.
            WorldControlActions requested = WorldControlActions.None;
            if (playerInput.TimeOfDay || timeClicked) { requested |= WorldControlActions.TimeOfDay; }
            if (playerInput.Precipitation || precipClicked) { requested |= WorldControlActions.Precipitation; }
            if (playerInput.Fog || fogClicked) { requested |= WorldControlActions.Fog; }
            if (playerInput.Lighting || lightningClicked) { requested |= WorldControlActions.Lightning; }
            if (requested == WorldControlActions.None)
            {
                return false;
            }

            // 闪电必须有瞄准（ComponentCreatureModel 的眼睛位置与朝向）；取不到则本帧不带闪电。
            bool hasAim = false;
            float aimX = 0f;
            float aimY = 0f;
            float aimZ = 0f;
            float dirX = 0f;
            float dirY = 0f;
            float dirZ = 0f;
            if ((requested & WorldControlActions.Lightning) != 0)
            {
                ComponentCreatureModel creatureModel = player.ComponentCreatureModel;
                if (creatureModel != null)
                {
                    Vector3 eye = creatureModel.EyePosition;
                    // The forward vector of the eye rotation becomes the strike direction sent
                    // with the request.
                    Vector3 dir = Matrix.CreateFromQuaternion(creatureModel.EyeRotation).Forward;
                    aimX = eye.X;
                    aimY = eye.Y;
                    aimZ = eye.Z;
                    dirX = dir.X;
                    dirY = dir.Y;
                    dirZ = dir.Z;
                    hasAim = true;
                }
                else
                {
                    m_aimMissing = m_aimMissing + 1;
                    Warn("闪电意图拿不到 ComponentCreatureModel（眼睛位置未知）→ 本帧不带闪电动作提交");
                    // Only lightning is removed; any other actions requested in the same frame
                    // still go out, and the warning repeats for each frame where this happens.
                    requested &= ~WorldControlActions.Lightning;
                    if (requested == WorldControlActions.None)
                    {
                        return false;
                    }
                }
            }

            // When the sink refuses the request, clicks and input flags are left untouched and
            // nothing is counted.
            if (!sink.TrySubmit(requested, hasAim, aimX, aimY, aimZ, dirX, dirY, dirZ))
            {
                return false;
            }

            // 提交成功：吃掉这帧的按钮点击，防止旧按钮在本地再次生效。
            if (timeClicked)
            {
                ConsumeClick(timeButton);
            }
            if (precipClicked)
            {
                ConsumeClick(precipButton);
            }
            if (fogClicked)
            {
                ConsumeClick(fogButton);
            }
            if (lightningClicked)
            {
                ConsumeClick(lightningButton);
            }
            // PlayerInput 是结构体，ComponentInput 只暴露拷贝：清原始输入位要写回字段。
            if (input != null && (playerInput.TimeOfDay || playerInput.Precipitation
                || playerInput.Fog || playerInput.Lighting))
            {
                playerInput.TimeOfDay = false;
                playerInput.Precipitation = false;
                playerInput.Fog = false;
                playerInput.Lighting = false;
                try
                {
                    // A failed write-back only counts as a consume failure; the capture still
                    // counts as successful because the request was already submitted.
                    s_inputPlayerInput.SetValue(input, playerInput);
                }
                catch (Exception)
                {
                    m_consumeClickFailures = m_consumeClickFailures + 1;
                }
            }

            // Counted only after a successful submit.
            m_captured = m_captured + 1;
            return true;
        }

        /// <summary>
        /// Clears IsClicked on the clickable inside a BitmapButtonWidget. Any other button type, or
        /// an exception from reflection, increments the failure counter; a bitmap button with a
        /// null inner clickable returns without counting a failure.
        /// </summary>
        private void ConsumeClick(ButtonWidget button)
        {
            try
            {
                BitmapButtonWidget bitmap = button as BitmapButtonWidget;
                if (bitmap != null)
                {
                    ClickableWidget clickable = s_bitmapClickable.GetValue(bitmap) as ClickableWidget;
                    if (clickable != null)
                    {
                        s_clickableIsClicked.SetValue(clickable, false);
                    }
                    return;
                }
                m_consumeClickFailures = m_consumeClickFailures + 1;
            }
            catch (Exception)
            {
                m_consumeClickFailures = m_consumeClickFailures + 1;
            }
        }

        // ---------------------------------------------------------------
        // 主机侧执行
        // ---------------------------------------------------------------

        public WorldControlOutcome ExecuteHost(
            WorldControlActions actions,
            bool hasAim,
            float aimX,
            float aimY,
            float aimZ,
            float dirX,
            float dirY,
            float dirZ,
            int requestingClientId)
        {
            // Checks run in order: project loaded, the three subsystems present, creative mode,
            // lightning aim present. The first failing check sets RejectReason and returns before
            // Accepted is set and before any action is applied.
            WorldControlOutcome outcome = new WorldControlOutcome();

            Project project = GameManager.Project;
            if (project == null)
            {
                outcome.RejectReason = "host has no loaded world";
                return outcome;
            }
            SubsystemGameInfo gameInfo = project.FindSubsystem<SubsystemGameInfo>(false);
            SubsystemWeather weather = project.FindSubsystem<SubsystemWeather>(false);
            SubsystemTimeOfDay timeOfDay = project.FindSubsystem<SubsystemTimeOfDay>(false);
            if (gameInfo == null || weather == null || timeOfDay == null)
            {
                outcome.RejectReason = "world subsystems missing (gameInfo/weather/timeOfDay)";
                return outcome;
            }
            if (gameInfo.WorldSettings.GameMode != GameMode.Creative)
            {
                outcome.RejectReason = "world is not in creative mode";
                return outcome;
            }

            // A lightning request without aim rejects the whole request before anything is applied.
            if ((actions & WorldControlActions.Lightning) != 0 && !hasAim)
            {
                outcome.RejectReason = "lightning request without finite aim";
                return outcome;
            }

            // Collects the actions actually performed; returned as Applied and used by the client
            // to pick which messages to show.
            WorldControlActions applied = WorldControlActions.None;

            // 降水：按当前状态切换开/关。
            if ((actions & WorldControlActions.Precipitation) != 0)
            {
                // Toggling depends on the current state, so two precipitation requests handled
                // back to back leave precipitation as it was.
                if (weather.IsPrecipitationStarted)
                {
                    weather.ManualPrecipitationEnd();
                }
                else
                {
                    weather.ManualPrecipitationStart();
                }
                applied |= WorldControlActions.Precipitation;
            }

            // 雾：按当前状态切换开/关。
            if ((actions & WorldControlActions.Fog) != 0)
            {
                if (weather.IsFogStarted)
                {
                    weather.ManualFogEnd();
                }
                else
                {
                    weather.ManualFogStart();
                }
                applied |= WorldControlActions.Fog;
            }

            // 闪电：必须带瞄准，按请求者的眼睛位置与朝向落雷。
            if ((actions & WorldControlActions.Lightning) != 0)
            {
                Vector3 eye = new Vector3(aimX, aimY, aimZ);
                Vector3 direction = new Vector3(dirX, dirY, dirZ);
                // The strike uses the requesting client's eye position and direction as received,
                // not the host player's view.
                weather.ManualLightingStrike(eye, direction);
                applied |= WorldControlActions.Lightning;
            }

            // 时间：前移到最近的预设时刻（黎明/正午/黄昏/午夜），累加到 TimeOfDayOffset。
            if ((actions & WorldControlActions.TimeOfDay) != 0)
            {
                // Worked example: if the four intervals come out as 0.30, 0.05, 0.55 and 0.80,
                // shortest is 0.05, the offset grows by 0.05 and the result is Noon. On a tie the
                // earlier branch wins, in the order Dawn, Noon, Dusk, Midnight.
                float worldTime = timeOfDay.TimeOfDay;
                float interval = IntervalUtils.Interval(worldTime, timeOfDay.Middawn);
                float interval2 = IntervalUtils.Interval(worldTime, timeOfDay.Midday);
                float interval3 = IntervalUtils.Interval(worldTime, timeOfDay.Middusk);
                float interval4 = IntervalUtils.Interval(worldTime, timeOfDay.Midnight);
                // Exact float equality is sound here, because shortest is one of the four values passed
                // to Min.
                float shortest = MathUtils.Min(interval, interval2, interval3, interval4);
                if (interval == shortest)
                {
                    timeOfDay.TimeOfDayOffset += interval;
                    outcome.TimeResult = WorldControlTimeResult.Dawn;
                }
                else if (interval2 == shortest)
                {
                    timeOfDay.TimeOfDayOffset += interval2;
                    outcome.TimeResult = WorldControlTimeResult.Noon;
                }
                else if (interval3 == shortest)
                {
                    timeOfDay.TimeOfDayOffset += interval3;
                    outcome.TimeResult = WorldControlTimeResult.Dusk;
                }
                else
                {
                    timeOfDay.TimeOfDayOffset += interval4;
                    outcome.TimeResult = WorldControlTimeResult.Midnight;
                }
                applied |= WorldControlActions.TimeOfDay;
            }

            // Weather flags are read after all toggles and are reported even when precipitation or
            // fog was not requested.
            outcome.Accepted = true;
            outcome.Applied = applied;
            outcome.PrecipitationStarted = weather.IsPrecipitationStarted;
            outcome.FogStarted = weather.IsFogStarted;
            Info("世界控制落地：client=" + requestingClientId + " actions=" + actions
                + " → 降水=" + outcome.PrecipitationStarted
                + " 雾=" + outcome.FogStarted + " 时间=" + outcome.TimeResult + " · " + DescribeCounters());
            return outcome;
        }

        // ---------------------------------------------------------------
        // 客户端可见反馈
        // ---------------------------------------------------------------

        public void ShowClientResult(
            bool accepted,
            string rejectReason,
            WorldControlActions applied,
            bool precipitationStarted,
            bool fogStarted,
            WorldControlTimeResult timeResult)
        {
            // Runs on the client when the host's result arrives; without a local GUI the result is
            // only logged and counted.
            Project project = GameManager.Project;
            ComponentGui gui = null;
            PlayerData playerData;
            string reason;
            if (project != null && m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
            {
                gui = playerData == null || playerData.ComponentPlayer == null ? null : playerData.ComponentPlayer.ComponentGui;
            }

            if (gui == null)
            {
                m_showFailures = m_showFailures + 1;
                Warn("世界控制回执到达，但找不到本机 ComponentGui → 提示不显示（"
                    + (accepted ? "accepted" : "rejected: " + rejectReason) + "）");
                return;
            }

            // A rejection shows a single message carrying the host's reason and nothing else.
            if (!accepted)
            {
                gui.DisplaySmallMessage("World Control Rejected: " + rejectReason, Color.White, false, false);
                return;
            }

            // One message per applied action, in the order precipitation, fog, time; lightning
            // shows no message.
            if ((applied & WorldControlActions.Precipitation) != 0)
            {
                gui.DisplaySmallMessage(precipitationStarted ? "Precipitation On" : "Precipitation Off", Color.White, false, false);
            }
            if ((applied & WorldControlActions.Fog) != 0)
            {
                gui.DisplaySmallMessage(fogStarted ? "Fog On" : "Fog Off", Color.White, false, false);
            }
            if ((applied & WorldControlActions.TimeOfDay) != 0)
            {
                gui.DisplaySmallMessage(TimeResultText(timeResult), Color.White, false, false);
            }
        }

        /// <summary>
        /// Any value other than the four named results falls back to the generic text.
        /// </summary>
        private static string TimeResultText(WorldControlTimeResult result)
        {
            switch (result)
            {
                case WorldControlTimeResult.Dawn:
                    return "Dawn";
                case WorldControlTimeResult.Noon:
                    return "Noon";
                case WorldControlTimeResult.Dusk:
                    return "Dusk";
                case WorldControlTimeResult.Midnight:
                    return "Midnight";
                default:
                    return "Time";
            }
        }
    }
}
