/*
 * Moves combat random streams from the host to clients and keeps the cursors on each side.
 * CombatRngHostState owns one stream per (client, slot) key and draws a seed when a key is first
 * used. SnapshotClient turns one client's streams into CombatRngSyncEntry values, and
 * CombatRngCodec validates these and converts them to and from the protobuf CombatRngSync message.
 * CombatRngClientState.ApplySync installs entries for one local id. TryBeginAttack then draws for
 * a predicted attack, Rewind undoes that draw, and Reconcile compares indices and overwrites the
 * cursor. The codec and ApplySync share the slot range 0–3 and the index ceiling of 10,000,000.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Google.Protobuf;

namespace LanriZo.Net
{
    /// <summary>战斗随机流的键：客户端编号 + 槽位。</summary>
    public readonly struct CombatRngKey : IEquatable<CombatRngKey>
    {
        /// <summary>
        /// Used as the host dictionary key and in the codec's duplicate checks. No range check
        /// happens here.
        /// </summary>
        public CombatRngKey(int clientId, int slot)
        {
            ClientId = clientId;
            Slot = slot;
        }

        public int ClientId { get; }
        public int Slot { get; }

        public bool Equals(CombatRngKey other)
        {
            return ClientId == other.ClientId && Slot == other.Slot;
        }

        public override bool Equals(object obj)
        {
            return obj is CombatRngKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Keys that are equal always produce equal hashes. Example: client 1, slot 2 gives 397
            // ^ 2 = 399.
            return (ClientId * 397) ^ Slot;
        }

        public override string ToString()
        {
            // Produces text such as "1:2". This form appears in the host's Describe output and in
            // the codec's duplicate reason.
            return ClientId + ":" + Slot;
        }
    }

    /// <summary>一条战斗随机流的同步条目（第二十五节 3.5.3）。</summary>
    public readonly struct CombatRngSyncEntry
    {
        /// <summary>
        /// No range checks happen here; the codec and ApplySync enforce the ranges.
        /// </summary>
        public CombatRngSyncEntry(int clientId, int slot, ulong seed, long index)
        {
            ClientId = clientId;
            Slot = slot;
            Seed = seed;
            Index = index;
        }

        public int ClientId { get; }
        public int Slot { get; }

        /// <summary>该流的 seed。</summary>
        public ulong Seed { get; }

        /// <summary>
        /// The next attack index the stream will consume. SnapshotClient fills it from NextIndex.
        /// </summary>
        public long Index { get; }
    }

    /// <summary>战斗随机流同步载荷（第二十五节 3.5.3）。</summary>
    public readonly struct CombatRngSyncData
    {
        public CombatRngSyncData(long serverTick, bool reset, CombatRngSyncEntry[] streams)
        {
            ServerTick = serverTick;
            Reset = reset;
            // A null array is replaced with an empty one, so constructed values never expose null
            // Streams. A default(CombatRngSyncData) still has null Streams, and TryValidate
            // rejects it.
            Streams = streams ?? Array.Empty<CombatRngSyncEntry>();
        }

        /// <summary>发送时的 serverTick，须非负。</summary>
        public long ServerTick { get; }

        /// <summary>true = 清空该客户端全部流后按条目创建；false = 覆写。</summary>
        public bool Reset { get; }

        public CombatRngSyncEntry[] Streams { get; }
    }

    /// <summary>
    /// 战斗随机流同步包线格式编解码（第二十五节 3.5.3）。
    /// </summary>
    public static class CombatRngCodec
    {
        /// <summary>单包最多条数。</summary>
        public const int MaxStreams = 8;

        /// <summary>载荷最大字节数。</summary>
        public const int MaxPayloadBytes = 2048;

        /// <summary>校验后编码为 protobuf 消息。</summary>
        public static bool TryEncode(in CombatRngSyncData data, out LanriZo.Protocol.Melee.CombatRngSync message, out string reason)
        {
            // message stays null on every failure path, so callers only need to check the return
            // value.
            message = null;
            if (!TryValidate(in data, out reason)) return false;
            message = new LanriZo.Protocol.Melee.CombatRngSync
            {
                ServerTick = data.ServerTick,
                Reset = data.Reset,
            };
            // Entries are copied in array order without sorting, so the order on the wire follows
            // the caller's array.
            for (int i = 0; i < data.Streams.Length; i++)
            {
                var e = data.Streams[i];
                message.Streams.Add(new LanriZo.Protocol.Melee.CombatRngStream
                {
                    ClientId = e.ClientId,
                    Slot = e.Slot,
                    Seed = e.Seed,
                    Index = e.Index,
                });
            }
            return true;
        }

        /// <summary>编码为包体字节。非法数据抛 InvalidOperationException。</summary>
        public static byte[] Encode(in CombatRngSyncData data)
        {
            if (!TryEncode(in data, out var message, out var reason))
                throw new InvalidOperationException("战斗随机流同步编解码失败：" + reason);
            // Same validation as TryEncode, but a failure throws and includes the reason text.
            return message.ToByteArray();
        }

        /// <summary>编码为 protobuf 消息。非法数据抛 InvalidOperationException。</summary>
        public static LanriZo.Protocol.Melee.CombatRngSync EncodeMessage(in CombatRngSyncData data)
        {
            if (!TryEncode(in data, out var message, out var reason))
                throw new InvalidOperationException("战斗随机流同步编解码失败：" + reason);
            return message;
        }

        /// <summary>从包级 protobuf 消息解码。Ext 非空 / streams&gt;8 / 重复键 / 字段越界 → false 与原因（不抛异常）。</summary>
        public static bool TryDecode(LanriZo.Protocol.Melee.CombatRngSync message, out CombatRngSyncData data, out string reason)
        {
            data = default;
            reason = null;
            if (message == null) { reason = "combat-rng-sync-null"; return false; }
            // A non-empty Ext is rejected, and its length goes into the reason.
            if (message.Ext != null && message.Ext.Length != 0) { reason = "combat-rng-sync-ext-length-" + message.Ext.Length; return false; }
            // The count is checked before the entry array is allocated, so a long list is refused
            // without sizing an array to it.
            if (message.Streams.Count > MaxStreams) { reason = "combat-rng-sync-too-many-" + message.Streams.Count; return false; }
            var streams = new CombatRngSyncEntry[message.Streams.Count];
            var seen = new HashSet<CombatRngKey>();
            for (int i = 0; i < message.Streams.Count; i++)
            {
                var wire = message.Streams[i];
                if (wire == null) { reason = "combat-rng-sync-stream-null"; return false; }
                // These are the same limits TryValidate uses. Seed is accepted for any ulong
                // value.
                if (wire.ClientId < 0 || wire.ClientId > 1_000_000) { reason = "combat-rng-sync-client-" + wire.ClientId; return false; }
                if (wire.Slot < 0 || wire.Slot > 3) { reason = "combat-rng-sync-slot-" + wire.Slot; return false; }
                if (wire.Index < 0 || wire.Index > 10_000_000) { reason = "combat-rng-sync-index-" + wire.Index; return false; }
                var key = new CombatRngKey(wire.ClientId, wire.Slot);
                // HashSet.Add returns false the second time it sees a key. For example, two
                // entries for client 5, slot 1 fail with "combat-rng-sync-duplicate-5:1".
                if (!seen.Add(key)) { reason = "combat-rng-sync-duplicate-" + key; return false; }
                streams[i] = new CombatRngSyncEntry(wire.ClientId, wire.Slot, wire.Seed, wire.Index);
            }
            // The tick is checked after the loop, so a message with both a bad entry and a
            // negative tick reports the entry. TryValidate checks the tick first.
            if (message.ServerTick < 0) { reason = "combat-rng-sync-tick-" + message.ServerTick; return false; }
            data = new CombatRngSyncData(message.ServerTick, message.Reset, streams);
            return true;
        }

        /// <summary>从包体字节解码。超长 / 解析失败 / 各路径校验 reason → false（不抛异常）。</summary>
        public static bool TryDecode(byte[] payload, out CombatRngSyncData data, out string reason)
        {
            data = default;
            reason = null;
            // A null array and a zero-length array are both rejected before parsing.
            if (payload == null || payload.Length == 0) { reason = "combat-rng-sync-empty"; return false; }
            if (payload.Length > MaxPayloadBytes) { reason = "combat-rng-sync-too-long-" + payload.Length; return false; }
            LanriZo.Protocol.Melee.CombatRngSync message;
            // Every parse exception becomes a false result, with the exception's type name in the
            // reason.
            try { message = LanriZo.Protocol.Melee.CombatRngSync.Parser.ParseFrom(payload); }
            catch (Exception ex) { reason = "combat-rng-sync-parse-" + ex.GetType().Name; return false; }
            // The byte path ends in the message overload, so the same checks apply to both paths.
            return TryDecode(message, out data, out reason);
        }

        static bool TryValidate(in CombatRngSyncData data, out string reason)
        {
            reason = null;
            if (data.ServerTick < 0) { reason = "combat-rng-sync-tick-" + data.ServerTick; return false; }
            // A null array and an array with more than eight entries share this reason, which
            // carries no count.
            if (data.Streams == null || data.Streams.Length > MaxStreams) { reason = "combat-rng-sync-too-many"; return false; }
            var seen = new HashSet<CombatRngKey>();
            for (int i = 0; i < data.Streams.Length; i++)
            {
                var e = data.Streams[i];
                if (e.ClientId < 0 || e.ClientId > 1_000_000) { reason = "combat-rng-sync-client-" + e.ClientId; return false; }
                if (e.Slot < 0 || e.Slot > 3) { reason = "combat-rng-sync-slot-" + e.Slot; return false; }
                if (e.Index < 0 || e.Index > 10_000_000) { reason = "combat-rng-sync-index-" + e.Index; return false; }
                if (!seen.Add(new CombatRngKey(e.ClientId, e.Slot))) { reason = "combat-rng-sync-duplicate-" + e.ClientId + ":" + e.Slot; return false; }
            }
            return true;
        }
    }

    /// <summary>
    /// 主机端每客户端四个槽位的流状态（第二十五节 3.5.1）。主机线程修改。
    /// </summary>
    public sealed class CombatRngHostState
    {
        /// <summary>
        /// The seed source for every new stream. It is called once for each stream Ensure creates.
        /// </summary>
        readonly Func<ulong> m_provisionalSeedFactory;
        readonly CombatRngTelemetry m_telemetry;
        readonly Dictionary<CombatRngKey, CombatRngStream> m_streams = new Dictionary<CombatRngKey, CombatRngStream>();

        public CombatRngHostState(Func<ulong> seedFactory, CombatRngTelemetry telemetry = null)
        {
            m_provisionalSeedFactory = seedFactory ?? throw new ArgumentNullException(nameof(seedFactory));
            m_telemetry = telemetry;
        }

        /// <summary>当前已创建的流总数（真主机停服前诊断）。</summary>
        public int Count => m_streams.Count;

        /// <summary>取流，不存在则用种子工厂创建。</summary>
        public CombatRngStream Ensure(in CombatRngKey key)
        {
            // On a miss or a null value, a new stream is stored under the key with a fresh seed
            // and cursor 0. The new stream replaces any null value.
            if (m_streams.TryGetValue(key, out var stream) && stream != null) return stream;
            stream = new CombatRngStream(m_provisionalSeedFactory());
            m_streams[key] = stream;
            return stream;
        }

        public bool TryGet(in CombatRngKey key, out CombatRngStream stream)
        {
            return m_streams.TryGetValue(key, out stream) && stream != null;
        }

        public long NextIndex(in CombatRngKey key)
        {
            // Reading the cursor of an unknown key creates its stream as a side effect, drawing a
            // seed and returning 0.
            return Ensure(in key).NextIndex;
        }

        /// <summary>主机消费当前游标，流不存在时先创建。</summary>
        public CombatSlotRolls Consume(in CombatRngKey key)
        {
            var stream = Ensure(in key);
            var rolls = stream.Consume();
            // The telemetry field is shared by all keys. It holds AttackIndex + 1 of whichever key
            // consumed last.
            if (m_telemetry != null) m_telemetry.CombatRngIndex = rolls.AttackIndex + 1;
            return rolls;
        }

        /// <summary>
        /// 为一客户端确保槽位 0~3 的流均已创建，返回处理的槽位数。
        /// </summary>
        public int EnsureClient(int clientId)
        {
            // The count includes every slot visited, so the return value is 4 even when all four
            // streams already existed.
            int created = 0;
            for (int slot = 0; slot <= 3; slot++)
            {
                var key = new CombatRngKey(clientId, slot);
                Ensure(in key);
                created++;
            }
            return created;
        }

        /// <summary>移除一客户端全部条目，返回移除条数。供换局/重连处理调用。</summary>
        public int RemoveClient(int clientId)
        {
            var keys = new List<CombatRngKey>();
            // Keys are collected first, so the dictionary is not modified while its keys are being
            // enumerated.
            foreach (var key in m_streams.Keys) if (key.ClientId == clientId) keys.Add(key);
            for (int i = 0; i < keys.Count; i++) m_streams.Remove(keys[i]);
            return keys.Count;
        }

        /// <summary>快照一客户端各槽位当前状态；流不存在时不生成条目。</summary>
        public CombatRngSyncEntry[] SnapshotClient(int clientId)
        {
            // Slots are visited in order 0 to 3, and missing streams are skipped. Index is the
            // current NextIndex, so an entry resumes at the host's next draw for that slot.
            var list = new List<CombatRngSyncEntry>(4);
            for (int slot = 0; slot <= 3; slot++)
            {
                var key = new CombatRngKey(clientId, slot);
                if (m_streams.TryGetValue(key, out var stream) && stream != null)
                    list.Add(new CombatRngSyncEntry(clientId, slot, stream.Seed, stream.NextIndex));
            }
            return list.ToArray();
        }

        /// <summary>整体换局清空。</summary>
        public void Reset()
        {
            // After a reset, the next Ensure for any key draws a new seed and starts the cursor at
            // 0.
            m_streams.Clear();
        }

        public string Describe()
        {
            var sb = new StringBuilder();
            foreach (var kv in m_streams)
            {
                if (sb.Length > 0) sb.Append(',');
                // Each stream is written as "clientId:slot@cursor", comma-separated, in dictionary
                // enumeration order.
                sb.Append(kv.Key).Append('@').Append(kv.Value.NextIndex);
            }
            return sb.Length == 0 ? "none" : sb.ToString();
        }
    }

    /// <summary>
    /// 客户端一侧的战斗随机流状态（第二十五节 3.5.1/3.5.5）：按槽位保存主机下发的流，
    /// 预测攻击时消费当前序号，收到结果时对账并覆写游标。
    /// </summary>
    public sealed class CombatRngClientState
    {
        readonly CombatRngTelemetry m_telemetry;
        /// <summary>
        /// Keyed by slot alone. SlotStream.ClientId records which local id built each stream, and
        /// ApplySync checks it.
        /// </summary>
        readonly Dictionary<int, SlotStream> m_slots = new Dictionary<int, SlotStream>();

        public CombatRngClientState(CombatRngTelemetry telemetry = null)
        {
            m_telemetry = telemetry;
        }

        /// <summary>最近一次应用同步时登记的本地传输编号。</summary>
        public int LocalClientId { get; private set; }

        /// <summary>已登记的槽位数（0~4）。</summary>
        public int StreamCount => m_slots.Count;

        /// <summary>换局清空：清空全部槽并重置登记的本地传输编号。</summary>
        public void Reset()
        {
            m_slots.Clear();
            LocalClientId = 0;
        }

        /// <summary>指定槽是否已建流。</summary>
        public bool HasStream(int slot)
        {
            return m_slots.ContainsKey(slot);
        }

        /// <summary>指定槽当前游标；未建流返回 0。</summary>
        public long IndexOf(int slot)
        {
            // A missing slot returns 0, the same value as a fresh stream, so HasStream is needed
            // to tell them apart.
            return m_slots.TryGetValue(slot, out var s) && s != null ? s.Stream.NextIndex : 0;
        }

        /// <summary>
        /// 应用一包权威同步（第二十五节 3.5.3）。localClientId = 当前局内分配的有效传输编号；
        /// reset = true 或本地编号变化时整体清空后按条目创建；其他客户端的条目被跳过，没有本地条目时返回 false；
        /// slot 越界被拒绝；seed 不同时重建该槽的流。
        /// </summary>
        public bool ApplySync(int localClientId, CombatRngSyncEntry[] entries, bool reset, out int applied, out string reason)
        {
            applied = 0;
            reason = null;
            // Zero and negative ids are refused. Reset and a new instance both hold LocalClientId
            // 0, so the first accepted packet always counts as a reassignment.
            if (localClientId <= 0)
            {
                reason = "本地传输编号还没分配（LocalClientId=" + localClientId + "）";
                return false;
            }
            if (entries == null)
            {
                reason = "同步载荷没有流列表";
                return false;
            }
            // 先整包校验并筛出本地条目（整包非法 = false 不写游标）。
            var mine = new List<CombatRngSyncEntry>(entries.Length);
            var seenSlots = new HashSet<int>();
            // Entries for other clients are skipped before any check, so their values cannot fail
            // the packet. Every local entry is checked before any slot is changed, so a rejected
            // packet changes nothing.
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                if (entry.ClientId != localClientId) continue;
                if (entry.Slot < 0 || entry.Slot > 3)
                {
                    reason = "同步流的槽位非法：" + entry.Slot;
                    return false;
                }
                if (entry.Index < 0 || entry.Index > 10_000_000)
                {
                    reason = "同步流的 index 非法：" + entry.Index;
                    return false;
                }
                if (!seenSlots.Add(entry.Slot))
                {
                    reason = "同步流槽位重复：" + entry.Slot;
                    return false;
                }
                mine.Add(entry);
            }
            // This returns before the clear, so a packet with reset set but no local entries
            // leaves the existing slots in place.
            if (mine.Count == 0)
            {
                reason = "同步载荷没有本地 clientId=" + localClientId + " 的流";
                return false;
            }
            bool reassign = (LocalClientId != localClientId);
            // Without reset and with an unchanged id, slots missing from the packet keep their
            // streams and cursors.
            if (reset || reassign) m_slots.Clear();
            LocalClientId = localClientId;
            long maxIndex = 0;
            for (int i = 0; i < mine.Count; i++)
            {
                var entry = mine[i];
                bool created, mismatch;
                // 槽不存在、属于其他客户端或 seed 不同时重建流。
                if (!m_slots.TryGetValue(entry.Slot, out var slot) || slot == null || slot.ClientId != localClientId || slot.Stream.Seed != entry.Seed)
                {
                    m_slots[entry.Slot] = new SlotStream { ClientId = localClientId, Stream = new CombatRngStream(entry.Seed) };
                    m_slots[entry.Slot].Stream.SetIndex(entry.Index);
                    created = true;
                    mismatch = false;
                }
                else
                {
                    mismatch = slot.Stream.NextIndex != entry.Index;
                    slot.Stream.SetIndex(entry.Index);
                    created = false;
                }
                // Example: slot 1 holds the packet's seed at cursor 10, and the entry carries
                // index 12. That is a mismatch, so the cursor becomes 12 and CombatRngResync goes
                // up by 1. An absent slot 2 is created and also counts once.
                if (mismatch || created)
                {
                    if (m_telemetry != null) m_telemetry.CombatRngResync++;
                }
                applied++;
                if (entry.Index > maxIndex) maxIndex = entry.Index;
            }
            // The telemetry field gets the highest index among applied entries, starting from 0.
            if (m_telemetry != null) m_telemetry.CombatRngIndex = maxIndex;
            return true;
        }

        /// <summary>
        /// 预测命中：READ 当前序号的稳定槽位并推进游标。返回 false = 该槽未建流。
        /// </summary>
        public bool TryBeginAttack(int slot, out long attackIndex, out CombatSlotRolls rolls, out string reason)
        {
            reason = null;
            if (!m_slots.TryGetValue(slot, out var s) || s == null)
            {
                attackIndex = 0;
                rolls = default;
                reason = "no-stream";
                return false;
            }
            var stream = s.Stream;
            // The rolls belong to the cursor value read before the advance; the net effect matches
            // Consume.
            attackIndex = stream.NextIndex;
            rolls = stream.Peek();
            stream.SetIndex(attackIndex + 1); // 先推进游标
            if (m_telemetry != null) m_telemetry.CombatRngIndex = stream.NextIndex;
            return true;
        }

        /// <summary>
        /// 预测路径失败时回退游标。
        /// 仅当游标仍是刚消费的 attackIndex + 1 时回退；游标已被覆写则不动，
        /// 避免确认类 result 倒退游标触发假对账。
        /// </summary>
        public void Rewind(int slot, long attackIndex)
        {
            if (attackIndex < 0) return;
            // Example: an attack at index 5 leaves the cursor at 6, and Rewind(slot, 5) sets it
            // back to 5. If Reconcile has already moved the cursor to 9, nothing changes.
            if (m_slots.TryGetValue(slot, out var s) && s != null && s.Stream.NextIndex == attackIndex + 1)
                s.Stream.SetIndex(attackIndex);
        }

        /// <summary>
        /// 对账（第二十五节 3.5.5）：比较结果序号与发送序号，streamIndex 非负时覆写游标。
        /// 序号不一致时返回 Mismatch。
        /// </summary>
        public CombatRngReconcile Reconcile(int slot, long sentIndex, long resultAttackIndex, long streamIndex, bool accepted)
        {
            if (!m_slots.TryGetValue(slot, out var s) || s == null)
                return CombatRngReconcile.NoStream;
            var stream = s.Stream;
            // A negative sentIndex turns off the index comparison, leaving only the cursor
            // overwrite.
            bool mismatch = sentIndex >= 0 && resultAttackIndex != sentIndex;
            // The comparison uses the cursor before the overwrite. For example, with cursor 6 and
            // streamIndex 6, no resync is counted unless the indices mismatch.
            bool cursorChanged = stream.NextIndex != streamIndex;
            if (streamIndex >= 0) stream.SetIndex(streamIndex);
            if (m_telemetry != null)
            {
                m_telemetry.CombatRngIndex = stream.NextIndex;
                if (mismatch) m_telemetry.CombatRngMismatch++;
                if (mismatch || cursorChanged) m_telemetry.CombatRngResync++;
            }
            // The result depends only on the index comparison, not on whether the cursor moved.
            if (!mismatch) return CombatRngReconcile.Match;
            return CombatRngReconcile.Mismatch;
        }

        public string Describe()
        {
            var sb = new StringBuilder();
            foreach (var kv in m_slots)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(kv.Key).Append('@').Append(kv.Value.Stream.NextIndex);
            }
            return "client=" + LocalClientId + " streams=" + (sb.Length == 0 ? "none" : sb.ToString());
        }

        /// <summary>
        /// Pairs a stream with the local id that was active when ApplySync built it.
        /// </summary>
        sealed class SlotStream
        {
            public int ClientId;
            public CombatRngStream Stream;
        }
    }
}
