using System;
using System.Collections.Generic;
using System.Linq;
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Session;

namespace LanriZo.UI
{
    /// <summary>
    /// The Play screen with the room browser. Entered with "LanriZo.Browse" (the MULTIPLAYER button
    /// of <see cref="MultiplayerMainMenuExtension"/>) it shows <see cref="IRoomBrowsePort.Rooms"/>
    /// in place of the world list: a click joins the room (TryBeginJoin) behind a
    /// <see cref="SuJoinBusyDialog"/> that shows JoinStatusText and cancels (CancelJoin); a personal
    /// server row also has REMOVE. Once the joined room's world is downloaded and imported
    /// (<see cref="IWorldReadyPort"/>) it is opened through GameLoading. Entered without it, it is
    /// the host's Play screen.
    /// Every entry leaves the previous room, unless the character-creation screen asked to keep the
    /// join (ConsumePreserveJoinOnNextPlayEnter). Discovery runs only while the room list shows
    /// (SetListVisible). The start registers it as "Play".
    /// </summary>
    public sealed class RoomBrowserScreen : PlayScreen
    {
        public const string BrowseParameter = "LanriZo.Browse";

        private readonly IRoomBrowsePort m_rooms;
        private readonly IWorldReadyPort m_ready;
        private readonly StackPanelWidget m_panel;
        private readonly StackPanelWidget m_list;
        private readonly LabelWidget m_status;
        private readonly BevelledButtonWidget m_back;
        private readonly List<RoomEntry> m_shown = new List<RoomEntry>();
        private readonly List<BevelledButtonWidget> m_joinButtons = new List<BevelledButtonWidget>();
        private readonly List<BevelledButtonWidget> m_removeButtons = new List<BevelledButtonWidget>();
        private string m_shownKeys;
        private bool m_browsing;
        private SuJoinBusyDialog m_busy;

        public RoomBrowserScreen(IRoomBrowsePort rooms, IWorldReadyPort ready = null)
        {
            m_rooms = rooms ?? throw new ArgumentNullException(nameof(rooms));
            m_ready = ready;
            m_panel = new StackPanelWidget
            {
                Name = "LanriZo.Browse",
                Direction = LayoutDirection.Vertical,
                HorizontalAlignment = WidgetAlignment.Center,
                VerticalAlignment = WidgetAlignment.Center,
                IsVisible = false
            };
            m_panel.Children.Add(new LabelWidget { Name = "LanriZo.Browse.Title", Text = "MULTIPLAYER ROOMS", HorizontalAlignment = WidgetAlignment.Center });
            m_list = new StackPanelWidget { Name = "LanriZo.Browse.Rooms", Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center };
            m_panel.Children.Add(m_list);
            m_status = new LabelWidget { Name = "LanriZo.Browse.Status", Text = string.Empty, HorizontalAlignment = WidgetAlignment.Center, Margin = new Vector2(0f, 6f) };
            m_panel.Children.Add(m_status);
            m_back = new BevelledButtonWidget { Name = "LanriZo.Browse.Back", Text = "BACK", Size = new Vector2(310f, 60f), HorizontalAlignment = WidgetAlignment.Center };
            m_panel.Children.Add(m_back);
            Children.Add(m_panel);
        }

        public override void Enter(object[] parameters)
        {
            if (!m_rooms.ConsumePreserveJoinOnNextPlayEnter())
            {
                m_rooms.LeaveRoom();
            }
            m_browsing = parameters != null && parameters.Contains(BrowseParameter);
            base.Enter(parameters);
            foreach (Widget child in Children)
            {
                child.IsVisible = (child == m_panel) == m_browsing;
            }
            if (!m_browsing)
            {
                return;
            }
            m_status.Text = string.Empty;
            m_shownKeys = null;
            m_rooms.SetListVisible(true);
            // A kept join (back from character creation) still runs: show its progress again.
            if (m_rooms.IsClientInRoom)
            {
                ShowBusy("Joining the room");
            }
        }

        public override void Leave()
        {
            m_rooms.SetListVisible(false);
            m_busy?.CloseQuietly();
            m_busy = null;
            base.Leave();
        }

