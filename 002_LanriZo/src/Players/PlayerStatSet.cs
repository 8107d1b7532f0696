/*
 * Holds player-list stat columns as a name-to-string map, rejecting bad names, bad values and any
 * new column past 96 rather than altering them. Readers get entries sorted by ordinal name, so
 * every enumeration, the change list and the log text come out in the same order. A caller keeps a
 * Clone as the previous state and later asks ChangedFrom or ContentEquals against it. Removed
 * columns are never reported by ChangedFrom, so a caller that needs them must compare Count or
 * Contains itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriZo.Players
{
	/// <summary>
	/// 玩家列表统计列的模型：名字 → 字符串值的容器。
	///
	/// 只校验**形状合法性**（名字字符集、长度、值长度），**不规定列集合**。
	/// 附带"是否有变化"判定与日志用描述。
	/// </summary>
	public sealed class PlayerStatSet
	{
		/// <summary>名字长度上限（字符数）。</summary>
		public const int MaxNameLength = 64;

		/// <summary>值长度上限（字符数）。</summary>
		public const int MaxValueLength = 64;

		/// <summary>最多几列。</summary>
		public const int MaxEntries = 96;

		/// <summary>
		/// Ordinal comparer: "Health" and "health" are two separate columns.
		/// </summary>
		private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.Ordinal);

		/// <summary>列数。</summary>
		public int Count => m_values.Count;

		/// <summary>是否一列都没有。</summary>
		public bool IsEmpty => m_values.Count == 0;

		/// <summary>按名字排序的全部列——排序是为了使用侧渲染稳定。</summary>
		public IEnumerable<KeyValuePair<string, string>> Entries
		{
			get
			{
				// Each read builds and sorts a fresh list, so callers get a snapshot that later
				// TrySet or Remove calls do not affect.
				List<KeyValuePair<string, string>> asList = new List<KeyValuePair<string, string>>(m_values);
				asList.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
				return asList;
			}
		}

		/// <summary>
		/// 写入/覆盖一列。三个非法形态**拒绝**（返回 false + reason），而非静默截断：
		/// 截断等于替调用方撒谎，会让"这一列没生效"变成调试地狱。
		/// </summary>
		public bool TrySet(string name, string value, out string reason)
		{
			reason = null;
			if (!IsValidName(name, out reason))
			{
				return false;
			}
			// A null value is stored as an empty string, so TryGet never yields null for a set
			// column.
			string v = value ?? string.Empty;
			if (!IsValidValue(v, out reason))
			{
				return false;
			}
			// Overwriting an existing name is allowed even when 96 columns are already held; only
			// adding a new name is capped.
			if (!m_values.ContainsKey(name) && m_values.Count >= MaxEntries)
			{
				reason = "统计条目超过上限 " + MaxEntries;
				return false;
			}
			m_values[name] = v;
			return true;
		}

		public bool TryGet(string name, out string value)
		{
			// A null name becomes "", which can never be a key because IsValidName rejects empty
			// names, so the lookup just fails.
			return m_values.TryGetValue(name ?? string.Empty, out value);
		}

		public bool Contains(string name)
		{
			return m_values.ContainsKey(name ?? string.Empty);
		}

		public bool Remove(string name)
		{
			return m_values.Remove(name ?? string.Empty);
		}

		/// <summary>深拷贝——变化判定要留一份"上一拍"。</summary>
		public PlayerStatSet Clone()
		{
			PlayerStatSet ret = new PlayerStatSet();
			foreach (KeyValuePair<string, string> pair in m_values)
			{
				// Strings are immutable, so sharing the value references still gives a copy
				// independent of later TrySet calls on either set.
				ret.m_values[pair.Key] = pair.Value;
			}
			return ret;
		}

		/// <summary>内容相等（忽略顺序）——另一侧为 null 时不等。</summary>
		public bool ContentEquals(PlayerStatSet other)
		{
			// With equal counts and unique keys, checking that every key here exists with the same
			// value in the other set is enough to prove equality.
			if (null == other || other.m_values.Count != m_values.Count)
			{
				return false;
			}
			foreach (KeyValuePair<string, string> pair in m_values)
			{
				if (!other.m_values.TryGetValue(pair.Key, out string otherValue)
					|| !string.Equals(otherValue, pair.Value, StringComparison.Ordinal))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// 相对 <paramref name="previous"/> 需要推送的列——新增 + 值变化，按名字排序。
		/// 被删除的列不在结果里；<paramref name="previous"/> 为 null 时全部列都算新增。
		/// </summary>
		public List<KeyValuePair<string, string>> ChangedFrom(PlayerStatSet previous)
		{
			List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
			// Walks Entries, so the result is name-sorted; with previous {A=1,B=2} and current
			// {A=1,B=3,C=4}, it returns B=3 and C=4.
			foreach (KeyValuePair<string, string> pair in Entries)
			{
				if (null == previous || !previous.m_values.TryGetValue(pair.Key, out string oldValue)
					|| !string.Equals(oldValue, pair.Value, StringComparison.Ordinal))
				{
					ret.Add(pair);
				}
			}
			return ret;
		}

		// ===== 校验（拒绝而非替换）=====

		/// <summary>名字：`[A-Za-z0-9_.]{1,64}`，含点号便于 `Player.Health` 这类作用域式命名。</summary>
		public static bool IsValidName(string name, out string reason)
		{
			reason = null;
			if (string.IsNullOrEmpty(name))
			{
				reason = "统计名字为空";
				return false;
			}
			if (name.Length > MaxNameLength)
			{
				reason = "统计名字过长（" + name.Length + " > " + MaxNameLength + "）";
				return false;
			}
			foreach (char c in name)
			{
				if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.'))
				{
					// Reports the first bad character as hex, for example a space gives "U+0020".
					reason = "统计名字含非法字符 U+" + ((int)c).ToString("X4", CultureInfo.InvariantCulture);
					return false;
				}
			}
			return true;
		}

		/// <summary>值：最长 64 个字符，只拒绝回车、换行与 NUL——值会被单行渲染，换行会炸版式。</summary>
		public static bool IsValidValue(string value, out string reason)
		{
			reason = null;
			string v = value ?? string.Empty;
			if (v.Length > MaxValueLength)
			{
				reason = "统计值过长（" + v.Length + " > " + MaxValueLength + "）";
				return false;
			}
			// Tabs and other control characters pass; only CR, LF and NUL are refused.
			foreach (char c in v)
			{
				if (c == '\r' || c == '\n' || c == '\0')
				{
					reason = "统计值含控制字符（换行 / NUL）";
					return false;
				}
			}
			return true;
		}

		/// <summary>日志用的一句话：最多列出 <paramref name="max"/> 个名字，其余只给个数。</summary>
		public string DescribeNames(int max)
		{
			List<string> names = new List<string>();
			int total = 0;
			foreach (KeyValuePair<string, string> pair in Entries)
			{
				total++;
				// Counts every entry but keeps only the first max sorted names; with names a,b,c
				// and max 2 the result is "a,b,…(+1)", and with max 0 it is ",…(+3)".
				if (names.Count < max)
				{
					names.Add(pair.Key);
				}
			}
			if (total == 0)
			{
				return "(none)";
			}
			return string.Join(",", names) + (total > names.Count ? ",…(+" + (total - names.Count) + ")" : string.Empty);
		}
	}
}
