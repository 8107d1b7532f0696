/*
 * Replaces the engine's drag host in each game widget with a subclass. On the frame a drag is
 * released, that subclass lets a client-side sink try to take over the drop before the base class
 * finishes the drag. UiDropAttacher.Tick runs each frame and finds the "DragHost" child of every
 * GameWidget. It swaps in SuDropDragHostWidget at the same child index, with the layout properties
 * copied, and points every InventorySlotWidget's m_dragHostWidget at it through the injected
 * parent-field writer. The attacher remembers which GameWidgets are done and forgets them when
 * they disappear or no project is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine;
using SuAPI;
using Game;

namespace LanriZo.Engine;

/// <summary>联机客户端安装在原 DragHostWidget 位置上的子类：<c>Update</c> 先消化客户端权威的丢弃拦截，再回落到容器版基类。</summary>
public sealed partial class SuDropDragHostWidget : DragHostWidget
{
    /// <summary>用于借用原版写私有拖拽状态（由 <see cref="UiDropAttacher"/> 安装时注入）。</summary>
    public IModParentField ParentField { get; set; }

    /// <summary>拖出接收端；为空或 <c>IsUiDropInterceptionClient</c> 为 false 时整类行为与基类一致。</summary>
    public IUiDropSink Sink { get; set; }

    /// <summary>非玩家库存（容器/箱子/熔炉等）被拖出到世界时累计的次数。
    /// **仅诊断计数**：不拦截、不回滚本地、不发包。</summary>
    public long ForeignInventoryDrops { get; private set; }

    /// <summary>客户端拦截链累计故障数（写 widget 反射失败、把手意外丢失等）；记日志必须节流且不记值。</summary>
    public long InterceptionFaults { get; private set; }

    /// <inheritdoc />
    public override void Update()
    {
        // 基类一旦结束拖拽就会把自己的 InventoryItem/剩余数量归零，必须在此之前决定要不要拦截。
        if (IsDragInProgress)
        {
            // A drag is still in progress but Input.Drag has no value, which marks the release
            // frame. Interception is tried only when a sink exists and reports itself as an
            // interception client. If TryInterceptDrop returns true, base.Update is skipped for
            // this frame.
            if (!Input.Drag.HasValue && Sink is { IsUiDropInterceptionClient: true } && TryInterceptDrop())
                return;
        }
        // Reached when there is no drag, no release, no client sink, or the interception declined,
        // so behaviour matches the plain drag host.
        base.Update();
    }

    /// <summary>诊断计数但不拦截（与拦截键独立计时，别互相吃掉节流窗口）。**不记值、不记引用**，免得日志携带其它玩家的数据形状。</summary>
    private void NoteForeignInventoryDrop(IInventory source)
    {
        var nowMsF = (long)(Time.RealTime * 1000d);
        // Uses the fixed key "foreign-inventory" in the same map as NoteFault. Its own 5-second
        // window is therefore separate from every fault key.
        if (m_lastFaultMs.TryGetValue("foreign-inventory", out var lastF) && nowMsF - lastF < 5_000)
            return;
        // Once the map holds more than 32 keys it is emptied wholesale, which also resets every
        // other key's throttle window.
        if (m_lastFaultMs.Count > 32)
            m_lastFaultMs.Clear();
        m_lastFaultMs["foreign-inventory"] = nowMsF;

        ModLog.Warn($"[ZalneRex][ui-drop] Dragged from a non-player inventory into the world (source: {source?.GetType().Name ?? "null"}）→ 不由 UI 丢弃请求链接管（容器槽位改动走容器同步链；累计 {ForeignInventoryDrops} 次）");
    }


    /// <summary>故障必须走这里：只写日志（按键节流），不弹出报错界面。</summary>
    private void NoteFault(string key, string message, bool swallow)
    {
        // The counter is bumped before the throttle check, so it also counts faults whose log line
        // is suppressed.
        InterceptionFaults++;
        var nowMs = (long)(Time.RealTime * 1000d);
        // Throttle per key: a fault logged at 1000 ms suppresses the same key at 4000 ms (3000 <
        // 5000) and logs again at 6500 ms.
        if (m_lastFaultMs.TryGetValue(key, out var last) && nowMs - last < 5_000)
            return;
        if (m_lastFaultMs.Count > 32)
            m_lastFaultMs.Clear();
        m_lastFaultMs[key] = nowMs;

        // When swallow is true, a note is appended saying the drag-out was reverted and nothing
        // was deducted locally.
        Log.Error($"[ZalneRex][ui-drop] {message}{(swallow ? "（已撤销拖出，不本地扣除）" : string.Empty)}");
    }

    /// <summary>按故障键的上次记录时间，用于节流日志。</summary>
    private readonly System.Collections.Generic.Dictionary<string, long> m_lastFaultMs = new(System.StringComparer.Ordinal);
}

/// <summary>把 <see cref="SuDropDragHostWidget"/> 安装到当前 GameWidget 的 DragHost 位置上，并把各槽位的拖拽宿主字段改指向新控件。</summary>
public sealed class UiDropAttacher
{
    private readonly IUiDropSink m_sink;
    private readonly IModParentField m_parentField;
    private readonly Action<string> m_info;
    private readonly Action<string> m_warn;
    private bool m_missingDragHostLogged;
    /// <summary>
    /// Holds GameWidgets whose DragHost is already the subclass with current sink and field writer,
    /// so they are skipped on later ticks.
    /// </summary>
    private readonly HashSet<GameWidget> m_installed = new();

    public UiDropAttacher(IUiDropSink sink, IModParentField parentField, Action<string> info = null, Action<string> warn = null)
    {
        m_sink = sink ?? throw new ArgumentNullException(nameof(sink));
        m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
        m_info = info;
        m_warn = warn;
    }

    /// <summary>已安装拦截器的 GameWidget 数量（诊断用）。</summary>
    public int InstalledCount => m_installed.Count;

    /// <summary>每帧调用。
    /// 没有项目时清掉"已安装"集合——重开世界会销毁旧 widget，新 widget 必须重挂。</summary>
    public void Tick()
    {
        // With no project loaded, every tracked widget is dropped, so the widgets of a reopened
        // world get fresh installs.
        if (GameManager.Project is not { } project)
        {
            m_installed.Clear();
            return;
        }

        if (project.FindSubsystem<SubsystemGameWidgets>(false) is not { } subsystem)
            return;

        var widgets = subsystem.GameWidgets;
        if (widgets.Count is 0)
            return;

        // GameWidget 被销毁时顺带退役（引用相等比较；Count 微小，每帧 O(n²) 可忽略）
        m_installed.RemoveWhere(widget => !Contains(widgets, widget));

        for (var i = 0; i < widgets.Count; i++)
        {
            var gameWidget = widgets[i];
            // Null entries and already-handled widgets are skipped.
            if (gameWidget is null || m_installed.Contains(gameWidget))
                continue;

            // Looks only at direct children for a DragHostWidget named "DragHost".
            if (gameWidget.Children.Find<DragHostWidget>("DragHost", false) is not { } dragHost)
            {
                if (!m_missingDragHostLogged)
                {
                    // This flag is never reset, so the warning appears once for the attacher's
                    // whole lifetime.
                    m_missingDragHostLogged = true; // 只记一次，避免每帧刷日志
                    m_warn?.Invoke("[ZalneRex][ui-drop] GameWidget 里没有 DragHost（引擎界面结构变化）→ UI 拖出无法在本地扣除之前拦截；请检查 Content/Widgets/GameWidget.xml");
                }
                continue;
            }

            // A host that is already the subclass is only re-wired with the current sink and field
            // writer; it is not replaced again.
            if (dragHost is SuDropDragHostWidget already)
            {
                already.ParentField = m_parentField;
                already.Sink = m_sink;
                m_installed.Add(gameWidget);
                continue;
            }

            // A host that has no parent cannot be swapped in place, so it is also retried on a
            // later tick.
            if (dragHost.IsDragInProgress || dragHost.ParentWidget is null)
                continue; // 等下一帧再挂：不能在半拖拽状态下替换掉带载荷的控件

            Replace(gameWidget, dragHost);
            m_installed.Add(gameWidget);
            m_info?.Invoke($"[ZalneRex][ui-drop] 已挂载 UI 拖出拦截器（客户端拖到世界 → PickableDropRequest；本地不扣物品、不生成拾取物）");
        }
    }

    private void Replace(GameWidget gameWidget, DragHostWidget dragHost)
    {
        var parent = dragHost.ParentWidget;
        // Remembering the index keeps the replacement at the same position, which preserves its
        // draw and input order among its siblings.
        var index = parent.Children.IndexOf(dragHost);
        if (index < 0)
            return;

        var replacement = new SuDropDragHostWidget
        {
            Name = dragHost.Name,
            Tag = dragHost.Tag,
            IsVisible = dragHost.IsVisible,
            IsEnabled = dragHost.IsEnabled,
            IsHitTestVisible = dragHost.IsHitTestVisible,
            ClampToBounds = dragHost.ClampToBounds,
            Margin = dragHost.Margin,
            HorizontalAlignment = dragHost.HorizontalAlignment,
            VerticalAlignment = dragHost.VerticalAlignment,
            LayoutTransform = dragHost.LayoutTransform,
            RenderTransform = dragHost.RenderTransform,
            ParentField = m_parentField,
            Sink = m_sink,
        };

        // The old host is removed before the insert, so index still points to the same slot.
        parent.Children.Remove(dragHost);
        parent.Children.Insert(index, replacement);

        // 关键：每个 InventorySlotWidget 都持有 m_dragHostWidget 字段指向原 DragHost，因此在整个 GameWidget 子树里查找。
        // 不改它，UI 拖拽会继续走无客户端管线的旧 DragHost。
        foreach (var slot in gameWidget.AllChildren.OfType<InventorySlotWidget>())
        {
            // A failed write is handled per slot, so one slot's failure does not stop the rest
            // from being retargeted.
            try
            {
                m_parentField.ModifyParentField(slot, "m_dragHostWidget", replacement, typeof(InventorySlotWidget));
            }
            catch (Exception ex)
            {
                m_warn?.Invoke($"[ZalneRex][ui-drop] 修正 InventorySlotWidget.m_dragHostWidget 失败（{ex.GetType().Name} {ex.Message}）→ 该槽的拖拽可能仍走旧控件");
            }
        }
    }

    /// <summary>
    /// Compares by reference rather than by Equals. This is used to drop tracked widgets that are
    /// no longer in the subsystem's list.
    /// </summary>
    private static bool Contains(ReadOnlyList<GameWidget> widgets, GameWidget widget)
    {
        for (var i = 0; i < widgets.Count; i++)
        {
            if (ReferenceEquals(widgets[i], widget))
                return true;
        }
        return false;
    }
}
