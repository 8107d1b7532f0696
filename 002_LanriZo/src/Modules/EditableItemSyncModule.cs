/*
 * Keeps editable item contents consistent between host and clients, with the host's captured data
 * as the authority. On each poll the host captures items through the bridge into a shared buffer
 * and compares the capture's fingerprint with the last one; when it differs, the host bumps the
 * revision and broadcasts the full list. The host also sends a full copy directly to a joining
 * client or to one that asks. A client requests a full copy once after connecting or after a
 * session change, then validates each incoming state and applies it through the bridge. Client
 * item edits travel as sequenced requests: the host applies them, replies with the authoritative
 * result and rebroadcasts, and the client applies only the result matching its latest sequence.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 赛博真值表 / 内存条物品内容同步。主机 <c>m_itemsData</c> 为权威；主机按周期
    /// 抓取 + 哈希，变化时全量广播，并应答客户端的全量请求。
    /// </summary>
    public sealed class EditableItemSyncModule : IMultiplayerModule, IZalneRexMessageModule, IEditableItemRequestSink
    {
        /// <summary>
        /// Host capture and client request checks run at most once per this many milliseconds;
        /// disconnect and session checks in Tick run on every call.
        /// </summary>
        private const int PollMs = 1000;

        private readonly ModuleDescriptor m_descriptor;
        private readonly EditableItemBridge m_bridge;
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IMessageRegistryPort m_messages;
        private IPeerBroadcastPort m_broadcast;
        private bool m_attached;
        /// <summary>
        /// Filled by every TryCapture; BroadcastFull and SendFullTo serialize whatever it currently
        /// holds, so each send must follow a successful capture.
        /// </summary>
        private readonly List<EditableItemBridge.ItemEntry> m_capture = new List<EditableItemBridge.ItemEntry>(64);
        private readonly List<EditableItemBridge.ItemEntry> m_known = new List<EditableItemBridge.ItemEntry>(64);
        /// <summary>
        /// On the host this means m_fingerprint is a valid baseline; on a client it means a full
        /// request was sent or a state was applied. Clearing it on disconnect, session change or
        /// detach forces a fresh sync.
        /// </summary>
        private bool m_hasKnown;
        private bool m_wasConnected;
        private long m_fingerprint;
        private long m_nextPollMs;
        /// <summary>
        /// The host increments it on each broadcast of changed content; a client overwrites it with
        /// the received revision and reports it as KnownRevision.
        /// </summary>
        private int m_revision;
        /// <summary>
        /// Starts at int.MinValue so the first Tick always sees a different serial and clears
        /// m_hasKnown.
        /// </summary>
        private int m_lastSessionSerial = int.MinValue;
        /// <summary>
        /// Increases by one per submitted edit; a result is processed only when its sequence equals
        /// this value, so replies to earlier edits are ignored.
        /// </summary>
        private long m_pendingSequence;
        /// <summary>
        /// -1 means no edit is waiting for a result; OnItemEditResult reads this to find the target
        /// slot.
        /// </summary>
        private int m_pendingSlot = -1;
        /// <summary>
        /// Reused scratch list of protobuf entries, cleared before each encode and read by
        /// EncodeState.
        /// </summary>
        private readonly List<EditableItemEntry> m_payloadEntries = new List<EditableItemEntry>(64);
        private int m_pendingExpectedValue;
        private int m_pendingKind;

        public EditableItemSyncModule(EditableItemBridge bridge)
        {
            m_bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            m_descriptor = new ModuleDescriptor("editable-item-sync", "真值表 / 内存条物品内容同步（主机权威）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "editable.item.sync" },
                HotPluggable = true,
            };
        }

        public ModuleDescriptor Descriptor => m_descriptor;
        public string ModuleId => m_descriptor.Id;
        public bool IsAttached => m_attached;

        public void Attach(IModuleContext context)
        {
            m_context = context;
            // Without transport or control ports Attach returns before setting m_attached, so Tick
            // does nothing and no handlers are registered.
            if (!context.TryGetPort(out m_transport) || m_transport == null) { Log("没有传输端口 → 物品内容同步不启用"); return; }
            if (!context.TryGetPort(out m_control) || m_control == null) { Log("没有通道控制端口 → 物品内容同步不启用"); return; }
            // The broadcast port is optional; without it BroadcastFull only logs and joiners still
            // get direct copies.
            context.TryGetPort(out m_broadcast);
            // Lets the bridge route local edit submissions into TrySubmitItemEdit.
            m_bridge.SetRequestSink(this);
            // Registration calls Register below, which installs the four message handlers under
            // this module's id.
            if (context.TryGetPort(out m_messages) && m_messages != null) m_messages.Registry.RegisterModule(this);
            m_transport.ClientJoined += OnClientJoined;
            m_attached = true;
            Log("物品内容同步就绪（真值表 / 内存条 m_itemsData）");
        }

        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            registry.Register(MessageType.EditableItemState, EditableItemState.Parser,
                new DelegateMessageHandler<EditableItemState>(OnState), ModuleId);
            registry.Register(MessageType.EditableItemSyncRequest, EditableItemSyncRequest.Parser,
                new DelegateMessageHandler<EditableItemSyncRequest>(OnSyncRequest), ModuleId);
            registry.Register(MessageType.EditableItemEditRequest, EditableItemEditRequest.Parser,
                new DelegateMessageHandler<EditableItemEditRequest>(OnItemEditRequest), ModuleId);
            registry.Register(MessageType.EditableItemEditResult, EditableItemEditResult.Parser,
                new DelegateMessageHandler<EditableItemEditResult>(OnItemEditResult), ModuleId);
        }

        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null) m_transport.ClientJoined -= OnClientJoined;
            if (m_messages != null)
            {
                // Errors while unregistering are swallowed so detach always completes.
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch { /* 下线忽略 */ }
                m_messages = null;
            }
            m_attached = false;
            // Reset so that a later Attach starts with a fresh capture or request.
            m_hasKnown = false;
            m_capture.Clear();
            m_known.Clear();
            Log("物品内容同步下线（" + reason + "）");
        }

        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            Tick(in tick);
        }

        bool IEditableItemRequestSink.TrySubmitItemEdit(in EditableItemEditRequestData request, out string reason)
        {
            return TrySubmitItemEdit(in request, out reason);
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) return;
            bool connected = m_transport.IsConnected;
            // Only the connected-to-disconnected transition resets, so a reconnect triggers a new
            // request on the client or a new baseline on the host.
            if (m_wasConnected && !connected)
            {
                m_hasKnown = false; // 客户端断开重连：让主机/客户端重新收敛
            }

            m_wasConnected = connected;
            if (m_bridge.SessionSerial != m_lastSessionSerial)
            {
                m_lastSessionSerial = m_bridge.SessionSerial;
                m_hasKnown = false;
            }

            // tick.Now is in seconds: Now = 12.3456 gives 12345 ms, so the next poll is due at
            // 13345 ms.
            long nowMs = (long)(tick.Now * 1000);
            if (nowMs < m_nextPollMs) return;
            m_nextPollMs = nowMs + PollMs;

            // The role is checked on every poll, so switching between hosting and joining needs no
            // re-attach.
            if (m_control.IsHosting) HostTick(); else ClientTick();
        }

        private void HostTick()
        {
            // On failure the fingerprint and revision stay as they were and capture is retried on
            // the next poll.
            if (!m_bridge.TryCapture(m_capture, out long fp, out string reason))
            {
                LogFailure("host-capture:" + ReasonCode(reason), "主机抓取物品内容失败：" + reason);
                return;
            }

            // An unchanged fingerprint sends nothing; the first successful capture after a reset
            // always broadcasts.
            if (m_hasKnown && fp == m_fingerprint) return;
            m_hasKnown = true;
            m_fingerprint = fp;
            m_revision++;
            BroadcastFull();
        }

        private void ClientTick()
        {
            if (!m_transport.IsConnected) return;
            // Once a request has been sent, the client waits for host broadcasts instead of
            // polling.
            if (m_hasKnown) return;

            // 只在加入或重连后的冷启动同步时请求一次全量，后续靠主机 tick 广播。
            if (!m_bridge.TryCapture(m_capture, out long _, out string probe)) return;
            var req = new EditableItemSyncRequest { KnownRevision = m_revision, Reason = "join" };
            // m_hasKnown is set only when the send succeeds, so a failed send is retried on the
            // next poll.
            if (m_transport.TrySend(MessageType.EditableItemSyncRequest, req.ToByteArray()))
            {
                m_hasKnown = true;
                Log("客户端请求物品内容全量");
            }
        }

        private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            // Only the host answers joins, and non-positive client ids are ignored.
            if (!m_control.IsHosting || m_transport == null || clientId <= 0) return;
            if (!m_bridge.TryCapture(m_capture, out long fp, out string reason))
            {
                LogFailure("join-capture:" + ReasonCode(reason), "新客户端加入时抓取物品内容失败：" + reason);
                return;
            }

            // A change counts only against an existing baseline, so the first capture becomes the
            // baseline without a broadcast.
            bool changed = m_hasKnown && fp != m_fingerprint;
            m_fingerprint = fp;
            m_hasKnown = true;
            // Keeps the revision at least 1 before sending: a fresh host at revision 0 hands the
            // joiner revision 1.
            if (m_revision <= 0) m_revision = 1;
            // When content changed since the last capture, everyone receives the new revision
            // before the joiner gets its direct copy.
            if (changed) { m_revision++; BroadcastFull(); }
            SendFullTo(clientId, "join");
        }

        private void OnSyncRequest(MessageContext context, EditableItemSyncRequest message)
        {
            // Follows the same baseline, revision and change rules as OnClientJoined, but is
            // triggered by a client's request.
            if (!m_control.IsHosting || context.ClientId <= 0) return;
            if (!m_bridge.TryCapture(m_capture, out long fp, out string reason))
            {
                LogFailure("sync-capture:" + ReasonCode(reason), "应答物品同步时抓取失败：" + reason);
                return;
            }

            bool changed = m_hasKnown && fp != m_fingerprint;
            m_fingerprint = fp;
            m_hasKnown = true;
            if (m_revision <= 0) m_revision = 1;
            if (changed) { m_revision++; BroadcastFull(); }
            SendFullTo(context.ClientId, "request");
        }

        /// <summary>
        /// Client side: records slot and kind so the matching result can be applied to the right
        /// local slot.
        /// </summary>
        public bool TrySubmitItemEdit(in EditableItemEditRequestData request, out string reason)
        {
            reason = null;
            if (m_transport == null || !m_transport.IsConnected) { reason = "item-edit-not-connected"; return false; }
            // The sequence advances before sending, so even a failed send supersedes any earlier
            // pending edit.
            m_pendingSequence++;
            m_pendingSlot = request.SlotIndex;
            m_pendingExpectedValue = request.ExpectedValue;
            m_pendingKind = request.Kind;
            var message = new EditableItemEditRequest
            {
                Sequence = m_pendingSequence,
                Kind = (EditableKind)request.Kind,
                SlotIndex = request.SlotIndex,
                ExpectedValue = request.ExpectedValue,
                BaseData = Google.Protobuf.ByteString.CopyFrom(request.BaseData ?? Array.Empty<byte>()),
                Data = Google.Protobuf.ByteString.CopyFrom(request.Data ?? Array.Empty<byte>())
            };
            if (!m_transport.TrySend(MessageType.EditableItemEditRequest, message.ToByteArray())) { reason = "item-edit-send-failed"; return false; }
            return true;
        }

        private void OnItemEditResult(MessageContext context, EditableItemEditResult message)
        {
            if (m_control.IsHosting) return;
            // Results for any sequence other than the latest submitted one are dropped.
            if (message.Sequence != m_pendingSequence) return;
            // A rejection clears the pending slot, so no later result for this edit is applied.
            if (!message.Accepted) { m_pendingSlot = -1; LogFailure("item-edit-rejected:" + message.Sequence, "物品编辑被主机拒绝：" + (message.Reason ?? string.Empty)); return; }
            // A negative data id or a zero value is treated as missing; the pending slot stays
            // set.
            if (message.DataId < 0 || message.AuthoritativeValue == 0) { LogFailure("item-edit-result:" + message.Sequence, "物品编辑结果缺少权威值"); return; }
            // The slot is cleared right after reading, so a duplicate result with the same
            // sequence stops at the slot < 0 check.
            int slot = m_pendingSlot, kind = m_pendingKind; m_pendingSlot = -1;
            if (slot < 0) return;
            int hostedIndex;
            var inventory = m_bridge.FindLocalInventory(out hostedIndex);
            // The authoritative value is written into the local inventory at the pending slot.
            if (!m_bridge.TryApplyAuthoritativeItem(kind, message.DataId, message.AuthoritativeValue, inventory, slot, out string applyReason)) { LogFailure("item-apply:" + ReasonCode(applyReason), applyReason); return; }
            Log("客户端物品编辑已落地：kind=" + kind + " slot=" + slot + " dataId=" + message.DataId + " value=" + message.AuthoritativeValue);
        }

        private void OnItemEditRequest(MessageContext context, EditableItemEditRequest message)
        {
            // Only the host applies edits, and only from positive client ids.
            if (!m_control.IsHosting || context.ClientId <= 0) return;
            var request = new EditableItemEditRequestData(message.Sequence, (int)message.Kind, message.SlotIndex,
                message.ExpectedValue, message.BaseData?.ToByteArray() ?? Array.Empty<byte>(), message.Data?.ToByteArray() ?? Array.Empty<byte>());
            // A rejected edit is answered with data id -1 and value 0, and nothing is rebroadcast.
            if (!m_bridge.TryApplyHostItemEdit(context.ClientId, in request, out int dataId, out int value, out byte[] canonical, out string reason))
            { SendItemEditResult(context.ClientId, message.Sequence, false, reason, -1, 0); LogFailure("item-host-rejected:" + ReasonCode(reason), reason); return; }
            SendItemEditResult(context.ClientId, message.Sequence, true, string.Empty, dataId, value);
            // After an accepted edit the host recaptures and broadcasts unconditionally, bumping
            // the revision even if the fingerprint is unchanged.
            if (m_bridge.TryCapture(m_capture, out long fp, out string captureReason))
            {
                m_fingerprint = fp;
                m_hasKnown = true;
                m_revision++;
                BroadcastFull();
            }
            else LogFailure("edit-capture:" + ReasonCode(captureReason), "主机抓取物品内容失败：" + captureReason);
            // The log preview decodes the canonical bytes as UTF-8 and keeps at most 64
            // characters.
            string payloadText = canonical == null ? "" : System.Text.Encoding.UTF8.GetString(canonical);
            if (payloadText.Length > 64) payloadText = payloadText.Substring(0, 64);
            Log("主机落地客户端物品编辑 clientId=" + context.ClientId + " dataId=" + dataId + " payloadBytes=" + (canonical?.Length ?? 0) + " payload=" + payloadText);
        }

        private void SendItemEditResult(int clientId, long sequence, bool accepted, string reason, int dataId, int authoritativeValue)
        {
            if (m_transport == null) return;
            var result = new EditableItemEditResult { Sequence = sequence, Accepted = accepted, Reason = reason ?? string.Empty, DataId = dataId, AuthoritativeValue = authoritativeValue };
            m_transport.TrySendTo(clientId, MessageType.EditableItemEditResult, result.ToByteArray());
        }

        private void OnState(MessageContext context, EditableItemState message)
        {
            // Hosts ignore state messages, because their own capture is authoritative.
            if (m_control.IsHosting) return;
            var entries = new List<EditableItemBridge.ItemEntry>(message.Entries.Count);
            for (int i = 0; i < message.Entries.Count; i++)
            {
                EditableItemEntry entry = message.Entries[i];
                // Null entries are skipped rather than rejecting the message.
                if (entry == null) continue;
                int kind = (int)entry.Kind;
                // The first invalid entry rejects the whole message and nothing is applied: kind
                // must be 1 or 2, data id 0 to 999, and data at most 1024 bytes.
                if (kind != 1 && kind != 2) { LogFailure("state-kind:" + kind, "物品内容 state 含未知 kind=" + kind); return; }
                if (entry.DataId < 0 || entry.DataId >= 1000) { LogFailure("state-id:" + entry.DataId, "物品内容 dataId 越界：" + entry.DataId); return; }
                if (entry.Data != null && entry.Data.Length > 1024) { LogFailure("state-size:" + entry.Data.Length, "物品内容载荷过大"); return; }
                entries.Add(new EditableItemBridge.ItemEntry(kind, entry.DataId, entry.Data?.ToByteArray() ?? Array.Empty<byte>()));
            }
            // Known entries, m_hasKnown and the revision change only after the bridge accepts the
            // whole list.
            if (!m_bridge.TryApply(entries, out string reason))
            {
                LogFailure("state-apply:" + ReasonCode(reason), "应用主机物品内容失败：" + reason);
                return;
            }

            m_known.Clear();
            m_known.AddRange(entries);
            m_hasKnown = true;
            // Adopts the host's revision, which the next sync request reports back as
            // KnownRevision.
            m_revision = message.Revision;
            Log("客户端应用物品内容 rev=" + message.Revision + " entries=" + entries.Count);
        }

        private void BroadcastFull()
        {
            m_payloadEntries.Clear();
            for (int i = 0; i < m_capture.Count; i++)
            {
                EditableItemBridge.ItemEntry entry = m_capture[i];
                m_payloadEntries.Add(new EditableItemEntry
                {
                    Kind = (EditableKind)entry.Kind,
                    DataId = entry.DataId,
                    Data = Google.Protobuf.ByteString.CopyFrom(entry.Data ?? Array.Empty<byte>())
                });
            }
            // Goes out through the optional broadcast port; without it the log line below is the
            // only effect.
            if (m_broadcast != null) m_broadcast.BroadcastToPlayers(MessageType.EditableItemState, EncodeState());

            Log("主机广播物品内容 rev=" + m_revision + " entries=" + m_payloadEntries.Count);
        }

        private void SendFullTo(int clientId, string reason)
        {
            m_payloadEntries.Clear();
            for (int i = 0; i < m_capture.Count; i++)
            {
                EditableItemBridge.ItemEntry entry = m_capture[i];
                m_payloadEntries.Add(new EditableItemEntry
                {
                    Kind = (EditableKind)entry.Kind,
                    DataId = entry.DataId,
                    Data = Google.Protobuf.ByteString.CopyFrom(entry.Data ?? Array.Empty<byte>())
                });
            }

            // Direct copies use the transport, so a joiner receives state even without a broadcast
            // port.
            m_transport?.TrySendTo(clientId, MessageType.EditableItemState, EncodeState());
            Log("向 clientId=" + clientId + " 发送物品内容 entries=" + m_payloadEntries.Count);
        }

        private byte[] EncodeState()
        {
            // The revision sent is floored at 1 and every message is marked full.
            var state = new EditableItemState { Revision = Math.Max(1, m_revision), Full = true };
            state.Entries.AddRange(m_payloadEntries);
            return state.ToByteArray();
        }

        /// <summary>
        /// Reduces a reason to the text before its first colon for log keys: "slot-range:12" gives
        /// "slot-range", a colon at index 0 keeps the whole string, and null or empty gives "none".
        /// </summary>
        private static string ReasonCode(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "none";
            int colon = reason.IndexOf(':');
            return colon > 0 ? reason.Substring(0, colon) : reason;
        }

        private static void Log(string message)
        {
            ModLog.Info("[ZalneRex][editable-item-sync] " + message);
        }

        /// <summary>
        /// The key is embedded in the log tag, giving each failure kind its own stable tag.
        /// </summary>
        private void LogFailure(string key, string message)
        {
            ModLog.Warn("[ZalneRex][editable-item-sync][" + key + "] " + message);
        }
    }
}
