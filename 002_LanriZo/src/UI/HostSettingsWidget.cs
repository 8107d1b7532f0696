/*
 * Shows a host settings panel built from an XML layout and wires its buttons to callbacks passed
 * to the constructor. Each Update first resizes the panel and its button rows to the parent's
 * width, then rewrites the toggle labels from the bool getters and invokes the action for each
 * clicked button. The widget stores no setting itself; labels come only from the getters, so a
 * toggle shows once its getter reports the new value. The module log button and every callback are
 * null-checked before use.
 */
using System;
using System.Xml.Linq;

using Engine;

using Game;

namespace LanriZo.UI
{
    /// <summary>
    /// Host-only settings dock.
    /// </summary>
    public sealed class HostSettingsWidget : CanvasWidget
    {
        /// <summary>
        /// Getters whose result picks the ON or OFF label. A null getter shows OFF.
        /// </summary>
        private readonly Func<bool> m_autoHost;
        private readonly Func<bool> m_autoApprove;
        private readonly Action m_setAutoHost;
        private readonly Action m_setAutoApprove;
        private readonly Action m_banKick;
        private readonly Action m_banId;
        private readonly Action m_kick;
        private readonly Action m_removeBan;
        private readonly Action m_advanced;
        private readonly Action m_close;
        private readonly BevelledButtonWidget m_autoHostButton;
        private readonly BevelledButtonWidget m_autoApproveButton;
        private readonly Func<bool> m_moduleLogPersist;
        private readonly Action m_toggleModuleLog;
        private readonly BevelledButtonWidget m_moduleLogButton;
        private readonly CanvasWidget m_panel;
        /// <summary>
        /// Buttons grouped by layout row so AdaptLayoutToScreen can give each row equal widths.
        /// Rows one and two hold three buttons, row three holds two.
        /// </summary>
        private readonly BevelledButtonWidget[] m_row1;
        private readonly BevelledButtonWidget[] m_row2;
        private readonly BevelledButtonWidget[] m_row3;
        /// <summary>
        /// -1 can never match a clamped width, so the first layout pass always applies.
        /// </summary>
        private float m_lastPanelWidth = -1f;

        public HostSettingsWidget(
            Func<bool> autoHost,
            Func<bool> autoApprove,
            Action setAutoHost,
            Action setAutoApprove,
            Action advanced,
            Action banKick,
            Action banId,
            Action kick,
            Action removeBan,
            Action close,
            Func<bool> moduleLogPersist = null,
            Action toggleModuleLog = null)
        {
            this.m_moduleLogPersist = moduleLogPersist;
            this.m_toggleModuleLog = toggleModuleLog;
            this.m_autoHost = autoHost;
            this.m_autoApprove = autoApprove;
            this.m_setAutoHost = setAutoHost;
            this.m_setAutoApprove = setAutoApprove;
            this.m_banKick = banKick;
            this.m_banId = banId;
            this.m_kick = kick;
            this.m_removeBan = removeBan;
            this.m_advanced = advanced;
            this.m_close = close;
            // Children are built from the XML layout before any lookup, and every Find below
            // depends on the names used in that layout.
            var root = ContentManager.Get<System.Xml.Linq.XElement>("Mod/Dialogs/HostSettingsWidget");
            this.LoadChildren(this, root);
            this.m_autoHostButton = this.Children.Find<BevelledButtonWidget>("AutoHost");
            this.m_autoApproveButton = this.Children.Find<BevelledButtonWidget>("AutoApprove");
            this.m_panel = this.Children.Find<CanvasWidget>("HostSettingsWidget.Panel");
            this.m_row1 = new[]
            {
                this.m_autoHostButton,
                this.m_autoApproveButton,
                this.Children.Find<BevelledButtonWidget>("BanKick"),
            };
            this.m_row2 = new[]
            {
                this.Children.Find<BevelledButtonWidget>("BanId"),
                this.Children.Find<BevelledButtonWidget>("Kick"),
                this.Children.Find<BevelledButtonWidget>("RemoveBan"),
            };
            this.m_row3 = new[]
            {
                this.Children.Find<BevelledButtonWidget>("Advanced"),
                this.Children.Find<BevelledButtonWidget>("Close"),
            };
            this.m_moduleLogButton = this.Children.Find<BevelledButtonWidget>("ModuleLog", true);
        }

