/*
 * Bridges multiplayer item data to the game world: it captures, applies and caches the truth-table
 * and memory-bank ItemData held by two Su subsystems, and rewrites inventory slots when an edit is
 * accepted. Pump runs at the start of nearly every public method; it re-resolves both subsystems
 * and clears every cache whenever GameManager.Project changes. Client edits run in two steps:
 * SubmitClientItemEdit records the target slot and sends the request through the sink, and
 * TryApplyAuthoritativeItem later writes the host's value into that slot. The host stores edits
 * through TryApplyHostItemEdit (remote client) or TryApplyHostLocalItemEdit (its own inventory).
 */
using System;
using System.Collections.Generic;
using Game;
using GameEntitySystem;
using LanriZo.Net;
using EditableItemKind = LanriZo.Protocol.EditableKind;

namespace LanriZo.Engine
{
    /// <summary>
    /// Game-world adapter for SU truth-table/memory-bank item data.
    /// Network layers see only kind/dataId plus opaque bytes; this class owns subsystem lookup and inventory writes.
    /// </summary>
    public sealed class EditableItemBridge
    {
        /// <summary>
        /// One ItemData record addressed by kind and id; a null payload becomes an empty array, so
        /// Hash and consumers never see null Data.
        /// </summary>
        public readonly struct ItemEntry
        {
            public ItemEntry(int kind, int dataId, byte[] data)
            {
                Kind = kind;
                DataId = dataId;
                Data = data ?? Array.Empty<byte>();
            }

            public int Kind { get; }
            public int DataId { get; }
            public byte[] Data { get; }
        }

        /// <summary>
        /// Resolves player inventories, by client id for host edits and as the local player for
        /// FindLocalInventory.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        private Project? m_project;
        /// <summary>
        /// Increments once per Project change seen by Pump, so callers can compare values to detect
        /// a new session.
        /// </summary>
        private int m_sessionSerial;
        private SuSubsystemTruthTableCircuitBlockBehavior? m_truth;
        private SuSubsystemMemoryBankBlockBehavior? m_memory;
        private IEditableItemRequestSink? m_sink;
        /// <summary>
        /// Target slot of the last submitted client edit; TryApplyAuthoritativeItem uses it in
        /// place of its own arguments and then clears it (slot -1 means none).
        /// </summary>
        private IInventory? m_pendingItemInventory;
        private int m_pendingItemSlot = -1;
        /// <summary>
        /// Bytes the host itself stored through an edit, keyed by CacheKey; AppendHostCache adds
        /// them to a capture list.
        /// </summary>
        private readonly Dictionary<string, byte[]> m_hostItemCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Last known bytes per kind and id, filled by TryApply, optimistic applies, host edits and
        /// CaptureCurrentItemData; TryReapplyCachedItem restores from it.
        /// </summary>
        private readonly Dictionary<string, byte[]> m_itemDataCache = new(StringComparer.Ordinal);

        public EditableItemBridge(NetworkAvatarSpawner spawner)
        {
            m_spawner = spawner;
        }

        public void SetRequestSink(IEditableItemRequestSink? sink)
        {
            m_sink = sink;
        }

        public int SessionSerial => m_sessionSerial;

        public void Pump()
        {
            Project? project = GameManager.Project;
            // Compared by reference, so leaving a world (Project becomes null) also counts as a
            // change and empties the caches.
            if (!ReferenceEquals(project, m_project))
            {
                m_project = project;
                m_sessionSerial++;
                // A new Project is a new authoritative identity domain. Carrying ItemData IDs across sessions
                // causes duplicate complete snapshots and can collide with the new host's next sequential IDs.
                m_hostItemCache.Clear();
                m_itemDataCache.Clear();
                m_truth = null;
                m_memory = null;
            }
            if (m_project == null) return;
            // Looked up only while null, so repeated pumps cost nothing once found; a subsystem
            // that is missing is searched for again on each pump.
            m_truth ??= m_project.FindSubsystem<SuSubsystemTruthTableCircuitBlockBehavior>();
            m_memory ??= m_project.FindSubsystem<SuSubsystemMemoryBankBlockBehavior>();
        }

