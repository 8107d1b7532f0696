/*
 * Encodes and decodes the client's chunk list as protobuf ClientChunks messages. A delta is a
 * single message whose entries may be marked unloaded. A full set is split into parts, each tagged
 * with a set id, a part index and a part count. Encoding throws on any out-of-range argument,
 * while decoding turns the same problems into false plus an error string. TryDecode passes every
 * parsed payload to TryConvert, so both entry points apply the same checks. Each message carries
 * at most 64 entries, and a full set has at most 1024 parts.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Protocol.Terrain;

namespace LanriZo.Net
{
	/// <summary>
	/// 单条区块条目 / Chunk entry：区块坐标 + **当前是否已加载**。
	/// </summary>
	public readonly struct ClientChunkEntry
	{
		/// <summary>
		/// Holds the values as given; X and Z are not range-checked.
		/// </summary>
		public ClientChunkEntry(int x, int z, bool loaded)
		{
			X = x;
			Z = z;
			Loaded = loaded;
		}

		public int X { get; }

		public int Z { get; }

		/// <summary>本地是否有这个区块的数据。</summary>
		public bool Loaded { get; }
	}

	/// <summary>
	/// 一条已解码的 <see cref="ClientChunkSetMessage"/>。
	///
	/// <para>解码在 <see cref="ClientChunkSetCodec.TryDecode"/> 里完成，整集分片字段与条目总数上限
	/// 都在那里校验；超上限的载荷根本拿不到这个对象。</para>
	/// </summary>
	public sealed class ClientChunkSetMessage
	{
		/// <summary>
		/// This is the local enum; TryConvert maps the wire's ChunkSetMode onto it.
		/// </summary>
		public ClientChunkSetMode Mode;

		/// <summary>整集标识（<see cref="ClientChunkSetMode.FullSet"/> 用，必须 > 0）。</summary>
		public int FullSetId;

		/// <summary>本分片的下标（`[0, PartCount)`）。</summary>
		public int PartIndex;

		/// <summary>整集切成的总分片数（1..<see cref="ClientChunkSetCodec.MaxFullSetParts"/>；增量固定 1）。</summary>
		public int PartCount = 1;

		/// <summary>
		/// TryConvert fills this in wire order, with at most 64 items after a successful decode.
		/// </summary>
		public readonly List<ClientChunkEntry> Entries = new List<ClientChunkEntry>();
	}

	/// <summary>
	/// <see cref="ClientChunkSetMessage"/> 的编解码。
	///
	/// <para>任何超过代码常量的载荷都当成**协议错误**处理，而不是偷偷截断。</para>
	/// </summary>
	public static class ClientChunkSetCodec
	{
		/// <summary>
		/// TryConvert rejects any payload whose version is not exactly this value.
		/// </summary>
		public const int Version = 1;

		/// <summary>单条消息最多承载的条目数（超出时必须拆整集分片，没有旁路）。</summary>
		public const int MaxEntriesPerMessage = 64;

		/// <summary>
		/// 整集最多分成几片。整集条目总数上限 = <c>MaxEntriesPerMessage × MaxFullSetParts</c> =
		/// <c>64 × 1024 = 65536</c>。
		/// <para>发布方不得规划超出本上限的载荷；接收方拒绝超出上限的载荷。</para>
		/// </summary>
		public const int MaxFullSetParts = 1024;

		/// <summary>每条条目估算 9 字节（sint32 X + sint32 Z + bool Loaded）。</summary>
		public const int EntryBytes = 9;

		/// <summary>单条消息载荷的字节预算。</summary>
		public const int MaxPayloadBytes = 800;

		/// <summary>
		/// 编码一条**增量**分片（最多 <see cref="MaxEntriesPerMessage"/> 条）。超过上限的条目**绝不静默截断** ——
		/// 直接抛 <see cref="ArgumentOutOfRangeException"/>，由调用方负责把条目按
		/// 64 切分（参考 <see cref="EncodeFullSetPart"/> + <see cref="ClientChunkSetMode.FullSet"/>）。
		/// </summary>
		public static byte[] EncodeDelta(IReadOnlyList<ClientChunkEntry> entries) =>
			Encode(ChunkSetMode.Delta, fullSetId: 0, partIndex: 0, partCount: 1, entries: entries, requireLoaded: false);

		/// <summary>
		/// 编码一条**整集**分片。<paramref name="fullSetId"/> <b>必须 &gt; 0</b>；
		/// <paramref name="partCount"/> 与 <paramref name="partIndex"/> 自证整集总数。每个条目都必须 <c>loaded=true</c> —— 整集**只**
		/// 描述**当前存在**的区块。
		/// </summary>
		public static byte[] EncodeFullSetPart(int fullSetId, int partIndex, int partCount,
			IReadOnlyList<ClientChunkEntry> entries) {
			// The header is checked before any entry. For example, fullSetId 7, partCount 3 and
			// partIndex 3 throws on the index, since valid indices are 0..2.
			if (fullSetId <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(fullSetId), "整集序号必须 > 0");
			}
			if (partCount < 1 || partCount > MaxFullSetParts)
			{
				throw new ArgumentOutOfRangeException(nameof(partCount), "整集分片数必须在 1.." + MaxFullSetParts);
			}
			if (partIndex < 0 || partIndex >= partCount)
			{
				throw new ArgumentOutOfRangeException(nameof(partIndex), "分片下标必须在 0..partCount-1");
			}
			return Encode(ChunkSetMode.FullSet, fullSetId, partIndex, partCount, entries,
				requireLoaded: true);
		}

		private static byte[] Encode(ChunkSetMode mode, int fullSetId, int partIndex, int partCount,
			IReadOnlyList<ClientChunkEntry> entries, bool requireLoaded) {
			// A null list encodes as a message with no entries; a 65-entry list throws before
			// anything is built.
			var entryCount = entries?.Count ?? 0;
			if (entryCount < 0 || entryCount > MaxEntriesPerMessage)
			{
				throw new ArgumentOutOfRangeException(nameof(entries), "单条消息最多 " + MaxEntriesPerMessage + " 条区块条目（本次 " + entryCount + "）");
			}
			// A delta always carries id 0, index 0 and count 1 here.
			var message = new ClientChunks
			{
				Version = Version,
				Mode = mode,
				FullSetId = fullSetId,
				// `PartIndex`/`PartCount` 只在整集里构成分片；增量默认 0/1。
				PartIndex = partIndex,
				PartCount = partCount
			};
			for (var i = 0; i < entryCount; i++)
			{
				var e = entries[i];
				// An unloaded entry in a full-set part throws partway through the loop, so no
				// bytes come back for that part.
				if (requireLoaded && !e.Loaded)
				{
					throw new ArgumentException("整集分片里不允许出现 loaded=0 的条目", nameof(entries));
				}
				message.Entries.Add(new ClientChunks.Types.Entry { X = e.X, Z = e.Z, Loaded = e.Loaded });
			}
			return message.ToByteArray();
		}

		/// <summary>尝试把 protobuf 载荷解回 <see cref="ClientChunkSetMessage"/>；条目数超上限 / 整集字段非法时返回 false + 错误。</summary>
		public static bool TryDecode(byte[] payload, out ClientChunkSetMessage message, out string error)
		{
			message = null;
			error = null;
			// Empty bytes are refused before parsing; protobuf would otherwise accept them as a
			// default message.
			if (payload == null || payload.Length == 0)
			{
				error = "载荷为空（至少需要 ClientChunks.version）";
				return false;
			}
			ClientChunks decoded;
			try
			{
				// Parser exceptions, such as from truncated data, are caught and reported by type
				// and message instead of being thrown on.
				decoded = ClientChunks.Parser.ParseFrom(payload);
			}
			catch (Exception exception)
			{
				error = "载荷不是合法 protobuf：" + exception.GetType().Name + " " + exception.Message;
				return false;
			}
			return TryConvert(decoded, out message, out error);
		}

		/// <summary>把已解码的 protobuf 消息按同一套字段验证成 <see cref="ClientChunkSetMessage"/>。</summary>
		public static bool TryConvert(ClientChunks decoded, out ClientChunkSetMessage message, out string error)
		{
			message = null;
			error = null;
			if (decoded == null)
			{
				error = "消息为 null";
				return false;
			}
			if (decoded.Version != Version)
			{
				error = "载荷版本 v" + decoded.Version + " ≠ v" + Version + "（两端必须用同一份协议）";
				return false;
			}
			if (decoded.Mode != ChunkSetMode.Delta && decoded.Mode != ChunkSetMode.FullSet)
			{
				error = "未知的模式 " + (int)decoded.Mode + "（只有 0=增量 / 1=整集）";
				return false;
			}
			// A delta ignores the wire's id, index and count and keeps the defaults 0, 0 and 1, so
			// a delta sent with PartCount 5 decodes with PartCount 1.
			var parsed = new ClientChunkSetMessage
			{
				Mode = decoded.Mode == ChunkSetMode.FullSet ? ClientChunkSetMode.FullSet : ClientChunkSetMode.Delta,
			};
			// 整集分片携带 `(FullSetId, PartIndex, PartCount)`，三元组必须自洽（FullSetId > 0、PartCount ≤ MaxFullSetParts、下标在内）。
			if (parsed.Mode == ClientChunkSetMode.FullSet)
			{
				parsed.FullSetId = decoded.FullSetId;
				parsed.PartIndex = decoded.PartIndex;
				parsed.PartCount = decoded.PartCount;
				if (parsed.FullSetId <= 0)
				{
					error = "整集序号 " + parsed.FullSetId + " 非法（必须 > 0）";
					return false;
				}
				if (parsed.PartCount < 1 || parsed.PartCount > MaxFullSetParts)
				{
					error = "整集分片数 " + parsed.PartCount + " 超出 1.." + MaxFullSetParts + "（超上限的载荷整条拒绝）";
					return false;
				}
				if (parsed.PartIndex < 0 || parsed.PartIndex >= parsed.PartCount)
				{
					error = "分片下标 " + parsed.PartIndex + " 不在 0.." + (parsed.PartCount - 1) + " 内";
					return false;
				}
			}
			var entryCount = decoded.Entries.Count;
			// The count is checked before any entry is copied, so an over-long payload is refused
			// whole. The out message stays null on every failure.
			if (entryCount < 0 || entryCount > MaxEntriesPerMessage)
			{
				error = "区块条目数 " + entryCount + " 超出 0.." + MaxEntriesPerMessage + "（超上限的载荷整条拒绝）";
				return false;
			}
			for (var i = 0; i < entryCount; i++)
			{
				var e = decoded.Entries[i];
				if (parsed.Mode == ClientChunkSetMode.FullSet && !e.Loaded)
				{
					// The position is 1-based: the third entry is reported as 3.
					error = "整集分片第 " + (i + 1) + " 条条目是 loaded=0（整集只描述**当前存在**的区块）";
					return false;
				}
				parsed.Entries.Add(new ClientChunkEntry(e.X, e.Z, e.Loaded));
			}
			message = parsed;
			return true;
		}
	}
}
