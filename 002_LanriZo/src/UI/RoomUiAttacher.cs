/*
 * Runs a multiplayer room button on the game HUD, along with the dialogs that open from it. Tick
 * is called each frame. With no Project open, it handles leaving a world: a hosted room is closed
 * and a client room is left, unless a client world is being swapped through GameLoading. With a
 * Project open, it may enter a re-downloaded world, may auto-create a room once per project, and
 * then finds or adds one button in each GameWidget's MoreContents panel. Each press is acted on
 * once: it either creates a room or opens a room dialog, which leads the host to settings that
 * call the constructor's delegates. Tracked buttons, consumed clicks, the open dialog and settings
 * panel, and log timestamps persist across frames.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Engine;
using GameEntitySystem;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Requests;

namespace LanriZo.UI
{
    /// <summary>
    /// 联机房间 HUD：逐帧把一个按钮挂进引擎 GameWidget 的 MoreContents。
    ///   CR —— 不在房间时显示；点击为当前世界建房（端口取配置，0 = 自动分配）。
    ///   IF —— 在房间时显示；点击切换房间信息对话框（房间摘要 + 待处理请求），主机可由此打开设置；设置已打开时再次点击关闭设置。
    ///
    /// HUD lifecycle:
    ///   * left the world       → hosted room closed automatically; client room LEAVE
    ///   * client world being replaced by GameLoading → room kept
    /// config autoHost: automatically CR once per world when entering it (never for a downloaded copy).
    /// </summary>
    public sealed class RoomUiAttacher
    {
        /// <summary>
        /// Widget name used to find an existing button inside MoreContents, so each panel gets the
        /// button once and later ticks reuse it.
        /// </summary>
        private const string ButtonName = "LanriZoRoomButton";

        /// <summary>
        /// Room state and operations. When null, the button still shows CR, but creating reports
        /// that the module is not loaded, and leaving a world does nothing to rooms.
        /// </summary>
        private readonly IRoomBrowsePort m_rooms;
        /// <summary>
        /// Polled each tick while the GameScreen is idle; a source/tag pair from TryTake triggers
        /// the switch into the refreshed world.
        /// </summary>
        private readonly IWorldReadyPort m_ready;
        /// <summary>
        /// Asked whether the current world directory is a downloaded copy. When null, both
        /// auto-host and a manual CR refuse to create a room.
        /// </summary>
        private readonly IDownloadedWorldPort m_downloads;
        /// <summary>
        /// Pending host requests. Snapshot feeds the list in the room dialog, and Count decides
        /// whether ShowLatestRequest has anything to show.
        /// </summary>
        private readonly HostRequestQueue m_requestQueue;
        /// <summary>
        /// Invoked after the room dialog is hidden, to present the newest request.
        /// </summary>
        private readonly Action m_showLatestRequest;
        private readonly Func<int> m_hostPort;            // CR configured port (0 = auto-allocate at creation)
        private readonly Func<bool> m_autoHost;           // config auto-CR hook (pure auto-start)
        private readonly Func<bool> m_autoApproveEnabled; // EXPERIMENTAL auto approve state
        private readonly Func<bool> m_allowFurnitureDeleteEnabled; // GC-on-delete permission for clients
        private readonly Func<IReadOnlyList<HostPeerInfo>> m_hostPeers; // runtime connected peer list for the settings selection list
        private readonly Func<IReadOnlyList<string>> m_bannedIds;       // runtime ban list for the settings unban list
        private readonly Func<string, bool, string> m_banAndKick;       // ban (+ kick when the flag is set); returns the failure reason or empty string
        private readonly Func<string, string> m_unban;                  // removes the ban entry only; returns the failure reason or empty string
        private readonly Func<int, string> m_kick;                      // kick by client id; returns the failure reason or empty string
        private readonly Func<int, string> m_changePort;                  // changes the host port; returns the failure reason or empty string
        private readonly Func<bool> m_autoHostEnabled;                    // simple settings auto-CR on state
        private readonly Func<bool> m_moduleLogPersist;                   // module.log persistence state
        private readonly Func<bool> m_allowFurnitureImportEnabled;        // furniture import policy, for advanced button label
        private readonly Func<bool> m_allowFurnitureExportEnabled;        // furniture export policy, for advanced button label
        private readonly Func<bool, string> m_setAutoHost;                // change simple settings auto-CR; returns failure reason or empty string
        private readonly Func<bool, string> m_setAutoApprove;             // change experimental auto approve; returns failure reason or empty string
        private readonly Func<bool, string> m_setModuleLog;               // enable/disable module.log
        private readonly Func<bool, string> m_setAllowFurnitureDelete;    // change GC-on-delete permission; returns failure reason or empty string
        private readonly Func<bool, string> m_setAllowFurnitureImport;    // change client furniture import policy; returns failure reason or empty string
        private readonly Func<bool, string> m_setAllowFurnitureExport;    // change client furniture export policy; returns failure reason or empty string
        private readonly Func<string> m_saveWorldSettings;                // host CR saves the current world settings

        /// <summary>
        /// Project that the auto-host one-shot belongs to. It is compared by reference, so a
        /// different Project resets m_autoHostAttempted.
        /// </summary>
        private Project m_autoHostProject;
        /// <summary>
        /// Set before any auto-create outcome, including the refusals for a downloaded or
        /// unverifiable world, so the check and its warning or dialog run at most once per project.
        /// </summary>
        private bool m_autoHostAttempted;
        /// <summary>
        /// Buttons seen in the latest scan. The list is rebuilt each tick and is used to prune
        /// m_consumedClicks and to report a count in DescribeCounters.
        /// </summary>
        private readonly List<BevelledButtonWidget> m_buttons = new List<BevelledButtonWidget>();
        /// <summary>
        /// Buttons whose current press has already triggered an action. An entry leaves the set
        /// once its IsClicked reads false.
        /// </summary>
        private readonly HashSet<BevelledButtonWidget> m_consumedClicks = new HashSet<BevelledButtonWidget>();
        private MessageDialog m_queueDialog; // queue/status dialog
        /// <summary>
        /// Settings panel installed as m_settingsOwner's modal panel. The two fields are always set
        /// and cleared together.
        /// </summary>
        private HostSettingsWidget m_settingsWidget;
        private ComponentPlayer m_settingsOwner;
        private bool m_roomClosedOnLeave;    // whether the currently open room has been handled after leaving the world (avoid repeats; reset on tick entering world)
        private bool m_wasInWorld;           // last tick whether a world was open (used to detect "transition to no-world")
        /// <summary>
        /// Number of GameWidgets scanned without a MoreContents panel. It is only reported through
        /// DescribeCounters.
        /// </summary>
        private long m_moreContentsMisses;
        /// <summary>
        /// Number of exceptions caught by Tick.
        /// </summary>
        private long m_tickFailures;
        /// <summary>
        /// Last log time in milliseconds for each rate-limit key, with keys compared ordinally.
        /// </summary>
        private readonly Dictionary<string, long> m_lastLogMs = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// Only rooms has no default. Every other dependency may be null, and each use in this
        /// class checks for null, so a missing hook turns its feature off or falls back to a
        /// message instead of throwing.
        /// </summary>
        public RoomUiAttacher(IRoomBrowsePort rooms, IWorldReadyPort ready = null,
            HostRequestQueue requestQueue = null, Action showLatestRequest = null,
            Func<int> hostPort = null, Func<bool> autoHost = null,
            Func<IReadOnlyList<HostPeerInfo>> hostPeers = null,
            Func<IReadOnlyList<string>> bannedIds = null,
            Func<string, bool, string> banAndKick = null, Func<string, string> unban = null,
            Func<int, string> kick = null,
            Func<int, string> changePort = null,
            Func<bool> autoHostEnabled = null,
            Func<bool> autoApproveEnabled = null,
            Func<bool, string> setAutoHost = null,
            Func<bool, string> setAutoApprove = null,
            Func<bool> allowFurnitureDeleteEnabled = null,
            Func<bool, string> setAllowFurnitureDelete = null,
            Func<bool> allowFurnitureImportEnabled = null,
            Func<bool, string> setAllowFurnitureImport = null,
            Func<bool> allowFurnitureExportEnabled = null,
            Func<bool, string> setAllowFurnitureExport = null,
            Func<string> saveWorldSettings = null,
            IDownloadedWorldPort downloads = null,
            Func<bool> moduleLogPersist = null,
            Func<bool, string> setModuleLog = null)
        {
            m_rooms = rooms;
            m_ready = ready;
            m_downloads = downloads;
            m_requestQueue = requestQueue;
            m_showLatestRequest = showLatestRequest;
            m_hostPort = hostPort;
            m_autoHost = autoHost;
            m_hostPeers = hostPeers;
            m_bannedIds = bannedIds;
            m_banAndKick = banAndKick;
            m_unban = unban;
            m_kick = kick;
            m_changePort = changePort;
            m_autoHostEnabled = autoHostEnabled;
            m_autoApproveEnabled = autoApproveEnabled;
            m_setAutoHost = setAutoHost;
            m_setAutoApprove = setAutoApprove;
            m_moduleLogPersist = moduleLogPersist;
            m_setModuleLog = setModuleLog;
            m_allowFurnitureDeleteEnabled = allowFurnitureDeleteEnabled;
            m_setAllowFurnitureDelete = setAllowFurnitureDelete;
            m_allowFurnitureImportEnabled = allowFurnitureImportEnabled;
            m_setAllowFurnitureImport = setAllowFurnitureImport;
            m_allowFurnitureExportEnabled = allowFurnitureExportEnabled;
            m_setAllowFurnitureExport = setAllowFurnitureExport;
            m_saveWorldSettings = saveWorldSettings;
        }

        /// <summary>
        /// Per-frame entry point. Any exception from TickCore is counted and logged at most once
        /// per 10 s, so one failing frame does not escape to the caller and the next frame simply
        /// runs again.
        /// </summary>
        public void Tick()
        {
            try
            {
                // All HUD work happens inside this call; Tick only adds the exception barrier.
                TickCore();
            }
            catch (Exception ex)
            {
                m_tickFailures++;
                WarnRateLimited("room-ui-tick", "[ZalneRex][ui] 房间 HUD 帧驱动异常（已隔离，下一帧继续）：" + ex.GetType().Name + " " + ex.Message, 10000);
            }
        }

        /// <summary>
        /// Works in two phases. Without a Project, it drops per-world UI references and handles the
        /// world-to-no-world transition. With a Project, it runs the refresh and auto-host checks,
        /// then mounts and services the button in each GameWidget.
        /// </summary>
        private void TickCore()
        {
            Project project = GameManager.Project;
            if (project == null)
            {
                // Widgets from the departed world are stale, so tracking and settings references
                // are dropped before the room checks.
                m_buttons.Clear();
                m_consumedClicks.Clear();
                m_settingsWidget = null;
                m_settingsOwner = null;
                if (m_wasInWorld)
                {
                    // A client whose world is being replaced by GameLoading keeps its room.
                    // Returning here also leaves m_wasInWorld true, so this check repeats on each
                    // no-world frame until a world appears or the screen changes.
                    if ((m_rooms?.IsClientInRoom ?? false)
                        && ScreensManager.CurrentScreen is GameLoadingScreen)
                    {
                        InfoRateLimited("client-world-replacement",
                            "[ZalneRex][ui] 客户端世界正在由 GameLoading 替换 → 暂不退房，保留主机连接", 5000);
                        return;
                    }
                }
                // Transition to no-world: a world open -> no world
                if (m_rooms != null && !m_roomClosedOnLeave && m_wasInWorld)
                {
                    // Set before closing or leaving, so the action runs once per exit even though
                    // no-world ticks repeat. The next tick that has a Project clears it.
                    m_roomClosedOnLeave = true;
                    // Hosting is checked first; a host closes the room for everyone, while a
                    // client only leaves.
                    if (m_rooms.IsHostingRoom)
                    {
                        m_rooms.CloseRoom();
                        ModLog.Info("[ZalneRex][ui] left world -> room closed automatically");
                    }
                    else if (m_rooms.IsClientInRoom)
                    {
                        m_rooms.LeaveRoom();
                        ModLog.Info("[ZalneRex][ui] client left world -> leaving room（已发 BYE 并关闭通道，主机立即移除本机角色）");
                    }
                }
                // Later no-world ticks skip both blocks above until a world is entered again.
                m_wasInWorld = false;
                return;
            }
            m_roomClosedOnLeave = false; // reset as soon as entering a world
            // Recorded so that the first no-world tick after this one is recognised as leaving a
            // world.
            m_wasInWorld = true;
            // Runs before the HUD work, so a downloaded world that is ready is entered as soon as
            // the GameScreen is idle.
            TryEnterRefreshedWorld();
            // Auto-host runs on any tick with a Project, even before GameWidgets exist, because it
            // only needs the room state and world info.
            TryAutoHost(project);
            SubsystemGameWidgets widgets = project.FindSubsystem<SubsystemGameWidgets>(throwOnError: false);
            // With throwOnError false a missing subsystem gives null, and this frame is skipped.
            if (widgets == null)
            {
                return;
            }
            ReadOnlyList<GameWidget> gameWidgets = widgets.GameWidgets;
            if (gameWidgets.Count == 0)
            {
                return; // GameWidgets has not been created yet -> try again next frame
            }
            // Example: a client in a room gives hosting=false and inRoom=true, so the label is IF.
            // With no room module both are false and the label is CR.
            bool hosting = m_rooms?.IsHostingRoom ?? false;
            bool inRoom = hosting || (m_rooms?.IsClientInRoom ?? false);
            string createLabel = inRoom ? "IF" : "CR";

            // Button tracking is rebuilt every tick
            m_buttons.Clear();

            // Scan all GameWidgets and mount the button in those that contain MoreContents
            for (int i = 0; i < gameWidgets.Count; i++)
            {
                GameWidget gameWidget = gameWidgets[i];
                if (gameWidget == null)
                {
                    continue;
                }
                // A HUD without this panel is skipped and counted, and a throttled warning is
                // logged. Other GameWidgets are still processed.
                StackPanelWidget moreContents = gameWidget.Children.Find<StackPanelWidget>("MoreContents", throwOnError: false);
                if (moreContents == null)
                {
                    m_moreContentsMisses++;
                    WarnRateLimited("room-ui-morecontents", "[ZalneRex][ui] GameWidget 里没有 MoreContents（引擎 HUD 结构变化）→ CR 按钮本帧不挂载（下一帧继续尝试）", 10000);
                    continue;
                }

                // Only one button; other actions go through the IF dialog
                BevelledButtonWidget button = moreContents.Children.Find<BevelledButtonWidget>(ButtonName, throwOnError: false);
                // A new button is created with the text CR; the check below corrects the label in
                // the same tick if a room is already open.
                if (button == null)
                {
                    button = CreateButton(moreContents, ButtonName, "CR",
                        "CR create-room button attached to MoreContents");
                }
                // The text is written only when it differs, so a steady state makes no widget
                // change each frame.
                if (button.Text != createLabel)
                {
                    button.Text = createLabel;
                }
                m_buttons.Add(button);
                // IsClicked may stay true across frames for the same press;
                // act only on the rising edge.
                if (TryConsumeClick(button))
                {
                    // The room state sampled at the top of this tick decides the action, so it
                    // matches the label shown on the button.
                    if (inRoom)
                    {
                        ToggleRoomInfo();
                    }
                    else
                    {
                        CreateRoom();
                    }
                }
            }
            // Drops entries for buttons that are released and were not seen this tick, so widgets
            // that no longer exist do not pile up. A button still held down stays recorded until
            // it is released.
            m_consumedClicks.RemoveWhere(widget =>
                !widget.IsClicked && !m_buttons.Contains(widget));
        }

        /// <summary>
        /// Return true once for Widget.IsClicked's false -> true edge.
        /// The consumed widget is remembered until its IsClicked goes back to false.
        /// </summary>
        private bool TryConsumeClick(BevelledButtonWidget button)
        {
            if (button == null)
            {
                return false;
            }
            // Release clears the record, which re-arms the button for its next press.
            if (!button.IsClicked)
            {
                m_consumedClicks.Remove(button);
                return false;
            }
            // Trace: frame 1 has IsClicked true and no record, so the button is added and this
            // returns true. Frame 2 is still pressed and returns false. Frame 3 is released and
            // the record is removed. The next press returns true again.
            if (m_consumedClicks.Contains(button))
            {
                return false;
            }
            m_consumedClicks.Add(button);
            return true;
        }

        /// <summary>
        /// Host full map re-download rejoin: once a downloaded world is ready, switch to GameLoading with the refreshed world.
        /// Only while the current screen is GameScreen and no screen animation is running.
        /// </summary>
        private void TryEnterRefreshedWorld()
        {
            if (m_ready == null || !(ScreensManager.CurrentScreen is GameScreen) || ScreensManager.IsAnimating)
            {
                return;
            }
            // Nothing happens until the port offers a source/tag pair; both are used only for
            // lookup and logging.
            if (!m_ready.TryTake(out string source, out string tag))
            {
                return;
            }
            // The worlds list is refreshed before the lookup so that the newly imported world can
            // appear in it.
            WorldsManager.UpdateWorldsList();
            WorldInfo refreshed = EngineWorldTransfer.FindImported(source);
            if (refreshed == null)
            {
                Log.Error($"[ZalneRex][ui] 下载的世界已导入但世界列表里找不到：{source} / {tag} → 无法在游戏内切换到新世界");
                return;
            }
            ModLog.Info($"[ZalneRex][ui] In-game full map re-download finished -> entering the host new world: {refreshed.WorldSettings.Name}（{refreshed.DirectoryName}）");
            // The refreshed WorldInfo is the GameLoading parameter. The no-world ticks that follow
            // are the case in which a client room is kept.
            ScreensManager.SwitchScreen("GameLoading", refreshed, null);
        }

        /// <summary>
        /// Create the Bevelled IF/CR button and add it to MoreContents.
        /// </summary>
        private BevelledButtonWidget CreateButton(StackPanelWidget moreContents, string name, string text, string logMessage)
        {
            // Fixed 76x64 size, a 3-unit horizontal margin and a green centre. The log line is
            // throttled per button name, so re-creating the button across several widgets or
            // worlds logs at most once per 5 s.
            BevelledButtonWidget button = new BevelledButtonWidget { Name = name };
            button.Text = text;
            button.Size = new Vector2(76f, 64f);
            button.Margin = new Vector2(3f, 0f);
            button.Color = Color.White;
            button.CenterColor = new Color(45, 115, 75);
            button.BevelColor = new Color(120, 120, 120);
            moreContents.Children.Add(button);
            InfoRateLimited("room-ui-button-" + name, "[ZalneRex][ui] " + logMessage, 5000);
            return button;
        }

        private void TryAutoHost(Project project)
        {
            // Auto-host proceeds only when the hook exists and returns true and a room module is
            // present.
            if (m_autoHost == null || m_rooms == null || !m_autoHost.Invoke())
            {
                return;
            }
            // An existing room, hosted or joined, blocks auto-create without using up the
            // one-shot, so it can still fire later in the same world.
            if (m_rooms.IsHostingRoom || m_rooms.IsClientInRoom)
            {
                return;
            }
            if (!ReferenceEquals(project, m_autoHostProject))
            {
                m_autoHostProject = project; // New world: reset the one-shot
                m_autoHostAttempted = false;
            }
            if (m_autoHostAttempted)
            {
                return;
            }
            // An unknown download status counts as an attempt, so the warning and the check do not
            // repeat each frame for this project.
            if (!TryGetCurrentWorldDownloadStatus(out bool downloaded, out string autoHostWorldReason))
            {
                WarnRateLimited("autohost-world-check", "[ZalneRex][ui] 无法确认当前世界是否为下载副本：" + autoHostWorldReason + " → 自动建房停止", 10000);
                m_autoHostAttempted = true;
                return;
            }
            if (downloaded)
            {
                WarnRateLimited("autohost-downloaded-world", "[ZalneRex][ui] 当前世界是主机下发的下载副本 → 禁止自动建房", 10000);
                m_autoHostAttempted = true;
                return;
            }
            // Marked before CreateRoom, so a failed creation, which is shown in a dialog, is not
            // retried on the next frame.
            m_autoHostAttempted = true;
            CreateRoom();
        }

        /// <summary>
        /// Shared by the CR click and auto-host. Each refusal or failure ends in a dialog, and
        /// success shows the room summary. The download check comes before the world description,
        /// so a downloaded copy is refused even when it has a valid name.
        /// </summary>
        private void CreateRoom()
        {
            if (m_rooms == null)
            {
                ShowDialog("Create Room", "Multiplayer module is not loaded; cannot create a room.");
                return;
            }
            if (!TryGetCurrentWorldDownloadStatus(out bool downloaded, out string downloadedStatusReason))
            {
                ShowDialog("Create Room", "Cannot verify whether the current world is a downloaded client copy: " + downloadedStatusReason);
                return;
            }
            if (downloaded)
            {
                ShowDialog("Create Room", "A world downloaded from another host cannot be hosted as a new room.");
                return;
            }
            // CR creates a room for the CURRENT world; the room is identified by the world name.
            if (!TryDescribeCurrentWorld(out string worldName, out string gameMode, out string worldReason))
            {
                ShowDialog("Create Room", worldReason);
                return;
            }
            // Example: a missing hostPort hook, or one returning 0, passes 0 and leaves allocation
            // to CreateRoom.
            int port = m_hostPort != null ? m_hostPort.Invoke() : 0; // 0 = auto-allocate
            if (!m_rooms.CreateRoom(worldName, gameMode, port, out string failure))
            {
                Log.Error($"[ZalneRex][ui] 建房失败：{failure}");
                ShowDialog("Create Room", failure);
                return;
            }
            ModLog.Info($"[ZalneRex][ui] CR: room created (world \"{worldName}\")");
            // Save the current world settings; the result is only logged and does not block room creation.
            string worldSettingsResult = m_saveWorldSettings?.Invoke();
            if (!string.IsNullOrEmpty(worldSettingsResult))
            {
                ModLog.Info($"[ZalneRex][ui] CR world settings: {worldSettingsResult}");
            }
            ShowDialog("Create Room", m_rooms.RoomSummary);
        }

        /// <summary>
        /// Returns false only when the status cannot be determined. Callers treat false as a
        /// refusal, so a missing registry, a missing world directory or a registry exception blocks
        /// room creation. Returning true with downloaded=false allows it. An exception's type and
        /// message become the reason text.
        /// </summary>
        private bool TryGetCurrentWorldDownloadStatus(out bool downloaded, out string reason)
        {
            downloaded = false;
            reason = null;
            if (m_downloads == null)
            {
                reason = "downloaded-world registry is unavailable";
                return false;
            }
            WorldInfo worldInfo = GameManager.WorldInfo;
            if (worldInfo == null || string.IsNullOrEmpty(worldInfo.DirectoryName))
            {
                reason = "the current world's directory is unavailable";
                return false;
            }
            try
            {
                downloaded = m_downloads.IsDownloadedWorld(worldInfo.DirectoryName);
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + " " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Click IF: close the host settings if they are open; otherwise toggle the room info dialog
        /// (hide it when it is showing, show it when it is not).
        /// </summary>
        private void ToggleRoomInfo()
        {
            if (CloseHostSettingsIfOpen())
            {
                return; // Settings were open → this click closed them
            }
            // The Contains check catches a dialog already dismissed through its own buttons; in
            // that case it is reopened instead of hidden.
            if (m_queueDialog != null)
            {
                if (DialogsManager.Dialogs.Contains(m_queueDialog))
                {
                    DialogsManager.HideDialog(m_queueDialog);
                    m_queueDialog = null;
                    return;
                }
            }
            ShowRoomInfo();
        }

        /// <summary>
        /// Returns true only when this class's panel was still the owner's ModalPanelWidget and has
        /// just been removed. If the panel was replaced, or the owner has no GUI, the stale
        /// references are cleared and false lets the caller open something instead.
        /// </summary>
        private bool CloseHostSettingsIfOpen()
        {
            if (m_settingsOwner?.ComponentGui == null || m_settingsWidget == null)
            {
                m_settingsWidget = null;
                m_settingsOwner = null;
                return false;
            }
            // The reference check keeps a modal panel installed by other code from being closed by
            // an IF click.
            if (!ReferenceEquals(m_settingsOwner.ComponentGui.ModalPanelWidget, m_settingsWidget))
            {
                m_settingsWidget = null;
                m_settingsOwner = null;
                return false;
            }
            m_settingsOwner.ComponentGui.ModalPanelWidget = null;
            m_settingsWidget = null;
            m_settingsOwner = null;
            return true;
        }

        /// <summary>
        /// Close the settings panel if it is still the owner's modal panel, and always clear the settings fields.
        /// </summary>
        private void CloseHostSettings()
        {
            // Passed to HostSettingsWidget as its close action. Unlike CloseHostSettingsIfOpen, it
            // does not report whether a panel was removed.
            if (m_settingsOwner?.ComponentGui != null && m_settingsWidget != null
                && ReferenceEquals(m_settingsOwner.ComponentGui.ModalPanelWidget, m_settingsWidget))
            {
                m_settingsOwner.ComponentGui.ModalPanelWidget = null;
            }
            m_settingsWidget = null;
            m_settingsOwner = null;
        }

        /// <summary>
        /// Builds the room dialog from the current summary plus any pending requests. The hosting
        /// flag and the button labels are captured when the dialog opens, and the callback acts on
        /// those captured values.
        /// </summary>
        private void ShowRoomInfo()
        {
            bool hosting = m_rooms?.IsHostingRoom ?? false;
            string summary = m_rooms?.RoomSummary ?? "Multiplayer module is not loaded";
            ModLog.Info("[ZalneRex][ui] IF: " + summary);
            string requests = string.Empty;
            string button1 = null;
            Action onButton1 = null;
            HostRequestQueue queue = m_requestQueue;
            if (queue != null)
            {
                // Entries are listed in the order Snapshot returns them, which the heading calls
                // newest first.
                List<HostRequestEntry> entries = queue.Snapshot();
                if (entries.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < entries.Count; i++)
                    {
                        HostRequestEntry e = entries[i];
                        // Age trace: 45.7 s shows "45s ago", and 130 s gives 130/60 = 2.16, shown
                        // as "2m ago".
                        double age = Time.RealTime - e.CreatedSeconds;
                        // An entry without a name is shown as client#<id>.
                        sb.Append("- ").Append(HostRequestKind.Name(e.Kind)).Append(": ")
                            .Append(string.IsNullOrEmpty(e.Name) ? "client#" + e.ClientId : e.Name)
                            .Append(" (")
                            .Append(age < 60d ? ((int)age) + "s ago" : ((int)(age / 60d)) + "m ago")
                            .Append(")").AppendLine();
                    }
                    requests = "Pending requests (newest first):" + Environment.NewLine + sb;
                    button1 = "Latest request";
                    onButton1 = ShowLatestRequest;
                }
            }
            // Layout: with requests, Button1 is Latest request and a host also gets Settings as
            // Button2. Without requests, Button1 is Settings for a host or OK for a client, and
            // there is no Button2.
            string button0 = button1 ?? (hosting ? "Settings" : "OK");
            string button2 = (hosting && button1 != null) ? "Settings" : null;
            MessageDialog dialog = new MessageDialog("Room", summary + (requests.Length > 0 ? Environment.NewLine + requests : string.Empty), button0, button2, delegate (MessageDialogButton button)
            {
                // Button1 does whatever button0 was labelled: the latest-request action, the host
                // settings, or nothing for a client's OK.
                if (button == MessageDialogButton.Button1)
                {
                    if (button1 != null)
                    {
                        onButton1?.Invoke();
                    }
                    else if (hosting)
                    {
                        ShowHostSettingsMenu();
                    }
                }
                else if (button == MessageDialogButton.Button2 && hosting)
                {
                    ShowHostSettingsMenu();
                }
            });
            // Kept so that a second IF click can hide this dialog and ShowLatestRequest can
            // dismiss it.
            m_queueDialog = dialog;
            DialogsManager.ShowDialog(null, dialog);
        }

        private static void ShowResult(string title, string result)
        {
            // A null or empty result means success and is shown as "(done)". Any other text is the
            // handler's failure reason or message.
            DialogsManager.ShowDialog(null, new MessageDialog(title, string.IsNullOrEmpty(result) ? "(done)" : result,
                "OK", null, null));
        }

        /// <summary>
        /// Host settings: a HostSettingsWidget button grid set as the first local player's ModalPanelWidget.
        /// Opening while already open closes it instead.
        /// </summary>
        private void ShowHostSettingsMenu()
        {
            // Re-checked here because the dialog that leads here may have been opened while the
            // room state was different.
            if (m_rooms?.IsHostingRoom != true)
            {
                return;
            }
            if (CloseHostSettingsIfOpen())
            {
                return; // Settings already open → toggle close
            }
            // The first player with a ComponentGui owns the panel; its GuiWidget later parents the
            // advanced dialogs.
            ComponentPlayer owner = null;
            SubsystemPlayers players = GameManager.Project?.FindSubsystem<SubsystemPlayers>(throwOnError: false);
            if (players != null)
            {
                for (int i = 0; i < players.ComponentPlayers.Count; i++)
                {
                    if (players.ComponentPlayers[i]?.ComponentGui != null)
                    {
                        owner = players.ComponentPlayers[i];
                        break;
                    }
                }
            }
            if (owner == null)
            {
                ShowResult("Multiplayer settings", "No local player (cannot open settings).");
                return;
            }

            // Each toggle reads the current state and requests its inverse, so each press flips
            // the setting once. For example, autoHostEnabled returning false calls
            // setAutoHost(true). A missing getter counts as off, so the press requests on.
            HostSettingsWidget widget = new HostSettingsWidget(m_autoHostEnabled, m_autoApproveEnabled,
                () => ShowResult("Auto host", m_setAutoHost?.Invoke(m_autoHostEnabled?.Invoke() != true)),
                () => ShowResult("Auto approve", m_setAutoApprove?.Invoke(m_autoApproveEnabled?.Invoke() != true)),
                () => OpenAdvancedHostSettings(),
                () => SelectPeer(ban: true),
                BanUserId,
                () => SelectPeer(ban: false),
                SelectBan,
                CloseHostSettings,
                m_moduleLogPersist,
                () =>
                {
                    bool nextEnabled = m_moduleLogPersist?.Invoke() != true;
                    ShowResult("Module log", m_setModuleLog?.Invoke(nextEnabled));
                });
            // Owner and widget are recorded together so that CloseHostSettingsIfOpen can later
            // confirm this panel is still the modal one.
            m_settingsOwner = owner;
            m_settingsWidget = widget;
            owner.ComponentGui.ModalPanelWidget = widget;
            ModLog.Info("[ZalneRex][ui] IF settings container opened (button grid)");
        }

        private void SelectPeer(bool ban)
        {
            // The peer list is read once, when the dialog opens.
            IReadOnlyList<HostPeerInfo> peers = m_hostPeers?.Invoke();
            if (peers == null || peers.Count == 0)
            {
                ShowResult("Players", "No connected players.");
                return;
            }
            // With ban=true, the player is banned by identity and kicked. With ban=false, it is a
            // kick by client id only.
            ListSelectionDialog dialog = new ListSelectionDialog(ban ? "Ban + kick player" : "Kick player", peers, 48f,
                value =>
                {
                    HostPeerInfo peer = (HostPeerInfo)value;
                    // Rows read as Name (Identity) · client Id.
                    return peer.Name + " (" + peer.Identity + ") · client " + peer.ClientId;
                },
                selected =>
                {
                    HostPeerInfo peer = (HostPeerInfo)selected;
                    ShowResult(ban ? "Ban + kick" : "Kick",
                        ban
                            ? m_banAndKick?.Invoke(peer.Identity, true)
                            : m_kick?.Invoke(peer.ClientId));
                });
            DialogsManager.ShowDialog(null, dialog);
        }

        private void BanUserId()
        {
            // Bans a typed ID without a kick (flag false).
            DialogsManager.ShowDialog(null, new TextBoxDialog("Ban user ID", string.Empty, 64, text =>
            {
                // Input is trimmed, and blank text is rejected before the handler runs.
                string value = (text ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    ShowResult("Ban user ID", "User ID is empty.");
                    return;
                }
                // A null result, which includes a missing handler, shows a handler-unavailable
                // message.
                ShowResult("Ban user ID", m_banAndKick?.Invoke(value, false) ?? "Ban handler unavailable.");
            }));
        }

        private void SelectBan()
        {
            // The ban list is read once, when the dialog opens.
            IReadOnlyList<string> bans = m_bannedIds?.Invoke();
            if (bans == null || bans.Count == 0)
            {
                ShowResult("Remove Ban", "Ban list is empty.");
                return;
            }
            ListSelectionDialog dialog = new ListSelectionDialog("Remove Ban", bans, 48f,
                value => value.ToString(),
                selected => ShowResult("Remove Ban", m_unban?.Invoke(selected as string ?? string.Empty)));
            DialogsManager.ShowDialog(null, dialog);
        }

        private void OpenAdvancedHostSettings()
        {
            // The labels capture each policy state at the moment the list opens; the list is
            // rebuilt the next time it is opened. Selecting a row runs that row's Action.
            List<Tuple<string, Action>> actions = new List<Tuple<string, Action>>
            {
                new Tuple<string, Action>("ALLOW CLIENT FURNITURE DELETE: " + ((m_allowFurnitureDeleteEnabled?.Invoke() ?? false) ? "ON" : "OFF"), ConfirmToggleAllowFurnitureDelete),
                new Tuple<string, Action>("ALLOW CLIENT FURNITURE IMPORT: " + ((m_allowFurnitureImportEnabled?.Invoke() ?? false) ? "ON" : "OFF"), () => ConfirmFurniturePolicy("Client Furniture Import", "Allow clients to import furniture packs into this world?", m_allowFurnitureImportEnabled, m_setAllowFurnitureImport)),
                new Tuple<string, Action>("ALLOW CLIENT FURNITURE EXPORT: " + ((m_allowFurnitureExportEnabled?.Invoke() ?? false) ? "ON" : "OFF"), () => ConfirmFurniturePolicy("Client Furniture Export", "Allow clients to export furniture packs from this world?", m_allowFurnitureExportEnabled, m_setAllowFurnitureExport)),
                new Tuple<string, Action>("CHANGE HOST PORT", EditHostPort)
            };
            // Parent container = settingsOwner.GuiWidget
            DialogsManager.ShowDialog(m_settingsOwner?.GuiWidget,
                new ListSelectionDialog("Advanced Multiplayer Settings", actions, 64f,
                    item => ((Tuple<string, Action>)item).Item1,
                    item => ((Tuple<string, Action>)item).Item2()));
        }

        private void ConfirmFurniturePolicy(string title, string question, Func<bool> getter, Func<bool, string> setter)
        {
            // The target is the inverse of the getter, and a missing getter counts as off. The
            // setter runs only on Button1, which is labelled ALLOW or DISALLOW to match the
            // target.
            bool next = !(getter?.Invoke() ?? false);
            DialogsManager.ShowDialog(m_settingsOwner?.GuiWidget, new MessageDialog(title, question,
                next ? "ALLOW" : "DISALLOW", "Cancel", button =>
            {
                if (button != MessageDialogButton.Button1)
                {
                    return;
                }
                ShowResult(title, setter?.Invoke(next) ?? "Setting handler unavailable.");
            }));
        }

        private void ConfirmToggleAllowFurnitureDelete()
        {
            // The same inverse rule as the other toggles. The question text describes the state
            // being switched to, and the setter runs only when OK is chosen.
            bool next = m_allowFurnitureDeleteEnabled?.Invoke() != true;
            string question = next
                ? "Allow clients to delete furniture sets and let the host GC unused designs?"
                : "Stop allowing clients to GC designs when they delete furniture sets?";
            DialogsManager.ShowDialog(m_settingsOwner?.GuiWidget, new MessageDialog("Client Furniture Delete", question,
                "OK", "Cancel", button =>
            {
                if (button != MessageDialogButton.Button1)
                {
                    return;
                }
                ShowResult("Client furniture delete", m_setAllowFurnitureDelete?.Invoke(next) ?? "Setting handler unavailable.");
            }));
        }

        private void EditHostPort()
        {
            // Prefills the currently configured port, or 0 when there is no hook. The text box
            // takes up to 5 characters.
            int current = m_hostPort != null ? m_hostPort.Invoke() : 0;
            TextBoxDialog dialog = new TextBoxDialog("Host port (0 = auto, pick a free slot in the configured port range)",
                current.ToString(), 5, value =>
            {
                int parsed;
                // Accepts 0 to 65535 after trimming. For example, "8080 " becomes 8080, while "-1"
                // or "70000" is rejected before the handler runs.
                if (!int.TryParse((value ?? string.Empty).Trim(), out parsed) || parsed < 0 || parsed > 65535)
                {
                    ShowResult("Host port", "Invalid port: " + value);
                    return;
                }
                ShowResult("Host port",
                    m_changePort?.Invoke(parsed) ?? "Port handler unavailable.");
            });
            DialogsManager.ShowDialog(null, dialog);
        }

        /// <summary>
        /// "Latest request" in the room dialog: hide the room dialog and show the newest pending request.
        /// </summary>
        private void ShowLatestRequest()
        {
            // With no queue the button does nothing. An empty queue, possibly drained since the
            // dialog opened, shows a notice instead.
            if (m_requestQueue == null)
            {
                return;
            }
            if (m_requestQueue.Count == 0)
            {
                ShowDialog("Requests", "No pending requests.");
                return;
            }
            // The room dialog is hidden before the request is shown. Its reference is cleared
            // either way, so the next IF click opens a fresh one.
            if (m_queueDialog != null && DialogsManager.Dialogs.Contains(m_queueDialog))
            {
                DialogsManager.HideDialog(m_queueDialog);
            }
            m_queueDialog = null;
            m_showLatestRequest?.Invoke();
        }

        // === runtime diagnostics (read-only): HUD failure counts ===

        public string DescribeCounters()
        {
            // buttons is the count from the latest tick that reached the widget scan.
            return $"room-ui: buttons={m_buttons.Count} moreContentsMissing={m_moreContentsMisses} tickFail={m_tickFailures}";
        }

        private void WarnRateLimited(string key, string message, int intervalMs = 10000)
        {
            if (!ShouldLog(key, intervalMs)) return;
            // Each throttled line carries the current counters as context.
            ModLog.Warn(message + " · " + DescribeCounters());
        }

        private void InfoRateLimited(string key, string message, int intervalMs = 5000)
        {
            if (!ShouldLog(key, intervalMs)) return;
            ModLog.Info(message + " · " + DescribeCounters());
        }

        private bool ShouldLog(string key, int intervalMs)
        {
            // Keys throttle independently. With a 10000 ms interval, a message at 1000 ms logs,
            // one at 9000 ms is dropped, and one at 11000 ms logs and restarts the window. A
            // dropped call does not move the timestamp.
            long now = (long)(Time.RealTime * 1000d);
            if (m_lastLogMs.TryGetValue(key, out long last) && now - last < intervalMs) return false;
            m_lastLogMs[key] = now;
            return true;
        }

        /// <summary>
        /// Description of the current world for room identification: world name + game mode.
        /// Fails with a one-line reason when no world is open, the world info is missing or the name is empty.
        /// </summary>
        private static bool TryDescribeCurrentWorld(out string worldName, out string gameMode, out string reason)
        {
            worldName = null;
            gameMode = null;
            reason = null;
            // Reads the live Project again rather than taking one from the caller.
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "Enter a world first: CR creates a room for the world you are playing.";
                return false;
            }
            SubsystemGameInfo info = project.FindSubsystem<Game.SubsystemGameInfo>(throwOnError: false);
            if (info?.WorldSettings == null)
            {
                reason = "Cannot read the current world info (SubsystemGameInfo missing); room not created.";
                return false;
            }
            worldName = info.WorldSettings.Name;
            // The GameMode enum is passed on as its name string.
            gameMode = info.WorldSettings.GameMode.ToString();
            // The name is checked after it is read. An empty or whitespace name fails even though
            // the game mode was filled in.
            if (string.IsNullOrWhiteSpace(worldName))
            {
                reason = "The current world has no name, so it cannot identify a room.";
                return false;
            }
            return true;
        }

        private static void ShowDialog(string title, string text)
        {
            // A plain OK dialog on the default container.
            DialogsManager.ShowDialog(null, new MessageDialog(title, text, "OK", null, null));
        }
    }
}
