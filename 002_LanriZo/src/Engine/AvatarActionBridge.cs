/*
 * Connects the network player-action layer to the game's entity components. It reads the local
 * player's action state and inventory into values that can be sent, and writes received inventory,
 * held-item and presentation data onto the local player or onto spawned network avatars. Players
 * are found through the spawner: by client id for avatars, or through the loaded Project for the
 * local player, and IsLocalSlot decides which of the two an inventory write uses. Non-public
 * component fields are read and written by name through the parent-field helper. Per-client
 * dictionaries remember the fire and dig states this class set, so it only undoes its own changes,
 * and counters feed Describe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    /// Implements IPlayerActionPort; the three apply methods are also exposed through explicit
    /// forwarding members at the end.
    /// </summary>
    public sealed class AvatarActionBridge : IPlayerActionPort
    {
        readonly NetworkAvatarSpawner m_spawner;
        /// <summary>
        /// Reads and writes component fields by name and declaring type; row orders, the aim ray,
        /// poking phase, dig state and injury color all go through it.
        /// </summary>
        readonly SuAPI.IModParentField m_parentField;
        readonly IModuleDiagnostics m_diagnostics;
        readonly string m_ownerId;
        /// <summary>
        /// May be null; without it, no client id counts as local unless this side is hosting.
        /// </summary>
        readonly ITransportPort m_transport;
        /// <summary>
        /// May be null; IsHosting decides both which client id is local and whether captured
        /// signals report fire.
        /// </summary>
        readonly LanriZo.Modules.ITransportControlPort m_control;
        /// <summary>
        /// Can be assigned after construction; TryBroadcastHeldItem fails with "no-action-module"
        /// until it is set.
        /// </summary>
        public PlayerActionModule ActionModule { get; set; }
        /// <summary>
        /// Last fire state this class applied, keyed by remote client id, so an avatar is only
        /// extinguished after a true-to-false change made here.
        /// </summary>
        readonly Dictionary<int, bool> m_remoteOnFire = new Dictionary<int, bool>();
        /// <summary>
        /// Per client id, whether ApplyDigPresentation last wrote a dig target; only those avatars
        /// get their dig state cleared.
        /// </summary>
        readonly Dictionary<int, bool> m_remoteDig = new Dictionary<int, bool>();

        /// <summary>
        /// Keys already used by LogOnce or WarnOnce; the two share this set, so each key is
        /// reported at most once per bridge instance, whichever method uses it.
        /// </summary>
        readonly HashSet<string> m_reportedOnce =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Real time of the last message written for each LogRateLimited key.
        /// </summary>
        readonly Dictionary<string, double> m_lastLogTimes =
            new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Real-time deadline up to which RideJump stays true after a jump input.
        /// </summary>
        double m_rideJumpLatchUntil;
        long m_signalsCaptured;
        long m_inventoryCaptured;
        long m_inventoryApplied;
        long m_heldItemsApplied;
        long m_presentationsApplied;
        /// <summary>
        /// Counts out-of-range delta slots as well as slots refused or clamped by capacity;
        /// m_inventorySlotDrops counts only the out-of-range ones.
        /// </summary>
        long m_slotDrops;
        /// <summary>
        /// Synced slot count of the most recent successful inventory capture, from any player; only
        /// Describe reads it.
        /// </summary>
        int m_inventorySyncSlots;
        long m_inventoryFullSync;
        long m_inventorySlotDrops;

        public AvatarActionBridge(
            NetworkAvatarSpawner spawner,
            SuAPI.IModParentField parentField,
            ITransportPort transport,
            LanriZo.Modules.ITransportControlPort control,
            IModuleDiagnostics diagnostics,
            string ownerId)
        {
            // Spawner and field helper are required; transport, control and diagnostics may be
            // null, and every use checks for that.
            m_spawner = spawner ?? throw new ArgumentNullException("spawner");
            m_parentField = parentField ?? throw new ArgumentNullException("parentField");
            m_transport = transport;
            m_control = control;
            m_diagnostics = diagnostics;
            // A null or empty owner id falls back to "player-action" as the diagnostics owner tag.
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-action" : ownerId;
        }

        /// <summary>
        /// A host always treats client 0 as local. Otherwise the transport's local id decides, and
        /// a missing transport or a negative id means no id is local. Example: with LocalClientId 2
        /// on a client, IsLocalSlot(2) is true and IsLocalSlot(0) is false.
        /// </summary>
        public bool IsLocalSlot(int clientId)
        {
            if (m_control != null && m_control.IsHosting)
                return clientId == 0;
            int localClientId = m_transport == null ? -1 : m_transport.LocalClientId;
            return localClientId >= 0 && clientId == localClientId;
        }

        /// <summary>
        /// True when the spawner has an entry for the id; the entry may still lack its components.
        /// </summary>
        public bool HasAvatar(int clientId)
        {
            PlayerData playerData;
            return m_spawner.TryGet(clientId, out playerData);
        }

        /// <summary>
        /// The local player can only be resolved once a Project is loaded; the spawner's failure
        /// reason is passed through unchanged.
        /// </summary>
        public bool TryCaptureLocalSignals(out LocalPlayerSignals signals, out string reason)
        {
            signals = default(LocalPlayerSignals);
            reason = null;
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return false;
            }
            PlayerData playerData;
            if (!m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
                return false;
            return TryCaptureSignals(playerData, out signals, out reason);
        }

        /// <summary>
        /// Player and body, then miner, then model and locomotion are each required, with a
        /// separate reason for each; on failure signals stays default. Everything after these
        /// checks relies on those components existing, and success increments the signals counter.
        /// </summary>
        bool TryCaptureSignals(PlayerData playerData, out LocalPlayerSignals signals, out string reason)
        {
            signals = default(LocalPlayerSignals);
            reason = null;
            ComponentPlayer player = playerData == null ? null : playerData.ComponentPlayer;
            ComponentMiner miner = player == null ? null : player.ComponentMiner;
            ComponentCreatureModel model = player == null ? null : player.ComponentCreatureModel;
            ComponentLocomotion locomotion = player == null ? null : player.ComponentLocomotion;
            ComponentBody body = player == null ? null : player.ComponentBody;

            if (player == null || body == null)
            {
                reason = "本机玩家还没有 ComponentPlayer/ComponentBody";
                return false;
            }
            if (miner == null)
            {
                reason = "本机玩家还没有 ComponentMiner（背包/挖掘/抬手都取不到）";
                return false;
            }
            if (model == null || locomotion == null)
            {
                reason = "本机玩家还没有 ComponentCreatureModel/ComponentLocomotion（动作状态取不到）";
                return false;
            }

            signals.InWorld = true;

            // 挖掘/敲击。
            signals.PokingPhase = miner.PokingPhase;
            // Dig fields are filled only while the miner has a target cell face; otherwise Digging
            // stays false and the coordinates stay zero.
            if (miner.DigCellFace != null)
            {
                CellFace face = miner.DigCellFace.Value;
                signals.Digging = true;
                signals.DigX = face.X;
                signals.DigY = face.Y;
                signals.DigZ = face.Z;
                signals.DigFace = face.Face;
                signals.DigProgress = miner.DigProgress;
            }

            // 攻击。
            signals.Attacking = model.AttackOrder;

            // 划船。
            bool rowLeft;
            bool rowRight;
            // Row orders come from non-public fields of the human model; a non-human model, or a
            // value that is not a bool, leaves both false.
            CaptureRowOrders(player, out rowLeft, out rowRight);
            signals.RowLeft = rowLeft;
            signals.RowRight = rowRight;

            // 骑乘：坐骑转向/前进/跳。
            ComponentRider rider = player.ComponentRider;
            // Riding needs both a rider component and a current mount.
            signals.Riding = rider != null && rider.Mount != null;
            if (signals.Riding)
            {
                // Without an input component, the default PlayerInput gives zero movement and no
                // jump.
                PlayerInput input = player.ComponentInput == null ? default(PlayerInput) : player.ComponentInput.PlayerInput;
                signals.RideTurn = input.Move.X;
                signals.RideForward = input.Move.Z;
                double realTime = Time.RealTime;
                // A jump press keeps RideJump true for 0.15 s of real time. Example: a press at
                // 100.00 still reports true at a capture at 100.10 with the key released, and
                // false at 100.16.
                if (input.Jump)
                    m_rideJumpLatchUntil = realTime + 0.15;
                signals.RideJump = input.Jump || realTime < m_rideJumpLatchUntil;
            }

            // 手持远程瞄准：ComponentPlayer.m_aim。
            Vector3 aimOrigin;
            Vector3 aimDirection;
            bool aiming;
            CaptureAim(player, out aiming, out aimOrigin, out aimDirection);
            signals.Aiming = aiming;
            signals.AimOrigin = aimOrigin;
            signals.AimDirection = aimDirection;

            // 姿态。
            signals.Crouching = body.TargetCrouchFactor > 0f;
            // Crouching is any positive target crouch factor, Grounded means the body stands on
            // something, and Swimming needs more than half immersion, e.g. 0.6 gives true and 0.5
            // gives false.
            signals.Grounded = body.StandingOnValue.HasValue;
            signals.Immersion = body.ImmersionFactor;
            signals.Swimming = body.ImmersionFactor > 0.5f;
            signals.Flying = locomotion.IsCreativeFlyEnabled;
            // WalkOrder is copied only when present; HasWalkOrder tells the receiver whether it
            // holds a value.
            if (locomotion.LastWalkOrder.HasValue)
            {
                signals.HasWalkOrder = true;
                signals.WalkOrder = locomotion.LastWalkOrder.Value;
            }
            signals.JumpOrder = locomotion.LastJumpOrder;
            signals.TurnOrder = locomotion.LastTurnOrder;

            ComponentOnFire onFire = player.Entity.FindComponent<ComponentOnFire>();
            // Only the host reports its player's fire: a client's fire is the host's, written from
            // its vitals snapshot, and sent back it would light the avatar on the host again.
            signals.OnFire = m_control != null && m_control.IsHosting && onFire != null && onFire.IsOnFire;
            // Hurt is true only while the health component reports a negative health change; zero
            // or positive change leaves it false.
            signals.Hurt = player.ComponentHealth != null
                && player.ComponentHealth.HealthChange < 0f;

            // PlayerStats 计数器。
            PlayerStats stats = player.PlayerStats;
            // Without PlayerStats all six counters stay zero.
            if (stats != null)
            {
                signals.Jumps = stats.Jumps;
                signals.BlocksDug = stats.BlocksDug;
                signals.BlocksPlaced = stats.BlocksPlaced;
                signals.BlocksInteracted = stats.BlocksInteracted;
                signals.MeleeAttacks = stats.MeleeAttacks;
                signals.FoodItemsEaten = stats.FoodItemsEaten;
            }

            // 手持物与瞄准分类。
            IInventory inventory = miner.Inventory;
            // -1 marks a missing inventory. Held-item fields are read only for an in-range active
            // slot, so otherwise HeldItemValue stays 0, which classifies as None and not food.
            signals.ActiveSlotIndex = inventory == null ? -1 : inventory.ActiveSlotIndex;
            if (inventory != null
                && signals.ActiveSlotIndex >= 0
                && signals.ActiveSlotIndex < inventory.SlotsCount)
            {
                signals.HeldItemValue = inventory.GetSlotValue(signals.ActiveSlotIndex);
                signals.HeldItemCount = inventory.GetSlotCount(signals.ActiveSlotIndex);
            }
            signals.HeldAimKind = ClassifyHeldItem(signals.HeldItemValue);
            // Eating is true whenever the held item is a food block, whether or not it is being
            // eaten.
            signals.Eating = IsFood(signals.HeldItemValue);

            Count("signals");
            return true;
        }

        void CaptureRowOrders(ComponentPlayer player, out bool rowLeft, out bool rowRight)
        {
            rowLeft = false;
            rowRight = false;
            ComponentHumanModel humanModel = player.Entity.FindComponent<ComponentHumanModel>();
            if (humanModel == null)
                return;
            object left = m_parentField.GetParentField(humanModel, "m_rowLeft", typeof(ComponentHumanModel));
            object right = m_parentField.GetParentField(humanModel, "m_rowRight", typeof(ComponentHumanModel));
            if (left is bool)
                rowLeft = (bool)left;
            if (right is bool)
                rowRight = (bool)right;
        }

        void CaptureAim(ComponentPlayer player, out bool aiming, out Vector3 origin, out Vector3 direction)
        {
            aiming = false;
            origin = Vector3.Zero;
            direction = Vector3.Zero;
            // Anything other than a Ray3 in m_aim, including null, means not aiming and leaves
            // origin and direction zero.
            object raw = m_parentField.GetParentField(player, "m_aim", typeof(ComponentPlayer));
            if (!(raw is Ray3))
                return;
            Ray3 ray = (Ray3)raw;
            aiming = true;
            origin = ray.Position;
            direction = ray.Direction;
        }

        /// <summary>
        /// Item value 0 and block ids outside BlocksManager.Blocks give None. Bow, crossbow, musket
        /// and spear are tested before the generic IsAimable check, so they keep their own kind;
        /// any other aimable block is Aimable.
        /// </summary>
        HeldItemAimKind ClassifyHeldItem(int itemValue)
        {
            if (itemValue == 0)
                return HeldItemAimKind.None;
            int blockId = Game.Terrain.ExtractContents(itemValue);
            if (blockId < 0 || blockId >= BlocksManager.Blocks.Length)
                return HeldItemAimKind.None;
            Block block = BlocksManager.Blocks[blockId];
            if (block is BowBlock)
                return HeldItemAimKind.Bow;
            if (block is CrossbowBlock)
                return HeldItemAimKind.Crossbow;
            if (block is MusketBlock)
                return HeldItemAimKind.Musket;
            if (block is SpearBlock)
                return HeldItemAimKind.Spear;
            if (block.IsAimable)
                return HeldItemAimKind.Aimable;
            return HeldItemAimKind.None;
        }

        bool IsFood(int itemValue)
        {
            if (itemValue == 0)
                return false;
            int blockId = Game.Terrain.ExtractContents(itemValue);
            if (blockId < 0 || blockId >= BlocksManager.Blocks.Length)
                return false;
            return BlocksManager.Blocks[blockId] is FoodBlock;
        }

        // ----------------------------------------------------- 背包

        public bool TryCaptureLocalInventory(
            out int[] values,
            out int[] counts,
            out int activeSlotIndex,
            out string reason)
        {
            values = null;
            counts = null;
            activeSlotIndex = -1;
            reason = null;
            // Like local signal capture, this needs a loaded Project and the spawner's local
            // player before any slot is read.
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return false;
            }
            PlayerData playerData;
            if (!m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
                return false;
            return TryCaptureInventory(playerData, out values, out counts, out activeSlotIndex, out reason);
        }

        public bool TryCaptureInventory(
            int clientId,
            out int[] values,
            out int[] counts,
            out int activeSlotIndex,
            out string reason)
        {
            values = null;
            counts = null;
            activeSlotIndex = -1;
            reason = null;
            PlayerData playerData;
            // Looks up the avatar by client id; an unknown id, or an entry without a player
            // component, fails before the inventory is touched.
            if (!m_spawner.TryGet(clientId, out playerData) || playerData == null || playerData.ComponentPlayer == null)
            {
                reason = "本机没有 clientId=" + clientId + " 的联机角色";
                return false;
            }
            return TryCaptureInventory(playerData, out values, out counts, out activeSlotIndex, out reason);
        }

        /// <summary>
        /// Copies slots 0..count-1 into parallel value and count arrays, with count taken from
        /// PlayerInventoryMath.SyncSlotsFor applied to the slot count. A count of zero or less
        /// fails without creating arrays. The active slot index is copied as it stands, and success
        /// increments the inventory counter.
        /// </summary>
        bool TryCaptureInventory(
            PlayerData playerData,
            out int[] values,
            out int[] counts,
            out int activeSlotIndex,
            out string reason)
        {
            values = null;
            counts = null;
            activeSlotIndex = -1;
            reason = null;
            IInventory inventory = playerData == null
                || playerData.ComponentPlayer == null
                || playerData.ComponentPlayer.ComponentMiner == null
                    ? null
                    : playerData.ComponentPlayer.ComponentMiner.Inventory;
            if (inventory == null)
            {
                reason = "角色还没有 ComponentMiner.Inventory";
                return false;
            }
            int count = PlayerInventoryMath.SyncSlotsFor(inventory.SlotsCount);
            if (count <= 0)
            {
                reason = "背包槽数为 0";
                return false;
            }
            values = new int[count];
            counts = new int[count];
            for (int slot = 0; slot < count; slot++)
            {
                values[slot] = inventory.GetSlotValue(slot);
                counts[slot] = inventory.GetSlotCount(slot);
            }
            activeSlotIndex = inventory.ActiveSlotIndex;
            m_inventorySyncSlots = count;
            // 按同步槽数判定（含背包 10 槽的情形）：创造仓库与普通背包不再一刀切按 10 槽截断。
            // 创造仓库仍按 10 槽同步；普通背包按 Inventory.SlotsCount 全量。
            if (count > 10)
            {
                // The log key includes the count, so each distinct count above 10 is logged once,
                // while this counter grows on every such capture.
                m_inventoryFullSync++;
                LogOnce("inventory-full-sync:" + count,
                    "背包槽位数 " + inventory.SlotsCount + " → 按普通背包全量同步 " + count
                    + " 槽（不再截断前 " + 10 + " 槽；创造仓库仍为 "
                    + 10 + " 槽，见 PlayerInventoryMath.SyncSlotsFor）");
            }
            Count("inventory");
            return true;
        }

        /// <summary>
        /// Writes one slot. The target is SlotIndex when non-negative, otherwise ActiveSlotIndex;
        /// e.g. SlotIndex -1 with ActiveSlotIndex 3 writes slot 3.
        /// </summary>
        public bool TryApplyHeldItem(int clientId, in PlayerHeldItemSnapshot item, out string reason)
        {
            reason = null;
            IInventory inventory = ResolveInventory(clientId, out reason);
            if (inventory == null)
                return false;
            int slot = item.SlotIndex >= 0 ? item.SlotIndex : item.ActiveSlotIndex;
            if (slot < 0 || slot >= inventory.SlotsCount)
            {
                reason = "手持物槽位越界：" + slot + "（背包 " + inventory.SlotsCount + " 槽）";
                return false;
            }
            // The active slot changes before the slot write and only when in range, so a later
            // SetSlot failure still leaves the new active slot in place.
            if (item.ActiveSlotIndex >= 0 && item.ActiveSlotIndex < inventory.SlotsCount)
                inventory.ActiveSlotIndex = item.ActiveSlotIndex;
            // No item means value 0 and count 0, which SetSlot turns into clearing the slot.
            int value = item.HasItem ? item.ItemValue : 0;
            int count = item.HasItem ? item.ItemCount : 0;
            if (!SetSlot(inventory, slot, value, count, clientId, out reason))
                return false;
            m_heldItemsApplied++;
            return true;
        }

        public bool TryBroadcastHeldItem(int clientId, HeldItemAimKind aimKind, out string reason)
        {
            PlayerActionModule module = ActionModule;
            if (module == null)
            {
                reason = "no-action-module";
                return false;
            }
            return module.TryBroadcastHeldItem(clientId, aimKind, out reason);
        }

        /// <summary>
        /// Applies a sparse change in which Indices[i] pairs with Values[i] and Counts[i].
        /// Out-of-range slots are skipped and counted, but a SetSlot failure returns at once: slots
        /// already written stay written and the active slot is not updated.
        /// </summary>
        public bool TryApplyInventory(int clientId, in PlayerInventoryDelta delta, out string reason)
        {
            reason = null;
            if (delta == null)
            {
                reason = "背包变更为空";
                return false;
            }
            IInventory inventory = ResolveInventory(clientId, out reason);
            if (inventory == null)
                return false;
            for (int i = 0; i < delta.Indices.Length; i++)
            {
                int slot = delta.Indices[i];
                if (slot < 0 || slot >= inventory.SlotsCount)
                {
                    // 越界槽【跳过这一条、接着落地其余槽】，绝不把【整条】将丢弃。同帧其它槽位（含背包
                    // 0..9 主区域）照常落地，避免「越界一条→整包不动」让背包像会卡住。
                    m_slotDrops++;
                    m_inventorySlotDrops++;
                    LogRateLimited("inventory-slot-range:" + clientId + ":" + slot,
                        "clientId=" + clientId + " 的背包槽位 " + slot + " 越界（本端 "
                        + inventory.SlotsCount + " 槽）→ 跳过该槽（其余槽照常落地）；累计越界丢弃 "
                        + m_inventorySlotDrops + " 次");
                    continue;
                }
                if (!SetSlot(inventory, slot, delta.Values[i], delta.Counts[i], clientId, out reason))
                    return false;
            }
            // Reached only when every slot write succeeded; the active index must also fit this
            // inventory.
            if (delta.ActiveSlotIndex >= 0 && delta.ActiveSlotIndex < inventory.SlotsCount)
                inventory.ActiveSlotIndex = delta.ActiveSlotIndex;
            m_inventoryApplied++;
            return true;
        }

        /// <summary>
        /// A negative count, or a positive count with value 0, is rejected; count 0 clears the slot
        /// whatever the value. Positive counts are checked against GetSlotCapacity: capacity 0 or
        /// less skips the slot but reports success, and a larger count is clamped, e.g. count 80
        /// with capacity 64 stores 64.
        /// </summary>
        bool SetSlot(IInventory inventory, int slot, int value, int count, int clientId, out string reason)
        {
            reason = null;
            if (count < 0 || (count > 0 && value == 0))
            {
                reason = "槽位 " + slot + " 的值非法（value=" + value + " count=" + count + "）";
                return false;
            }
            if (count == 0)
                value = 0;
            int capacity = 0;
            if (count > 0)
            {
                // A capacity query that throws becomes a failure reason, so TryApplyInventory
                // stops at this slot rather than passing the exception on.
                try
                {
                    capacity = inventory.GetSlotCapacity(slot, value);
                }
                catch (Exception ex)
                {
                    reason = "槽位 " + slot + " 的容量查询失败：" + ex.GetType().Name + " " + ex.Message;
                    return false;
                }
                if (capacity <= 0)
                {
                    m_slotDrops++;
                    // 同一【clientId + 槽位】当局只首报一次（键含 clientId：服是【每个远端玩家】各有保留槽）。
                    LogOnce("inventory-slot-capacity:" + clientId + ":" + slot,
                        "clientId=" + clientId + " 的槽位 " + slot
                        + " 不接受物品（capacity=0）→ 跳过该槽（例如远端化身的保留槽 7-9；"
                        + "主机回读权威值后不会出现假物品）");
                    return true;
                }
                if (count > capacity)
                {
                    m_slotDrops++;
                    // 同样按「clientId + 槽位」当局只报一次（免得多开启反复刷同一条）。
                    WarnOnce("inventory-slot-clamp:" + clientId + ":" + slot,
                        "clientId=" + clientId + " 的槽位 " + slot + " 数量 " + count
                        + " 超过容量 " + capacity + " → 按容量落地（随后回读权威值广播）");
                    count = capacity;
                }
            }
            // Identical contents return early, so repeated deltas do not remove and re-add items.
            if (inventory.GetSlotValue(slot) == value && inventory.GetSlotCount(slot) == count)
                return true;
            // Removing int.MaxValue empties the slot whatever it held, so the following add sets
            // the exact count instead of adding to the old one.
            inventory.RemoveSlotItems(slot, int.MaxValue);
            if (count > 0)
                inventory.AddSlotItems(slot, value, count);
            return true;
        }

        /// <summary>
        /// Chooses by IsLocalSlot: the local player's inventory through the loaded Project, or the
        /// inventory of the avatar registered for the id. On a host, client 0 therefore always
        /// writes the host's own inventory.
        /// </summary>
        IInventory ResolveInventory(int clientId, out string reason)
        {
            reason = null;
            if (IsLocalSlot(clientId))
            {
                Project project = GameManager.Project;
                if (project == null)
                {
                    reason = "没有加载中的 Project（本机玩家背包不可用）";
                    return null;
                }
                PlayerData local;
                if (!m_spawner.TryGetLocalPlayer(project, out local, out reason))
                    return null;
                IInventory inventory = local == null
                    || local.ComponentPlayer == null
                    || local.ComponentPlayer.ComponentMiner == null
                        ? null
                        : local.ComponentPlayer.ComponentMiner.Inventory;
                if (inventory == null)
                    reason = "本机玩家还没有 ComponentMiner.Inventory";
                return inventory;
            }

            PlayerData remote;
            if (!m_spawner.TryGet(clientId, out remote) || remote == null || remote.ComponentPlayer == null)
            {
                reason = "本机没有 clientId=" + clientId + " 的联机角色";
                return null;
            }
            IInventory remoteInventory = remote.ComponentPlayer.ComponentMiner == null
                ? null
                : remote.ComponentPlayer.ComponentMiner.Inventory;
            if (remoteInventory == null)
                reason = "clientId=" + clientId + " 的化身还没有 ComponentMiner.Inventory";
            return remoteInventory;
        }

        // ------------------------------------------------- 远端表现落地

        public bool TryApplyPresentation(int clientId, in RemoteAvatarPresentation presentation, out string reason)
        {
            reason = null;
            PlayerData playerData;
            if (!m_spawner.TryGet(clientId, out playerData) || playerData == null || playerData.ComponentPlayer == null)
            {
                reason = "本机没有 clientId=" + clientId + " 的联机角色";
                return false;
            }
            // Only spawned avatars receive presentation; body and creature model are required.
            ComponentPlayer player = playerData.ComponentPlayer;
            ComponentBody body = player.ComponentBody;
            ComponentCreatureModel model = player.ComponentCreatureModel;
            if (body == null || model == null)
            {
                reason = "clientId=" + clientId + " 的化身还没有 ComponentBody/ComponentCreatureModel";
                return false;
            }
            // The miner is optional: without it, poking phase and dig presentation are skipped and
            // the other fields still apply.
            ComponentMiner miner = player.ComponentMiner;

            // 敲击相位（限制在 0..1）。
            if (miner != null)
                m_parentField.ModifyParentField(miner, "<PokingPhase>k__BackingField",
                    MathUtils.Clamp(presentation.PokingPhase, 0f, 1f), typeof(ComponentMiner));
            // 攻击/夹角/手持物偏移-旋转/划船：写入动画的输入。
            model.AttackOrder = presentation.AttackOrder;
            // These model orders are assigned on every presentation, so the newest packet replaces
            // earlier values outright.
            model.AimHandAngleOrder = presentation.AimHandAngle;
            model.InHandItemOffsetOrder = presentation.InHandItemOffset;
            model.InHandItemRotationOrder = presentation.InHandItemRotation;
            model.RowLeftOrder = presentation.RowLeft;
            model.RowRightOrder = presentation.RowRight;
            // 蹲伏。
            body.TargetCrouchFactor = presentation.Crouching ? 1f : 0f;
            // Fly mode follows the presentation only when the avatar has a locomotion component.
            ComponentLocomotion locomotion = player.ComponentLocomotion;
            if (locomotion != null)
                locomotion.IsCreativeFlyEnabled = presentation.Flying;
            // A hurt flash sets the injury color factor to full; nothing here lowers it again.
            if (presentation.HurtFlash)
                m_parentField.ModifyParentField(
                    model,
                    "m_injuryColorFactor",
                    1f,
                    typeof(ComponentCreatureModel));
            ApplyOnFire(clientId, player, presentation.OnFire);
            ApplyDigPresentation(clientId, miner, in presentation);
            m_presentationsApplied++;
            return true;
        }

        // 远端化身的挖掘碎裂纹理：每收到一次表现就直接写入 ComponentMiner 的
        // DigCellFace、m_digProgress、m_digStartTime 和 m_lastDigFrameIndex。
        void ApplyDigPresentation(
            int clientId, ComponentMiner miner, in RemoteAvatarPresentation presentation)
        {
            if (miner == null)
                return;
            bool wasDigging;
            // TryGetValue fills the variable, and the && leaves it false for a client with no
            // entry.
            wasDigging = m_remoteDig.TryGetValue(clientId, out wasDigging) && wasDigging;
            if (!presentation.HasDig)
            {
                // 只对本方法置过的化身清场——从未启用过的化身绝不碰其他 mod/原版残留。
                if (!wasDigging)
                    return;
                // Clearing writes no dig face and zero progress, then records the client as not
                // digging, so the clear runs once per dig end.
                m_parentField.ModifyParentField(miner, "<DigCellFace>k__BackingField",
                    null, typeof(ComponentMiner));
                m_parentField.ModifyParentField(miner, "m_digProgress", 0f, typeof(ComponentMiner));
                m_remoteDig[clientId] = false;
                return;
            }
            // Every packet with a dig rewrites the face and the clamped progress (1.3 becomes 1),
            // and m_remoteDig then marks the avatar for later clearing.
            m_parentField.ModifyParentField(miner, "<DigCellFace>k__BackingField",
                new CellFace(presentation.DigX, presentation.DigY, presentation.DigZ, presentation.DigFace),
                typeof(ComponentMiner));
            m_parentField.ModifyParentField(miner, "m_digProgress",
                MathUtils.Clamp(presentation.DigProgress, 0f, 1f), typeof(ComponentMiner));
            // m_digStartTime 取世界时钟 SubsystemTime.GameTime 减 1。
            Project project = miner.Project;
            SubsystemTime subsystemTime = project == null
                ? null : project.FindSubsystem<SubsystemTime>(false);
            // Without a game clock the start time is not written, but face, progress and frame
            // index still are; "dig-no-clock" is logged once per bridge.
            if (subsystemTime == null)
            {
                LogOnce("dig-no-clock", "找不到 SubsystemTime → 远端化身的挖掘碎裂纹理不显示"
                    + "（DigTime 取不到；其余动作表现不受影响）");
            }
            else
            {
                m_parentField.ModifyParentField(miner, "m_digStartTime",
                    subsystemTime.GameTime - 1.0, typeof(ComponentMiner));
            }
            m_parentField.ModifyParentField(miner, "m_lastDigFrameIndex",
                Time.FrameIndex, typeof(ComponentMiner));
            m_remoteDig[clientId] = true;
        }

        /// <summary>
        /// True calls SetOnFire(null, 1f) on every presentation; false extinguishes only if fire
        /// was recorded for this client. Trace: true, true, false gives set, set, extinguish. A
        /// first false with no record does nothing, so fire lit on the avatar by anything else is
        /// left alone.
        /// </summary>
        void ApplyOnFire(int clientId, ComponentPlayer player, bool onFire)
        {
            ComponentOnFire fire = player.Entity.FindComponent<ComponentOnFire>();
            if (fire == null)
                return;
            bool previous;
            m_remoteOnFire.TryGetValue(clientId, out previous);
            if (onFire)
                fire.SetOnFire(null, 1f);
            else if (previous)
            {
                fire.Extinguish();
                m_remoteOnFire[clientId] = false;
                return;
            }
            // The record is written only when the state changes.
            if (onFire != previous)
                m_remoteOnFire[clientId] = onFire;
        }

        // ---------------------------------------------------------- 诊断

        public string Describe()
        {
            // Counters are formatted with the invariant culture, so the summary does not depend on
            // locale.
            return "bridge(signals=" + m_signalsCaptured.ToString(CultureInfo.InvariantCulture)
                + " inventoryCaptured=" + m_inventoryCaptured.ToString(CultureInfo.InvariantCulture)
                + " inventoryApplied=" + m_inventoryApplied.ToString(CultureInfo.InvariantCulture)
                + " heldItemsApplied=" + m_heldItemsApplied.ToString(CultureInfo.InvariantCulture)
                + " presentations=" + m_presentationsApplied.ToString(CultureInfo.InvariantCulture)
                + " slotDrops=" + m_slotDrops.ToString(CultureInfo.InvariantCulture)
                + " inventorySyncSlots=" + m_inventorySyncSlots.ToString(CultureInfo.InvariantCulture)
                + " inventoryFullSync=" + m_inventoryFullSync.ToString(CultureInfo.InvariantCulture)
                + " inventorySlotDrops=" + m_inventorySlotDrops.ToString(CultureInfo.InvariantCulture)
                + ")";
        }

        void Count(string kind)
        {
            // Any kind other than "signals" counts as an inventory capture.
            if (kind == "signals")
                m_signalsCaptured++;
            else
                m_inventoryCaptured++;
        }

        void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a known key; the key is used up even when diagnostics
            // is null.
            if (!m_reportedOnce.Add(key))
                return;
            IModuleDiagnostics diagnostics = m_diagnostics;
            if (diagnostics != null)
                diagnostics.Info(m_ownerId, message);
        }

        // 同 key【当局只报一次】的警告（镜像 LogOnce）。
        void WarnOnce(string key, string message)
        {
            if (!m_reportedOnce.Add(key))
                return;
            IModuleDiagnostics diagnostics = m_diagnostics;
            if (diagnostics != null)
                diagnostics.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Repeats of a key within 10 s of real time are dropped: a log at 100 is followed by a
        /// skip at 105 and another log at 110. Only written messages update the timestamp, so
        /// skipped calls do not extend the window.
        /// </summary>
        void LogRateLimited(string key, string message)
        {
            double now = Time.RealTime;
            double previous;
            if (m_lastLogTimes.TryGetValue(key, out previous) && now - previous < 10.0)
                return;
            m_lastLogTimes[key] = now;
            IModuleDiagnostics diagnostics = m_diagnostics;
            if (diagnostics != null)
                diagnostics.Info(m_ownerId, message);
        }

        /// <summary>
        /// The explicit interface members forward to the public methods, so calls through the port
        /// behave the same as direct calls.
        /// </summary>
        bool IPlayerActionPort.TryApplyHeldItem(int clientId, in PlayerHeldItemSnapshot item, out string reason)
        {
            return TryApplyHeldItem(clientId, in item, out reason);
        }

        bool IPlayerActionPort.TryApplyInventory(int clientId, in PlayerInventoryDelta delta, out string reason)
        {
            return TryApplyInventory(clientId, in delta, out reason);
        }

        bool IPlayerActionPort.TryApplyPresentation(int clientId, in RemoteAvatarPresentation presentation, out string reason)
        {
            return TryApplyPresentation(clientId, in presentation, out reason);
        }
    }
}
