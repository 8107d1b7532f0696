/*
 * Lets truth-table circuit blocks and memory-bank blocks be edited through the editable-content
 * bridges, both as placed blocks and as inventory items. A block edit runs OnEditBlock, then
 * BeginEdit, then Submit. BeginEdit snapshots the stored content as baseData and a revision, then
 * opens a dialog on a copy; on close, Submit encodes the draft and either sends it to the client
 * bridge or applies it locally on the host. The bridge reads and writes per-position content
 * through CaptureContent, ApplyContent and DropContent, and a host-authoritative apply also
 * re-queues the circuit element. Item data lives in the base class's private m_itemsData table,
 * reached by reflection for network snapshots and installs, and problem logs are throttled per
 * key.
 */
using System;
using System.Reflection;
using Engine;
using Game;
using LanriZo.Net;

namespace LanriZo.Engine
{
	/// <summary>
	/// Block behavior for editable kind 1; every block value, item value and applied content must
	/// carry contents 188 before anything is opened or stored.
	/// </summary>
	public sealed class SuSubsystemTruthTableCircuitBlockBehavior : SubsystemTruthTableCircuitBlockBehavior, IEditableBlockContentHost
	{
		private const int Contents = 188;

		/// <summary>
		/// The literal 1 passed to every bridge call in this class must stay equal to this kind.
		/// </summary>
		public int EditableKind => 1;

