/*
 * Defines the rules for skin names and skin asset bytes, together with the helpers that apply
 * them: name classification and validation, hash creation and checks, chunk joining and bounded
 * DEFLATE decompression. The validate, join and decompress helpers report failure as false plus a
 * readable reason. Every name check starts from IsWellFormedName. After that, custom names are
 * told apart from built-in ones only by the .scskin extension, compared case-insensitively.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace LanriZo.Players
{
	/// <summary>
	/// 皮肤名与皮肤资源的规则：自定义皮肤是 .scskin 文件名，资源 ≤ 262144 字节，
	/// 以 SHA-256 标识，分片传输（≤ 8 片 × 48 KiB）时可 DEFLATE 压缩。
	/// </summary>
	public static class SkinAssetPolicy
	{
		public const string CustomSkinExtension = ".scskin";
		public const int MaxAssetBytes = 262144;
		public const int MaxSkinNameLength = 128;

		public static bool BytesEqual(byte[] a, byte[] b)
		{
			// The same reference counts as equal, including two nulls. One null and one array
			// never match, even when the array is empty.
			if (ReferenceEquals(a, b)) return true;
			if (null == a || null == b) return false;
			return a.AsSpan().SequenceEqual(b);
		}

		/// <summary>小写十六进制；空哈希给空串。</summary>
		public static string HashHex(byte[] hash)
		{
			// Lowercase hex, so a 32-byte hash gives 64 characters.
			return null == hash || hash.Length == 0 ? string.Empty : Convert.ToHexString(hash).ToLowerInvariant();
		}

		public static byte[] Sha256(byte[] data)
		{
			// A null input is hashed as an empty array rather than throwing.
			return SHA256.HashData(data ?? Array.Empty<byte>());
		}

		/// <summary>32 字节且不全为 0。</summary>
		public static bool IsValidHash(byte[] hash)
		{
			if (null == hash || hash.Length != 32) return false;
			for (int i = 0; i < hash.Length; i++)
			{
				if (hash[i] != 0) return true;
			}
			return false;
		}

		public static bool IsCustomSkinName(string name)
		{
			// The length test rules out a name that is only the extension. "a.scskin" qualifies,
			// and so does "A.SCSKIN", because the suffix match ignores case.
			return IsWellFormedName(name)
				&& name.Length > CustomSkinExtension.Length
				&& name.EndsWith(CustomSkinExtension, StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsBuiltInSkinName(string name)
		{
			// Built-in means any well-formed name without the custom extension, so no name
			// satisfies both predicates.
			return IsWellFormedName(name) && !name.EndsWith(CustomSkinExtension, StringComparison.OrdinalIgnoreCase);
		}

		public static bool TryValidateSkinName(string name, bool allowBuiltIn, out string reason)
		{
			reason = null;
			if (string.IsNullOrEmpty(name))
			{
				reason = "皮肤名为空";
				return false;
			}
			if (!IsWellFormedName(name))
			{
				reason = "皮肤名 \"" + name + "\" 含非法字符或超过 " + MaxSkinNameLength + " 字符";
				return false;
			}
			// Custom names pass whatever allowBuiltIn says; the flag only decides names without
			// the extension.
			if (IsCustomSkinName(name))
			{
				return true;
			}
			if (!allowBuiltIn)
			{
				reason = "\"" + name + "\" 不是 " + CustomSkinExtension + " 自定义皮肤名";
				return false;
			}
			return true;
		}

		/// <summary>自定义皮肤名里带 female / male 字样时给出暗示的性别。</summary>
		public static bool TryGetClassHint(string name, out PlayerSex sex)
		{
			// Male is the value left on every false return, so callers must check the result
			// before reading sex.
			sex = PlayerSex.Male;
			if (!IsCustomSkinName(name)) return false;
			// Only the part before the extension is searched, so the extension itself cannot
			// match.
			string stem = name.Substring(0, name.Length - CustomSkinExtension.Length);
			// Female is tested first because "female" contains "male"; otherwise
			// "my_female.scskin" would be reported as male.
			if (stem.IndexOf("female", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				sex = PlayerSex.Female;
				return true;
			}
			if (stem.IndexOf("male", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				sex = PlayerSex.Male;
				return true;
			}
			return false;
		}

		public static bool IsPowerOfTwo(int value)
		{
			// value & (value - 1) clears the lowest set bit, so the result is zero only when
			// exactly one bit is set: 64 & 63 = 0, while 96 & 95 = 64. Zero and negative values
			// are refused first.
			return value > 0 && (value & (value - 1)) == 0;
		}

		/// <summary>按下标顺序拼接前 count 片；缺片即失败。</summary>
		public static bool TryJoinChunks(byte[][] chunks, int count, out byte[] joined, out string reason)
		{
			joined = null;
			reason = null;
			// count may be smaller than the array; slots at count and beyond are ignored even if
			// they are filled.
			if (null == chunks || count <= 0 || count > chunks.Length)
			{
				reason = "分片表为空或分片数 " + count + " 非法";
				return false;
			}
			int total = 0;
			for (int i = 0; i < count; i++)
			{
				// Every slot is checked before any copy, so a gap fails without allocating the
				// output.
				if (null == chunks[i])
				{
					reason = "第 " + i + " 片缺失";
					return false;
				}
				total += chunks[i].Length;
			}
			joined = new byte[total];
			int offset = 0;
			for (int i = 0; i < count; i++)
			{
				Buffer.BlockCopy(chunks[i], 0, joined, offset, chunks[i].Length);
				offset += chunks[i].Length;
			}
			return true;
		}

		/// <summary>DEFLATE 解压，输出不得超过 rawLength（也不得超过资源上限）。</summary>
		public static bool TryDecompress(byte[] compressed, int rawLength, out byte[] raw, out string reason)
		{
			raw = null;
			reason = null;
			if (null == compressed || compressed.Length == 0)
			{
				reason = "压缩数据为空";
				return false;
			}
			// The smaller of the declared length and the asset cap bounds the output, so a
			// declared 500000 is cut to 262144. A declared 0 or less fails on any non-empty
			// output.
			int limit = Math.Min(rawLength, MaxAssetBytes);
			try
			{
				using (MemoryStream input = new MemoryStream(compressed, false))
				using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
				using (MemoryStream output = new MemoryStream())
				{
					byte[] buffer = new byte[16 * 1024];
					int read;
					while ((read = inflate.Read(buffer, 0, buffer.Length)) > 0)
					{
						// The check runs before each write, so inflation stops as soon as the next
						// block would pass the limit, and output memory stays near the limit.
						if (output.Length + read > limit)
						{
							reason = "解压后长度超过声明的 " + limit + " 字节";
							return false;
						}
						output.Write(buffer, 0, read);
					}
					raw = output.ToArray();
					return true;
				}
			}
			catch (InvalidDataException e)
			{
				// Corrupt DEFLATE data is reported as a reason; other exception types are not
				// caught here.
				reason = "DEFLATE 数据损坏：" + e.Message;
				return false;
			}
		}

		public static bool TryValidateAssetData(byte[] data, out string reason)
		{
			reason = null;
			if (null == data || data.Length == 0)
			{
				reason = "皮肤资源为空";
				return false;
			}
			// Exactly 262144 bytes passes, and one byte more fails.
			if (data.Length > MaxAssetBytes)
			{
				reason = "皮肤资源过大（" + data.Length + " > " + MaxAssetBytes + " 字节）";
				return false;
			}
			return true;
		}

		public static string DescribeLimit()
		{
			// The text is for display; of its figures, only the byte limit and the extension come
			// from the constants.
			return "自定义皮肤 " + CustomSkinExtension + " ≤ " + MaxAssetBytes + " 字节、边长为 1..256 的 2 的幂、SHA-256 标识、≤ 8 片 × 49152 字节";
		}

		private static bool IsWellFormedName(string name)
		{
			if (string.IsNullOrEmpty(name) || name.Length > MaxSkinNameLength) return false;
			// Comparing against the trimmed name rejects leading or trailing whitespace, as in "
			// a.scskin".
			if (name.Trim().Length != name.Length) return false;
			foreach (char c in name)
			{
				if (char.IsControl(c) || c == '/' || c == '\\' || c == ':') return false;
			}
			// A leading dot is refused, which also covers ".", ".." and a bare ".scskin".
			return name != "." && name != ".." && !name.StartsWith(".", StringComparison.Ordinal);
		}
	}
}
