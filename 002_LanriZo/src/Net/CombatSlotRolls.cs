/*
 * Holds the random values drawn for one attack. IsValid reports whether every value is finite and
 * in its range, and Describe prints a log line in the invariant culture.
 */
using System.Globalization;

namespace LanriZo.Net
{
	/// <summary>
	/// 一次攻击的战斗随机槽取值。
	/// </summary>
	public readonly struct CombatSlotRolls
	{
		/// <summary>攻击方差下限 <c>0.8f</c>。</summary>
		public const float MinVariance = 0.8f;

		/// <summary>攻击方差上限（见 <see cref="MinVariance"/>）。</summary>
		public const float MaxVariance = 1.2f;

		/// <summary>构造一个请求。</summary>
		public CombatSlotRolls(long attackIndex, float u, float f, float a, float reserved)
		{
			// The constructor stores values without checking them; F = 1.5, for example, builds
			// fine and then reports IsValid false.
			AttackIndex = attackIndex;
			U = u;
			F = f;
			A = a;
			Reserved = reserved;
		}

		/// <summary>单调攻击 ID。</summary>
		public long AttackIndex { get; }

		/// <summary>随机槽 U（0..1）。</summary>
		public float U { get; }

		/// <summary>伤害方差（<see cref="MinVariance"/>..<see cref="MaxVariance"/>）。</summary>
		public float F { get; }

		/// <summary>随机槽 A（0..1）。</summary>
		public float A { get; }

		/// <summary>预留随机槽（0..1）。</summary>
		public float Reserved { get; }

		/// <summary>
		/// 各分量均为有限值且落在各自范围内。
		/// </summary>
		public bool IsValid =>
			float.IsFinite(U) && U >= 0f && U <= 1f
			&& float.IsFinite(F) && F >= MinVariance && F <= MaxVariance
			&& float.IsFinite(A) && A >= 0f && A <= 1f
			&& float.IsFinite(Reserved) && Reserved >= 0f && Reserved <= 1f;

		/// <summary>
		/// 文本形式，用于回放日志与诊断。
		/// </summary>
		public string Describe()
			=> $"idx={AttackIndex} u={Fmt(U)} f={Fmt(F)} a={Fmt(A)} r={Fmt(Reserved)}";

		/// <summary>
		/// The invariant culture always writes "." as the decimal point. With "0.####", 0.8 prints
		/// as "0.8" and 1.23456 as "1.2346". Infinities also print as "NaN".
		/// </summary>
		private static string Fmt(float value) => float.IsFinite(value)
			? value.ToString("0.####", CultureInfo.InvariantCulture)
			: "NaN";
	}
}