		/// <summary>
		/// Evaluated on each access; it is null when the terrain is not a SuSubsystemTerrain or
		/// when either link in the chain is missing.
		/// </summary>
		private EditableBlockBridge Bridge
			=> (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.EditableBlocks;

		// 真值表：方块内容编辑入口。
		public override bool OnEditBlock(int x, int y, int z, int value, ComponentPlayer componentPlayer)
		{
			EditableBlockBridge bridge = Bridge;
			// Without a bridge, client replicas refuse the edit, while any other side falls back
			// to the base editor and edits the data directly.
			if (bridge == null)
			{
				// 客户端副本没挂可编辑内容桥：不本地写副本内容，记下原因并拒绝打开对话框。
				if (ReplicaGates.IsClient(SubsystemTerrain))
				{
					LogProblem("no-bridge", "客户端副本没有可编辑内容桥 → 拒绝打开真值表对话框（不本地写副本内容）");
					// Returns true, the same value every refusal in this class uses, without
					// touching the replica's stored table.
					return true;
				}
				return base.OnEditBlock(x, y, z, value, componentPlayer);
			}
			return BeginEdit(bridge, x, y, z, value, componentPlayer);
		}

		private bool BeginEdit(EditableBlockBridge bridge, int x, int y, int z, int value,
			ComponentPlayer componentPlayer)
		{
			// With no player there is no GUI to host the dialog, so the edit is dropped as
			// handled.
			if (componentPlayer == null)
			{
				return true;
			}
			// The contents bits of the packed value decide whether this is a truth-table block.
			// The log key includes the wrong id, so each distinct id gets its own throttle window.
			int contents = Game.Terrain.ExtractContents(value);
			if (contents != Contents)
			{
				LogProblem("contents:" + contents, "真值表编辑入口的 contents=" + contents
					+ " 不是 " + Contents + " → 不打开对话框");
				return true;
			}
			Point3 point = new Point3(x, y, z);
			// Absent data is treated as a default table, so baseData is always a real encoding and
			// the draft is never null.
			TruthTableData current = GetBlockData(point) ?? new TruthTableData();
			// Captured before the dialog opens. It is sent unchanged beside the desired bytes, so
			// it records the state the edit started from.
			byte[] baseData = EditableEngineContent.EncodeTruthTable(current);
			// Read when the dialog opens, not when it is accepted, so it pairs with baseData as
			// one snapshot.
			int baseRevision = bridge.GetClientRevision(1, x, y, z);
			// The dialog edits a copy, so cancelling leaves the stored table untouched; stored
			// data changes only through the bridge calls in Submit.
			TruthTableData draft = (TruthTableData)current.Copy();
			DialogsManager.ShowDialog(componentPlayer.GuiWidget,
				new EditTruthTableDialog(draft, delegate (bool accepted)
				{
					// A cancelled dialog sends nothing and leaves no pending edit.
					if (!accepted)
					{
						return;
					}
					// Encoded after the dialog has mutated the draft, so it carries the user's
					// final table.
					byte[] desired = EditableEngineContent.EncodeTruthTable(draft);
					// 提交：客户端送权威端；主机在位就本地直改。
					Submit(bridge, x, y, z, value, contents, baseRevision, baseData, desired);
				}));
			return true;
		}

		// 提交：客户端送权威端；主机在位就本地直改。
		// 主机直改（TryApplyHostLocalEdit）第 1 参是可编辑种类（1=真值表），不是 contents。
		private void Submit(EditableBlockBridge bridge, int x, int y, int z, int value, int contents,
			int baseRevision, byte[] baseData, byte[] desired)
		{
			// The client path passes the contents id and the base snapshot; the host path below
			// passes the raw cell value instead. Either failure reason is forwarded to
			// NotifyEditRejected.
			if (ReplicaGates.IsClient(SubsystemTerrain))
			{
				if (!bridge.SubmitClientEdit(1, x, y, z, contents,
					baseRevision, baseData, desired, out string immediate))
				{
					bridge.NotifyEditRejected(1, x, y, z, immediate);
				}
				return;
			}
			// On the host the edit is applied at once through the bridge; the first out value is
			// ignored and only the reason is used on failure.
			if (!bridge.TryApplyHostLocalEdit(1, x, y, z, value, desired,
				out _, out string reason))
			{
				bridge.NotifyEditRejected(1, x, y, z, reason);
			}
		}

		/// <summary>
		/// Always returns true: a position with no stored table encodes as a default table, so the
		/// bridge always receives bytes.
		/// </summary>
		public bool CaptureContent(int x, int y, int z, out byte[] data, out string reason)
		{
			reason = null;
			TruthTableData current = GetBlockData(new Point3(x, y, z));
			data = EditableEngineContent.EncodeTruthTable(current ?? new TruthTableData());
			return true;
		}

		/// <summary>
		/// Checks the contents id first, then decodes. Either failure returns false with a reason
		/// and leaves the stored table unchanged.
		/// </summary>
		public bool ApplyContent(int x, int y, int z, int contents, byte[] data,
			bool hostAuthoritative, out string reason)
		{
			reason = null;
			if (contents != Contents)
			{
				reason = "contents=" + contents + " 不是真值表（" + Contents + "）";
				return false;
			}
			if (!EditableEngineContent.TryDecodeTruthTable(data, out TruthTableData decoded, out reason))
			{
				return false;
			}
			// The table is stored before the simulation is queued, so the solver reads the new
			// table when the element runs.
			SetBlockData(new Point3(x, y, z), decoded);
			// Only host-authoritative applies re-queue the circuit; other applies just store the
			// table.
			if (hostAuthoritative)
			{
				QueueHostSimulation(x, y, z);
			}
			return true;
		}

		public void DropContent(int x, int y, int z)
		{
			// Storing null clears the position's table, so a later capture encodes a default
			// table.
			SetBlockData(new Point3(x, y, z), null);
		}

		// 权威端在位时：改了真值表就重新排队求解，让电路当场响应新表。
		private void QueueHostSimulation(int x, int y, int z)
		{
			// Everything is inside one try because the content is already stored; any failure here
			// only delays the circuit and is logged.
			try
			{
				SubsystemTerrain terrain = SubsystemTerrain;
				if (terrain?.Terrain == null)
				{
					return;
				}
				int value = terrain.Terrain.GetCellValue(x, y, z);
				// Re-reads the live cell, so if the block at this position has changed since the
				// content arrived, nothing is queued.
				if (Game.Terrain.ExtractContents(value) != Contents)
				{
					return;
				}
				// Guards the index into the block table before it is read.
				if (BlocksManager.Blocks == null || Contents >= BlocksManager.Blocks.Length)
				{
					return;
				}
				Block block = BlocksManager.Blocks[Contents];
				if (block is not TruthTableCircuitBlock truthBlock)
				{
					LogProblem("queue-block", "contents=" + Contents
						+ " 不是 TruthTableCircuitBlock（" + BlocksManager.Blocks[Contents]?.GetType().Name
						+ "）→ 内容已落地，但没排队电路模拟");
					return;
				}
				// The face comes from the live cell value and selects which electric element at
				// this position is queued.
				int face = truthBlock.GetFace(value);
				SubsystemElectricity electricity = Project?.FindSubsystem<SubsystemElectricity>(false);
				if (electricity == null)
				{
					LogProblem("queue-electricity", "找不到 SubsystemElectricity → 真值表内容已落地，但没排队电路模拟"
						+ "（电路要等下一次自然求解）");
					return;
				}
				ElectricElement element = electricity.GetElectricElement(x, y, z, face);
				if (element != null)
				{
					// Queued for the step after the current one, so the element re-evaluates with
					// the new table on the next circuit step.
					electricity.QueueElectricElementForSimulation(element, electricity.CircuitStep + 1);
				}
			}
			catch (Exception e)
			{
				LogProblem("queue-fault", "真值表电路重新排队异常（" + e.GetType().Name + " " + e.Message
					+ "）→ 内容已落地，电路可能晚一拍");
			}
		}

		// 问题日志节流：同一 key 在间隔内只记一次，别刷屏。
		private readonly System.Collections.Generic.Dictionary<string, long> m_lastProblemMs
			= new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);

