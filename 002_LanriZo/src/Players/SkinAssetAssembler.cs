/*
 * Reassembles one skin asset sent as numbered chunks for a single owner and transfer. The first
 * accepted chunk fixes the metadata and allocates the slot array. Every later chunk must match
 * that metadata exactly, and each chunk's size and the running total are bounded before anything
 * is stored. When the last missing slot fills, the chunks are joined, inflated when compression is
 * 1, then checked for length, SHA-256 and content through SkinAssetPolicy, with the outcome
 * returned as a SkinAssetCheck. IsExpired lets a caller drop an assembly that has stalled.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace LanriZo.Players
{
	/// <summary>
	/// 皮肤资源的分片装配器：逐片校验形状与元数据一致性，全部到齐后拼接、
	/// 按需解压，再校验长度、哈希与资源内容。
	/// </summary>
	public sealed class SkinAssetAssembler
	{
		/// <summary>
		/// One slot per chunk index, allocated on the first accepted chunk; a null slot means that
		/// index has not arrived yet.
		/// </summary>
		private byte[][] m_chunks;

		/// <summary>所属 owner 的 clientId。</summary>
		public int OwnerClientId { get; private set; } = -1;

		/// <summary>发送端生成的传输 id——区分"同一 owner 的不同次传输"。</summary>
		public int TransferId { get; private set; } = -1;

		public string SkinName { get; private set; } = string.Empty;
		public string Identity { get; private set; } = string.Empty;
		public PlayerSex Sex { get; private set; }
		public byte[] Sha256 { get; private set; } = Array.Empty<byte>();
		public int RawLength { get; private set; }
		public int Compression { get; private set; }
		public int ChunkCount { get; private set; }

		public int ReceivedChunks { get; private set; }

		/// <summary>最后一次收到合法分片的时刻——长期没集齐的装配会被判为过期。</summary>
		public long LastUpdateMs { get; private set; }

		/// <summary>
		/// True only once every slot holds data, even if the final join or hash check then failed.
		/// </summary>
		public bool IsComplete => Started && ReceivedChunks == ChunkCount;

		public bool Started { get; private set; }

		/// <summary>日志用的一句话。</summary>
		public string Describe()
		{
			return "owner=" + OwnerClientId
				+ " transfer=" + TransferId
				+ " name=\"" + SkinName + "\""
				+ " chunks=" + ReceivedChunks + "/" + ChunkCount
				+ " raw=" + RawLength
				+ " compression=" + Compression;
		}

		/// <summary>
		/// 吸收一条分片报文。返回 <see cref="SkinAssetCheck"/>：合法 → <paramref name="complete"/>
		/// 置为装配完毕的资源字节串（最后一片到齐并通过长度 / 哈希校验时）。
		/// </summary>
		public SkinAssetCheck TryAccept(
			int ownerClientId,
			int transferId,
			string skinName,
			string identity,
			PlayerSex sex,
			byte[] sha256,
			int rawLength,
			int compression,
			int chunkIndex,
			int chunkCount,
			byte[] data,
			long nowMs,
			out byte[] complete)
		{
			// Stays null on every path except the single success after the last chunk; duplicates
			// and partial progress pass with null.
			complete = null;

			// 先验形状——名字、哈希、性别、长度、压缩方式、分片下标逐个看边界，越界即拒绝。
			if (ownerClientId < 0)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "owner clientId 非法");
			}
			if (transferId < 0)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "transfer_id 非法");
			}
			if (!SkinAssetPolicy.TryValidateSkinName(skinName, false, out string nameReason))
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.InvalidName, nameReason);
			}
			if (!SkinAssetPolicy.IsValidHash(sha256))
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed,
					"sha256 不是 32 字节有效哈希（实际 " + (null == sha256 ? 0 : sha256.Length) + " 字节）");
			}
			if (sex != PlayerSex.Male && sex != PlayerSex.Female)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "player_class 非法");
			}
			if (rawLength <= 0 || rawLength > 262144)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Oversize,
					"raw_length=" + rawLength + " 不在 1.." + 262144 + " 内");
			}
			if (compression != 0 && compression != 1)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed,
					"compression=" + compression + " 未定义（只接受 0=无 / 1=DEFLATE）");
			}
			if (chunkCount <= 0 || chunkCount > 8)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Oversize,
					"chunk_count=" + chunkCount + " 不在 1.." + 8 + " 内");
			}
			if (chunkIndex < 0 || chunkIndex >= chunkCount)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed,
					"chunk_index=" + chunkIndex + " 不在 0.." + (chunkCount - 1) + " 内");
			}
			// 硬顶校验发生在**任何缓冲区分配之前**：
			// 恶意端声明巨片，装配侧不得先信长度再建缓冲。
			if (null == data || data.Length == 0)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "第 " + chunkIndex + " 片为空");
			}
			if (data.Length > 49152)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Oversize,
					"第 " + chunkIndex + " 片 " + data.Length + " 字节 > 上限 " + 49152);
			}
			// A null identity is allowed and stored as empty, so null and "" count as the same
			// identity in later comparisons.
			if (null != identity && identity.Length > 128)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, "identity 过长");
			}

			if (!Started)
			{
				Started = true;
				OwnerClientId = ownerClientId;
				TransferId = transferId;
				SkinName = skinName;
				Identity = identity ?? string.Empty;
				Sex = sex;
				// Cloned so later changes to the caller's array cannot alter the registered hash.
				Sha256 = (byte[])sha256.Clone();
				RawLength = rawLength;
				Compression = compression;
				ChunkCount = chunkCount;
				// Allocated only here, after chunkCount has been confirmed to lie in 1..8.
				m_chunks = new byte[chunkCount][];
			}
			else
			{
				// 同一装配内，后续分片的元数据必须与开始分片**逐项一致**——任何漂移都说明
				// 混入了另一次传输的片（或恶意端在传输中途换参数）：拒绝整条，不"取最新"。
				if (OwnerClientId != ownerClientId || TransferId != transferId)
				{
					return SkinAssetCheck.Fail(SkinAssetRejectReason.TransferConflict, "传输标识与已登记的不一致（owner/transfer）");
				}
				if (!SkinAssetPolicy.BytesEqual(Sha256, sha256))
				{
					return SkinAssetCheck.Fail(SkinAssetRejectReason.HashMismatch,
						"同一传输中途换了哈希（声明 " + SkinAssetPolicy.HashHex(sha256) + " ≠ 已登记 " + SkinAssetPolicy.HashHex(Sha256) + "）");
				}
				if (!string.Equals(SkinName, skinName, StringComparison.Ordinal))
				{
					return SkinAssetCheck.Fail(SkinAssetRejectReason.TransferConflict,
						"同一传输中途换了皮肤名（\"" + skinName + "\" ≠ \"" + SkinName + "\"）");
				}
				if (Sex != sex || RawLength != rawLength || Compression != compression || ChunkCount != chunkCount
					|| !string.Equals(Identity, identity ?? string.Empty, StringComparison.Ordinal))
				{
					return SkinAssetCheck.Fail(SkinAssetRejectReason.TransferConflict, "同一传输中途换了元数据（性别/长度/压缩/分片数/身份）");
				}
			}

			// 重复片——幂等：同内容静默忽略（重传允许）；内容不同 = 冲突，拒绝。
			byte[] existing = m_chunks[chunkIndex];
			// ReceivedChunks is not incremented on this path, so it always counts distinct
			// indices.
			if (null != existing)
			{
				if (!SkinAssetPolicy.BytesEqual(existing, data))
				{
					return SkinAssetCheck.Fail(SkinAssetRejectReason.TransferConflict,
						"第 " + chunkIndex + " 片重复但内容不同");
				}
				LastUpdateMs = nowMs;
				return SkinAssetCheck.Pass();
			}

			// 累计前置上限——累计越界时**绝不**先分配。
			long total = 0;
			for (int i = 0; i < ChunkCount; i++)
			{
				if (null != m_chunks[i])
				{
					total += m_chunks[i].Length;
				}
			}
			if (total + data.Length > 327680)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Oversize,
					"分片总长度 " + (total + data.Length) + " > 上限 " + 327680);
			}

			// Copied so the caller may reuse its buffer after the call.
			m_chunks[chunkIndex] = (byte[])data.Clone();
			ReceivedChunks++;
			LastUpdateMs = nowMs;

			// Partial progress: passes with complete still null.
			if (ReceivedChunks < ChunkCount)
			{
				return SkinAssetCheck.Pass();
			}

			// 全部到齐——拼接、解压、校验，逐步失败即拒绝（不替调用方降级继续用）。
			if (!SkinAssetPolicy.TryJoinChunks(m_chunks, ChunkCount, out byte[] compressed, out string joinError))
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed, joinError);
			}
			// With compression 0 the joined bytes are the asset itself, so the length check below
			// applies to them directly.
			byte[] raw = compressed;
			if (Compression == 1)
			{
				if (!SkinAssetPolicy.TryDecompress(compressed, RawLength, out raw, out string decompressError))
				{
					// The rejection kind is picked from the error text: a message containing "超过"
					// maps to Oversize, anything else to Malformed.
					return SkinAssetCheck.Fail(null != decompressError && decompressError.Contains("超过") ? SkinAssetRejectReason.Oversize : SkinAssetRejectReason.Malformed,
						decompressError);
				}
			}
			if (raw.Length != RawLength)
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.Malformed,
					"资产长度 " + raw.Length + " 与声明 " + RawLength + " 不一致");
			}
			byte[] hash = SkinAssetPolicy.Sha256(raw);
			// The hash is taken over the decompressed bytes, so it must match the raw asset, not
			// the transmitted form.
			if (!SkinAssetPolicy.BytesEqual(hash, Sha256))
			{
				return SkinAssetCheck.Fail(SkinAssetRejectReason.HashMismatch,
					"资产哈希 " + SkinAssetPolicy.HashHex(hash) + " ≠ 声明 " + SkinAssetPolicy.HashHex(Sha256));
			}
			if (!SkinAssetPolicy.TryValidateAssetData(raw, out string assetError))
			{
				return SkinAssetCheck.Fail(null != assetError && assetError.Contains("过大") ? SkinAssetRejectReason.Oversize : SkinAssetRejectReason.Malformed,
					assetError);
			}
			// A failure in any earlier step leaves all chunks stored, so a later resend of an
			// identical chunk takes the duplicate path and passes with complete null.
			complete = raw;
			return SkinAssetCheck.Pass();
		}

		/// <summary>已开始但未集齐、且自上次更新起已满 15 秒时视为过期。</summary>
		public bool IsExpired(long nowMs)
		{
			// LastUpdateMs moves only on accepted or identical duplicate chunks, so rejected
			// chunks do not keep an assembly alive; with last update at 1000 and now 16000 the gap
			// is 15000, which counts as expired.
			return Started && !IsComplete && nowMs - LastUpdateMs >= 15000;
		}
	}
}
