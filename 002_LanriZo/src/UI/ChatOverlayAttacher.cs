/*
 * Runs the in-game chat HUD each frame. Tick finds the current project's game widgets and makes
 * sure each GUI canvas has one chat button and one feed label. Both are looked up by name, so
 * later ticks reuse them instead of stacking copies. Visibility follows the module's session
 * state, and the feed text is rebuilt from the module's feed on every tick. A click on a visible
 * button opens the single MultiplayerChatDialog that m_dialog tracks. m_buttons and m_feeds are
 * refilled every tick and record the widgets Detach will remove. The automation methods check
 * session and open state, and on refusal they return a "code: message" error string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Voice;

namespace LanriZo.UI
{
    /// <summary>
    /// Chat HUD: a CHAT button (LanriZoChatButton, the button the voice icon sits above) and the
    /// recent-message feed on each GameWidget's GUI canvas, plus the <see cref="MultiplayerChatDialog"/>
    /// input it opens. Everything goes through <see cref="ChatModule"/>; the automation entry points
    /// serve <see cref="ChatAutomation"/>.
    /// </summary>
    public sealed class ChatOverlayAttacher
    {
        private const string ButtonName = "LanriZoChatButton";
        private const string FeedName = "LanriZoChatFeed";

        private readonly ChatModule m_module;
        /// <summary>
        /// These lists hold only the widgets handled by the latest tick, and Detach acts on exactly
        /// those.
        /// </summary>
        private readonly List<BevelledButtonWidget> m_buttons = new List<BevelledButtonWidget>();
        private readonly List<LabelWidget> m_feeds = new List<LabelWidget>();
        private MultiplayerChatDialog m_dialog;
        private long m_tickFailures;
        private long m_lastFailureLogMs = long.MinValue;

        public ChatOverlayAttacher(ChatModule module)
        {
            m_module = module ?? throw new ArgumentNullException(nameof(module));
        }

        public bool IsInSession { get { return m_module.IsInSession; } }

        /// <summary>
        /// Both conditions are needed. A dialog that closed itself (SEND, CLOSE, Enter, Escape)
        /// reads as not open even before TickCore clears m_dialog.
        /// </summary>
        public bool HasOpenInput { get { return m_dialog != null && DialogsManager.Dialogs.Contains(m_dialog); } }

        public string AutomationInputText { get { return HasOpenInput ? m_dialog.InputText : string.Empty; } }

        /// <summary>
        /// Any exception from a frame is counted and logged at most once per 10 s; the next frame
        /// runs again.
        /// </summary>
        public void Tick()
        {
            try
            {
                TickCore();
            }
            catch (Exception ex)
            {
                m_tickFailures++;
                // RealTime is in seconds. Multiplying by 1000 gives milliseconds, which are
                // compared against the 10 000 ms window.
                long now = (long)(Time.RealTime * 1000d);
                if (now - m_lastFailureLogMs >= 10000)
                {
                    m_lastFailureLogMs = now;
                    ModLog.Warn("[ZalneRex][ui] chat HUD tick failed (isolated, next frame continues): " + ex.GetType().Name + " " + ex.Message + " · failures=" + m_tickFailures);
                }
            }
        }

        private void TickCore()
        {
            // Drops the reference to a dialog that is no longer shown, so the next button click
            // can open a fresh one.
            if (m_dialog != null && !DialogsManager.Dialogs.Contains(m_dialog))
            {
                m_dialog = null;
            }

            Project project = GameManager.Project;
            SubsystemGameWidgets widgets = project?.FindSubsystem<SubsystemGameWidgets>(false);
            // With no project or no widget subsystem, only the lists are cleared. A later Detach
            // then removes nothing from canvases the previous ticks populated.
            if (widgets == null)
            {
                m_buttons.Clear();
                m_feeds.Clear();
                return;
            }

            bool inSession = m_module.IsInSession;
            // Built once per tick and shared by every game widget's feed label.
            string feedText = DescribeFeed();
            m_buttons.Clear();
            m_feeds.Clear();
            foreach (GameWidget gameWidget in widgets.GameWidgets)
            {
                ContainerWidget gui = gameWidget?.GuiWidget;
                if (gui == null)
                {
                    continue;
                }

                // The lookup is by name among the canvas's children, so the button created on an
                // earlier tick is found and reused.
                BevelledButtonWidget button = gui.Children.Find<BevelledButtonWidget>(ButtonName, false);
                if (button == null)
                {
                    // Same rectangle as VoiceHudLayout, so the voice icon lands right above it.
                    button = new BevelledButtonWidget
                    {
                        Name = ButtonName,
                        Text = "CHAT",
                        Size = new Vector2(VoiceHudLayout.ChatButtonWidth, VoiceHudLayout.ChatButtonHeight),
                        HorizontalAlignment = WidgetAlignment.Far,
                        VerticalAlignment = WidgetAlignment.Far,
                        Margin = new Vector2(0f, VoiceHudLayout.ChatButtonMarginY)
                    };
                    gui.Children.Add(button);
                }

                LabelWidget feed = gui.Children.Find<LabelWidget>(FeedName, false);
                if (feed == null)
                {
                    feed = new LabelWidget
                    {
                        Name = FeedName,
                        HorizontalAlignment = WidgetAlignment.Near,
                        VerticalAlignment = WidgetAlignment.Far,
                        Margin = new Vector2(20f, 120f)
                    };
                    gui.Children.Add(feed);
                }

                button.IsVisible = inSession;
                feed.Text = feedText;
                // The feed hides when there is nothing to show, even during a session.
                feed.IsVisible = inSession && feedText.Length > 0;
                m_buttons.Add(button);
                m_feeds.Add(feed);
                // After the first click opens the dialog, HasOpenInput is true, so a click on
                // another canvas in the same tick opens nothing more.
                if (inSession && button.IsClicked && !HasOpenInput)
                {
                    Open(gui);
                }
            }
        }

        /// <summary>One line per feed entry (the feed drops entries after 8 s).</summary>
        private string DescribeFeed()
        {
            StringBuilder sb = new StringBuilder();
            // Entries are joined by newlines. For example, two entries give "A: hi\nB: yo", and no
            // entries give an empty string, which hides the feed.
            IReadOnlyList<LanriZo.Net.ChatFeedEntry> entries = m_module.Feed.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(entries[i].SenderName).Append(": ").Append(entries[i].Text);
            }
            return sb.ToString();
        }

        private void Open(ContainerWidget parent)
        {
            // This replaces any earlier reference. Both callers check HasOpenInput first, so a
            // shown dialog is not orphaned.
            m_dialog = new MultiplayerChatDialog(m_module);
            DialogsManager.ShowDialog(parent, m_dialog);
        }

        public bool TryAutomationOpen(out string error)
        {
            error = null;
            if (!m_module.IsInSession)
            {
                error = "not_in_session: not in a multiplayer session";
                return false;
            }
            // An already open input counts as success, with error left null.
            if (HasOpenInput)
            {
                return true;
            }
            SubsystemGameWidgets widgets = GameManager.Project?.FindSubsystem<SubsystemGameWidgets>(false);
            // Automation always opens on the first game widget's canvas.
            ContainerWidget gui = widgets != null && widgets.GameWidgets.Count > 0 ? widgets.GameWidgets[0].GuiWidget : null;
            if (gui == null)
            {
                error = "overlay_no_gui: no game screen to open the chat input on";
                return false;
            }
            Open(gui);
            return true;
        }

        public bool TryAutomationInject(string text, out string error)
        {
            error = null;
            if (!HasOpenInput)
            {
                error = "not_open: the chat input is not open";
                return false;
            }
            if (string.IsNullOrEmpty(text))
            {
                error = "empty_text: nothing to inject";
                return false;
            }
            // On refusal the dialog leaves its text unchanged, and the error reports the box
            // limit.
            if (!m_dialog.TryAppendInput(text))
            {
                error = "too_long: the chat input holds at most " + m_dialog.MaximumLength + " units";
                return false;
            }
            return true;
        }

        public bool TryAutomationSubmit(out string error)
        {
            error = null;
            if (!HasOpenInput)
            {
                error = "not_open: the chat input is not open";
                return false;
            }
            // Whitespace-only text is refused here, before the module sees it. The dialog's
            // TrySubmit supplies its own error otherwise.
            if (string.IsNullOrWhiteSpace(m_dialog.InputText))
            {
                error = "empty_text: the chat input is empty";
                return false;
            }
            return m_dialog.TrySubmit(out error);
        }

        public bool TryAutomationCancel(out string error)
        {
            error = null;
            if (!HasOpenInput)
            {
                error = "not_open: the chat input is not open";
                return false;
            }
            m_dialog.Close();
            // Cleared right away, so HasOpenInput reads false without waiting for the next tick.
            m_dialog = null;
            return true;
        }

        public void Detach()
        {
            // Closes any open input, then removes the widgets recorded by the last tick. A later
            // Tick would create them again.
            if (HasOpenInput)
            {
                m_dialog.Close();
            }
            m_dialog = null;
            foreach (BevelledButtonWidget button in m_buttons)
            {
                button.ParentWidget?.Children.Remove(button);
            }
            foreach (LabelWidget feed in m_feeds)
            {
                feed.ParentWidget?.Children.Remove(feed);
            }
            m_buttons.Clear();
            m_feeds.Clear();
        }
    }
}