        /// <summary>
        /// Clears target, then fills it with every truth-table entry followed by every memory-bank
        /// entry, each kind sorted by id. Fails with a reason if either subsystem is missing or a
        /// capture throws.
        /// </summary>
        public bool TryCapture(List<ItemEntry> target, out long fingerprint, out string? reason)
        {
            target?.Clear();
            fingerprint = 0;
            reason = null;
            Pump();
            if (m_truth == null || m_memory == null) { reason = "editable-item-subsystem-missing"; return false; }
            try
            {
                Append(target, (int)EditableItemKind.TruthTable, m_truth.CaptureNetworkItemDataBytes());
                Append(target, (int)EditableItemKind.MemoryBank, m_memory.CaptureNetworkItemDataBytes());
                // Entries have a fixed order, so the same world data always gives the same
                // fingerprint.
                fingerprint = Hash(target);
                return true;
            }
            catch (Exception ex) { reason = "editable-item-capture:" + ex.GetType().Name + ":" + ex.Message; return false; }
        }

        /// <summary>
        /// Applies entries in order and stops at the first unknown kind or exception; entries
        /// before the failure stay applied and cached.
        /// </summary>
        public bool TryApply(IReadOnlyList<ItemEntry> entries, out string? reason)
        {
            reason = null;
            Pump();
            if (m_truth == null || m_memory == null) { reason = "editable-item-subsystem-missing"; return false; }
            try
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    ItemEntry e = entries[i];
                    if (e.Kind == (int)EditableItemKind.TruthTable) m_truth.ApplyNetworkItemDataBytes(e.DataId, e.Data);
                    else if (e.Kind == (int)EditableItemKind.MemoryBank) m_memory.ApplyNetworkItemDataBytes(e.DataId, e.Data);
                    else { reason = "editable-item-kind:" + e.Kind; return false; }
                    // Cached only after the subsystem accepted the bytes, so TryReapplyCachedItem
                    // can restore them later.
                    m_itemDataCache[CacheKey(e.Kind, e.DataId)] = e.Data;
                }
                return true;
            }
            catch (Exception ex) { reason = "editable-item-apply:" + ex.GetType().Name + ":" + ex.Message; return false; }
        }

        /// <summary>
        /// Restores cached bytes only for an id the subsystem no longer has. Returns true when the
        /// id is already present (nothing is written) or was restored. Returns false when the id is
        /// outside 0..999, nothing is cached, a subsystem is missing, the kind is unknown, or the
        /// apply throws.
        /// </summary>
        public bool TryReapplyCachedItem(int kind, int dataId)
        {
            // Checked before Pump, so out-of-range ids never touch subsystem state.
            if (dataId < 0 || dataId >= 1000) return false;
            Pump();
            if (!m_itemDataCache.TryGetValue(CacheKey(kind, dataId), out byte[]? data)) return false;
            if (m_truth == null || m_memory == null) return false;
            try
            {
                if (kind == (int)EditableItemKind.TruthTable)
                {
                    // A native baseline that preserved the same valid ItemData id must NEVER be overwritten by a
                    // one-block cache. Reapply only when the id is actually missing from the current subsystem.
                    if (m_truth.GetItemData(dataId) != null) return true;
                    m_truth.ApplyNetworkItemDataBytes(dataId, data);
                }
                else if (kind == (int)EditableItemKind.MemoryBank)
                {
                    if (m_memory.GetItemData(dataId) != null) return true;
                    m_memory.ApplyNetworkItemDataBytes(dataId, data);
                }
                else return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Immediate local/client feedback only.  Authoritative bytes still replace it later.</summary>
        public bool ApplyClientOptimisticItem(int kind, int dataId, byte[] data)
        {
            Pump();
            try
            {
                // A missing subsystem is skipped through ?. and the bytes are still cached, so the
                // method returns true even when nothing was applied.
                if (kind == (int)EditableItemKind.TruthTable) m_truth?.ApplyNetworkItemDataBytes(dataId, data);
                else if (kind == (int)EditableItemKind.MemoryBank) m_memory?.ApplyNetworkItemDataBytes(dataId, data);
                else return false;
                m_itemDataCache[CacheKey(kind, dataId)] = data ?? Array.Empty<byte>();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Checks that the slot still holds expectedValue and is not empty. It then records the
        /// slot as pending and passes the request to the sink; the result and reason come from the
        /// sink.
        /// </summary>
        public bool SubmitClientItemEdit(int kind, IInventory inventory, int slotIndex, ComponentPlayer player, int expectedValue, byte[] baseData, byte[] data, out string? reason)
        {
            reason = null; Pump();
            if (inventory == null || slotIndex < 0 || slotIndex >= inventory.SlotsCount) { reason = "item-slot-invalid"; return false; }
            if (inventory.GetSlotCount(slotIndex) <= 0 || inventory.GetSlotValue(slotIndex) != expectedValue) { reason = "item-slot-changed"; return false; }
            if (m_sink == null) { reason = "editable-item-sink-missing"; return false; }
            // Recorded before submission so the host's later reply lands in this slot even if the
            // active slot changes meanwhile.
            m_pendingItemInventory = inventory;
            m_pendingItemSlot = slotIndex;
            // Request id 0L; both the base and the new payload go to the host.
            var request = new EditableItemEditRequestData(0L, kind, slotIndex, expectedValue, baseData, data);
            return m_sink.TrySubmitItemEdit(in request, out reason);
        }

        public bool TryCopyItemDataToBlock(int x, int y, int z, int contents, int itemDataId, out string? reason)
        {
            reason = null; Pump();
            // Only the two editable block contents map to a kind; any other contents value gives
            // -1 and is rejected.
            int kind = contents == TruthTableCircuitBlock.Index ? (int)EditableItemKind.TruthTable : contents == MemoryBankBlock.Index ? (int)EditableItemKind.MemoryBank : -1;
            if (kind < 0) { reason = "not-editable-contents"; return false; }
            // Captures the whole id-to-bytes dictionary of that kind and picks the one id from it.
            Dictionary<int, byte[]>? items = kind == (int)EditableItemKind.TruthTable ? m_truth?.CaptureNetworkItemDataBytes() : m_memory?.CaptureNetworkItemDataBytes();
            if (items == null || !items.TryGetValue(itemDataId, out byte[]? data)) { reason = "item-data-missing:" + itemDataId; return false; }
            IEditableBlockContentHost? host = FindBlockHost(kind);
            if (host == null) { reason = "block-host-missing"; return false; }
            return host.ApplyContent(x, y, z, contents, data, true, out reason);
        }

        /// <summary>
        /// Returns the first block-content host of the matching kind in the Project last seen by
        /// Pump, or null when no Project is known.
        /// </summary>
        private IEditableBlockContentHost? FindBlockHost(int kind)
        {
            Project? project = m_project;
            if (project == null) return null;
            foreach (IEditableBlockContentHost host in project.FindSubsystems<IEditableBlockContentHost>())
                if (host != null && host.EditableKind == kind) return host;
            return null;
        }

        /// <summary>
        /// Optimistically refresh only the clicked client's cache at an id already chosen by the authoritative
        /// slot.
        /// </summary>
        public bool ApplyClientOptimisticItemAtExistingId(int kind, int dataId, byte[] data)
        {
            // Id 0 and negatives are rejected; the cache is updated only when the subsystem
            // accepted the store at that exact id.
            if (dataId <= 0 || dataId >= 1000) return false; Pump();
            if (kind == (int)EditableItemKind.TruthTable) { if (m_truth == null || !m_truth.StoreNetworkItemDataAtId(data, dataId)) return false; }
            else if (kind == (int)EditableItemKind.MemoryBank) { if (m_memory == null || !m_memory.StoreNetworkItemDataAtId(data, dataId)) return false; }
            else return false;
            m_itemDataCache[CacheKey(kind, dataId)] = data ?? Array.Empty<byte>();
            return true;
        }

        /// <summary>
        /// Host side of a client edit. It finds the client's inventory and checks that the slot
        /// still holds the expected value and block contents of the requested kind. It stores the
        /// payload, writes the resulting value back into the whole stack, and returns the id, value
        /// and bytes to send back to the client.
        /// </summary>
        public bool TryApplyHostItemEdit(int clientId, in EditableItemEditRequestData request, out int dataId, out int authoritativeValue, out byte[]? authoritativeData, out string? reason)
        {
            dataId = -1; authoritativeValue = 0; authoritativeData = null; reason = null; Pump();
            if (m_truth == null || m_memory == null) { reason = "editable-item-subsystem-missing"; return false; }
            PlayerData? player;
            if (m_spawner == null || !m_spawner.TryGet(clientId, out player) || player?.ComponentPlayer?.ComponentMiner?.Inventory == null) { reason = "client-" + clientId + "-inventory-missing"; return false; }
            var inventory = player.ComponentPlayer.ComponentMiner.Inventory;
            int slot = request.SlotIndex;
            if (slot < 0 || slot >= inventory.SlotsCount || inventory.GetSlotCount(slot) <= 0) { reason = "slot-invalid:" + slot; return false; }
            int expected = inventory.GetSlotValue(slot);
            // Both checks are needed: the value must be unchanged, and its contents must be the
            // block of the requested kind, so a payload can't be stored under the other
            // subsystem's ids.
            if (expected != request.ExpectedValue || Game.Terrain.ExtractContents(expected) != EditableKinds.BlockContents(request.Kind)) { reason = "slot-value-changed"; return false; }

            int oldId = Game.Terrain.ExtractData(expected);
            int newId;
            // Example: a slot whose data field is 12 is overwritten in place at id 12, so the
            // value stays the same; a slot with data 0 gets a freshly allocated id, such as 3,
            // which ReplaceData writes into the value.
            if (oldId > 0 && oldId < 1000)
            {
                // Targeted edits need not repeat the complete previous ItemData.  The existing
                // inventory value identifies the exact object to mutate.
                bool stored = request.Kind == (int)EditableItemKind.TruthTable
                    ? m_truth.StoreNetworkItemDataAtId(request.Data, oldId)
                    : m_memory.StoreNetworkItemDataAtId(request.Data, oldId);
                newId = stored ? oldId : -1;
            }
            else
                newId = request.Kind == (int)EditableItemKind.TruthTable
                    ? m_truth.StoreNetworkItemDataBytes(request.Data)
                    : m_memory.StoreNetworkItemDataBytes(request.Data);
            // Covers both a failed in-place store (-1) and an allocated id outside the range a
            // slot value can carry here.
            if (newId < 0 || newId >= 1000) { reason = "store-failed"; return false; }
            authoritativeValue = Game.Terrain.ReplaceData(expected, newId);
            // The whole stack takes the new data id and keeps its count.
            int count = inventory.GetSlotCount(slot);
            // Removing the full count and re-adding the same count swaps the value without
            // changing stack size.
            inventory.RemoveSlotItems(slot, count); inventory.AddSlotItems(slot, authoritativeValue, count);
            dataId = newId; authoritativeData = request.Data;
            CacheHostItem(request.Kind, newId, request.Data);
            return true;
        }

        /// <summary>
        /// The host's own edit: same store-in-place-or-allocate rule as TryApplyHostItemEdit, but
        /// the caller provides the inventory and there is no client lookup or contents check.
        /// </summary>
        public bool TryApplyHostLocalItemEdit(int kind, IInventory? inventory, int slotIndex, int expectedValue, byte[] data, out int dataId, out int authoritativeValue, out string? reason)
        {
            dataId = -1; authoritativeValue = 0; reason = null; Pump();
            if (inventory == null || slotIndex < 0 || slotIndex >= inventory.SlotsCount || inventory.GetSlotCount(slotIndex) <= 0 || inventory.GetSlotValue(slotIndex) != expectedValue) { reason = "local-slot-changed"; return false; }
            int oldId = Game.Terrain.ExtractData(expectedValue);
            int newId;
            if (oldId > 0 && oldId < 1000)
                newId = (kind == (int)EditableItemKind.TruthTable
                    ? m_truth.StoreNetworkItemDataAtId(data, oldId)
                    : m_memory.StoreNetworkItemDataAtId(data, oldId)) ? oldId : -1;
            else
                newId = kind == (int)EditableItemKind.TruthTable
                    ? m_truth.StoreNetworkItemDataBytes(data)
                    : m_memory.StoreNetworkItemDataBytes(data);
            if (newId < 0) return false;
            authoritativeValue = Game.Terrain.ReplaceData(expectedValue, newId);
            int count = inventory.GetSlotCount(slotIndex);
            inventory.RemoveSlotItems(slotIndex, count);
            inventory.AddSlotItems(slotIndex, authoritativeValue, count);
            dataId = newId;
            CacheHostItem(kind, newId, data);
            // Logs payload size and first byte only, never the full payload.
            ModLog.Info("[ZalneRex][editable-item] host local edit kind=" + kind + " slot=" + slotIndex + " dataId=" + newId + " payloadBytes=" + (data == null ? 0 : data.Length) + " first=" + (data != null && data.Length > 0 ? data[0].ToString() : "0"));
            return true;
        }

        /// <summary>
        /// Client side of the host's reply. It writes authoritativeValue into the pending slot if
        /// one was recorded, otherwise into the given slot, and always clears the pending state
        /// unless an exception occurs.
        /// </summary>
        public bool TryApplyAuthoritativeItem(int kind, int dataId, int authoritativeValue, IInventory? inventory, int slotIndex, out string? reason)
        {
            reason = null; Pump();
            try
            {
                if (m_pendingItemInventory != null && m_pendingItemSlot >= 0)
                {
                    inventory = m_pendingItemInventory;
                    slotIndex = m_pendingItemSlot;
                }
                // Only rewrites when the value is non-zero and differs. Example: after an in-place
                // edit the host returns the same value, so the stack stays untouched; with a new
                // id the stack is rebuilt.
                if (inventory != null && slotIndex >= 0 && slotIndex < inventory.SlotsCount && authoritativeValue != 0 && authoritativeValue != inventory.GetSlotValue(slotIndex))
                {
                    int count = inventory.GetSlotCount(slotIndex);
                    inventory.RemoveSlotItems(slotIndex, count); inventory.AddSlotItems(slotIndex, authoritativeValue, count);
                }
                m_pendingItemInventory = null;
                m_pendingItemSlot = -1;
                return true;
            }
            catch (Exception ex) { reason = "apply-item-slot:" + ex.GetType().Name + ":" + ex.Message; return false; }
        }

        /// <summary>
        /// Returns the local player's inventory and its active slot, or null with activeSlot -1
        /// when there is no Project or local player.
        /// </summary>
        public IInventory? FindLocalInventory(out int activeSlot)
        {
            activeSlot = -1; Pump();
            Project? project = m_project;
            if (project == null || m_spawner == null || !m_spawner.TryGetLocalPlayer(project, out PlayerData? player, out _)) return null;
            ComponentMiner? miner = player?.ComponentPlayer?.ComponentMiner;
            int? slot = miner?.Inventory?.ActiveSlotIndex;
            activeSlot = slot ?? -1;
            return miner?.Inventory;
        }

        /// <summary>
        /// Writes the same array into both caches; ids outside 0..999 are ignored.
        /// </summary>
        private void CacheHostItem(int kind, int dataId, byte[] data)
        {
            if (dataId < 0 || dataId >= 1000) return;
            byte[] bytes = data ?? Array.Empty<byte>();
            m_hostItemCache[CacheKey(kind, dataId)] = bytes;
            m_itemDataCache[CacheKey(kind, dataId)] = bytes;
        }

        /// <summary>
        /// Refresh the item-data cache from both subsystems.  Inventory is never edited here;
        /// cache failure only disables a later copy/restore comparison.
        /// </summary>
        private void CaptureCurrentItemData()
        {
            // Copies every non-empty entry from both subsystems into the item-data cache; empty
            // payloads never replace a cached one.
            try
            {
                if (m_truth != null)
                    foreach (KeyValuePair<int, byte[]> item in m_truth.CaptureNetworkItemDataBytes())
                    {
                        if (item.Value == null || item.Value.Length == 0) continue;
                            m_itemDataCache[CacheKey((int)EditableItemKind.TruthTable, item.Key)] = item.Value;
                    }
                if (m_memory != null)
                    foreach (KeyValuePair<int, byte[]> item in m_memory.CaptureNetworkItemDataBytes())
                    {
                        if (item.Value == null || item.Value.Length == 0) continue;
                        m_itemDataCache[CacheKey((int)EditableItemKind.MemoryBank, item.Key)] = item.Value;
                    }
            }
            catch (Exception) { /* Capture is an optimization; never turn a missing fallback into a host crash. */ }
        }

        /// <summary>
        /// Adds host-cached items to target unless target already has that kind and id, so captured
        /// entries take precedence. Keys that don't parse back into two integers are skipped.
        /// </summary>
        private void AppendHostCache(List<ItemEntry> target)
        {
            if (target == null || m_hostItemCache.Count == 0) return;
            foreach (KeyValuePair<string, byte[]> item in m_hostItemCache)
            {
                string[] p = item.Key.Split(':');
                if (p.Length != 2 || !int.TryParse(p[0], out int kind) || !int.TryParse(p[1], out int dataId)) continue;
                bool duplicate = false;
                for (int i = 0; i < target.Count; i++) if (target[i].Kind == kind && target[i].DataId == dataId) { duplicate = true; break; }
                if (!duplicate) target.Add(new ItemEntry(kind, dataId, item.Value));
            }
        }
        /// <summary>
        /// Example: kind 1, id 7 becomes "1:7"; AppendHostCache splits on ':' to read it back.
        /// </summary>
        private static string CacheKey(int kind, int dataId) { return kind.ToString() + ":" + dataId.ToString(); }

        /// <summary>
        /// Sorts ids so dictionary order never affects entry order or the fingerprint.
        /// </summary>
        private static void Append(List<ItemEntry> target, int kind, Dictionary<int, byte[]> items)
        {
            if (target == null || items == null) return;
            var ids = new List<int>(items.Keys); ids.Sort();
            for (int i = 0; i < ids.Count; i++) target.Add(new ItemEntry(kind, ids[i], items[ids[i]] ?? Array.Empty<byte>()));
        }

        /// <summary>
        /// Uses the 64-bit FNV-1a constants, folding in kind, id and then each payload byte per
        /// entry. The result depends on order, and an empty list returns the starting constant.
        /// </summary>
        private static long Hash(IReadOnlyList<ItemEntry> entries)
        {
            long h = unchecked((long)1469598103934665603UL);
            for (int i = 0; i < entries.Count; i++) { h ^= (uint)entries[i].Kind; h *= 1099511628211L; h ^= (uint)entries[i].DataId; h *= 1099511628211L; byte[]? d = entries[i].Data; if (d != null) for (int j = 0; j < d.Length; j++) { h ^= d[j]; h *= 1099511628211L; } }
            return h;
        }
    }
}
