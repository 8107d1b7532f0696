/*
 * Mounts a "VO" button into the MoreContents row of each GameWidget in the current project and
 * opens at most one mute-table dialog from it. The owner calls Tick once per frame: it first
 * forgets a dialog that has already gone away, then mounts or re-mounts buttons, feeds their click
 * state through an edge gate, and opens the table on a gated click. When no project is loaded, or
 * Detach is called, the buttons are removed, the dialog is closed and the gate is cleared. The
 * counters object is shared with the dialog, so both sides report into one summary, and logging is
 * throttled per key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Input;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Voice;

namespace LanriZo.UI;

/// <summary>
/// Quick entry for the mod voice-mute table:
/// <c>GameWidget -&gt; MoreContents -&gt; LanriZoVoiceButton</c> beside CR.
/// The button stays in vanilla's nonexclusive widget layer. Clicking it opens the
/// mod-owned <see cref="VoiceMuteTableDialog"/> through the client's own
/// DialogsManager path.
/// Per-world, lifecycle-bound: the owner ticks it while a world is loaded
/// and detaches it when the world goes away.
/// </summary>
public sealed class VoiceMuteTableAttacher
{
    private const string ButtonName = "LanriZoVoiceButton";
    private const string ButtonText = "VO";
    private const string DialogName = "LanriZoVoiceTableDialog";

    /// <summary>
    /// The module is passed on to every dialog this attacher builds; the constructor rejects null,
    /// so later code never checks it.
    /// </summary>
    private readonly VoiceChatModule m_module;

    /// <summary>
    /// Holds the one table that may be open across all GameWidgets. It is set only after ShowDialog
    /// succeeds, so a failed open never blocks the next click.
    /// </summary>
    private VoiceMuteTableDialog? m_dialog;
    private readonly VoiceMuteTableCounters m_counters = new();
    /// <summary>
    /// Rebuilt on every tick that reaches the widget loop. On unload it therefore holds the buttons
    /// seen on the last such tick, and those are the ones RemoveButtons unmounts.
    /// </summary>
    private readonly List<BevelledButtonWidget> m_buttons = new List<BevelledButtonWidget>();
    private readonly VoiceClickEdgeGate m_clicks = new();
    /// <summary>
    /// Maps a log key to the RealTime millisecond at which that key last logged.
    /// </summary>
    private readonly Dictionary<string, long> m_lastLogMs = new(StringComparer.Ordinal);

    public VoiceMuteTableAttacher(VoiceChatModule module)
    {
        m_module = module ?? throw new ArgumentNullException(nameof(module));
    }

    /// <summary>
    /// Mounts/re-mounts the quick-entry button on every live local GameWidget,
    /// reacts to clicks, and prunes a table the vanilla layer already dismissed
    /// (it is resident in <c>DialogsManager.Dialogs</c>, so the manager Updates it while shown).
    /// </summary>
    public void Tick()
    {
        // The whole frame runs in this try block so an exception is counted and logged instead of
        // reaching the owner's loop. The next tick starts fresh.
        try
        {
            TickCore();
        }
        catch (Exception ex)
        {
            m_counters.TickFailures++;
            WarnRateLimited(
                "vo-tick",
                "[ZalneRex][ui] VO 按钮 / 静音表格帧驱动异常（已隔离，下一帧继续）：" + ex.GetType().Name + " " + ex.Message);
        }
    }

    private void TickCore()
    {
        // Runs first so a table that the vanilla layer dismissed is forgotten before this frame's
        // clicks are checked; otherwise OpenTable would report it as still open.
        PruneDialog();

        Project? project = GameManager.Project;
        // A null project means no world is loaded, so the teardown runs here as well as through
        // Detach.
        if (project == null)
        {
            RemoveButtons();
            CloseDialog("world-unload");
            m_clicks.Clear();
            return;
        }

        SubsystemGameWidgets? widgets = project.FindSubsystem<SubsystemGameWidgets>(false);
        if (widgets == null)
        {
            // The buttons are left as they are and m_buttons keeps the previous tick's list.
            return;
        }

        var gameWidgets = widgets.GameWidgets;
        m_buttons.Clear();
        for (int i = 0; i < gameWidgets.Count; i++)
        {
            GameWidget? gameWidget = gameWidgets[i];
            if (gameWidget == null)
            {
                continue;
            }

            StackPanelWidget? moreContents = gameWidget.Children.Find<StackPanelWidget>("MoreContents", false);
            if (moreContents == null)
            {
                m_counters.MoreContentsMisses++;
                WarnRateLimited("vo-morecontents", "[ZalneRex][ui] GameWidget 里没有 MoreContents（引擎 HUD 结构变化）→ VO 按钮本帧不挂载（下一帧继续尝试）");
                continue;
            }

            // The button is looked up by name on every tick, so a HUD rebuilt without it gets a
            // new one on the next frame.
            BevelledButtonWidget? button = moreContents.Children.Find<BevelledButtonWidget>(ButtonName, false);
            if (button == null)
            {
                button = CreateButton(moreContents, gameWidget.GameWidgetIndex);
                if (button == null)
                {
                    continue; // counted; retry next tick
                }
            }

            if (button.Text != ButtonText)
            {
                button.Text = ButtonText;
            }

            m_buttons.Add(button);
            // Only a click that the gate accepts opens the table, so holding the button down does
            // not open it again on every frame.
            if (m_clicks.TryConsume(button, button.IsClicked))
            {
                OpenTable(gameWidget);
            }
        }

        // The predicate is true for buttons mounted this tick and for any button still reporting a
        // click. That lets the gate tell current or held buttons apart from unmounted ones.
        m_clicks.Prune(key => key is BevelledButtonWidget widget && (m_buttons.Contains(widget) || widget.IsClicked));
    }

    private BevelledButtonWidget? CreateButton(StackPanelWidget moreContents, int gameWidgetIndex)
    {
        try
        {
            var button = new BevelledButtonWidget
            {
                Name = ButtonName
            };
            button.Text = ButtonText;
            // 76 by 64 units with a 3-unit horizontal margin.
            button.Size = new global::Engine.Vector2(76f, 64f);
            button.Margin = new global::Engine.Vector2(3f, 0f);
            button.Color = global::Engine.Color.White;
            button.CenterColor = new global::Engine.Color(45, 115, 75);
            button.BevelColor = new global::Engine.Color(120, 120, 120);
            moreContents.Children.Add(button);
            m_counters.ButtonCreates++;
            InfoRateLimited(
                "vo-button-create",
                "[ZalneRex][ui] VO mute button attached to GameWidget#" + gameWidgetIndex + " MoreContents (same row as CR)");
            return button;
        }
        catch (Exception ex)
        {
            m_counters.ButtonCreateFailures++;
            WarnRateLimited(
                "vo-button-create",
                "[ZalneRex][ui] VO 按钮创建失败（GameWidget#" + gameWidgetIndex + "）：" + ex.GetType().Name + " " + ex.Message + " → 本帧不挂载，下一帧重试");
            // Null tells TickCore to skip this GameWidget for the frame. Because the button is
            // looked up by name, the next tick tries again.
            return null;
        }
    }

    private void OpenTable(GameWidget gameWidget)
    {
        // A table that is set but dismissed does not block, so a stale reference that PruneDialog
        // missed cannot lock out a new open.
        if (m_dialog != null && !m_dialog.IsDismissed)
        {
            m_counters.AlreadyOpen++;
            WarnRateLimited("vo-table-already-open", "[ZalneRex][ui] VOICE 静音表格已经打开，忽略本次 VO 点击（不叠第二张表）");
            return;
        }

        ContainerWidget? guiWidget = gameWidget.PlayerData?.ComponentPlayer?.GuiWidget;
        if (guiWidget == null)
        {
            m_counters.TableFailures++;
            WarnRateLimited(
                "vo-table-open",
                "[ZalneRex][ui] GameWidget#" + gameWidget.GameWidgetIndex + " 没有本地 ComponentPlayer.GuiWidget → VOICE 表格无法打开（明确失败，不换父控件）");
            return;
        }

        VoiceMuteTableDialog dialog;
        // Construction and showing are caught separately, so the log tells which step failed.
        // Neither failure assigns m_dialog.
        try
        {
            dialog = new VoiceMuteTableDialog(m_module, m_counters, DialogName);
        }
        catch (Exception ex)
        {
            m_counters.TableFailures++;
            WarnRateLimited(
                "vo-table-build",
                "[ZalneRex][ui] VOICE 表格构造失败：" + ex.GetType().Name + " " + ex.Message + " → 不打开（不计为已打开）");
            return;
        }

        try
        {
            DialogsManager.ShowDialog(guiWidget, dialog);
        }
        catch (Exception ex)
        {
            m_counters.TableFailures++;
            WarnRateLimited(
                "vo-table-show",
                "[ZalneRex][ui] VOICE 表格挂到对话框管理器失败：" + ex.GetType().Name + " " + ex.Message + " → 不打开（不计为已打开）");
            return;
        }

        m_dialog = dialog;
        m_counters.TableOpens++;
        InfoRateLimited(
            "vo-table-open",
            "[ZalneRex][ui] VOICE 静音表格已打开（rows=" + dialog.VisibleRowCount + "，" +
            "GameWidget#" + gameWidget.GameWidgetIndex + "）· " + DescribeCounters());
    }

    /// <summary>
    /// Forgets a dismissed/detached table. A dialog hosted in
    /// <c>DialogsManager.Dialogs</c> stays parented while shown, so it is only
    /// pruned once it has been dismissed or no longer reported as current.
    /// </summary>
    private void PruneDialog()
    {
        if (m_dialog == null)
        {
            return;
        }

        // Both conditions must hold: a dialog that still has a parent widget is kept even if it
        // has been dismissed, and one without a parent is kept while DialogsManager.Dialogs still
        // lists it and it is not dismissed.
        if (m_dialog.ParentWidget == null && (m_dialog.IsDismissed || !DialogsManager.Dialogs.Contains(m_dialog)))
        {
            m_dialog = null;
        }
    }

    private void CloseDialog(string reason)
    {
        VoiceMuteTableDialog? dialog = m_dialog;
        if (dialog == null)
        {
            return;
        }

        // The field is cleared before the dismiss call, so the reference is gone even if
        // DismissFromOwner throws.
        m_dialog = null;
        if (!dialog.IsDismissed)
        {
            dialog.DismissFromOwner(reason);
        }
    }

    private void RemoveButtons()
    {
        for (int i = 0; i < m_buttons.Count; i++)
        {
            BevelledButtonWidget button = m_buttons[i];
            // Buttons already detached by the engine are skipped and not counted as removals, but
            // the count in the log below still includes them.
            if (button?.ParentWidget != null)
            {
                button.ParentWidget.Children.Remove(button);
                m_counters.ButtonRemovals++;
            }
        }

        if (m_buttons.Count > 0)
        {
            InfoRateLimited("vo-button-remove", "[ZalneRex][ui] 已离开世界 → 摘掉 " + m_buttons.Count + " 个 VO 按钮");
        }

        m_buttons.Clear();
    }

    /// <summary>Owner detach (world destroyed): close + unmount + forget.</summary>
    public void Detach()
    {
        // Same teardown as the no-project branch of TickCore; the dialog is closed before the
        // buttons are unmounted.
        CloseDialog("detach");
        RemoveButtons();
        m_clicks.Clear();
    }

    public string DescribeCounters()
    {
        return m_counters.Describe();
    }

    private void WarnRateLimited(string key, string message, int intervalMs = 10000)
    {
        if (!ShouldLog(key, intervalMs))
        {
            return;
        }

        ModLog.Warn(message + " · " + DescribeCounters());
    }

    private void InfoRateLimited(string key, string message, int intervalMs = 10000)
    {
        if (!ShouldLog(key, intervalMs))
        {
            return;
        }

        ModLog.Info(message + " · " + DescribeCounters());
    }

    private bool ShouldLog(string key, int intervalMs)
    {
        // Example with the default 10000 ms: a key logged at 5000 ms is suppressed at 12000 ms
        // (7000 < 10000) and logs again at 15000 ms, which resets its timestamp. A key that has
        // never logged always passes. The success and failure messages for button creation share
        // one key, as do those for opening the table, so each pair throttles the other.
        long now = (long)(global::Engine.Time.RealTime * 1000.0);
        if (m_lastLogMs.TryGetValue(key, out long last) && now - last < intervalMs)
        {
            return false;
        }

        m_lastLogMs[key] = now;
        return true;
    }
}
