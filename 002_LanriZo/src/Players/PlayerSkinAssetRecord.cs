/*
 * Holds one skin asset: name, sex, SHA-256 and bytes. The hash rules are delegated to
 * SkinAssetPolicy, and Clone copies the arrays.
 */
using System;

namespace LanriZo.Players
{
	/// <summary>
	/// 一份皮肤资源：皮肤名、性别、SHA-256 与资源字节（内置皮肤只有名字），
	/// 来自角色记录时带上记录哈希。
	/// </summary>
	public sealed class PlayerSkinAssetRecord
	{
		public string SkinName { get; set; } = string.Empty;
		public PlayerSex Sex { get; set; }
		public byte[] Sha256 { get; set; } = Array.Empty<byte>();
		public byte[] Data { get; set; } = Array.Empty<byte>();

		/// <summary>所属角色记录的哈希；0 = 不来自记录。</summary>
		public ulong RecordHash { get; set; }

		public bool HasData => null != Data && Data.Length > 0;

		/// <summary>
		/// False for a missing, wrong-length or all-zero hash. The default empty array that a
		/// name-only built-in skin keeps also gives false.
		/// </summary>
		public bool HasHash => SkinAssetPolicy.IsValidHash(Sha256);

		public string HashHex => SkinAssetPolicy.HashHex(Sha256);

		/// <summary>深拷贝：字节数组各自复制。</summary>
		public PlayerSkinAssetRecord Clone()
		{
			return new PlayerSkinAssetRecord
			{
				SkinName = SkinName,
				Sex = Sex,
				Sha256 = null == Sha256 ? Array.Empty<byte>() : (byte[])Sha256.Clone(),
				Data = null == Data ? Array.Empty<byte>() : (byte[])Data.Clone(),
				RecordHash = RecordHash,
			};
		}
	}
}