		/// <summary>
		/// A 10000 ms window, so each key logs at most once every 10 seconds.
		/// </summary>
		private const int ProblemLogMs = 10000;

		private void LogProblem(string key, string message)
		{
			// RealTime is in seconds, so it is scaled to milliseconds. Example: a log at 5.0 s
			// stores 5000; a repeat at 12.0 s gives 7000 < 10000 and is dropped; one at 15.2 s
			// gives 10200 and logs.
			long now = (long)(Time.RealTime * 1000);
			if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
			{
				return;
			}
			// The timestamp is refreshed only when a line is written, so the window runs from the
			// last emitted message, not the last attempt.
			m_lastProblemMs[key] = now;
			ModLog.Warn("[ZalneRex] Truth table: " + message);
		}

		// === 物品编辑：客户端上交权威端，主机在位就本地直改 ===

		public override bool OnEditInventoryItem(IInventory inventory, int slotIndex,
			ComponentPlayer componentPlayer)
		{
			// The info line is written on every item edit attempt, before any guard, including
			// when the base editor is used.
			EditableItemBridge itemBridge = (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.EditableItems;
			ModLog.Info("[ZalneRex][editable-item] inventory edit entry kind=" + EditableKinds.Name(1)
				+ " bridge=" + (itemBridge != null) + " client="
				+ ReplicaGates.IsClient(SubsystemTerrain) + " slot=" + slotIndex);
			if (itemBridge == null)
			{
				// 没有物品编辑桥时走原版入口。
				return base.OnEditInventoryItem(inventory, slotIndex, componentPlayer);
			}
			// An invalid slot, an empty stack or a missing player ends the edit as handled without
			// opening a dialog.
			if (inventory == null || componentPlayer == null || slotIndex < 0
				|| slotIndex >= inventory.SlotsCount || inventory.GetSlotCount(slotIndex) <= 0)
			{
				return true;
			}
			int value = inventory.GetSlotValue(slotIndex);
			if (Game.Terrain.ExtractContents(value) != Contents)
			{
				return true;
			}
			// The data bits of the slot value are the item's id in the item-data table; the same
			// id is reused for the optimistic local update.
			int dataId = Game.Terrain.ExtractData(value);
			TruthTableData current = GetItemData(dataId);
			// Missing item data encodes as a default table, so baseData always has bytes to send.
			byte[] baseData = EditableEngineContent.EncodeTruthTable(current ?? new TruthTableData());
			// The pattern match only tests for non-null; the dialog gets a copy so that cancelling
			// leaves the table entry unchanged.
			TruthTableData draft = current is TruthTableData currentTable
				? (TruthTableData)currentTable.Copy()
				: new TruthTableData();
			DialogsManager.ShowDialog(componentPlayer.GuiWidget,
				new EditTruthTableDialog(draft, delegate (bool accepted)
				{
					if (!accepted)
					{
						return;
					}
					byte[] desired = EditableEngineContent.EncodeTruthTable(draft);
					if (ReplicaGates.IsClient(SubsystemTerrain))
					{
						// The original slot value is sent as the expected value. On rejection the
						// player sees the reason and the optimistic update is skipped.
						if (!itemBridge.SubmitClientItemEdit(1, inventory, slotIndex,
							componentPlayer, value, baseData, desired, out string immediate))
						{
							componentPlayer.ComponentGui?.DisplaySmallMessage(
								"Truth table item edit rejected: " + immediate, Color.White, true, false);
							return;
						}
						// 发出后把已有物品 id 的本地副本乐观换成新值（不分配新 id）。
						itemBridge.ApplyClientOptimisticItemAtExistingId(1,
							Game.Terrain.ExtractData(value), desired);
						return;
					}
					// The host edits the slot in place. Success is not checked directly; only a
					// non-empty reason is logged, under a shared throttled key.
					itemBridge.TryApplyHostLocalItemEdit(1, inventory,
						slotIndex, value, desired, out _, out _, out string reason);
					if (!string.IsNullOrEmpty(reason))
					{
						LogProblem("item-host", reason);
					}
				}));
			return true;
		}

		// === 物品数据表的网络接口 ===
		// 物品数据表经反射读取基类的 m_itemsData；失败一律返回空/负数/false。

		private System.Collections.Generic.Dictionary<int, TruthTableData> TruthItemData()
		{
			// Returns the live base-class dictionary, so writes go straight into the behavior's
			// storage. The result is null if the field lookup failed or the value has a different
			// type.
			return s_truthItemData?.GetValue(this) as System.Collections.Generic.Dictionary<int, TruthTableData>;
		}

		/// <summary>
		/// Looked up once on the closed generic base type; it stays null if no such field exists,
		/// which makes every network method below do nothing.
		/// </summary>
		private static readonly FieldInfo s_truthItemData
			= typeof(SubsystemEditableItemBehavior<TruthTableData>).GetField("m_itemsData",
				BindingFlags.Instance | BindingFlags.NonPublic);

		// 主机快照：数据 id → SaveString。
		public System.Collections.Generic.Dictionary<int, string> CaptureNetworkItemData()
		{
			// Maps each item id to its SaveString text; a null entry becomes an empty string, and
			// a missing table gives an empty map.
			var result = new System.Collections.Generic.Dictionary<int, string>();
			var data = TruthItemData();
			if (data == null)
			{
				return result;
			}
			foreach (var pair in data)
			{
				result[pair.Key] = pair.Value?.SaveString() ?? string.Empty;
			}
			return result;
		}

		public System.Collections.Generic.Dictionary<int, byte[]> CaptureNetworkItemDataBytes()
		{
			var result = new System.Collections.Generic.Dictionary<int, byte[]>();
			var data = TruthItemData();
			if (data == null)
			{
				return result;
			}
			foreach (var pair in data)
			{
				// Uses the same byte encoder as block content, so item and block payloads share
				// one format.
				result[pair.Key] = EditableEngineContent.EncodeTruthTable(pair.Value);
			}
			return result;
		}

		// 解码后经 StoreItemDataAtUniqueId 装填；解码失败返回 -1。
		public int StoreNetworkItemDataBytes(byte[] payload)
		{
			// On a decode failure it returns -1 and stores nothing; otherwise the base class
			// allocates a fresh id and returns it.
			if (!EditableEngineContent.TryDecodeTruthTable(payload, out TruthTableData data, out _))
			{
				return -1;
			}
			return StoreItemDataAtUniqueId(data);
		}

		// 安装到已知物品 id，不分配新 id；解码失败返回 false。
		public bool StoreNetworkItemDataAtId(byte[] payload, int dataId)
		{
			// Accepts ids 1 through 999 only. For example, 0 and 1000 return false before any
			// decoding.
			if (dataId <= 0 || dataId >= 1000)
			{
				return false;
			}
			if (!EditableEngineContent.TryDecodeTruthTable(payload, out TruthTableData data, out _))
			{
				return false;
			}
			System.Collections.Generic.Dictionary<int, TruthTableData> table = TruthItemData();
			if (table == null)
			{
				return false;
			}
			// Overwrites any entry already at this id without allocating a new one.
			table[dataId] = data;
			return true;
		}

		public void ApplyNetworkItemDataBytes(int dataId, byte[] payload)
		{
			System.Collections.Generic.Dictionary<int, TruthTableData> table = TruthItemData();
			// Accepts ids 0 through 999 and fails silently; a payload that does not decode leaves
			// the existing entry as it was.
			if (table == null || dataId < 0 || dataId >= 1000)
			{
				return;
			}
			if (EditableEngineContent.TryDecodeTruthTable(payload, out TruthTableData data, out _))
			{
				table[dataId] = data;
			}
		}

		// 字符串型：经 SaveString/LoadString 往返。
		public int StoreNetworkItemData(string payload)
		{
			// A null payload is loaded as an empty string, and the parsed table gets a newly
			// allocated id.
			var data = new TruthTableData();
			data.LoadString(payload ?? string.Empty);
			return StoreItemDataAtUniqueId(data);
		}

		public void ApplyNetworkItemData(int dataId, string payload)
		{
			// Same 0 to 999 range. Whatever LoadString produces replaces the entry, with no decode
			// check.
			System.Collections.Generic.Dictionary<int, TruthTableData> table = TruthItemData();
			if (table == null || dataId < 0 || dataId >= 1000)
			{
				return;
			}
			var data = new TruthTableData();
			data.LoadString(payload ?? string.Empty);
			table[dataId] = data;
		}
	}

