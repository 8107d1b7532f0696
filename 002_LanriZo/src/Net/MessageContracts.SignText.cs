/*
 * Converts sign tables between SignRecordData and the protobuf SignState and SignRecord messages,
 * and hashes them. The encode and decode methods walk the list and call ToProto or TryFromProto
 * for each sign. Any sign without exactly four lines and four colours is rejected, and the first
 * failure is reported in a string rather than thrown. Hash feeds every field through the two Mix
 * overloads as FNV-1a 64.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
using Google.Protobuf;
using LanriZo.Protocol;

namespace LanriZo.Net
{
	/// <summary>一块标牌：位置、4 行文字、4 个行颜色（Color.PackedValue）与链接。</summary>
	public sealed class SignRecordData
	{
		/// <summary>
		/// A null array or url becomes empty, so Lengths can be read without null checks. The
		/// arrays are kept as passed, not copied, so later edits by the caller show through here.
		/// </summary>
		public SignRecordData(int x, int y, int z, string[] lines, uint[] colors, string url)
		{
			X = x;
			Y = y;
			Z = z;
			Lines = lines ?? Array.Empty<string>();
			Colors = colors ?? Array.Empty<uint>();
			Url = url ?? string.Empty;
		}

		public int X { get; }
		public int Y { get; }
		public int Z { get; }
		public string[] Lines { get; }
		public uint[] Colors { get; }
		public string Url { get; }

		/// <summary>Same text, colours and link; the position is not compared.</summary>
		public bool SameContent(SignRecordData? other)
		{
			// Counts are compared before any element is read, so the loops below never index past
			// the end of other's arrays. A null line counts as equal to an empty one.
			if (other is null || Lines.Length != other.Lines.Length || Colors.Length != other.Colors.Length) return false;
			for (int i = 0; i < Lines.Length; i++)
				if (!string.Equals(Lines[i] ?? string.Empty, other.Lines[i] ?? string.Empty, StringComparison.Ordinal)) return false;
			for (int i = 0; i < Colors.Length; i++)
				if (Colors[i] != other.Colors[i]) return false;
			return string.Equals(Url, other.Url, StringComparison.Ordinal);
		}

		public string Describe()
		{
			return "(" + X + "," + Y + "," + Z + ") lines=" + Lines.Length + " colors=" + Colors.Length
				+ " text=\"" + string.Join("|", Lines) + "\"" + (Url.Length > 0 ? " url=" + Url : string.Empty);
		}
	}

	/// <summary>标牌表 ↔ SignState / SignRecord；每块标牌恰好 4 行、4 个颜色。</summary>
	public static class SignCodec
	{
		private const int LineCount = 4;

		public static bool TryEncodeState(int revision, bool full, string reason, List<SignRecordData> signs,
			out SignState? state, out string? error)
		{
			state = null;
			error = null;
			// Reason is coalesced because protobuf string setters throw on null. A null signs list
			// encodes as an empty table.
			var message = new SignState { Revision = revision, Full = full, Reason = reason ?? string.Empty };
			if (signs != null)
			{
				for (int i = 0; i < signs.Count; i++)
				{
					SignRecordData sign = signs[i];
					// The error names the index or the Describe text of the first bad sign, and
					// state stays null on failure.
					if (sign is null) { error = "sign-null:" + i; return false; }
					if (sign.Lines.Length != LineCount || sign.Colors.Length != LineCount) { error = "sign-line-count:" + sign.Describe(); return false; }
					message.Signs.Add(ToProto(sign));
				}
			}
			state = message;
			return true;
		}

		/// <summary>Fills <paramref name="target"/> only when every sign decodes.</summary>
		public static bool TryDecodeState(SignState message, List<SignRecordData> target, out int revision, out bool full, out string? error)
		{
			revision = 0;
			full = false;
			error = null;
			if (message is null) { error = "sign-state-null"; return false; }
			if (message.Revision < 0) { error = "sign-state-revision:" + message.Revision; return false; }
			// Decoding into a local list leaves target untouched if a later sign fails. On success
			// the signs are appended to whatever target already holds, and a null target is
			// allowed.
			var decoded = new List<SignRecordData>(message.Signs.Count);
			for (int i = 0; i < message.Signs.Count; i++)
			{
				if (!TryFromProto(message.Signs[i], out SignRecordData? sign, out error)) return false;
				decoded.Add(sign!);
			}
			target?.AddRange(decoded);
			revision = message.Revision;
			full = message.Full;
			return true;
		}

		/// <summary>
		/// Order-sensitive FNV-1a 64 over positions, lines, colours and links, the same in every
		/// process (no string.GetHashCode). Callers pass tables in a fixed coordinate order.
		/// </summary>
		public static long Hash(IReadOnlyList<SignRecordData> signs)
		{
			// This is the FNV-64 offset basis. A null list returns it unchanged, reinterpreted as
			// long.
			ulong hash = 14695981039346656037UL;
			if (signs == null) return unchecked((long)hash);
			for (int i = 0; i < signs.Count; i++)
			{
				SignRecordData sign = signs[i];
				// A null entry mixes -1, so it still changes the hash of the signs after it.
				if (sign is null) { Mix(ref hash, -1); continue; }
				Mix(ref hash, sign.X); Mix(ref hash, sign.Y); Mix(ref hash, sign.Z);
				// Counts are mixed before contents, and each string also mixes its byte length. As
				// a result, lines "ab","" and "a","b" hash differently.
				Mix(ref hash, sign.Lines.Length);
				for (int j = 0; j < sign.Lines.Length; j++) Mix(ref hash, sign.Lines[j]);
				Mix(ref hash, sign.Colors.Length);
				// The unchecked cast keeps all 32 bits, so 0xFFFFFFFF mixes as -1.
				for (int j = 0; j < sign.Colors.Length; j++) Mix(ref hash, unchecked((int)sign.Colors[j]));
				Mix(ref hash, sign.Url);
			}
			return unchecked((long)hash);
		}

		public static SignRecord ToProto(SignRecordData sign)
		{
			var record = new SignRecord { X = sign.X, Y = sign.Y, Z = sign.Z, Url = sign.Url };
			// Null lines become empty because protobuf repeated strings reject null. The count is
			// not checked here; TryEncodeState checks it first.
			for (int i = 0; i < sign.Lines.Length; i++) record.Lines.Add(sign.Lines[i] ?? string.Empty);
			record.Colors.Add(sign.Colors);
			return record;
		}

		public static bool TryFromProto(SignRecord record, out SignRecordData? sign, out string? error)
		{
			sign = null;
			error = null;
			if (record is null) { error = "sign-record-null"; return false; }
			if (record.Lines.Count != LineCount || record.Colors.Count != LineCount)
			{
				error = "sign-line-count:(" + record.X + "," + record.Y + "," + record.Z + ") lines=" + record.Lines.Count + " colors=" + record.Colors.Count;
				return false;
			}
			var lines = new string[LineCount];
			var colors = new uint[LineCount];
			for (int i = 0; i < LineCount; i++)
			{
				lines[i] = record.Lines[i];
				colors[i] = record.Colors[i];
			}
			sign = new SignRecordData(record.X, record.Y, record.Z, lines, colors, record.Url);
			return true;
		}

		private static void Mix(ref ulong hash, int value)
		{
			// Feeds the four bytes lowest first, each with xor and then multiply. For example, 1
			// mixes bytes 1,0,0,0, and -1 mixes 0xFF four times.
			for (int i = 0; i < 4; i++)
			{
				hash ^= (byte)(value >> (8 * i));
				hash *= 1099511628211UL;
			}
		}

		private static void Mix(ref ulong hash, string? text)
		{
			// Null and empty text hash the same.
			byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
			Mix(ref hash, bytes.Length);
			for (int i = 0; i < bytes.Length; i++)
			{
				hash ^= bytes[i];
				hash *= 1099511628211UL;
			}
		}
	}
}