        public override void Update()
        {
            // Layout is adjusted before clicks are read each frame.
            this.AdaptLayoutToScreen();
            // Labels are written before click handling, so a toggle made this frame appears on the
            // next Update.
            this.m_autoHostButton.Text = "AUTO HOST: " + ((this.m_autoHost?.Invoke() ?? false) ? "ON" : "OFF");
            this.m_autoApproveButton.Text = "AUTO APPROVE: " + ((this.m_autoApprove?.Invoke() ?? false) ? "ON" : "OFF");
            if (this.Children.Find<BevelledButtonWidget>("AutoHost").IsClicked)
            {
                this.m_setAutoHost?.Invoke();
            }

            if (this.Children.Find<BevelledButtonWidget>("AutoApprove").IsClicked)
            {
                this.m_setAutoApprove?.Invoke();
            }

            if (this.Children.Find<BevelledButtonWidget>("BanKick").IsClicked)
            {
                this.m_banKick?.Invoke();
            }

            if (this.Children.Find<BevelledButtonWidget>("BanId").IsClicked)
            {
                this.m_banId?.Invoke();
            }

            if (this.Children.Find<BevelledButtonWidget>("Kick").IsClicked)
            {
                this.m_kick?.Invoke();
            }

            if (this.Children.Find<BevelledButtonWidget>("RemoveBan").IsClicked)
            {
                this.m_removeBan?.Invoke();
            }

            if (this.m_moduleLogButton != null)
            {
                // Shows DEBUG when the persist getter returns true, and ONLINE when it returns
                // false or is null.
                this.m_moduleLogButton.Text = "MODULE LOG: "
                    + ((this.m_moduleLogPersist?.Invoke() ?? false) ? "DEBUG" : "ONLINE");
            }

            if (this.Children.Find<BevelledButtonWidget>("Advanced").IsClicked)
            {
                this.m_advanced?.Invoke();
            }

            if (this.Children.Find<BevelledButtonWidget>("Close").IsClicked)
            {
                this.m_close?.Invoke();
            }

            if (this.m_moduleLogButton != null && this.m_moduleLogButton.IsClicked)
            {
                this.m_toggleModuleLog?.Invoke();
            }
        }

        /// <summary>
        /// Keeps the modal inset from the host screen edges and sizes its row buttons to the
        /// panel. Screen dimensions are not known when the tree is loaded.
        /// </summary>
        private void AdaptLayoutToScreen()
        {
            // A width of 0 means there is no parent or it has not been laid out yet; nothing
            // changes, and a later frame tries again.
            float screenWidth = this.ParentWidget?.ActualSize.X ?? 0f;
            if (screenWidth <= 0f || this.m_panel == null)
            {
                return;
            }

            // Panel is 24 px narrower than the screen, kept within 620 to 1180. A 1000 px screen
            // gives 976, while a 500 px screen still gives 620, wider than the screen.
            float panelWidth = MathUtils.Clamp(screenWidth - 24f, 620f, 1180f);
            // Changes under half a pixel are skipped, so sizes are not rewritten every frame.
            if (MathUtils.Abs(panelWidth - this.m_lastPanelWidth) < 0.5f)
            {
                return;
            }

            this.m_lastPanelWidth = panelWidth;
            this.m_panel.Size = new Vector2(panelWidth, this.m_panel.Size.Y);
            // 28 px of the panel width is reserved. The module log button spans the rest minus 12.
            float available = panelWidth - 28f;
            SetRowWidth(this.m_row1, 3, available);
            SetRowWidth(this.m_row2, 3, available);
            SetRowWidth(this.m_row3, 2, available);
            if (this.m_moduleLogButton != null)
            {
                this.m_moduleLogButton.Size = new Vector2(available - 12f, this.m_moduleLogButton.Size.Y);
            }
        }

        private static void SetRowWidth(
            BevelledButtonWidget[] row,
            int columns,
            float available)
        {
            if (row == null || columns <= 0)
            {
                return;
            }

            // Each button gets an equal share minus 12 px of spacing, never below 120: available
            // 948 gives 304 for three columns and 462 for two. Heights are kept and null entries
            // are skipped.
            float width = MathUtils.Max(120f, available / columns - 12f);
            for (int index = 0; index < row.Length; index++)
            {
                if (row[index] != null)
                {
                    row[index].Size = new Vector2(width, row[index].Size.Y);
                }
            }
        }
    }
}