	/// <summary>
	/// Mirrors the truth-table behavior with kind 2 and contents 186. Its dialog callback has no
	/// accepted flag, so each invocation encodes the draft and submits it.
	/// </summary>
	public sealed class SuSubsystemMemoryBankBlockBehavior : SubsystemMemoryBankBlockBehavior, IEditableBlockContentHost
	{
		private const int Contents = 186;

		/// <summary>
		/// The literal 2 in every bridge call of this class must stay equal to this kind.
		/// </summary>
		public int EditableKind => 2;

		private EditableBlockBridge Bridge
			=> (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.EditableBlocks;

		// 内存条：方块内容编辑入口。
		public override bool OnEditBlock(int x, int y, int z, int value, ComponentPlayer componentPlayer)
		{
			EditableBlockBridge bridge = Bridge;
			if (bridge == null)
			{
				// 同真值表侧：客户端副本没挂可编辑内容桥时记下原因并拒绝打开对话框。
				if (ReplicaGates.IsClient(SubsystemTerrain))
				{
					// Same refusal as the truth-table side; the memory bank's throttle is per
					// instance, so keys never collide with the truth-table log.
					LogProblem("no-bridge", "客户端副本没有可编辑内容桥 → 拒绝打开内存条对话框（不本地写副本内容）");
					return true;
				}
				return base.OnEditBlock(x, y, z, value, componentPlayer);
			}
			return BeginEdit(bridge, x, y, z, value, componentPlayer);
		}

		private bool BeginEdit(EditableBlockBridge bridge, int x, int y, int z, int value,
			ComponentPlayer componentPlayer)
		{
			if (componentPlayer == null)
			{
				return true;
			}
			int contents = Game.Terrain.ExtractContents(value);
			if (contents != Contents)
			{
				LogProblem("contents:" + contents, "内存条编辑入口的 contents=" + contents
					+ " 不是 " + Contents + " → 不打开对话框");
				return true;
			}
			Point3 point = new Point3(x, y, z);
			// Absent data becomes a default bank, so both the snapshot and the draft exist.
			MemoryBankData current = GetBlockData(point) ?? new MemoryBankData();
			byte[] baseData = EditableEngineContent.EncodeMemoryBank(current);
			// Revision and base bytes are taken together when the dialog opens.
			int baseRevision = bridge.GetClientRevision(2, x, y, z);
			MemoryBankData draft = (MemoryBankData)current.Copy();
			DialogsManager.ShowDialog(componentPlayer.GuiWidget,
				new EditMemoryBankDialog(draft, delegate
				{
					// No cancel check happens here, so the encoded draft is submitted whenever the
					// dialog calls back.
					byte[] desired = EditableEngineContent.EncodeMemoryBank(draft);
					Submit(bridge, x, y, z, value, contents, baseRevision, baseData, desired);
				}));
			return true;
		}

		private void Submit(EditableBlockBridge bridge, int x, int y, int z, int value, int contents,
			int baseRevision, byte[] baseData, byte[] desired)
		{
			if (ReplicaGates.IsClient(SubsystemTerrain))
			{
				if (!bridge.SubmitClientEdit(2, x, y, z, contents,
					baseRevision, baseData, desired, out string immediate))
				{
					bridge.NotifyEditRejected(2, x, y, z, immediate);
				}
				return;
			}
			// The host path passes the raw cell value, not the contents id.
			if (!bridge.TryApplyHostLocalEdit(2, x, y, z, value, desired,
				out _, out string reason))
			{
				bridge.NotifyEditRejected(2, x, y, z, reason);
			}
		}

		public bool CaptureContent(int x, int y, int z, out byte[] data, out string reason)
		{
			reason = null;
			MemoryBankData current = GetBlockData(new Point3(x, y, z));
			data = EditableEngineContent.EncodeMemoryBank(current ?? new MemoryBankData());
			return true;
		}

		public bool ApplyContent(int x, int y, int z, int contents, byte[] data,
			bool hostAuthoritative, out string reason)
		{
			reason = null;
			if (contents != Contents)
			{
				reason = "contents=" + contents + " 不是内存条（" + Contents + "）";
				return false;
			}
			// A decode failure leaves the reason from the decoder and keeps the stored bank.
			if (!EditableEngineContent.TryDecodeMemoryBank(data, out MemoryBankData decoded, out reason))
			{
				return false;
			}
			SetBlockData(new Point3(x, y, z), decoded);
			if (hostAuthoritative)
			{
				QueueHostSimulation(x, y, z);
			}
			return true;
		}

		public void DropContent(int x, int y, int z)
		{
			SetBlockData(new Point3(x, y, z), null);
		}

		private void QueueHostSimulation(int x, int y, int z)
		{
			try
			{
				SubsystemTerrain terrain = SubsystemTerrain;
				if (terrain?.Terrain == null)
				{
					return;
				}
				// As on the truth-table side, the live cell must still hold a memory bank before
				// anything is queued.
				int value = terrain.Terrain.GetCellValue(x, y, z);
				if (Game.Terrain.ExtractContents(value) != Contents)
				{
					return;
				}
				if (BlocksManager.Blocks == null || Contents >= BlocksManager.Blocks.Length)
				{
					return;
				}
				Block block = BlocksManager.Blocks[Contents];
				if (block is not MemoryBankBlock bankBlock)
				{
					LogProblem("queue-block", "contents=" + Contents
						+ " 不是 MemoryBankBlock（" + BlocksManager.Blocks[Contents]?.GetType().Name
						+ "）→ 内容已落地，但没排队电路模拟");
					return;
				}
				int face = bankBlock.GetFace(value);
				SubsystemElectricity electricity = Project?.FindSubsystem<SubsystemElectricity>(false);
				if (electricity == null)
				{
					LogProblem("queue-electricity", "找不到 SubsystemElectricity → 内存条内容已落地，但没排队电路模拟"
						+ "（电路要等下一次自然求解）");
					return;
				}
				ElectricElement element = electricity.GetElectricElement(x, y, z, face);
				if (element != null)
				{
					// Queued for the next circuit step so the bank's outputs refresh from the new
					// data.
					electricity.QueueElectricElementForSimulation(element, electricity.CircuitStep + 1);
				}
			}
			catch (Exception e)
			{
				LogProblem("queue-fault", "内存条电路重新排队异常（" + e.GetType().Name + " " + e.Message
					+ "）→ 内容已落地，电路可能晚一拍");
			}
		}

		private readonly System.Collections.Generic.Dictionary<string, long> m_lastProblemMs
			= new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);

