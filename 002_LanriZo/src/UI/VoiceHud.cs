/*
 * Keeps a voice-chat overlay on every game screen, checked again each frame. Tick visits each
 * GameWidget, and EnsurePanel binds, rebuilds or creates two pieces: a panel holding a TALK
 * button, and a separate microphone icon on that screen's GUI canvas. UpdatePanel then shows them
 * only while VoiceChatModule is attached and hosting or connected, syncs their look, places the
 * icon next to the chat button, and turns icon clicks, TALK clicks and the U key (read by
 * reflection on Windows) into module calls. Each stage catches its own exceptions and reports them
 * through per-key rate-limited logs that append a counter summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using Engine.Graphics;
using Engine.Input;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Voice;

namespace LanriZo.UI;

public sealed class VoiceHud
{
    /// <summary>
    /// These names are the only link between frames: CreatePanel and CreateIcon assign them, and
    /// BindPanel and RemoveIconsByName find the widgets again by them, so all of them must stay in
    /// agreement.
    /// </summary>
    private const string PanelName = "LanriZoVoicePanel";
    private const string ButtonRowName = "ZalneRexVoiceButtons";
    private const string IconName = "ZalneRexVoiceIcon";
    private const string IconGlyphName = "ZalneRexVoiceIconGlyph";
    private const string TalkName = "ZalneRexVoiceTalk";
    /// <summary>
    /// Names of widgets that already sit on the GUI canvas and are not created here; RectInGui
    /// reads their bounds to place the icon.
    /// </summary>
    private const string ChatButtonName = "LanriZoChatButton";
    private const string RightControlsName = "RightControlsContainer";
    /// <summary>
    /// Minimum real-time gap in milliseconds between two reads of the module's speaking text.
    /// </summary>
    private const int SpeakingLogIntervalMs = 1000;

    private readonly VoiceChatModule m_module;
    /// <summary>
    /// Optional caller probe for an open chat input; it is switched off for good after its first
    /// exception.
    /// </summary>
    private readonly Func<bool>? m_isTextInputOpen;
    /// <summary>
    /// Decides from the U key state whether a press counts as a toggle; it is reset when the
    /// project goes away and on Detach.
    /// </summary>
    private readonly VoiceToggleGate m_toggleGate = new();
    /// <summary>
    /// Bound widget references per panel; an entry is added only by a successful BindPanel.
    /// </summary>
    private readonly Dictionary<StackPanelWidget, PanelRefs> m_refs = new();
    /// <summary>
    /// Panels created by this instance, kept so that Detach can take them off the screen again.
    /// </summary>
    private readonly List<StackPanelWidget> m_panels = new();
    private System.Reflection.MethodInfo? m_isKeyDownOnce;
    private object? m_uKey;
    /// <summary>
    /// Set once InitKeyboard resolves the reflection handles; m_keyboardFailed then stops any
    /// further attempt for the lifetime of this instance.
    /// </summary>
    private bool m_keyboardReady;
    private bool m_keyboardFailed;
    private bool m_textInputProbeFailed;
    private string m_lastSpeakingText = string.Empty;
    /// <summary>
    /// Last log time in milliseconds for each rate-limit key, used by ShouldLog.
    /// </summary>
    private readonly Dictionary<string, long> m_lastLogMs = new(StringComparer.Ordinal);

    // Self-healing / observability counters.
    private long m_panelCreates;
    private long m_panelMisses;
    private long m_structuralRebuilds;
    private long m_updateFailures;
    private long m_tickFailures;
    private long m_keyboardFailures;
    private long m_iconCreates;
    private long m_iconUpdates;
    private long m_iconToggles;
    private long m_iconKeyToggles;
    private long m_iconParentMisses;
    private long m_iconOrphans;
    private long m_iconLayouts;
    /// <summary>
    /// Last meter bar count drawn, reported only through DescribeCounters.
    /// </summary>
    private int m_micBars;
    private long m_micBarUpdates;
    private long m_speakingChanges;
    /// <summary>
    /// Real time of the last speaking sample; it starts at 0, so the first sample happens once
    /// Time.RealTime reaches one second.
    /// </summary>
    private long m_lastSpeakingSampleMs;

    /// <summary>
    /// A null module throws at once, so every later member can use m_module without a check; the
    /// text-input probe may be left out.
    /// </summary>
    public VoiceHud(VoiceChatModule module, Func<bool>? isTextInputOpen = null)
    {
        m_module = module ?? throw new ArgumentNullException(nameof(module));
        m_isTextInputOpen = isTextInputOpen;
    }

    /// <summary>
    /// The outer boundary for each frame: any exception ends that frame's work, is counted, and is
    /// logged at most once per 5 seconds, and the next Tick starts from scratch.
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
            WarnRateLimited("voice-hud-tick", "[ZalneRex][ui] 语音 HUD 帧驱动异常（已隔离，下一帧继续）：" + ex.GetType().Name + " " + ex.Message, 5000);
        }
    }

    /// <summary>
    /// Without a project the maps are only cleared and no widget is removed; the next frame that
    /// has a project finds any panels again by name and binds them afresh.
    /// </summary>
    private void TickCore()
    {
        var project = GameManager.Project;
        if (project == null)
        {
            m_refs.Clear();
            m_panels.Clear();
            m_toggleGate.Reset();
            return;
        }

        // With no game-widget subsystem the frame does nothing, not even the hotkey.
        var widgets = project.FindSubsystem<SubsystemGameWidgets>(false);
        if (widgets == null)
            return;

        // The keyboard is handled first and in its own try, so a hotkey failure never stops the
        // panels from being checked.
        try
        {
            UpdateKeyboard();
        }
        catch (Exception ex)
        {
            m_keyboardFailures++;
            WarnRateLimited("voice-hud-keyboard", "[ZalneRex][ui] 语音快捷键读取异常（已隔离，HUD 图标仍可用）：" + ex.GetType().Name + " " + ex.Message, 5000);
        }

        // The voice panel is re-asserted on every game screen each frame.
        foreach (var gameWidget in widgets.GameWidgets)
        {
            if (gameWidget == null)
                continue;

            EnsurePanel(gameWidget);
        }

        // Runs once per tick, not once per screen, because the speaking state belongs to the
        // module and not to a screen.
        UpdateSpeakingLog();
    }

    /// <summary>
    /// Has three outcomes: a known panel is updated; a panel that has no entry yet, or fails
    /// BindPanel's structure check, is removed and rebuilt in the same frame; a missing panel is
    /// created. If creation fails, the method returns and the next frame tries again.
    /// </summary>
    private void EnsurePanel(GameWidget gameWidget)
    {
        var panel = gameWidget.Children.Find<StackPanelWidget>(PanelName, false);
        PanelRefs? refs = null;
        if (panel != null)
        {
            if (!m_refs.TryGetValue(panel, out refs) || !ReferenceEquals(refs.Panel, panel))
            {
                refs = BindPanel(gameWidget, panel);
                if (refs == null)
                {
                    m_structuralRebuilds++;
                    WarnRateLimited("voice-hud-rebuild", "[ZalneRex][ui] 语音 HUD 面板/图标结构不完整 → 已移除，本帧重建", 5000);
                    RemovePanel(gameWidget, panel);
                    panel = null;
                }
            }
        }

        if (panel == null)
        {
            m_panelMisses++;
            refs = CreatePanel(gameWidget);
            if (refs == null)
            {
                WarnRateLimited("voice-hud-missing", "[ZalneRex][ui] 语音 HUD 面板/图标缺失且本帧创建失败（下一帧继续尝试；语音图标暂不可见）", 5000);
                return;
            }
        }

        try
        {
            // refs is not null here, because it comes either from a successful BindPanel or from a
            // successful CreatePanel.
            UpdatePanel(refs!);
        }
        catch (Exception ex)
        {
            m_updateFailures++;
            WarnRateLimited("voice-hud-update", "[ZalneRex][ui] 语音 HUD 更新异常（面板/图标保留，下一帧继续）：" + ex.GetType().Name + " " + ex.Message, 5000);
        }
    }

    /// <summary>
    /// If the panel was bound, only its own icon is removed. If not, every icon with the icon name
    /// is swept off the GUI canvas and counted as an orphan. Detach passes a null gameWidget, so
    /// only the case of a bound icon applies there.
    /// </summary>
    private void RemovePanel(GameWidget? gameWidget, StackPanelWidget panel)
    {
        if (panel == null)
            return;

        if (m_refs.TryGetValue(panel, out var refs) && refs != null)
            RemoveIcon(refs.Icon);
        else if (gameWidget != null && gameWidget.GuiWidget != null)
        {
            var removed = RemoveIconsByName(gameWidget.GuiWidget);
            if (removed > 0)
                m_iconOrphans += removed;
        }

        m_refs.Remove(panel);
        m_panels.Remove(panel);
        if (panel.ParentWidget != null)
            panel.ParentWidget.Children.Remove(panel);
    }

    public void Detach()
    {
        // The list is copied first because RemovePanel removes entries from m_panels while the
        // loop runs.
        var panels = m_panels.ToArray();
        for (var i = 0; i < panels.Length; i++)
            RemovePanel(null, panels[i]);

        m_panels.Clear();
        m_refs.Clear();
        m_toggleGate.Reset();
    }

    /// <summary>
    /// Needs a GuiWidget for the icon. Stale icons are swept off first, so that BindPanel finds the
    /// new icon and not an old one with the same name. After adding both widgets, the same
    /// BindPanel check used on later frames confirms the structure; if it fails, both widgets are
    /// taken off again and null is returned.
    /// </summary>
    private PanelRefs? CreatePanel(GameWidget gameWidget)
    {
        var gui = gameWidget.GuiWidget;
        if (gui == null)
        {
            m_iconParentMisses++;
            WarnRateLimited("voice-icon-parent", "[ZalneRex][ui] GameWidget#" + gameWidget.GameWidgetIndex + " 没有 GuiWidget → 语音图标（聊天按钮正上方）无法创建", 5000);
            return null;
        }

        var sweep = RemoveIconsByName(gui);
        if (sweep > 0)
        {
            m_iconOrphans += sweep;
            WarnRateLimited("voice-icon-orphan", "[ZalneRex][ui] 发现 " + sweep + " 个残留语音图标（无面板）→ 已移除，本帧重建", 5000);
        }

        // Anchored to the top-right with a (20,190) margin, and hidden until UpdatePanel sees a
        // connection.
        var panel = new StackPanelWidget
        {
            Name = PanelName,
            Direction = LayoutDirection.Vertical,
            HorizontalAlignment = WidgetAlignment.Far,
            VerticalAlignment = WidgetAlignment.Near,
            Margin = new Vector2(20f, 190f),
            IsVisible = false
        };

        var buttonRow = new StackPanelWidget
        {
            Name = ButtonRowName,
            Direction = LayoutDirection.Horizontal,
            HorizontalAlignment = WidgetAlignment.Center
        };

        buttonRow.Children.Add(CreateButton(TalkName, "TALK", 96f, 52f));

        panel.Children.Add(buttonRow);

        // The 64x56 voice icon lives on the game screen's own GUI canvas.
        var icon = CreateIcon();
        // The icon goes on the GUI canvas and not inside the panel, so that PositionIcon can place
        // it with CanvasWidget.SetPosition in the canvas's own coordinates.
        gui.Children.Add(icon);

        gameWidget.Children.Add(panel);

        var refs = BindPanel(gameWidget, panel);
        if (refs == null)
        {
            gameWidget.Children.Remove(panel);
            RemoveIcon(icon);
            return null;
        }

        // Guards against a duplicate entry in the list that Detach walks.
        if (!m_panels.Contains(panel))
            m_panels.Add(panel);

        m_panelCreates++;
        m_iconCreates++;
        InfoRateLimited("voice-hud-create", "[ZalneRex][ui] voice HUD attached to GameWidget#" + gameWidget.GameWidgetIndex + " (bottom-right voice icon + top-right TALK ptt-only)", 5000);
        InfoRateLimited("voice-icon-create", "[ZalneRex][ui] voice icon attached to GameWidget#" + gameWidget.GameWidgetIndex + " bottom-right, above chat button · " + VoiceHudLayout.Describe(), 5000);
        return refs;
    }

    /// <summary>
    /// Starts from the OFF visual of VoiceIconVisual.For(false) and hidden. The (0,300)
    /// bottom-right margin is only a first placement, because PositionIcon zeroes the margin as
    /// soon as the canvas has a size.
    /// </summary>
    private static BevelledButtonWidget CreateIcon()
    {
        var initial = VoiceIconVisual.For(false);
        // A BevelledButton carrying a VoiceMicIconWidget overlay that draws the
        // microphone glyph in both states.
        var button = new BevelledButtonWidget
        {
            Name = IconName,
            Text = string.Empty,
            Size = new Vector2(64f, 56f),
            HorizontalAlignment = WidgetAlignment.Far,
            VerticalAlignment = WidgetAlignment.Far,
            Margin = new Vector2(0f, 300f),
            Color = Color.White,
            CenterColor = ToColor(initial.CenterRgb),
            BevelColor = ToColor(initial.BevelRgb),
            IsVisible = false
        };

        // The glyph is not hit-test visible, so clicks pass through it to the button and set
        // IsClicked there.
        button.Children.Add(new VoiceMicIconWidget
        {
            Name = IconGlyphName,
            Size = new Vector2(48f, 32f),
            HorizontalAlignment = WidgetAlignment.Center,
            VerticalAlignment = WidgetAlignment.Center,
            GlyphColor = ToColor(initial.GlyphRgb),
            SlashColor = ToColor(initial.SlashRgb),
            ShowSlash = initial.ShowSlash,
            IsHitTestVisible = false
        });
        return button;
    }

    /// <summary>
    /// Checks the exact shape CreatePanel builds: the panel has exactly one child, the button row,
    /// and the row holds TALK; the GuiWidget is a CanvasWidget holding the icon, and the icon holds
    /// the glyph. For example, a panel with one extra leftover row has two children, returns null,
    /// and is rebuilt by EnsurePanel. Only success writes to m_refs, and it replaces any earlier
    /// entry together with its click latch and state tracker.
    /// </summary>
    private PanelRefs? BindPanel(GameWidget gameWidget, StackPanelWidget panel)
    {
        var buttonRow = panel.Children.Find<StackPanelWidget>(ButtonRowName, false);
        if (buttonRow == null || panel.Children.Count != 1)
        {
            WarnRateLimited("voice-hud-bind", "[ZalneRex][ui] 语音 HUD 面板结构不完整（含旧版本残留行 / 缺按钮行） → 本面板不更新（将移除并重建）", 5000);
            return null;
        }

        var refs = new PanelRefs
        {
            Panel = panel,
            Talk = buttonRow.Children.Find<BevelledButtonWidget>(TalkName, false)
        };

        if (refs.Talk == null)
        {
            WarnRateLimited("voice-hud-bind", "[ZalneRex][ui] 语音 HUD 按钮缺失 → 本面板不更新（将移除并重建）", 5000);
            return null;
        }

        var gui = gameWidget.GuiWidget;
        refs.Gui = gui as CanvasWidget;
        refs.Icon = gui?.Children.Find<BevelledButtonWidget>(IconName, false);
        refs.IconGlyph = refs.Icon?.Children.Find<VoiceMicIconWidget>(IconGlyphName, false);

        if (refs.Gui == null || refs.Icon == null || refs.IconGlyph == null)
        {
            WarnRateLimited("voice-icon-bind", "[ZalneRex][ui] 语音图标 / 麦克风图形缺失 → 本面板不更新（将移除并重建）", 5000);
            return null;
        }

        // An empty layout signature makes the next PositionIcon call log its placement.
        refs.IconLayout = string.Empty;

        m_refs[panel] = refs;
        return refs;
    }

    /// <summary>
    /// Removes matches one at a time until none is left and returns how many went; a null container
    /// returns 0.
    /// </summary>
    private static int RemoveIconsByName(ContainerWidget gui)
    {
        var removed = 0;
        while (gui != null)
        {
            var icon = gui.Children.Find<BevelledButtonWidget>(IconName, false);
            if (icon == null)
                break;

            gui.Children.Remove(icon);
            removed++;
        }

        return removed;
    }

    private static void RemoveIcon(BevelledButtonWidget? icon)
    {
        if (icon != null && icon.ParentWidget != null)
            icon.ParentWidget.Children.Remove(icon);
    }

    /// <summary>
    /// Builds a plain button; the 3-pixel horizontal margin spaces buttons inside the row.
    /// </summary>
    private static BevelledButtonWidget CreateButton(string name, string text, float width, float height)
    {
        return new BevelledButtonWidget
        {
            Name = name,
            Text = text,
            Size = new Vector2(width, height),
            Margin = new Vector2(3f, 0f),
            Color = Color.White,
            CenterColor = new Color(45, 115, 75),
            BevelColor = new Color(120, 120, 120)
        };
    }

    /// <summary>
    /// Visibility follows the connection state: attached and hosting or connected. A click on the
    /// icon toggles voice once per click. The toggle is counted only if IsVoiceOn actually changed,
    /// because the module can refuse it. The icon's look and position are then written every frame,
    /// and the TALK button follows the push-to-talk state.
    /// </summary>
    private void UpdatePanel(PanelRefs refs)
    {
        var attached = m_module.IsAttached && (m_module.IsHosting || m_module.IsConnected);
        refs.Panel.IsVisible = attached;
        refs.Icon!.IsVisible = attached;
        if (!attached)
        {
            // The latch belongs to a connection; the next one starts clean.
            refs.IconClickConsumed = false;
            return;
        }

        // Flip exactly once per click, however many frames IsClicked stays set.
        if (refs.Icon.IsClicked)
        {
            if (!refs.IconClickConsumed)
            {
                refs.IconClickConsumed = true;
                var before = m_module.IsVoiceOn;
                m_module.ToggleVoice();
                if (m_module.IsVoiceOn != before)
                {
                    refs.IconState.NoteToggle();
                    m_iconToggles++;
                }

                InfoRateLimited("voice-icon-toggle", "[ZalneRex][ui] 点击语音图标 → " + (m_module.IsVoiceOn ? "ON" : "OFF") + (m_module.IsVoiceOn == before ? "（未生效，原因见上方 voice 日志）" : string.Empty) + "（图标切换 " + refs.IconState.Toggles + " 次）", 5000);
            }
        }
        else
        {
            refs.IconClickConsumed = false;
        }

        // Apply returns true only when the ON/OFF state differs from the one last applied, so this
        // log fires once per change.
        if (refs.IconState.Apply(m_module.IsVoiceOn))
        {
            m_iconUpdates++;
            InfoRateLimited("voice-icon-state", "[ZalneRex][ui] 语音图标状态更新 → " + refs.IconState.Current.Label + "（图标在聊天按钮正上方；状态行已删除，状态文字只进日志：" + m_module.HudText() + "）", 5000);
        }

        ApplyIconVisual(refs);
        PositionIcon(refs);

        // The TALK tap button belongs to push-to-talk alone: visible only in PTT mode.
        refs.Talk!.IsVisible = m_module.IsPushToTalk;
        refs.Talk.Text = m_module.IsPttActive ? "TALK ON" : "TALK";
        refs.Talk.CenterColor = m_module.IsPttActive ? new Color(160, 120, 30) : new Color(80, 90, 110);

        if (refs.Talk.IsClicked && m_module.IsPushToTalk)
        {
            m_module.TogglePttLatch();
        }
    }

    /// <summary>
    /// Samples at most once per SpeakingLogIntervalMs and logs only when the text changes; a null
    /// result counts as empty. For example, samples at 1000 and 1600 ms lead to one read, and the
    /// next read happens at 2000 ms or later.
    /// </summary>
    private void UpdateSpeakingLog()
    {
        var now = (long)(Time.RealTime * 1000);
        if (now - m_lastSpeakingSampleMs < SpeakingLogIntervalMs)
            return;

        m_lastSpeakingSampleMs = now;
        var current = m_module.SpeakingText(now) ?? string.Empty;
        if (string.Equals(current, m_lastSpeakingText, StringComparison.Ordinal))
            return;

        m_lastSpeakingText = current;
        m_speakingChanges++;
        // The speaking state is logged only, not shown on screen.
        InfoRateLimited("voice-speaking", "[ZalneRex][ui] 说话状态 → " + (current.Length == 0 ? "无" : current) + "（仅日志 / 计数；屏幕上的 SPEAKING 行已按产品要求删除）", 10000);
    }

    /// <summary>
    /// Colors are rewritten from IconState.Current every frame. The bar count is forced to 0 while
    /// voice is off, and when it is unchanged the method returns early, which skips only the
    /// counter and the log.
    /// </summary>
    private void ApplyIconVisual(PanelRefs refs)
    {
        var visual = refs.IconState.Current;
        refs.Icon!.CenterColor = ToColor(visual.CenterRgb);
        refs.Icon.BevelColor = ToColor(visual.BevelRgb);
        refs.IconGlyph!.GlyphColor = ToColor(visual.GlyphRgb);
        refs.IconGlyph.SlashColor = ToColor(visual.SlashRgb);
        refs.IconGlyph.ShowSlash = visual.ShowSlash;

        // Mic-level meter: shown only while voice is ON.
        refs.IconGlyph.ShowMeter = visual.On;
        var bars = visual.On ? m_module.MicLevelBars : 0;
        if (bars == refs.IconGlyph.Bars)
            return;

        refs.IconGlyph.Bars = bars;
        m_micBars = bars;
        m_micBarUpdates++;
        InfoRateLimited("voice-mic-meter", "[ZalneRex][ui] 麦克风电平 → " + bars + "/" + 5 + " 格（level=" + m_module.MicLevelNormalized.ToString("0.00", CultureInfo.InvariantCulture) + "，图标内 5 格：亮格=麦克风同色（ON=白）/ 熄灭格=黑α" + VoiceMicIconWidget.UnlitAlpha + "，不新建控件）", 10000);
    }

    /// <summary>
    /// Reads the low 24 bits as 0xRRGGBB with full alpha; for example 0x2D734B gives
    /// (45,115,75,255), and the top byte is ignored.
    /// </summary>
    private static Color ToColor(uint rgb)
    {
        return new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, (byte)255);
    }

    /// <summary>
    /// 位置每帧显式写出，绝不依赖上次写入值的残留。
    /// </summary>
    private void PositionIcon(PanelRefs refs)
    {
        // Does nothing until the canvas has been laid out with a positive size, so the previous
        // position stays in place.
        if (refs.Gui == null || refs.Icon == null)
            return;

        var guiSize = refs.Gui.ActualSize;
        if (guiSize.X <= 0f || guiSize.Y <= 0f)
            return;

        // 清零 margin，位置完全由 SetPosition 决定。
        refs.Icon.Margin = Vector2.Zero;

        // Each rect is empty when its widget is missing, hidden or no larger than 1 pixel.
        var column = RectInGui(refs, RightControlsName);
        var chat = RectInGui(refs, ChatButtonName);

        string mode;
        Vector2 position;
        // Tries three places in order: above the chat button, flush with the right edge; to the
        // left of the chat button; and the bottom-right fallback. For example, with a 1280x720
        // canvas and the chat button at y=600, the icon goes to (1216,536) if that spot does not
        // overlap the right-hand column.
        if (!chat.IsEmpty)
        {
            // 与聊天按钮同一 GUI 坐标系，坐标可直接相加减。
            position = new Vector2(guiSize.X - 64f, chat.Position.Y - 8f - 56f);
            if (position.Y >= 0f && !IntersectsColumn(position, column))
            {
                mode = "聊天按钮正上方";
            }
            else
            {
                // 正上方没有空间（或会撞右侧按钮列）才退到聊天按钮左侧。
                position = new Vector2(chat.Position.X - 8f - 64f, MathUtils.Max(chat.Position.Y, 0f));
                if (position.X >= 0f && !IntersectsColumn(position, column))
                {
                    mode = "聊天按钮左侧（正上方会撞右侧按钮列）";
                }
                else
                {
                    // Matches the y that the initial (0,300) bottom-right margin gives: the canvas
                    // height minus 300 minus the icon height.
                    position = new Vector2(guiSize.X - 64f, guiSize.Y - 300f - 56f);
                    mode = "右下角旧公式（聊天按钮左右都放不下）";
                }
            }
        }
        else
        {
            // 聊天按钮不可用时退回右下角锚点。
            position = new Vector2(guiSize.X - 64f, guiSize.Y - 300f - 56f);
            mode = "右下角旧公式（聊天按钮不可见/未布局）";
        }

        CanvasWidget.SetPosition(refs.Icon, position);

        // The signature combines the canvas size and the chosen mode, so a resize or a change of
        // mode logs once, and steady frames stay silent.
        var layout = guiSize.X.ToString("0.#", CultureInfo.InvariantCulture) + "x" + guiSize.Y.ToString("0.#", CultureInfo.InvariantCulture) + "|" + mode;
        if (layout == refs.IconLayout)
            return;

        refs.IconLayout = layout;
        m_iconLayouts++;
        InfoRateLimited("voice-icon-layout", "[ZalneRex][ui] 语音图标显式位置：Gui=" + layout + " → icon@(" + position.X.ToString("0.#", CultureInfo.InvariantCulture) + "," + position.Y.ToString("0.#", CultureInfo.InvariantCulture) + ")，右侧按钮列=" + column.Describe() + " 聊天按钮=" + chat.Describe(), 10000);
    }

    /// <summary>
    /// Converts the widget's origin through screen space into the canvas's coordinates, so the rect
    /// compares directly with the positions passed to SetPosition. Hidden or tiny widgets give
    /// default, which counts as empty because its size is zero.
    /// </summary>
    private HudRect RectInGui(PanelRefs refs, string name)
    {
        var widget = refs.Gui!.Children.Find<Widget>(name, false);
        if (widget == null || !widget.IsVisible || widget.ActualSize.X <= 1f || widget.ActualSize.Y <= 1f)
            return default;

        // 换算到 Gui 自身的坐标系。
        var origin = refs.Gui.ScreenToWidget(widget.WidgetToScreen(Vector2.Zero));
        return new HudRect { Position = origin, Size = widget.ActualSize };
    }

    /// <summary>
    /// An axis-aligned overlap test against a 64x56 icon. The comparisons are strict, so an icon
    /// that only touches the column's edge does not count as overlapping, and an empty column never
    /// overlaps.
    /// </summary>
    private static bool IntersectsColumn(Vector2 iconPosition, in HudRect column)
    {
        if (column.IsEmpty)
            return false;

        return iconPosition.X < column.Position.X + column.Size.X &&
               iconPosition.X + 64f > column.Position.X &&
               iconPosition.Y < column.Position.Y + column.Size.Y &&
               iconPosition.Y + 56f > column.Position.Y;
    }

    /// <summary>
    /// Rectangle in canvas coordinates; anything 1 pixel or smaller on either axis counts as
    /// unavailable.
    /// </summary>
    private struct HudRect
    {
        public Vector2 Position;
        public Vector2 Size;
        public bool IsEmpty => Size.X <= 1f || Size.Y <= 1f;
        public string Describe() => IsEmpty ? "(不可用)" : "@(" + Position.X.ToString("0.#", CultureInfo.InvariantCulture) + "," + Position.Y.ToString("0.#", CultureInfo.InvariantCulture) + ") " + Size.X.ToString("0.#", CultureInfo.InvariantCulture) + "x" + Size.Y.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Appended to every rate-limited log line, so each warning carries a snapshot of all counters
    /// and of the module's mic meter.
    /// </summary>
    public string DescribeCounters()
    {
        return "voice-hud: panels=" + m_panels.Count + " created=" + m_panelCreates + " missing=" + m_panelMisses + " rebuilt=" + m_structuralRebuilds + " updateFail=" + m_updateFailures + " tickFail=" + m_tickFailures + " keyFail=" + m_keyboardFailures + " iconCreated=" + m_iconCreates + " iconUpdated=" + m_iconUpdates + " iconToggles=" + m_iconToggles + " iconKeyToggles=" + m_iconKeyToggles + " iconParentMissing=" + m_iconParentMisses + " iconOrphans=" + m_iconOrphans + " iconLayouts=" + m_iconLayouts + " micBars=" + m_micBars + "/" + 5 + " micBarUpdates=" + m_micBarUpdates + " speakingChanges=" + m_speakingChanges + " " + m_module.MicMeter.Describe();
    }

    /// <summary>
    /// Warnings and info share one timestamp map, so two messages that use the same key, such as
    /// the two bind warnings, also share one window.
    /// </summary>
    private void WarnRateLimited(string key, string message, int intervalMs = 5000)
    {
        if (!ShouldLog(key, intervalMs))
            return;
        ModLog.Warn(message + " · " + DescribeCounters());
    }

    private void InfoRateLimited(string key, string message, int intervalMs = 5000)
    {
        if (!ShouldLog(key, intervalMs))
            return;
        ModLog.Info(message + " · " + DescribeCounters());
    }

    /// <summary>
    /// The first call for a key always passes; suppressed calls leave the timestamp alone. With a
    /// 5000 ms window, logs at 1000 and 6000 pass and a call at 3000 is dropped.
    /// </summary>
    private bool ShouldLog(string key, int intervalMs)
    {
        var now = (long)(Time.RealTime * 1000);
        if (m_lastLogMs.TryGetValue(key, out var last) && now - last < intervalMs)
            return false;
        m_lastLogMs[key] = now;
        return true;
    }

    /// <summary>
    /// Runs only on Windows. The reflection handles are resolved lazily on the first call, and any
    /// failure, at setup or while reading the key, switches the hotkey off for this instance.
    /// </summary>
    private void UpdateKeyboard()
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            return;

        if (!m_keyboardReady)
        {
            if (m_keyboardFailed)
                return;
            InitKeyboard();
            if (!m_keyboardReady)
                return;
        }

        bool down;
        try
        {
            down = (bool)m_isKeyDownOnce!.Invoke(null, [m_uKey!])!;
        }
        catch (Exception ex)
        {
            m_keyboardFailed = true;
            m_keyboardFailures++;
            ModLog.Warn("[ZalneRex][voice] Failed to read the voice hotkey (U unavailable, HUD icon may be unavailable): " + ex.GetType().Name + " " + ex.Message);
            return;
        }

        // Because of the &&, the text-input check runs only on frames where U is down; the gate
        // returns true when that press should toggle voice.
        if (m_toggleGate.Update(down, down && IsTextInputOpen()))
        {
            var before = m_module.IsVoiceOn;
            m_module.ToggleVoice();
            if (m_module.IsVoiceOn != before)
                m_iconKeyToggles++;
            InfoRateLimited("voice-icon-key", "[ZalneRex][ui] U 键切换语音 → " + (m_module.IsVoiceOn ? "ON" : "OFF") + (m_module.IsVoiceOn == before ? "（未生效，原因见上方 voice 日志）" : "（图标同步）"), 5000);
        }
    }

    /// <summary>
    /// True if the caller's probe reports open chat input, a dialog is showing, or the on-screen
    /// keyboard is visible. A probe that throws is disabled, and the later checks still apply.
    /// </summary>
    private bool IsTextInputOpen()
    {
        if (m_isTextInputOpen != null && !m_textInputProbeFailed)
        {
            try
            {
                if (m_isTextInputOpen())
                    return true;
            }
            catch (Exception ex)
            {
                // Disable the probe; dialogs and the on-screen keyboard are still checked.
                m_textInputProbeFailed = true;
                ModLog.Warn("[ZalneRex][voice] Failed to query chat-input state (U-key text-input suppression only the chat box / chat input remains)" + ex.GetType().Name + " " + ex.Message);
            }
        }

        if (DialogsManager.Dialogs.Count > 0)
            return true;

        if (Keyboard.IsKeyboardVisible)
            return true;

        return false;
    }

    private void InitKeyboard()
    {
        try
        {
            // Resolves the type by its assembly-qualified name; a missing type or method leaves
            // method null and marks the hotkey as failed.
            var type = System.Type.GetType("Engine.Input.Keyboard, Engine");
            var method = type?.GetMethod("IsKeyDownOnce");
            if (method == null)
            {
                m_keyboardFailed = true;
                ModLog.Warn("[ZalneRex][voice] Engine.Input.Keyboard.IsKeyDownOnce not found: voice hotkey unavailable, HUD icon still works");
                return;
            }

            // The key value is parsed into the method's own first parameter type. A method without
            // parameters or an enum without U throws, and the catch below marks the hotkey as
            // failed.
            var parameterType = method.GetParameters()[0].ParameterType;
            m_uKey = System.Enum.Parse(parameterType, "U");
            m_isKeyDownOnce = method;
            m_keyboardReady = true;
            ModLog.Info("[ZalneRex][voice] Hotkey: U = voice ON/OFF (text input / chat box is never touched, so the V key has no side effects; PTT falls back to the TALK tap button)");
        }
        catch (Exception ex)
        {
            m_keyboardFailed = true;
            ModLog.Warn("[ZalneRex][voice] Failed to initialize the voice hotkey (HUD icon still works): " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Holds the widgets of one bound panel. Panel and Talk are set whenever BindPanel returns, and
    /// Icon, IconGlyph and Gui are checked there too, which is why UpdatePanel uses ! on them.
    /// </summary>
    private sealed class PanelRefs
    {
        public StackPanelWidget Panel = null!;
        public BevelledButtonWidget Talk = null!;
        public BevelledButtonWidget? Icon;
        public VoiceMicIconWidget? IconGlyph;
        public CanvasWidget? Gui;

        // Per-click latch for the ON/OFF icon: flip exactly once per physical click,
        // then ignore IsClicked until a frame where it is released.
        public bool IconClickConsumed;

        /// <summary>
        /// Each binding gets its own tracker, so a rebuilt panel starts counting toggles from zero.
        /// </summary>
        public readonly VoiceIconStateTracker IconState = new();

        // Last logged layout signature, so the log fires once per change.
        public string? IconLayout = string.Empty;
    }

    /// <summary>
    /// Microphone glyph drawn over the voice icon in the widget's own coordinate
    /// system, with an optional slash and mic-level meter.
    /// </summary>
    private sealed class VoiceMicIconWidget : Widget
    {
        // Drawing space of the glyph before it is mapped onto the widget bounds.
        private const float CanvasWidth = 48f;
        private const float CanvasHeight = 32f;

        // ---- Mic-level meter in canvas space (right of the mic) ----
        // Five ascending bars, each BarMinHeight + i*BarHeightStep tall, bottoms
        // on BarBaseline (the mic's base line), pitch BarWidth + BarGap from BarLeft.
        private const float BarLeft = 28f;
        private const float BarWidth = 2.6f;
        private const float BarGap = 1.3f;
        private const float BarBaseline = 29.5f;
        private const float BarMinHeight = 7f;
        private const float BarHeightStep = 4.5f;

        /// <summary>
        /// Alpha of the black unlit meter cells; lit cells use the mic's GlyphColor.
        /// </summary>
        internal const byte UnlitAlpha = 176;

        public bool ShowSlash { get; set; }

        /// <summary>When true, draws the 5-cell <see cref="Bars"/> meter right of the mic.</summary>
        public bool ShowMeter { get; set; }

        /// <summary>Lit-cell count, clamped to 0..5 when drawn.</summary>
        public int Bars { get; set; }

        /// <summary>
        /// Default size equals the 48x32 drawing canvas, so the scale is 1:1 unless Size is
        /// changed.
        /// </summary>
        public Vector2 Size { get; set; } = new Vector2(48f, 32f);

        public Color GlyphColor { get; set; } = Color.White;

        public Color SlashColor { get; set; } = new Color(224, 106, 90);

        public VoiceMicIconWidget()
        {
        }

        /// <summary>
        /// Setting IsDrawRequired is what makes the widget's Draw run; the widget always asks for
        /// exactly Size.
        /// </summary>
        public override void MeasureOverride(Vector2 parentAvailableSize)
        {
            IsDrawRequired = true;
            DesiredSize = Size;
        }

        /// <summary>
        /// Shapes are written in the 48x32 canvas and scaled by sx and sy. Everything is queued
        /// into one flat batch, and at the end the triangles added since firstVertex are moved by
        /// GlobalTransform into screen space. Widgets of 1 pixel or less are skipped.
        /// </summary>
        public override void Draw(DrawContext dc)
        {
            if (ActualSize.X <= 1f || ActualSize.Y <= 1f)
                return;

            var batch = dc.PrimitivesRenderer2D.FlatBatch(1, DepthStencilState.None);
            var firstVertex = batch.TriangleVertices.Count;
            var sx = ActualSize.X / CanvasWidth;
            var sy = ActualSize.Y / CanvasHeight;

            // Capsule head: a straight rectangle between two caps.
            var glyphColor = GlyphColor * GlobalColorTransform;
            // Two discs of radius 5.5 at y 8.5 and 19.5, joined by a quad from x 10.5 to 21.5,
            // form a capsule 11 units wide.
            batch.QueueDisc(new Vector2(16f * sx, 8.5f * sy), new Vector2(5.5f * sx, 5.5f * sy), 0f, glyphColor);
            batch.QueueQuad(new Vector2(10.5f * sx, 8.5f * sy), new Vector2(21.5f * sx, 19.5f * sy), 0f, glyphColor);
            batch.QueueDisc(new Vector2(16f * sx, 19.5f * sy), new Vector2(5.5f * sx, 5.5f * sy), 0f, glyphColor);

            // Dome: a 12-segment lower semicircle around the head, drawn as lines
            // as thick as the stand.
            var domeCenter = new Vector2(16f * sx, 16.5f * sy);
            var domeRadiusX = 9.5f * sx;
            var domeRadiusY = 9.5f * sy;
            var side = 2.2f * sx;
            // The sweep starts at π/2, which ArcPoint maps to the right. Twelve steps of 15
            // degrees pass through the bottom at π and end on the left at 1.5π; the lowest point
            // lies at 16.5+9.5 = 26, just below where the stand starts.
            var domePrevious = ArcPoint(domeCenter, domeRadiusX, domeRadiusY, MathF.PI / 2f);
            for (var segment = 1; segment <= 12; segment++)
            {
                var angle = (0.5f + segment / 12f) * MathF.PI;
                var domeCurrent = ArcPoint(domeCenter, domeRadiusX, domeRadiusY, angle);
                QueueThickLine(batch, domePrevious, domeCurrent, side, glyphColor);
                domePrevious = domeCurrent;
            }

            // Stand: from the dome down to the base line.
            QueueThickLine(batch, new Vector2(16f * sx, 25.5f * sy), new Vector2(16f * sx, 29f * sy), side, glyphColor);

            // Base.
            QueueThickLine(batch, new Vector2(10.5f * sx, BarBaseline * sy), new Vector2(21.5f * sx, BarBaseline * sy), side, glyphColor);

            // Mic-level meter: five ascending bars right of the mic.  Lit cells use
            // the mic's own color; unlit cells are black at UnlitAlpha.
            if (ShowMeter)
            {
                var unlitColor = new Color(0, 0, 0, UnlitAlpha) * GlobalColorTransform;
                var litCount = Bars;
                if (litCount < 0)
                {
                    litCount = 0;
                }
                else if (litCount > 5)
                {
                    litCount = 5;
                }
                for (var i = 0; i < 5; i++)
                {
                    // Bar i starts at 28 + i·3.9 and is 7 + i·4.5 tall. The fifth bar therefore
                    // spans x 43.6 to 46.2 and rises from 29.5 to 4.5, which stays inside the
                    // 48x32 canvas.
                    var barLeft = BarLeft + i * (BarWidth + BarGap);
                    var barHeight = BarMinHeight + i * BarHeightStep;
                    var barColor = i < litCount ? glyphColor : unlitColor;
                    batch.QueueQuad(new Vector2(barLeft * sx, (BarBaseline - barHeight) * sy), new Vector2((barLeft + BarWidth) * sx, BarBaseline * sy), 0f, barColor);
                }
            }

            // The slash runs from (7,5.5) to (25,28.5) across the capsule and stand, with a width
            // of 2.6 canvas units.
            if (ShowSlash)
                QueueThickLine(batch, new Vector2(7f * sx, 5.5f * sy), new Vector2(25f * sx, 28.5f * sy), 2.6f * sx, SlashColor * GlobalColorTransform);

            batch.TransformTriangles(GlobalTransform, firstVertex, -1);
        }

        /// <summary>
        /// Math.Sin and Math.Cos give doubles, which are cast back to float for Vector2.
        /// </summary>
        private static Vector2 ArcPoint(Vector2 center, float radiusX, float radiusY, float angle)
        {
            // angle 0 = straight up, increasing clockwise (screen y grows downward).
            return center + new Vector2((float)Math.Sin(angle) * radiusX, -(float)Math.Cos(angle) * radiusY);
        }

        /// <summary>
        /// Offsets both ends by a perpendicular of half the width and queues the four corners. For
        /// example, a=(0,0), b=(10,0) and width 2 give the corners (0,1), (0,-1), (10,-1) and
        /// (10,1). Lines shorter than 0.001 are skipped, which avoids dividing by a zero length.
        /// </summary>
        private static void QueueThickLine(FlatBatch2D batch, Vector2 a, Vector2 b, float width, Color color)
        {
            var delta = b - a;
            var length = delta.Length();
            if (length < 0.001f)
                return;

            var side = new Vector2(-delta.Y, delta.X) * (width * 0.5f / length);
            batch.QueueQuad(a + side, a - side, b - side, b + side, 0f, color);
        }
    }
}
