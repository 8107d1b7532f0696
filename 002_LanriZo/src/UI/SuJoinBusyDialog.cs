/*
 * Shows a wait dialog with two optional text lines and reports a user cancel at most once. The
 * constructor loads the layout, binds the labels and button, and sets both messages through the
 * properties. Update polls for the cancel button or Cancel/Back input, then hides the dialog
 * before invoking the callback. CloseQuietly hides it without the callback. A shared finished flag
 * means whichever path runs first is the only one that acts.
 */
using System;
using System.Xml.Linq;
using Game;

namespace LanriZo.UI
{
    /// <summary>
    /// A simple "please wait" dialog shown while joining a server. Has a single Cancel button.
    /// Built from Mod/Dialogs/SuJoinBusyDialog.xml.
    /// </summary>
    public sealed class SuJoinBusyDialog : Dialog
    {
        private readonly LabelWidget m_largeLabel;
        private readonly LabelWidget m_smallLabel;
        private readonly ButtonWidget m_cancelButton;
        private readonly Action m_cancelled;
        /// <summary>
        /// Set by either closing path; once it is true, Update stops polling and CloseQuietly
        /// returns at once.
        /// </summary>
        private bool m_finished;

        public SuJoinBusyDialog(string largeMessage, string smallMessage, Action cancelled)
        {
            XElement node = ContentManager.Get<XElement>("Mod/Dialogs/SuJoinBusyDialog");
            LoadContents(this, node);
            m_largeLabel = Children.Find<LabelWidget>("SuJoinBusyDialog.LargeLabel", true);
            m_smallLabel = Children.Find<LabelWidget>("SuJoinBusyDialog.SmallLabel", true);
            m_cancelButton = Children.Find<ButtonWidget>("SuJoinBusyDialog.Cancel", true);
            m_cancelled = cancelled;
            LargeMessage = largeMessage;
            SmallMessage = smallMessage;
        }

        public string LargeMessage
        {
            get { return m_largeLabel.Text; }
            set
            {
                // A null message is stored as empty text, and both null and empty hide the label.
                m_largeLabel.Text = value ?? string.Empty;
                m_largeLabel.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        public string SmallMessage
        {
            get { return m_smallLabel.Text; }
            set
            {
                m_smallLabel.Text = value ?? string.Empty;
                m_smallLabel.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        public override void Update()
        {
            if (m_finished) return;
            if (m_cancelButton.IsClicked || this.Input.Cancel || this.Input.Back)
            {
                m_finished = true;
                DialogsManager.HideDialog(this);
                m_cancelled?.Invoke();
            }
        }

        public void CloseQuietly()
        {
            if (m_finished) return;
            m_finished = true;
            // Hides the dialog only if the manager still lists it.
            if (DialogsManager.Dialogs.Contains(this))
            {
                DialogsManager.HideDialog(this);
            }
        }
    }
}
