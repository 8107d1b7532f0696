/*
 * Carries one skin change as a mutable value with name, sex, skin name, optional custom asset
 * bytes, slot and source. Clone gives an independent copy, turning null strings into empty strings
 * and copying the asset array. Describe reports only the asset's byte count.
 */
using System;

namespace LanriZo.Players
{
	/// <summary>
	/// 皮肤更换请求：名字、性别、皮肤名、可选的自定义资源、槽位与来源。
	/// </summary>
	public sealed class PlayerSkinChangeRequest
	{
		public string Name = string.Empty;

		public PlayerSex Sex;

		public string SkinName = string.Empty;

		/// <summary>
		/// Defaults to an empty array, so HasCustomAsset stays false until a non-empty array is
		/// assigned.
		/// </summary>
		public byte[] SkinAsset = Array.Empty<byte>();

		public int Slot;

		public string Source = string.Empty;

		/// <summary>是否携带了自定义资源（<c>SkinAsset</c> 非 null 且非空）。</summary>
		public bool HasCustomAsset => null != SkinAsset && SkinAsset.Length > 0;

		/// <summary>深拷贝——副本与原对象不共享资源字节。</summary>
		public PlayerSkinChangeRequest Clone()
		{
			return new PlayerSkinChangeRequest
			{
				Name = Name ?? string.Empty,
				Sex = Sex,
				SkinName = SkinName ?? string.Empty,
				SkinAsset = null != SkinAsset ? (byte[])SkinAsset.Clone() : Array.Empty<byte>(),
				Slot = Slot,
				Source = Source ?? string.Empty,
			};
		}

		/// <summary>命令 / 诊断日志用的一句话概括——不倒出整份自定义资源，只给字节数。</summary>
		public string Describe()
		{
			return "槽位=" + Slot
				+ " 名字=\"" + (Name ?? string.Empty) + "\""
				+ " · 性别=" + Sex
				+ " · 皮肤=\"" + (SkinName ?? string.Empty) + "\""
				+ " · " + (HasCustomAsset ? "自定义资源 " + SkinAsset.Length + "B" : "内置皮肤");
		}
	}
}
