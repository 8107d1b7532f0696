/*
 * Shows a centered dialog that lists remote voice peers with a mute toggle per row, a global mute
 * toggle and a close button. The constructor builds the fixed layout and the first set of rows.
 * Update drives every frame: cancel or close dismisses the dialog, gated clicks call the module's
 * toggle methods, and then the rows are compared with the roster by signature and rebuilt only
 * when it differs. After Dismiss sets its flag, Update does nothing, and a second Dismiss or an
 * owner dismiss returns at once. The counters are shared with the attacher that created the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Graphics;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Voice;

namespace LanriZo.UI;

/// <summary>
/// Mod-owned dialog for <c>VOICE</c> mute management (per-world lifecycle):
/// a centered <see cref="Dialog"/> hosted in the client's own <c>DialogsManager</c>.
///
/// Actions are edge-gated local mute toggles applied only through
/// <see cref="VoiceChatModule.TogglePeerMute"/> and <see cref="VoiceChatModule.ToggleMuteAll"/>;
/// the rows are rebuilt from the roster whenever it changes.
/// </summary>
internal sealed class VoiceMuteTableDialog : Dialog
{
    private const float DialogWidth = 720f;
    private const float DialogHeight = 480f;
    private const float RowWidth = 650f;
    private const float RowHeight = 54f;
    private const float RowButtonWidth = 160f;
    private const float RowButtonHeight = 44f;

    private readonly VoiceChatModule m_module;
    private readonly VoiceMuteTableCounters m_counters;

    /// <summary>
    /// Only the row container is rebuilt on a refresh; the title, MUTE ALL and CLOSE widgets stay
    /// as built in the constructor.
    /// </summary>
    private readonly StackPanelWidget m_rows;
    private readonly BevelledButtonWidget m_muteAll;
    private readonly BevelledButtonWidget m_close;
    private readonly List<BevelledButtonWidget> m_rowButtons = new List<BevelledButtonWidget>();
    // Parallel to m_rowButtons: the clientId each row button drives.
    private readonly List<int> m_rowIds = new List<int>();

    /// <summary>
    /// Close and MUTE ALL use their own gate, separate from the row gate. Clearing the row gate on
    /// a rebuild therefore leaves the state of these two buttons alone.
    /// </summary>
    private readonly VoiceClickEdgeGate m_actionClicks = new();
    private readonly VoiceClickEdgeGate m_rowClicks = new();
    private readonly Dictionary<string, long> m_lastLogMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty; the constructor forces the first build, so the empty value is never compared
    /// on its own.
    /// </summary>
    private string m_rowsSignature = string.Empty;
    private bool m_dismissed;

    public VoiceMuteTableDialog(VoiceChatModule module, VoiceMuteTableCounters counters, string name)
    {
        m_module = module ?? throw new ArgumentNullException(nameof(module));
        m_counters = counters ?? throw new ArgumentNullException(nameof(counters));

        Name = name;
        base.Size = new global::Engine.Vector2(DialogWidth, DialogHeight);
        base.ClampToBounds = true;
        HorizontalAlignment = WidgetAlignment.Center;
        VerticalAlignment = WidgetAlignment.Center;

        Children.Add(new BevelledRectangleWidget
        {
            Name = "ZalneRexVoiceTableBackground",
            HorizontalAlignment = WidgetAlignment.Stretch,
            VerticalAlignment = WidgetAlignment.Stretch,
            CenterColor = new global::Engine.Color(24, 24, 24),
            BevelColor = new global::Engine.Color(128, 128, 128),
            AmbientLight = 1f,
            DirectionalLight = 0f,
            BevelSize = 3f,
            RoundingRadius = 10f,
            RoundingCount = 4
        });

        var layout = new StackPanelWidget
        {
            Name = "ZalneRexVoiceTableLayout",
            Direction = LayoutDirection.Vertical,
            HorizontalAlignment = WidgetAlignment.Stretch,
            VerticalAlignment = WidgetAlignment.Stretch,
            Margin = new global::Engine.Vector2(22f, 16f)
        };
        Children.Add(layout);

        layout.Children.Add(new LabelWidget
        {
            Name = "ZalneRexVoiceTableTitle",
            Text = "VOICE",
            TextAnchor = TextAnchor.Center,
            FontScale = 1.1f,
            Color = global::Engine.Color.White,
            Size = new global::Engine.Vector2(RowWidth, 40f)
        });

        m_muteAll = CreateButton("ZalneRexVoiceTableMuteAll", "MUTE ALL", 220f, 52f);
        m_muteAll.HorizontalAlignment = WidgetAlignment.Center;
        m_muteAll.Margin = new global::Engine.Vector2(0f, 4f);
        layout.Children.Add(m_muteAll);

        var scroll = new ScrollPanelWidget
        {
            Name = "ZalneRexVoiceTableScroll",
            Direction = LayoutDirection.Vertical,
            ClampToBounds = true,
            HorizontalAlignment = WidgetAlignment.Stretch,
            Margin = new global::Engine.Vector2(0f, 8f)
        };
        scroll.ScrollPosition = 0f;
        scroll.ScrollSpeed = 0f;
        m_rows = new StackPanelWidget
        {
            Name = "ZalneRexVoiceTableRows",
            Direction = LayoutDirection.Vertical,
            HorizontalAlignment = WidgetAlignment.Center
        };
        scroll.Children.Add(m_rows);
        layout.Children.Add(scroll);

        m_close = CreateButton("ZalneRexVoiceTableClose", "CLOSE", 180f, RowHeight);
        m_close.HorizontalAlignment = WidgetAlignment.Center;
        m_close.Margin = new global::Engine.Vector2(0f, 4f);
        layout.Children.Add(m_close);

        UpdateMuteAllVisual();
        // Passing true builds the rows even before any signature exists, so the dialog opens with
        // content.
        RefreshRows(true);
    }

    public bool IsDismissed => m_dismissed;

    public int VisibleRowCount => m_rowIds.Count;

    public override void Update()
    {
        // Keeps a hidden dialog from reading input or toggling mutes if it is still updated after
        // Dismiss.
        if (m_dismissed)
        {
            return;
        }

        try
        {
            UpdateCore();
        }
        catch (Exception ex)
        {
            m_counters.UpdateFailures++;
            WarnRateLimited(
                "vo-table-update",
                "[ZalneRex][ui] VOICE 表格刷新异常（表格保留，下一帧继续）：" + ex.GetType().Name + " " + ex.Message);
        }
    }

    private void UpdateCore()
    {
        // Cancel input closes the dialog too. The early return skips this frame's mute clicks so
        // nothing is toggled on a closing table.
        if (Input.Cancel || m_actionClicks.TryConsume(m_close, m_close.IsClicked))
        {
            Dismiss();
            return;
        }

        if (m_actionClicks.TryConsume(m_muteAll, m_muteAll.IsClicked))
        {
            m_module.ToggleMuteAll();
            m_counters.MuteAllClicks++;
            InfoRateLimited(
                "vo-table-muteall",
                "[ZalneRex][ui] VOICE 表格：MUTE ALL → IsMutedAll=" + (m_module.IsMutedAll ? "true（全部远端已静音）" : "false（全部解除）"));
            // Refreshed right after the toggle so the label matches the new state within this
            // frame; it is set again at the end of UpdateCore anyway.
            UpdateMuteAllVisual();
        }

        for (int i = 0; i < m_rowButtons.Count; i++)
        {
            BevelledButtonWidget button = m_rowButtons[i];
            // Index i reads the parallel lists, so m_rowIds[i] is the client bound to this button
            // when the rows were last built.
            if (m_rowClicks.TryConsume(button, button.IsClicked))
            {
                m_module.TogglePeerMute(m_rowIds[i]);
                m_counters.RowClicks++;
                InfoRateLimited(
                    "vo-table-row",
                    "[ZalneRex][ui] VOICE 表格：切换 clientId=" + m_rowIds[i] + " → " +
                    (m_module.IsPeerMuted(m_rowIds[i]) ? "已静音" : "已解除"));
            }
        }

        // Keep rows bound to the roster: rebuild only when clientId/name/mute changed.
        RefreshRows(false);
        // The row loop above works on the buttons from the previous build, and any rebuild happens
        // only after it. So a button removed by this refresh can no longer fire.
        UpdateMuteAllVisual();
    }

    private void RefreshRows(bool force)
    {
        // IsPeerMuted is passed as a delegate so each row's muted state is read from the module
        // while the rows are built.
        VoiceMuteRow[] rows = VoiceMuteTableRules.BuildRows(
            m_module.Roster.Snapshot(),
            m_module.LocalClientId,
            m_module.IsHosting,
            m_module.IsPeerMuted);
        string signature = VoiceMuteTableRules.Signature(rows);
        // An unchanged signature keeps the existing widgets and their click state; any difference
        // clears everything below and builds again.
        if (!force && signature == m_rowsSignature)
        {
            return;
        }

        m_rowsSignature = signature;
        m_rows.Children.Clear();
        m_rowButtons.Clear();
        m_rowIds.Clear();
        // The row gate is cleared together with the lists because the old button objects are
        // discarded.
        m_rowClicks.Clear();

        if (rows.Length == 0)
        {
            // Shown in place of rows. The loop below then runs zero times, but RowsRebuilt is
            // still incremented.
            m_rows.Children.Add(new LabelWidget
            {
                Name = "ZalneRexVoiceTableEmpty",
                Text = "No remote players",
                FontScale = 0.8f,
                Color = new global::Engine.Color(150, 150, 150),
                TextAnchor = TextAnchor.Center,
                Size = new global::Engine.Vector2(RowWidth, RowHeight)
            });
        }

        for (int i = 0; i < rows.Length; i++)
        {
            VoiceMuteRow row = rows[i];

            var rowPanel = new CanvasWidget
            {
                Name = "ZalneRexVoiceRow_" + row.ClientId,
                Size = new global::Engine.Vector2(RowWidth, RowHeight)
            };

            rowPanel.Children.Add(new RectangleWidget
            {
                Name = "ZalneRexVoiceRowBackground_" + row.ClientId,
                Size = new global::Engine.Vector2(RowWidth, RowHeight),
                FillColor = row.Muted ? new global::Engine.Color(96, 34, 34, 150) : new global::Engine.Color(44, 54, 64, 120),
                OutlineColor = global::Engine.Color.Transparent,
                IsHitTestVisible = false
            });

            // Label width is 650 - 160 - 30 = 460 units, leaving room for the row button and its
            // margins.
            rowPanel.Children.Add(new LabelWidget
            {
                Name = "ZalneRexVoiceRowName_" + row.ClientId,
                Text = row.Name,
                FontScale = 0.8f,
                Color = row.Muted ? new global::Engine.Color(255, 190, 190) : global::Engine.Color.White,
                TextAnchor = TextAnchor.VerticalCenter,
                HorizontalAlignment = WidgetAlignment.Near,
                VerticalAlignment = WidgetAlignment.Center,
                Margin = new global::Engine.Vector2(10f, 0f),
                Size = new global::Engine.Vector2(RowWidth - RowButtonWidth - 30f, RowHeight)
            });

            var button = CreateButton(
                "ZalneRexVoiceRowButton_" + row.ClientId,
                VoiceMuteTableRules.ActionText(row.Muted),
                RowButtonWidth,
                RowButtonHeight);
            button.HorizontalAlignment = WidgetAlignment.Far;
            button.VerticalAlignment = WidgetAlignment.Center;
            button.Margin = new global::Engine.Vector2(10f, 0f);
            button.CenterColor = ToColor(VoiceMuteTableRules.RowCenter(row.Muted));
            rowPanel.Children.Add(button);

            m_rows.Children.Add(rowPanel);
            m_rowButtons.Add(button);
            m_rowIds.Add(row.ClientId);
        }

        m_counters.RowsRebuilt++;
    }

    private void UpdateMuteAllVisual()
    {
        m_muteAll.Text = VoiceMuteTableRules.MuteAllActionText(m_module.IsMutedAll);
        m_muteAll.CenterColor = ToColor(VoiceMuteTableRules.MuteAllCenter(m_module.IsMutedAll));
    }

    private void Dismiss()
    {
        if (m_dismissed)
        {
            return;
        }

        // The flag is set before HideDialog so that any re-entrant Update or DismissFromOwner call
        // during hiding returns at once.
        m_dismissed = true;
        // Counted for every dismissal, whether it came from the user or from the owner through
        // DismissFromOwner.
        m_counters.CloseClicks++;
        // The client owns dialog hiding/disposal; the attacher forgets the table.
        DialogsManager.HideDialog(this);
        ModLog.Info("[ZalneRex][ui] VOICE mute table closed - " + m_counters.Describe());
    }

    /// <summary>Owner detach (world change/unload): mark dismissed so the widget is not reused.</summary>
    public void DismissFromOwner(string reason)
    {
        // Checked here as well as in Dismiss so the owner reason is logged only when this call
        // actually closes the dialog.
        if (m_dismissed)
        {
            return;
        }

        Dismiss();
        ModLog.Info("[ZalneRex][ui] VOICE mute table closed by owner: reason=" + (reason ?? "unknown"));
    }

    private static BevelledButtonWidget CreateButton(string name, string text, float width, float height)
    {
        var button = new BevelledButtonWidget { Name = name };
        button.Text = text;
        button.Size = new global::Engine.Vector2(width, height);
        button.Margin = new global::Engine.Vector2(3f, 0f);
        button.Color = global::Engine.Color.White;
        button.CenterColor = new global::Engine.Color(60, 90, 110);
        button.BevelColor = new global::Engine.Color(120, 120, 120);
        return button;
    }

    private static global::Engine.Color ToColor(uint rgb)
    {
        // Reads the value as 0xRRGGBB and ignores the top byte; alpha is always 255. Example:
        // 0x3C5A6E gives (60, 90, 110, 255).
        return new global::Engine.Color(
            (byte)((rgb >> 16) & 0xFF),
            (byte)((rgb >> 8) & 0xFF),
            (byte)(rgb & 0xFF),
            255);
    }

    private void WarnRateLimited(string key, string message, int intervalMs = 10000)
    {
        // Same throttle as the attacher, but with this dialog's own timestamps, so each newly
        // opened dialog starts with no keys logged and logs its first message for each key.
        long now = (long)(global::Engine.Time.RealTime * 1000.0);
        if (m_lastLogMs.TryGetValue(key, out long last) && now - last < intervalMs)
        {
            return;
        }

        m_lastLogMs[key] = now;
        ModLog.Warn(message + " · " + m_counters.Describe());
    }

    private void InfoRateLimited(string key, string message, int intervalMs = 10000)
    {
        long now = (long)(global::Engine.Time.RealTime * 1000.0);
        if (m_lastLogMs.TryGetValue(key, out long last) && now - last < intervalMs)
        {
            return;
        }

        m_lastLogMs[key] = now;
        ModLog.Info(message + " · " + m_counters.Describe());
    }
}
