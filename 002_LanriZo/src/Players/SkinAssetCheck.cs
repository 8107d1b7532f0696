/*
 * Carries the outcome of a skin asset check: Pass for success, or Fail with a rejection kind and a
 * reason.
 */
namespace LanriZo.Players
{
	/// <summary>皮肤资源校验结果：通过，或带拒绝类别与原因的失败。</summary>
	public readonly struct SkinAssetCheck
	{
		public readonly bool Ok;
		public readonly SkinAssetRejectReason Kind;
		public readonly string Reason;

		private SkinAssetCheck(bool ok, SkinAssetRejectReason kind, string reason)
		{
			Ok = ok;
			Kind = kind;
			// A null reason becomes empty. A default-constructed struct skips this constructor,
			// though, and has Ok false with a null Reason.
			Reason = reason ?? string.Empty;
		}

		public static SkinAssetCheck Pass()
		{
			return new SkinAssetCheck(true, SkinAssetRejectReason.None, string.Empty);
		}

		public static SkinAssetCheck Fail(SkinAssetRejectReason kind, string reason)
		{
			return new SkinAssetCheck(false, kind, reason);
		}
	}
}
