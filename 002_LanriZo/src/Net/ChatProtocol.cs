/*
 * Client-side chat rules: cleaning text, merging it into the input buffer, limiting how often each
 * client can send, keeping the list of recent messages, checking protobuf messages and turning
 * reject reasons into text. Outgoing text goes through ChatTextPolicy.TrySanitize. TryCompose
 * calls it twice, and ChatRejectText turns its reject reasons into strings. ChatCodec checks
 * broadcast messages against the same 200- and 32-scalar limits using CountScalars.
 * ChatRateLimiter and ChatFeed take the current time from the caller and never read a clock
 * themselves. Checking and encoding are separate steps, and the Encode methods only serialize.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Protocol;

namespace LanriZo.Net
{
	/// <summary>
	/// Lengths are counted in Unicode scalar values (runes), except in SanitizeIdentity, which
	/// counts UTF-16 code units. Every method strips control runes and the format runes found by
	/// IsFormatRune.
	/// </summary>
	public static class ChatTextPolicy
	{
		/// <summary>
		/// Chat text is limited to 200 scalars and rejected if longer. Names are cut at 32 scalars,
		/// identities at 128 UTF-16 units and details at 120 scalars.
		/// </summary>
		public const int MaxTextLength = 200;
		public const int MaxSenderNameLength = 32;
		public const int MaxIdentityLength = 128;
		public const int MaxDetailLength = 120;

		/// <summary>
		/// Rejects rather than truncates: input that needs more than 200 scalars fails with
		/// TooLong, and input with no visible rune fails with Empty. Leading and trailing
		/// whitespace is dropped and each inner run of whitespace becomes one space, so "  hi
		/// &lt;tab&gt; there " becomes "hi there" (8 scalars).
		/// </summary>
		public static bool TrySanitize(
			string raw,
			out string text,
			out ChatRejectReason reason)
		{
			// Both outputs are set first, so every failing return leaves text empty.
			text = string.Empty;
			reason = ChatRejectReason.ChatRejectUnspecified;
			if (raw == null)
			{
				reason = ChatRejectReason.ChatRejectEmpty;
				return false;
			}

			// The capacity is only a sizing hint, capped at 401 chars; the builder still grows if
			// surrogate pairs need more room.
			var builder = new System.Text.StringBuilder(Math.Min(raw.Length, MaxTextLength * 2) + 1);
			var scalarCount = 0;
			var hasVisibleText = false;
			var collapseSpace = false;
			// EnumerateRunes yields whole scalars, so a surrogate pair counts once; an unpaired
			// surrogate comes through as U+FFFD and is kept as visible text.
			foreach (var rune in raw.EnumerateRunes())
			{
				// Whitespace is tested before control, so tab and newline, which are also control
				// characters, act as separators here. Before the first visible rune they are
				// dropped; after one they only mark a pending space.
				if (System.Text.Rune.IsWhiteSpace(rune))
				{
					if (hasVisibleText)
					{
						collapseSpace = true;
					}
					continue;
				}

				// Control and format runes vanish without being counted and without clearing a
				// pending space, so "a", a zero-width joiner, a space and "b" still gives "a b".
				if (System.Text.Rune.IsControl(rune) || IsFormatRune(rune))
				{
					continue;
				}

				// The pending space is written only when another visible rune follows, so trailing
				// whitespace never reaches the output. The space itself costs one scalar.
				if (collapseSpace)
				{
					if (scalarCount >= MaxTextLength)
					{
						reason = ChatRejectReason.ChatRejectTooLong;
						return false;
					}
					builder.Append(' ');
					scalarCount++;
					collapseSpace = false;
				}
				// The limit trips when a 201st scalar is about to be appended: exactly 200 scalars
				// pass, and one more fails the whole message.
				if (scalarCount >= MaxTextLength)
				{
					reason = ChatRejectReason.ChatRejectTooLong;
					return false;
				}
				builder.Append(rune.ToString());
				scalarCount++;
				hasVisibleText = true;
			}

			// An empty string ends up here, as does input made only of whitespace, control or
			// format runes; null was answered above.
			if (!hasVisibleText)
			{
				reason = ChatRejectReason.ChatRejectEmpty;
				return false;
			}

			text = builder.ToString();
			return true;
		}

		/// <summary>
		/// Cleans the same way as TrySanitize, but cuts long names at 32 scalars instead of
		/// rejecting them. Returns false only for null or when nothing visible remains.
		/// </summary>
		public static bool TrySanitizeName(string raw, out string name)
		{
			name = string.Empty;
			if (raw == null)
			{
				return false;
			}

			var builder = new System.Text.StringBuilder(Math.Min(raw.Length, MaxSenderNameLength) + 1);
			var scalarCount = 0;
			var hasVisibleText = false;
			var collapseSpace = false;
			foreach (var rune in raw.EnumerateRunes())
			{
				if (System.Text.Rune.IsWhiteSpace(rune))
				{
					if (hasVisibleText)
					{
						collapseSpace = true;
					}
					continue;
				}

				if (System.Text.Rune.IsControl(rune) || IsFormatRune(rune))
				{
					continue;
				}

				if (collapseSpace)
				{
					if (scalarCount >= MaxSenderNameLength)
					{
						break;
					}
					builder.Append(' ');
					scalarCount++;
					collapseSpace = false;
				}
				// Example: 40 letters keep the first 32. Thirty-one letters, a space and more
				// letters keep the 31 letters plus the space as the 32nd scalar, so a cut name can
				// end in a space.
				if (scalarCount >= MaxSenderNameLength)
				{
					break;
				}
				builder.Append(rune.ToString());
				scalarCount++;
				hasVisibleText = true;
			}

			if (!hasVisibleText)
			{
				return false;
			}

			name = builder.ToString();
			return true;
		}

		/// <summary>
		/// 把身份令牌收敛到 UTF-16 <c>128</c> 个 code unit，并去掉控制、格式和空白字符。
		/// </summary>
		public static string SanitizeIdentity(string raw)
		{
			// Null and empty give an empty string, and so does input made only of stripped runes,
			// so a non-empty result is not guaranteed.
			if (string.IsNullOrEmpty(raw))
			{
				return string.Empty;
			}

			var builder = new System.Text.StringBuilder(Math.Min(raw.Length, MaxIdentityLength));
			var units = 0;
			foreach (var rune in raw.EnumerateRunes())
			{
				// Unlike chat text, whitespace is removed outright rather than collapsed: "ab cd"
				// becomes "abcd".
				if (System.Text.Rune.IsControl(rune) || IsFormatRune(rune) || System.Text.Rune.IsWhiteSpace(rune))
				{
					continue;
				}
				var text = rune.ToString();
				// The limit is in UTF-16 units, and a rune is added whole or not at all. With 127
				// units used, a 2-unit non-BMP rune stops the loop, leaving 127 units instead of
				// half a pair.
				if (units + text.Length > MaxIdentityLength)
				{
					break;
				}
				builder.Append(text);
				units += text.Length;
			}
			return builder.ToString();
		}

		/// <summary>
		/// 拒绝 detail 截断到 <c>120</c> 个 Unicode 标量值（UI 日志 / 调试文本），并去掉控制和格式字符。
		/// </summary>
		public static string SanitizeDetail(string raw)
		{
			if (string.IsNullOrEmpty(raw))
			{
				return string.Empty;
			}

			var builder = new System.Text.StringBuilder(Math.Min(raw.Length, MaxDetailLength));
			var units = 0;
			foreach (var rune in raw.EnumerateRunes())
			{
				// Tab and newline are control runes and are removed, while other whitespace is
				// kept as is, not collapsed. Input over 120 scalars is cut, never rejected.
				if (System.Text.Rune.IsControl(rune) || IsFormatRune(rune))
				{
					continue;
				}
				if (units >= MaxDetailLength)
				{
					break;
				}
				builder.Append(rune.ToString());
				units++;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Counts runes, not chars: a letter plus one non-BMP emoji counts 2 while its Length is 3.
		/// Null or empty gives 0.
		/// </summary>
		public static int CountScalars(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return 0;
			}
			var count = 0;
			foreach (var _ in text.EnumerateRunes())
			{
				count++;
			}
			return count;
		}

		/// <summary>
		/// Unicode category Cf, which includes zero-width joiners and bidirectional marks.
		/// </summary>
		private static bool IsFormatRune(System.Text.Rune rune)
		{
			return System.Text.Rune.GetUnicodeCategory(rune)
				== System.Globalization.UnicodeCategory.Format;
		}
	}

	/// <summary>
	/// 客户端本地聊天注入前的本地规则：输入缓存上限按 UTF-16 code unit 计。
	/// </summary>
	public static class ChatInjectionPolicy
	{
		/// <summary>聊天输入缓存按 UTF-16 code unit 计的上限。</summary>
		public const int MaxBufferUtf16 = 200;

		/// <summary>
		/// 把消息合入已有输入缓存并做统一净化。失败时错误字符串以规则原因开头（too_long / empty_text）。
		/// </summary>
		public static bool TryCompose(
			string existing,
			string raw,
			out string text,
			out string error)
		{
			// On failure text stays null, unlike TrySanitize, which leaves an empty string.
			text = null;
			error = null;

			// 先单独检查新输入本身，再检查与已有缓存拼接后的结果。
			if (!ChatTextPolicy.TrySanitize(raw, out var composedInitial, out var rejectReasonInitial))
			{
				// Checking raw on its own first means an empty new piece is refused even when the
				// existing buffer would make the combination valid. Any reason other than TooLong
				// is labelled empty_text.
				error = (rejectReasonInitial == ChatRejectReason.ChatRejectTooLong ? "too_long: " : "empty_text: ")
					+ ChatRejectText.Describe(rejectReasonInitial);
				return false;
			}

			// The joined string is cleaned as a whole, so whitespace at the join collapses too:
			// "hi " plus "  there" becomes "hi there".
			if (!ChatTextPolicy.TrySanitize(
				(existing ?? string.Empty) + (raw ?? string.Empty),
				out var composed,
				out var rejectReason))
			{
				error = (rejectReason == ChatRejectReason.ChatRejectTooLong ? "too_long: " : "empty_text: ")
					+ ChatRejectText.Describe(rejectReason);
				return false;
			}

			// 规则层数值上限不受 UTF-16/Rune 差异影响。
			if (ChatTextPolicy.CountScalars(composed) > MaxBufferUtf16)
			{
				error = "too_long: combined message exceeds "
					+ MaxBufferUtf16
					+ " Unicode scalars";
				return false;
			}

			// UTF-16 code unit 与 Unicode scalar 不同，非 BMP 字符会占 2 个 code unit。
			if (composed.Length > MaxBufferUtf16)
			{
				// Example: 150 scalars, 60 of them non-BMP, pass the scalar checks but take 90 +
				// 120 = 210 UTF-16 units and fail here.
				error = "too_long: combined text is " + composed.Length
					+ " UTF-16 code units, above the chat input buffer limit " + MaxBufferUtf16
					+ " (a non-BMP character costs 2 units)";
				return false;
			}

			text = composed;
			return true;
		}
	}

	/// <summary>
	/// 聊天发送限流参数：10 秒窗口内最多 5 条、最小间隔 750 毫秒。
	/// 被拒绝的请求不写入历史或间隔状态。
	/// </summary>
	public sealed class ChatRateLimitPolicy
	{
		/// <summary>
		/// ChatRateLimiter works in milliseconds and multiplies its seconds input by 1000 before
		/// comparing against these values.
		/// </summary>
		public const int WindowMs = 10000;
		public const int MaxPerWindow = 5;
		public const int MinIntervalMs = 750;
	}

	/// <summary>
	/// 按 clientId 分别计数的聊天发送限速器。
	/// 时间由调用方传入，以便完全确定性单测。
	/// </summary>
	public sealed class ChatRateLimiter
	{
		/// <summary>
		/// Accepted holds acceptance times in ms, oldest first. LastAccepted starts at negative
		/// infinity, so a client's first send always passes the interval check.
		/// </summary>
		private sealed class State
		{
			public readonly Queue<double> Accepted = new Queue<double>();
			public double LastAccepted = double.NegativeInfinity;
		}

		private readonly Dictionary<int, State> m_states = new Dictionary<int, State>();

		/// <summary>
		/// 判断本次发送是否放行；被拒绝时给出原因和建议的重试等待毫秒数。
		/// </summary>
		public bool TryAccept(
			int clientId,
			double nowSeconds,
			out ChatRejectReason reason,
			out int retryAfterMs)
		{
			reason = ChatRejectReason.ChatRejectUnspecified;
			retryAfterMs = 0;
			// A state is created the first time a client id is seen, even if this call is then
			// rejected; Remove discards it.
			if (!m_states.TryGetValue(clientId, out var state))
			{
				state = new State();
				m_states[clientId] = state;
			}

			var nowMs = nowSeconds * 1000.0;
			var windowStart = nowMs - ChatRateLimitPolicy.WindowMs;
			// Only entries strictly older than 10000 ms are dropped, so a send exactly 10 s old
			// still counts toward the window.
			while (state.Accepted.Count > 0 && state.Accepted.Peek() < windowStart)
			{
				state.Accepted.Dequeue();
			}

			// Flood is tested before the interval check, so Flood is reported when both apply.
			// Example: sends accepted at 0, 1, 2, 3 and 4 s, then a call at 5 s: five are in the
			// window, so retry = 0 + 10000 − 5000 = 5000 ms.
			if (state.Accepted.Count >= ChatRateLimitPolicy.MaxPerWindow)
			{
				reason = ChatRejectReason.ChatRejectFlood;
				var earliest = state.Accepted.Peek();
				retryAfterMs = (int)Math.Ceiling(Math.Max(0.0, earliest + ChatRateLimitPolicy.WindowMs - nowMs));
				return false;
			}

			// Example: last accepted at 1.0 s and now 1.5 s gives elapsed 500 ms, so RateLimited
			// with retry ceil(750 − 500) = 250 ms. A time earlier than the last acceptance gives a
			// negative elapsed and a retry above 750.
			var elapsed = nowMs - state.LastAccepted;
			if (elapsed < ChatRateLimitPolicy.MinIntervalMs)
			{
				reason = ChatRejectReason.ChatRejectRateLimited;
				// 剩余等待时间向上取整到毫秒。
				retryAfterMs = (int)Math.Ceiling(ChatRateLimitPolicy.MinIntervalMs - elapsed);
				return false;
			}

			// Only accepted sends are recorded, so rejected attempts never push the wait further
			// out.
			state.Accepted.Enqueue(nowMs);
			state.LastAccepted = nowMs;
			return true;
		}

		public void Remove(int clientId) => m_states.Remove(clientId);

		/// <summary>
		/// Forgets every client; each one's next call starts with an empty history.
		/// </summary>
		public void Reset() => m_states.Clear();
	}

	/// <summary>
	/// 聊天显示条目。发送者显示名仅用于显示，身份使用 <see cref="SenderIdentity"/>。
	/// </summary>
	public sealed class ChatFeedEntry
	{
		public long MessageId;
		public string SenderIdentity = string.Empty;
		public string SenderName = string.Empty;
		public int SenderClientId;
		public long ServerTick;
		public ChatChannel Channel;
		public string Text = string.Empty;
		public long RequestId;
		public double ReceivedAt;
		public bool IsSelf;

		/// <summary>
		/// Negative when ReceivedAt is later than the given time, which Alpha treats as fully
		/// opaque.
		/// </summary>
		public double Age(double nowSeconds) => nowSeconds - ReceivedAt;

		/// <summary>Feed 可见 8 秒；最后 1 秒线性透明。唯一时间源是显式传入的 clock。</summary>
		public float Alpha(double nowSeconds)
		{
			var age = Age(nowSeconds);
			if (age <= ChatFeed.FadeStartSeconds)
			{
				return 1f;
			}
			if (age >= ChatFeed.LifetimeSeconds)
			{
				return 0f;
			}
			// Between 7 and 8 s alpha falls in a straight line: at age 7.5 it is (8 − 7.5) / (8 −
			// 7) = 0.5.
			return (float)Math.Max(0.0, Math.Min(1.0, (ChatFeed.LifetimeSeconds - age) / (ChatFeed.LifetimeSeconds - ChatFeed.FadeStartSeconds)));
		}
	}

	/// <summary>
	/// 最近聊天消息列表，容量 8，超出时裁掉最旧项。
	/// 过期按传入时钟处理；调用方可用 <see cref="ContainsMessageId"/> 判断重放。
	/// </summary>
	public sealed class ChatFeed
	{
		/// <summary>
		/// Eight entries, each shown for 8 s and fading over its last second; Alpha and Advance
		/// both read these constants.
		/// </summary>
		public const int MaxEntries = 8;

		public const double LifetimeSeconds = 8.0;

		public const double FadeStartSeconds = 7.0;

		private readonly List<ChatFeedEntry> m_entries = new List<ChatFeedEntry>(MaxEntries);

		public IReadOnlyList<ChatFeedEntry> Entries => m_entries;

		public int Count => m_entries.Count;

		/// <summary>追加最新消息并记录接收时间，返回被淘汰的最旧条目数。</summary>
		public int Append(ChatFeedEntry entry, double nowSeconds)
		{
			if (entry == null)
			{
				return 0;
			}
			// ReceivedAt is overwritten here, so any value the caller set is lost and the fade
			// counts from nowSeconds.
			entry.ReceivedAt = nowSeconds;
			m_entries.Add(entry);
			var evicted = 0;
			// No duplicate check happens here; callers test ContainsMessageId first. Since every
			// append trims right away, at most one entry is removed.
			while (m_entries.Count > MaxEntries)
			{
				m_entries.RemoveAt(0);
				evicted++;
			}
			return evicted;
		}

		/// <summary>每帧推进过期。</summary>
		public int Advance(double nowSeconds)
		{
			var removed = 0;
			// Walking from the end lets RemoveAt run without skipping the entry that shifts into
			// the freed slot. Entries go at age ≥ 8 s, the same point where Alpha reaches zero.
			for (var index = m_entries.Count - 1; index >= 0; index--)
			{
				if (m_entries[index].Age(nowSeconds) >= LifetimeSeconds)
				{
					m_entries.RemoveAt(index);
					removed++;
				}
			}
			return removed;
		}

		/// <summary>
		/// 判断列表里是否已有该消息 id。
		/// 非正 id 不参与判重，始终返回 false。
		/// </summary>
		public bool ContainsMessageId(long messageId)
		{
			// Scans at most eight live entries, so an id that has already expired or been pushed
			// out is reported as absent.
			if (messageId <= 0)
			{
				return false;
			}
			for (var index = 0; index < m_entries.Count; index++)
			{
				if (m_entries[index].MessageId == messageId)
				{
					return true;
				}
			}
			return false;
		}

		public void Clear() => m_entries.Clear();
	}

	/// <summary>
	/// 聊天协议层编解码和验证规则工具，只处理与网络框架无关的逻辑。
	/// </summary>
	public static class ChatCodec
	{
		/// <summary>验证客户端-&gt;服务器的请求：<c>request_id</c> &gt; <c>0</c>，频道已知。</summary>
		public static bool TryValidateRequest(ChatSendRequest message, out string error)
		{
			// Checks run in order and the first failure is returned. Text is only checked for
			// null, so empty or over-long text passes.
			error = null;
			if (message == null)
			{
				error = "消息为空";
				return false;
			}
			if (message.RequestId <= 0)
			{
				error = "request_id 必须为正数（本次 " + message.RequestId + "）";
				return false;
			}
			// Only All and Nearby are accepted.
			if (message.Channel != ChatChannel.All && message.Channel != ChatChannel.Nearby)
			{
				error = "channel 非法（本次 " + (int)message.Channel + "）";
				return false;
			}
			if (message.Text == null)
			{
				error = "text 为 null";
				return false;
			}
			return true;
		}

		/// <summary>
		/// 验证服务器广播的消息：<c>message_id</c> &gt; <c>0</c>，<c>sender_client_id</c>/<c>server_tick</c> &gt;= <c>0</c>，
		/// 文本非空且 &lt;= <c>200</c> 个标量值，发送者名称非空且 &lt;= <c>32</c> 个标量值。
		/// </summary>
		public static bool TryValidateMessage(ChatMessage message, out string error)
		{
			// Text and name lengths are counted in scalars, so 200 non-BMP emoji pass even though
			// they are 400 UTF-16 units.
			error = null;
			if (message == null)
			{
				error = "消息为空";
				return false;
			}
			if (message.MessageId <= 0)
			{
				error = "message_id 必须为正数（本次 " + message.MessageId + "）";
				return false;
			}
			if (message.SenderClientId < 0)
			{
				error = "sender_client_id 非法（本次 " + message.SenderClientId + "）";
				return false;
			}
			if (message.ServerTick < 0)
			{
				error = "server_tick 非法（本次 " + message.ServerTick + "）";
				return false;
			}
			if (message.Channel != ChatChannel.All && message.Channel != ChatChannel.Nearby)
			{
				error = "channel 非法（本次 " + (int)message.Channel + "）";
				return false;
			}
			if (string.IsNullOrEmpty(message.Text))
			{
				error = "text 为空（空消息不允许广播）";
				return false;
			}
			var textScalars = ChatTextPolicy.CountScalars(message.Text);
			if (textScalars > ChatTextPolicy.MaxTextLength)
			{
				error = "text 超过 " + ChatTextPolicy.MaxTextLength + " 个标量值";
				return false;
			}
			if (string.IsNullOrEmpty(message.SenderName))
			{
				error = "sender_name 为空（UI 必须能显示是谁说的）";
				return false;
			}
			if (ChatTextPolicy.CountScalars(message.SenderName) > ChatTextPolicy.MaxSenderNameLength)
			{
				error = "sender_name 超过 " + ChatTextPolicy.MaxSenderNameLength + " 个标量值";
				return false;
			}
			// 身份串必须有长度边界，避免巨长身份污染日志。
			if (message.SenderIdentity != null && message.SenderIdentity.Length > 256)
			{
				// The identity bound is 256 UTF-16 units, measured with Length; a null or empty
				// identity is accepted.
				error = "sender_identity 过长";
				return false;
			}
			return true;
		}

		/// <summary>验证服务器发给单个发送者的拒绝结果。</summary>
		public static bool TryValidateRejected(ChatRejected message, out string error)
		{
			error = null;
			if (message == null)
			{
				error = "消息为空";
				return false;
			}
			if (message.RequestId <= 0)
			{
				error = "request_id 必须为正数（本次 " + message.RequestId + "）";
				return false;
			}
			// Only Unspecified is refused; any other enum value passes, even one ChatRejectText
			// has no case for.
			if (message.Reason == ChatRejectReason.ChatRejectUnspecified)
			{
				error = "拒绝原因为 Unspecified（无法解释为什么失败）";
				return false;
			}
			return true;
		}

		/// <summary>编码为 WrappedMessage.payload bytes，调用前自己验证。</summary>
		public static byte[] EncodeRequest(ChatSendRequest message) =>
			(message ?? throw new ArgumentNullException(nameof(message))).ToByteArray();

		/// <summary>
		/// A null message throws ArgumentNullException instead of yielding empty bytes.
		/// </summary>
		public static byte[] EncodeMessage(ChatMessage message) =>
			(message ?? throw new ArgumentNullException(nameof(message))).ToByteArray();

		public static byte[] EncodeRejected(ChatRejected message) =>
			(message ?? throw new ArgumentNullException(nameof(message))).ToByteArray();
	}

	/// <summary>聊天拒绝原因到显示文本的映射，便于 UI 统一文案。</summary>
	public static class ChatRejectText
	{
		/// <summary>
		/// Short ASCII keys. Any enum value without a case, Unspecified included, maps to
		/// "unspecified".
		/// </summary>
		public static string Key(ChatRejectReason reason)
		{
			switch (reason)
			{
				case ChatRejectReason.ChatRejectEmpty:
					return "empty";
				case ChatRejectReason.ChatRejectTooLong:
					return "too_long";
				case ChatRejectReason.ChatRejectRateLimited:
					return "rate_limited";
				case ChatRejectReason.ChatRejectFlood:
					return "flood";
				case ChatRejectReason.ChatRejectUnsupportedChannel:
					return "unsupported_channel";
				case ChatRejectReason.ChatRejectNotInRoom:
					return "not_in_room";
				case ChatRejectReason.ChatRejectMalformed:
					return "malformed";
				case ChatRejectReason.ChatRejectNotPlayer:
					return "not_player";
				default:
					return "unspecified";
			}
		}

		public static string Describe(ChatRejectReason reason)
		{
			switch (reason)
			{
				case ChatRejectReason.ChatRejectEmpty:
					return "消息为空或只有空白";
				case ChatRejectReason.ChatRejectTooLong:
					return "消息超过 " + ChatTextPolicy.MaxTextLength + " 字";
				case ChatRejectReason.ChatRejectRateLimited:
					return "发送过快，请稍后再试";
				// The text is built from the policy constants: 10000 / 1000 = 10, so it reads 10
				// seconds and 5 messages.
				case ChatRejectReason.ChatRejectFlood:
					return "刷屏限制："
						+ (ChatRateLimitPolicy.WindowMs / 1000) + " 秒内最多 "
						+ ChatRateLimitPolicy.MaxPerWindow + " 条";
				case ChatRejectReason.ChatRejectUnsupportedChannel:
					return "暂不支持该频道（目前只有全体）";
				case ChatRejectReason.ChatRejectNotInRoom:
					return "当前不在联机会话里";
				case ChatRejectReason.ChatRejectMalformed:
					return "消息格式非法";
				case ChatRejectReason.ChatRejectNotPlayer:
					return "不是玩家端，不能发言";
				default:
					return "消息被拒绝（未知原因）";
			}
		}
	}
}
