using System;
using Engine;
using Game;
using LanriZo.Net;

namespace LanriZo.Engine;

public sealed partial class SuDropDragHostWidget
{
    /// <summary>
    /// 松手这一帧：本机玩家自己的背包格被拖到世界（松手处没有任何拖放目标）时，
    /// 把它变成一条 UI 丢弃请求交给 <see cref="Sink"/>，并撤销本次拖拽——本地不扣物品、不生成拾取物，
    /// 物品等主机的槽位回传。其它情况（拖到格子上、不是背包拖拽、别的库存）返回 false，由基类照常结束拖拽。
    /// </summary>
    private bool TryInterceptDrop()
    {
        // The inventory as it is before this release: if the drop is not taken over here and the
        // engine drops the item locally, the replica engine's safety net undoes it against this.
        (Sink as PickableReplicaEngine)?.CaptureUiDropInventorySnapshot();
        if (ParentField == null)
        {
            NoteFault("no-parent-field", "没有注入 IModParentField → 读不到拖拽载荷，本次拖出不拦截", false);
            return false;
        }
        object data;
        global::Engine.Vector2 position;
        try
        {
            data = ParentField.GetParentField<object>(this, "m_dragData", typeof(DragHostWidget));
            position = ParentField.GetParentField<global::Engine.Vector2>(this, "m_dragPosition", typeof(DragHostWidget));
        }
        catch (Exception ex)
        {
            NoteFault("read-drag", "读取拖拽载荷失败（" + ex.GetType().Name + "）→ 本次拖出不拦截", false);
            return false;
        }
        if (data is not InventoryDragData drag || drag.Inventory == null)
            return false;

        // A drop target under the pointer (a slot, a panel) takes the drop as usual; only a release
        // over the world is a drop into the world.
        for (Widget widget = HitTestGlobal(position); widget != null; widget = widget.ParentWidget)
        {
            if (widget is IDragTargetWidget)
                return false;
        }

        ComponentPlayer player = FindGameWidget()?.PlayerData?.ComponentPlayer;
        if (player == null)
            return false;
        IInventory own = player.ComponentMiner?.Inventory;
        if (!ReferenceEquals(drag.Inventory, own))
        {
            // Chests, furnaces and the like go through the container sync chain; this is only counted.
            ForeignInventoryDrops++;
            NoteForeignInventoryDrop(drag.Inventory);
            return false;
        }

        int slot = drag.SlotIndex;
        int value = slot >= 0 && slot < own.SlotsCount ? own.GetSlotValue(slot) : 0;
        int available = value != 0 ? own.GetSlotCount(slot) : 0;
        int count = drag.DragMode == DragMode.SingleItem ? Math.Min(1, available) : available;
        if (value == 0 || count <= 0)
            return false;

        ComponentBody body = player.ComponentBody;
        ComponentCreatureModel model = player.ComponentCreatureModel;
        if (body == null || model == null)
            return false;
        // The same spawn point and aim the drop key uses: two thirds of stance height, 0.25 forward.
        global::Engine.Vector3 at = body.Position + new global::Engine.Vector3(0f, body.StanceBoxSize.Y * 0.66f, 0f) + 0.25f * body.Matrix.Forward;
        global::Engine.Vector3 direction = global::Engine.Matrix.CreateFromQuaternion(model.EyeRotation).Forward;
        var intent = new PickableDropIntent(slot, value, count, at, direction, DropSources.Ui);
        try
        {
            // A failed submit is logged by the sink; the drag is undone either way, so the item
            // stays in its slot and can be dropped again.
            Sink.TrySubmitUiDrop(in intent, out _);
        }
        catch (Exception ex)
        {
            NoteFault("submit", "UI 丢弃请求提交异常（" + ex.GetType().Name + "）", true);
        }
        return CancelDrag();
    }

    /// <summary>结束拖拽但不投放：清掉基类的拖拽状态，再通知发起方拖拽已结束。</summary>
    private bool CancelDrag()
    {
        Action ended;
        try
        {
            ended = ParentField.GetParentField<Action>(this, "m_dragEndedHandler", typeof(DragHostWidget));
            ParentField.ModifyParentField(this, "m_dragWidget", null, typeof(DragHostWidget));
            ParentField.ModifyParentField(this, "m_dragData", null, typeof(DragHostWidget));
            ParentField.ModifyParentField(this, "m_dragEndedHandler", null, typeof(DragHostWidget));
        }
        catch (Exception ex)
        {
            // The base class then ends the drag itself; the item may be dropped locally.
            NoteFault("cancel-drag", "撤销拖拽失败（" + ex.GetType().Name + "）", false);
            return false;
        }
        ended?.Invoke();
        return true;
    }

    private GameWidget FindGameWidget()
    {
        for (Widget widget = this; widget != null; widget = widget.ParentWidget)
        {
            if (widget is GameWidget gameWidget)
                return gameWidget;
        }
        return null;
    }
}