        public override void Update()
        {
            if (!m_browsing)
            {
                base.Update();
                return;
            }
            if (m_back.IsClicked)
            {
                ScreensManager.SwitchScreen("MainMenu");
                return;
            }
            for (int i = 0; i < m_shown.Count; i++)
            {
                if (m_removeButtons[i] != null && m_removeButtons[i].IsClicked)
                {
                    m_status.Text = m_rooms.RemovePersonalServer(m_shown[i]) ? "Removed " + m_shown[i].Name + "." : "Could not remove " + m_shown[i].Name + ".";
                    break;
                }
                if (m_joinButtons[i].IsClicked && m_busy == null)
                {
                    Join(m_shown[i]);
                    break;
                }
            }
            RefreshList();
            if (m_busy != null)
            {
                if (m_rooms.IsClientInRoom && m_ready != null && m_ready.TryTake(out string directory, out string worldName))
                {
                    EnterWorld(directory, worldName);
                }
                // The join is over once the room link is gone (rejected, failed or cancelled).
                else if (!m_rooms.IsClientInRoom)
                {
                    m_busy.CloseQuietly();
                    m_busy = null;
                    m_status.Text = "Join ended: " + m_rooms.JoinStatusText;
                }
                else
                {
                    m_busy.SmallMessage = m_rooms.JoinStatusText;
                }
            }
        }

        /// <summary>The joined room's world is ready: open it (the room link stays up through GameLoading).</summary>
        private void EnterWorld(string directory, string worldName)
        {
            WorldsManager.UpdateWorldsList();
            WorldInfo world = EngineWorldTransfer.FindImported(directory);
            if (world == null)
            {
                m_status.Text = "The downloaded world " + worldName + " was not found.";
                return;
            }
            m_busy.CloseQuietly();
            m_busy = null;
            ScreensManager.SwitchScreen("GameLoading", world, null);
        }

        private void Join(RoomEntry entry)
        {
            if (!m_rooms.TryBeginJoin(entry, out string reason))
            {
                m_status.Text = reason ?? string.Empty;
                return;
            }
            m_status.Text = string.Empty;
            ShowBusy("Joining \"" + entry.Name + "\"");
        }

        private void ShowBusy(string largeMessage)
        {
            m_busy = new SuJoinBusyDialog(largeMessage, m_rooms.JoinStatusText, () =>
            {
                m_busy = null;
                m_rooms.CancelJoin();
                m_status.Text = "Join cancelled.";
            });
            DialogsManager.ShowDialog(null, m_busy);
        }

        /// <summary>
        /// Rows are rebuilt only when the set of rooms changes (so a click is never lost to a
        /// rebuild); their texts follow the entries every frame.
        /// </summary>
        private void RefreshList()
        {
            IReadOnlyList<RoomEntry> rooms = m_rooms.Rooms ?? Array.Empty<RoomEntry>();
            string keys = string.Join("\n", rooms.Select(room => room.Key));
            if (keys != m_shownKeys)
            {
                m_shownKeys = keys;
                m_list.Children.Clear();
                m_shown.Clear();
                m_joinButtons.Clear();
                m_removeButtons.Clear();
                for (int i = 0; i < rooms.Count; i++)
                {
                    var row = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
                    var join = new BevelledButtonWidget { Name = "LanriZo.Room." + (i + 1), Size = new Vector2(620f, 60f), Margin = new Vector2(0f, 3f) };
                    row.Children.Add(join);
                    BevelledButtonWidget remove = null;
                    if (rooms[i].Source == RoomSource.Personal)
                    {
                        remove = new BevelledButtonWidget { Name = "LanriZo.Room." + (i + 1) + ".Remove", Text = "REMOVE", Size = new Vector2(140f, 60f), Margin = new Vector2(6f, 3f) };
                        row.Children.Add(remove);
                    }
                    m_list.Children.Add(row);
                    m_shown.Add(rooms[i]);
                    m_joinButtons.Add(join);
                    m_removeButtons.Add(remove);
                }
                if (rooms.Count == 0)
                {
                    m_list.Children.Add(new LabelWidget { Name = "LanriZo.Browse.Empty", Text = "No rooms found yet. Searching...", HorizontalAlignment = WidgetAlignment.Center });
                }
            }
            for (int i = 0; i < m_shown.Count; i++)
            {
                m_shown[i] = rooms[i];
                m_joinButtons[i].Text = DescribeRow(rooms[i]);
            }
        }

        private static string DescribeRow(RoomEntry room)
        {
            return room.Name
                + (string.IsNullOrEmpty(room.WorldName) ? string.Empty : " - " + room.WorldName)
                + " - " + room.PlayerCount + "/" + room.MaxPlayers
                + (room.Online ? string.Empty : " (offline)");
        }
    }
}
