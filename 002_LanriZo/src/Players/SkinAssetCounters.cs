/*
 * Counts skin asset events for diagnostics. Each On method bumps one counter, and when the event
 * carries a reason it also bumps a tally keyed by event plus reason. Rejections are also counted
 * per rejection kind in a fixed array. Describe renders all counters, the nonzero per-kind totals
 * and the sorted reason tallies as one log line. ResetReasonDetails clears only the reason
 * tallies, so the plain counters and per-kind totals keep growing across logs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanriZo.Players
{
	/// <summary>
	/// 皮肤资源的诊断计数：皮肤模块与引擎侧皮肤存储共用一个实例。
	/// 带原因的事件另按"事件:原因"累计明细，每次日志输出后由调用方清空明细。
	/// </summary>
	public sealed class SkinAssetCounters
	{
		public long Sent { get; private set; }
		public long SendFailed { get; private set; }
		public long Received { get; private set; }
		public long Rejected { get; private set; }
		public long TooLarge { get; private set; }
		public long Applied { get; private set; }
		public long Missing { get; private set; }
		public long PlaceholderShown { get; private set; }
		public long Deduped { get; private set; }
		public long AssetForwarded { get; private set; }
		public long ForwardExcludedOrigin { get; private set; }
		public long UploadAccepted { get; private set; }
		public long UploadRejected { get; private set; }
		public long AckSent { get; private set; }
		public long AckFailure { get; private set; }
		public long ChangeFailed { get; private set; }
		public long ChangeRejected { get; private set; }
		public long ChangeWithoutAsset { get; private set; }
		public long BackfillSkippedUnchanged { get; private set; }

		/// <summary>
		/// One slot per rejection kind value from 0 to 15. Kinds outside that range still count
		/// toward Rejected and the reason tally but get no slot.
		/// </summary>
		private readonly long[] m_rejectedByKind = new long[16];
		/// <summary>
		/// Keys look like "rejected.oversize:" followed by the trimmed reason. The ordinal comparer
		/// keeps reasons that differ only in case apart.
		/// </summary>
		private readonly Dictionary<string, long> m_reasons = new Dictionary<string, long>(StringComparer.Ordinal);

		/// <summary>全部计数之和：不变即说明没有新事件。</summary>
		public long Total =>
			Sent + SendFailed + Received + Rejected + TooLarge + Applied + Missing + PlaceholderShown
			+ Deduped + AssetForwarded + ForwardExcludedOrigin + UploadAccepted + UploadRejected
			+ AckSent + AckFailure + ChangeFailed + ChangeRejected + ChangeWithoutAsset + BackfillSkippedUnchanged;

		public void OnSent() { Sent++; }
		public void OnSendFailed(string reason) { SendFailed++; Note("sendFailed", reason); }
		public void OnReceived() { Received++; }
		public void OnApplied() { Applied++; }
		public void OnMissing(string reason) { Missing++; Note("missing", reason); }
		public void OnPlaceholderShown() { PlaceholderShown++; }
		public void OnDeduped() { Deduped++; }
		public void OnForwardExcludedOrigin() { ForwardExcludedOrigin++; }
		public void OnUploadAccepted() { UploadAccepted++; }
		public void OnUploadRejected(string reason) { UploadRejected++; Note("uploadRejected", reason); }
		public void OnAckSent() { AckSent++; }
		public void OnAckFailure(string reason) { AckFailure++; Note("ackFailure", reason); }
		public void OnChangeFailed(string reason) { ChangeFailed++; Note("changeFailed", reason); }
		public void OnChangeRejected(string reason) { ChangeRejected++; Note("changeRejected", reason); }
		public void OnChangeWithoutAsset(string reason) { ChangeWithoutAsset++; Note("changeWithoutAsset", reason); }
		public void OnBackfillSkippedUnchanged() { BackfillSkippedUnchanged++; }
		public void OnTooLarge(string reason) { TooLarge++; Note("tooLarge", reason); }

		/// <summary>转发给了几个端；0 及以下不计。</summary>
		public void OnAssetForwarded(int peers) { if (peers > 0) AssetForwarded += peers; }

		public void OnRejected(SkinAssetRejectReason kind, string reason)
		{
			Rejected++;
			int index = (int)kind;
			// The bounds check keeps an unexpected enum value from indexing past the array: kind
			// 20 raises Rejected and notes under "rejected.kind20" but touches no slot.
			if (index >= 0 && index < m_rejectedByKind.Length) m_rejectedByKind[index]++;
			Note("rejected." + KindName(kind), reason);
		}

		public void ResetReasonDetails()
		{
			m_reasons.Clear();
		}

		/// <summary>
		/// Unlisted values fall back to "kind" plus the number, so Describe can still print a slot
		/// whose value has no name.
		/// </summary>
		public static string KindName(SkinAssetRejectReason kind)
		{
			switch (kind)
			{
				case SkinAssetRejectReason.None: return "none";
				case SkinAssetRejectReason.Oversize: return "oversize";
				case SkinAssetRejectReason.Malformed: return "malformed";
				case SkinAssetRejectReason.HashMismatch: return "hashMismatch";
				case SkinAssetRejectReason.InvalidName: return "invalidName";
				case SkinAssetRejectReason.UnknownClient: return "unknownClient";
				case SkinAssetRejectReason.StoreFailed: return "storeFailed";
				case SkinAssetRejectReason.NotAllowed: return "notAllowed";
				case SkinAssetRejectReason.TransferConflict: return "transferConflict";
				case SkinAssetRejectReason.SendFailed: return "sendFailed";
				default: return "kind" + (int)kind;
			}
		}

		public string Describe()
		{
			StringBuilder sb = new StringBuilder(320);
			sb.Append("sent=").Append(Sent)
				.Append(" sendFailed=").Append(SendFailed)
				.Append(" received=").Append(Received)
				.Append(" rejected=").Append(Rejected)
				.Append(" tooLarge=").Append(TooLarge)
				.Append(" applied=").Append(Applied)
				.Append(" missing=").Append(Missing)
				.Append(" placeholder=").Append(PlaceholderShown)
				.Append(" deduped=").Append(Deduped)
				.Append(" forwarded=").Append(AssetForwarded)
				.Append(" forwardExcludedOrigin=").Append(ForwardExcludedOrigin)
				.Append(" uploadAccepted=").Append(UploadAccepted)
				.Append(" uploadRejected=").Append(UploadRejected)
				.Append(" ackSent=").Append(AckSent)
				.Append(" ackFailure=").Append(AckFailure)
				.Append(" changeFailed=").Append(ChangeFailed)
				.Append(" changeRejected=").Append(ChangeRejected)
				.Append(" changeWithoutAsset=").Append(ChangeWithoutAsset)
				.Append(" backfillSkippedUnchanged=").Append(BackfillSkippedUnchanged);
			// Per-kind totals print in numeric kind order and only when nonzero, for example "
			// rejected.hashMismatch=3".
			for (int i = 0; i < m_rejectedByKind.Length; i++)
			{
				if (m_rejectedByKind[i] > 0) sb.Append(" rejected.").Append(KindName((SkinAssetRejectReason)i)).Append('=').Append(m_rejectedByKind[i]);
			}
			if (m_reasons.Count > 0)
			{
				// Keys are copied and sorted ordinally, so the detail list prints in a stable
				// order no matter how the dictionary enumerates.
				List<string> keys = new List<string>(m_reasons.Keys);
				keys.Sort(StringComparer.Ordinal);
				sb.Append(" [");
				for (int i = 0; i < keys.Count; i++)
				{
					if (i > 0) sb.Append(", ");
					sb.Append(keys[i]).Append('=').Append(m_reasons[keys[i]]);
				}
				sb.Append(']');
			}
			return sb.ToString();
		}

		private void Note(string kind, string reason)
		{
			// Blank or whitespace-only reasons share one placeholder key, and other reasons are
			// trimmed, so " big " and "big" both count under "tooLarge:big".
			string key = kind + ":" + (string.IsNullOrWhiteSpace(reason) ? "(未给出原因)" : reason.Trim());
			// TryGetValue leaves count at 0 for a new key, so the first note stores 1.
			m_reasons.TryGetValue(key, out long count);
			m_reasons[key] = count + 1;
		}
	}
}
