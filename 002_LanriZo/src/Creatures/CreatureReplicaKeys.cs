/*
 * Compares the set of keys the authority says to keep against the keys of local replicas, without
 * touching the game world. Reconcile copies both inputs into hash sets, so nulls count as empty
 * and duplicates collapse. It then splits the keys into stale (local only) and missing (authority
 * only), each sorted ascending. It also decides whether the keep set shares enough with the local
 * replicas to be used for cleanup. Describe turns the resulting Ledger into one log line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanriZo.Creatures;

/// <summary>
/// 复制体键对账的**纯集合运算**(对账本体见 [CreatureReplicaReconciliation])。从 WECS 胶水
/// <see cref="CreatureManager"/> 抽出来,好让命中 / 过期 / 缺失这组判定不开客户端就能单测。
/// </summary>
public static class CreatureReplicaKeys
{
	/// <summary>
	/// [Reconcile] 的运算结果。<see cref="StaleKeys"/>:本地复制体里摸到了**保留集合**中没有的键⇒
	/// 上一代所有者落下的残留。<see cref="MissingKeys"/>:保留集合里的键本地没有复制体。
	/// keys 都升序给出,日志确定可比;两侧不相交(保留集合里在本地的算命中)。
	/// </summary>
	public readonly struct Ledger
	{
		private readonly List<int> m_staleKeys;
		private readonly List<int> m_missingKeys;

		public Ledger(List<int> staleKeys, List<int> missingKeys, bool keepSetUsable)
		{
			// Null lists become empty, so the read-only views never return null.
			m_staleKeys = staleKeys ?? new List<int>();
			m_missingKeys = missingKeys ?? new List<int>();
			KeepSetUsable = keepSetUsable;
		}

		public IReadOnlyList<int> StaleKeys => m_staleKeys;

		public IReadOnlyList<int> MissingKeys => m_missingKeys;

		/// <summary>
		/// 保留集合可用作对账源:它为空,或**至少有一个**键和本地某条复制体对得上——只有这样,
		/// "本地多出来的复制体是残留"这个反推才站得住。
		/// </summary>
		public bool KeepSetUsable { get; }

		/// <summary>保留集合非空且与本地复制体键零交集:不按它清理世界实体。见 [KeepSetUsable]。</summary>
		public bool KeepSetUnusable => !KeepSetUsable;

		/// <summary>
		/// Only missing keys count as a mismatch. Stale keys alone leave this false.
		/// </summary>
		public bool HasMismatch => m_missingKeys.Count > 0;
	}

	/// <summary>
	/// 把保留集合 [keepKeys]（权威保留键）与本地复制体键 [replicaKeys] 求差。
	/// </summary>
	public static Ledger Reconcile(ICollection<int>? keepKeys, IEnumerable<int>? replicaKeys)
	{
		HashSet<int> keep = new HashSet<int>();
		if (keepKeys != null)
		{
			foreach (int key in keepKeys)
			{
				keep.Add(key);
			}
		}
		HashSet<int> replica = new HashSet<int>();
		if (replicaKeys != null)
		{
			foreach (int key in replicaKeys)
			{
				replica.Add(key);
			}
		}
		// For example, keep {3, 5} and replicas {5, 7} give stale [7] and missing [3], and the set
		// is usable because 5 appears on both sides.
		List<int> stale = new List<int>();
		foreach (int key in replica)
		{
			if (!keep.Contains(key))
			{
				stale.Add(key);
			}
		}
		List<int> missing = new List<int>();
		foreach (int key in keep)
		{
			if (!replica.Contains(key))
			{
				missing.Add(key);
			}
		}
		stale.Sort();
		missing.Sort();
		// 保留集合为空时视为可用;非空时只要摸得到**任一**本地复制体就可用,零交集则不可用
		bool keepSetUsable = keep.Count == 0;
		if (keep.Count > 0)
		{
			foreach (int key in keep)
			{
				if (replica.Contains(key))
				{
					keepSetUsable = true;
					break;
				}
			}
		}
		return new Ledger(stale, missing, keepSetUsable);
	}

	/// <summary>与 [CreatureReplicaReconciliation.Describe] 同口径的单行摘要，便于日志复用。</summary>
	public static string Describe(Ledger ledger, int sampleLimit = 5)
	{
		// A non-positive sample limit falls back to 5.
		int limit = sampleLimit > 0 ? sampleLimit : 5;
		string line = "stale=" + ledger.StaleKeys.Count + Sample(ledger.StaleKeys, limit)
			+ " missing=" + ledger.MissingKeys.Count + Sample(ledger.MissingKeys, limit);
		if (ledger.KeepSetUnusable)
		{
			// 只在保留集合不可用时追加,常态账行保持可解析。
			line += " keepSetUnusable=yes（保留集合与本地复制体键一个都对不上：不按它清理世界实体）";
		}
		return line;
	}

	/// <summary>
	/// Prints at most the first limit keys in brackets, adding an ellipsis when more exist. For
	/// example, 7 stale keys 1 to 7 with limit 5 give "stale=7[1,2,3,4,5,…]". An empty list prints
	/// nothing after the count.
	/// </summary>
	private static string Sample(IReadOnlyList<int> keys, int limit)
	{
		if (keys == null || keys.Count == 0)
		{
			return string.Empty;
		}
		StringBuilder builder = new StringBuilder("[");
		int count = Math.Min(keys.Count, limit);
		for (int index = 0; index < count; index++)
		{
			if (index > 0)
			{
				builder.Append(',');
			}
			builder.Append(keys[index]);
		}
		if (keys.Count > count)
		{
			builder.Append(",…");
		}
		builder.Append(']');
		return builder.ToString();
	}
}
