/*
 * A modal chat input bound to one ChatModule. The constructor lays out, top to bottom: a title,
 * the history label, the input box, a SEND/CLOSE row and a status label. It then renders the
 * history once. Each Update first handles SEND, then CLOSE, Cancel or Back, and otherwise
 * refreshes the history. The box's Enter and Escape events go to the same TrySubmit and Close.
 * m_closed makes Close run once and stops Update afterwards, so an instance is used for a single
 * opening.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Engine;
using Game;
using LanriZo.Modules;
using ChatFeedEntry = LanriZo.Net.ChatFeedEntry;

namespace LanriZo.UI
{
    /// <summary>
    /// Chat input opened by <see cref="ChatOverlayAttacher"/>: the latest lines of
    /// <see cref="ChatModule.History"/>, a <see cref="ChatTextBoxWidget"/>, SEND and CLOSE.
    /// Enter or SEND sends through <see cref="ChatModule.TrySendLocalText"/> and closes on success;
    /// a refusal stays open with its reason shown. Escape, CLOSE or Back closes.
    /// </summary>
    public sealed class MultiplayerChatDialog : Dialog
    {
        private const int HistoryLines = 10;

        private readonly ChatModule m_module;
        private readonly LabelWidget m_history;
        private readonly LabelWidget m_status;
        private readonly ChatTextBoxWidget m_input;
        private readonly BevelledButtonWidget m_send;
        private readonly BevelledButtonWidget m_close;
        private ChatFeedEntry m_lastShown;
        /// <summary>
        /// Starting at -1 forces the first RefreshHistory to render, even for an empty history,
        /// since 0 differs from -1.
        /// </summary>
        private int m_shownCount = -1;
        private bool m_closed;

        public MultiplayerChatDialog(ChatModule module)
        {
            m_module = module ?? throw new ArgumentNullException(nameof(module));
            Name = "LanriZoChatDialog";
            Size = new Vector2(720f, 440f);
            HorizontalAlignment = WidgetAlignment.Center;
            VerticalAlignment = WidgetAlignment.Center;

            var layout = new StackPanelWidget
            {
                Direction = LayoutDirection.Vertical,
                HorizontalAlignment = WidgetAlignment.Stretch,
                VerticalAlignment = WidgetAlignment.Stretch,
                Margin = new Vector2(20f, 16f)
            };
            Children.Add(layout);
            layout.Children.Add(new LabelWidget { Name = "LanriZoChatTitle", Text = "CHAT" });
            m_history = new LabelWidget { Name = "LanriZoChatHistory", Size = new Vector2(680f, 240f) };
            layout.Children.Add(m_history);
            m_input = new ChatTextBoxWidget(m_history.Font)
            {
                Name = "LanriZoChatInput",
                Size = new Vector2(680f, -1f),
                HasFocus = true,
                // Clicks on SEND/CLOSE keep the box focused instead of counting as a click outside.
                ClickExempt = this
            };
            // The error is discarded because TrySubmit already puts the reason in the status
            // label.
            m_input.Enter += box => TrySubmit(out _);
            m_input.Escape += box => Close();
            layout.Children.Add(m_input);
            var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
            m_send = new BevelledButtonWidget { Name = "LanriZoChatSend", Text = "SEND", Size = new Vector2(180f, 56f), Margin = new Vector2(6f, 6f) };
            m_close = new BevelledButtonWidget { Name = "LanriZoChatClose", Text = "CLOSE", Size = new Vector2(180f, 56f), Margin = new Vector2(6f, 6f) };
            buttons.Children.Add(m_send);
            buttons.Children.Add(m_close);
            layout.Children.Add(buttons);
            m_status = new LabelWidget { Name = "LanriZoChatStatus", Text = string.Empty };
            layout.Children.Add(m_status);
            RefreshHistory();
        }

        public string InputText { get { return m_input.Text; } }

        public int MaximumLength { get { return m_input.MaximumLength; } }

        /// <summary>Appends typed text at the end; refuses (and changes nothing) past the box limit.</summary>
        public bool TryAppendInput(string text)
        {
            // For example, with limit 100, current length 95 and 6 new units, 101 > 100 is refused
            // and the box is untouched. On success the caret moves to the end.
            if (m_input.Text.Length + text.Length > m_input.MaximumLength)
            {
                return false;
            }
            m_input.Text = m_input.Text + text;
            m_input.CaretPosition = m_input.Text.Length;
            return true;
        }

        public bool TrySubmit(out string error)
        {
            error = null;
            // On refusal the typed text stays in the box. The caller gets the reason prefixed with
            // "send_failed: ", and the status label shows the bare reason, or nothing when it is
            // null.
            if (!m_module.TrySendLocalText(m_input.Text, out string reason))
            {
                error = "send_failed: " + reason;
                m_status.Text = reason ?? string.Empty;
                // Enter dropped the focus; a refused line stays editable.
                m_input.HasFocus = true;
                return false;
            }
            // The box is emptied only after a successful send, just before the dialog closes.
            m_input.Text = string.Empty;
            Close();
            return true;
        }

        public void Close()
        {
            if (m_closed)
            {
                return;
            }
            m_closed = true;
            // HideDialog is called only if the manager still lists this dialog. Otherwise Close
            // only marks it closed.
            if (DialogsManager.Dialogs.Contains(this))
            {
                DialogsManager.HideDialog(this);
            }
        }

        public override void Update()
        {
            if (m_closed)
            {
                return;
            }
            // SEND is checked before CLOSE. The early return skips the history refresh for this
            // frame.
            if (m_send.IsClicked)
            {
                TrySubmit(out _);
                return;
            }
            if (m_close.IsClicked || Input.Cancel || Input.Back)
            {
                Close();
                return;
            }
            RefreshHistory();
        }

        /// <summary>Re-renders only when the history changed (its last entry or its count).</summary>
        private void RefreshHistory()
        {
            IReadOnlyList<ChatFeedEntry> history = m_module.History;
            ChatFeedEntry last = history.Count > 0 ? history[history.Count - 1] : null;
            // Nothing is re-rendered when the newest entry is the same object and the count is
            // unchanged. Two empty histories (last null, count 0) also match.
            if (ReferenceEquals(last, m_lastShown) && history.Count == m_shownCount)
            {
                return;
            }
            m_lastShown = last;
            m_shownCount = history.Count;
            StringBuilder sb = new StringBuilder();
            // Only the last HistoryLines entries are shown. For example, with 25 entries, i runs
            // from 15 to 24.
            for (int i = Math.Max(0, history.Count - HistoryLines); i < history.Count; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(history[i].SenderName).Append(": ").Append(history[i].Text);
            }
            m_history.Text = sb.Length > 0 ? sb.ToString() : "(no messages yet)";
        }
    }
}