		private const int ProblemLogMs = 10000;

		private void LogProblem(string key, string message)
		{
			// The same 10-second per-key window as the truth-table throttle, but kept in this
			// instance's own dictionary.
			long now = (long)(Time.RealTime * 1000);
			if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
			{
				return;
			}
			m_lastProblemMs[key] = now;
			ModLog.Warn("[ZalneRex] Memory bank: " + message);
		}

		// 见 SuSubsystemTruthTableCircuitBlockBehavior.OnEditInventoryItem。

		public override bool OnEditInventoryItem(IInventory inventory, int slotIndex,
			ComponentPlayer componentPlayer)
		{
			EditableItemBridge itemBridge = (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.EditableItems;
			ModLog.Info("[ZalneRex][editable-item] inventory edit entry kind=" + EditableKinds.Name(2)
				+ " bridge=" + (itemBridge != null) + " client="
				+ ReplicaGates.IsClient(SubsystemTerrain) + " slot=" + slotIndex);
			if (itemBridge == null)
			{
				return base.OnEditInventoryItem(inventory, slotIndex, componentPlayer);
			}
			if (inventory == null || componentPlayer == null || slotIndex < 0
				|| slotIndex >= inventory.SlotsCount || inventory.GetSlotCount(slotIndex) <= 0)
			{
				return true;
			}
			int value = inventory.GetSlotValue(slotIndex);
			if (Game.Terrain.ExtractContents(value) != Contents)
			{
				return true;
			}
			int dataId = Game.Terrain.ExtractData(value);
			// The item id comes from the slot value's data bits; missing data encodes as a default
			// bank.
			MemoryBankData current = GetItemData(dataId);
			byte[] baseData = EditableEngineContent.EncodeMemoryBank(current ?? new MemoryBankData());
			MemoryBankData draft = current is MemoryBankData currentBank
				? (MemoryBankData)currentBank.Copy()
				: new MemoryBankData();
			DialogsManager.ShowDialog(componentPlayer.GuiWidget,
				new EditMemoryBankDialog(draft, delegate
				{
					byte[] desired = EditableEngineContent.EncodeMemoryBank(draft);
					if (ReplicaGates.IsClient(SubsystemTerrain))
					{
						// A rejected client submit only shows a message; nothing is changed
						// locally.
						if (!itemBridge.SubmitClientItemEdit(2, inventory, slotIndex,
							componentPlayer, value, baseData, desired, out string immediate))
						{
							componentPlayer.ComponentGui?.DisplaySmallMessage(
								"Memory bank item edit rejected: " + immediate, Color.White, true, false);
							return;
						}
						// 同真值表：发出后把已有物品 id 的本地副本乐观换成新值。
						itemBridge.ApplyClientOptimisticItemAtExistingId(2,
							Game.Terrain.ExtractData(value), desired);
						return;
					}
					// The host applies the edit directly and logs only a non-empty reason.
					itemBridge.TryApplyHostLocalItemEdit(2, inventory,
						slotIndex, value, desired, out _, out _, out string reason);
					if (!string.IsNullOrEmpty(reason))
					{
						LogProblem("item-host", reason);
					}
				}));
			return true;
		}

		// 内存条的物品数据表网络接口（同真值表）。

		private System.Collections.Generic.Dictionary<int, MemoryBankData> MemoryItemData()
		{
			// Null when the reflected field is missing or holds another type; callers then return
			// empty results or do nothing.
			return s_memoryItemData?.GetValue(this) as System.Collections.Generic.Dictionary<int, MemoryBankData>;
		}

		private static readonly FieldInfo s_memoryItemData
			= typeof(SubsystemEditableItemBehavior<MemoryBankData>).GetField("m_itemsData",
				BindingFlags.Instance | BindingFlags.NonPublic);

		// 主机快照（见 SuSubsystemTruthTableCircuitBlockBehavior 同名方法）。
		public System.Collections.Generic.Dictionary<int, string> CaptureNetworkItemData()
		{
			var result = new System.Collections.Generic.Dictionary<int, string>();
			var data = MemoryItemData();
			if (data == null)
			{
				return result;
			}
			foreach (var pair in data)
			{
				result[pair.Key] = pair.Value?.SaveString() ?? string.Empty;
			}
			return result;
		}

		public System.Collections.Generic.Dictionary<int, byte[]> CaptureNetworkItemDataBytes()
		{
			var result = new System.Collections.Generic.Dictionary<int, byte[]>();
			var data = MemoryItemData();
			if (data == null)
			{
				return result;
			}
			foreach (var pair in data)
			{
				result[pair.Key] = EditableEngineContent.EncodeMemoryBank(pair.Value);
			}
			return result;
		}

		// 见 SuSubsystemTruthTableCircuitBlockBehavior.StoreNetworkItemDataBytes：返回新 id，解码失败返回 -1。
		public int StoreNetworkItemDataBytes(byte[] payload)
		{
			if (!EditableEngineContent.TryDecodeMemoryBank(payload, out MemoryBankData data, out _))
			{
				return -1;
			}
			return StoreItemDataAtUniqueId(data);
		}

		// 同真值表版本：安装到已知 id。
		public bool StoreNetworkItemDataAtId(byte[] payload, int dataId)
		{
			// Ids outside 1 through 999 are refused before decoding.
			if (dataId <= 0 || dataId >= 1000)
			{
				return false;
			}
			if (!EditableEngineContent.TryDecodeMemoryBank(payload, out MemoryBankData data, out _))
			{
				return false;
			}
			System.Collections.Generic.Dictionary<int, MemoryBankData> table = MemoryItemData();
			if (table == null)
			{
				return false;
			}
			table[dataId] = data;
			return true;
		}

		public void ApplyNetworkItemDataBytes(int dataId, byte[] payload)
		{
			System.Collections.Generic.Dictionary<int, MemoryBankData> table = MemoryItemData();
			// Accepts 0 through 999; an undecodable payload keeps the current entry.
			if (table == null || dataId < 0
				|| dataId >= 1000)
			{
				return;
			}
			if (EditableEngineContent.TryDecodeMemoryBank(payload, out MemoryBankData data, out _))
			{
				table[dataId] = data;
			}
		}

		public int StoreNetworkItemData(string payload)
		{
			var data = new MemoryBankData();
			data.LoadString(payload ?? string.Empty);
			return StoreItemDataAtUniqueId(data);
		}

		public void ApplyNetworkItemData(int dataId, string payload)
		{
			System.Collections.Generic.Dictionary<int, MemoryBankData> table = MemoryItemData();
			if (table == null || dataId < 0
				|| dataId >= 1000)
			{
				return;
			}
			// A null payload loads as an empty string and the result always replaces the entry.
			var data = new MemoryBankData();
			data.LoadString(payload ?? string.Empty);
			table[dataId] = data;
		}
	}

	/// <summary>
	/// Immutable record of one item edit request: which slot, the value the slot held, and the base
	/// and desired bytes.
	/// </summary>
	public readonly struct EditableItemEditRequestData
	{
		public EditableItemEditRequestData(long sequence, int kind, int slotIndex, int expectedValue,
			byte[] baseData, byte[] data)
		{
			Sequence = sequence;
			Kind = kind;
			SlotIndex = slotIndex;
			ExpectedValue = expectedValue;
			// Null byte arrays become empty arrays, so readers of BaseData and Data never see
			// null.
			BaseData = baseData ?? Array.Empty<byte>();
			Data = data ?? Array.Empty<byte>();
		}

		public long Sequence { get; }

		public int Kind { get; }

		public int SlotIndex { get; }

		public int ExpectedValue { get; }

		public byte[] BaseData { get; }

		public byte[] Data { get; }
	}
}
