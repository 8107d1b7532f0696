using System;

namespace LanriZo.Net
{
	/// <summary>
	/// 纯数学、可独立测试的 48 位线性同余随机数，用于战斗随机的可复现回放。
	///
	/// <list type="bullet">
	/// <item><c>FromEngineSeed(int seed)</c>：<c>m_state = (ulong)seed ^ 25214903917uL</c>。</item>
	/// <item><c>Int()</c>：<c>m_state = m_state * 25214903917uL + 11uL &amp; 281474976710655uL;
	/// return (int)(m_state &gt;&gt; 17)</c> —— <c>Int() / 2147483648</c> 即 <c>Float()</c>。</item>
	/// <item><c>StateAdvance(ulong state, ulong steps)</c>：按步数的二进制位跳跃推进。</item>
	/// </list>
	/// </summary>
	public sealed class CombatRng
	{
		/// <summary>乘子，0x5DEECE66D。</summary>
		public const ulong Multiplier = 0x5DEUL * 0x1000000UL + 0xECE66DUL;

		/// <summary>递推加数 11。</summary>
		public const ulong Addend = 11UL;

		/// <summary>48 位状态掩码。</summary>
		public const ulong StateMask = (1ul << 48) - 1ul;

		/// <summary><c>float</c> 直接用除数 <c>2147483648</c>（= 2^31）。</summary>
		public const float FloatDivisor = 2_147_483_648.0f;

		/// <summary>种子 XOR 操作数 <c>25214903917uL</c>。</summary>
		public const ulong SeedXor = (0x5DEUL * 0x1000000UL) + 0xECE66DUL;

		/// <summary>
		/// Int() masks to 48 bits, but the constructor and State setter store any value unmasked
		/// until the first step.
		/// </summary>
		private ulong m_state;

		/// <summary>以整数状态构造。</summary>
		public CombatRng(ulong state) => m_state = state;

		/// <summary>
		/// <c>m_state = (ulong)seed ^ 25214903917uL</c>。
		/// 这是**可复现**的构造方式 —— 同一个种子给出同一条数值序列。
		/// </summary>
		public static CombatRng FromEngineSeed(int seed) => new CombatRng(unchecked((ulong)seed ^ SeedXor));

		/// <summary>当前内部状态（48 位）。</summary>
		public ulong State { get => m_state; set => m_state = value; }

		/// <summary>推进一次并返回 31 位非负整数。</summary>
		public int Int()
		{
			// The multiply wraps mod 2^64; since 2^48 divides 2^64, masking afterwards gives the
			// exact result mod 2^48.
			m_state = unchecked((m_state * Multiplier + Addend) & StateMask);
			// Top 31 of the 48 state bits, so the result is always in 0..2^31-1 and never
			// negative.
			return unchecked((int)(m_state >> 17));
		}

		/// <summary>推进一次并返回 <c>[0,1)</c> 浮点数。</summary>
		public float Float() => Int() / FloatDivisor;

		/// <summary>推进一次，返回 <c>Float() &lt; probability</c>。</summary>
		public bool Bool(float probability) => Int() / FloatDivisor < probability;

		/// <summary>推进一次，<c>[min, max)</c>。</summary>
		public float Float(float min, float max) => min + Float() * (max - min);

		/// <summary>
		/// <c>StateAdvance(ulong state, ulong steps)</c>：
		/// <code>
		/// Result = 1uL; LastResult = 0uL; a=...25214903917uL; cur_increment = 11uL;
		/// loop {
		///     if (steps &amp; 1uL) { Result = a * Result &amp; mask; LastResult = a * LastResult + cur_increment &amp; mask; }
		///     cur_increment = cur_increment * a + cur_increment;
		///     a = a * a;
		///     if (steps == 0uL) break;
		///     steps &gt;&gt;= 1;
		/// }
		/// return Result * state + LastResult &amp; mask;
		/// </code>
		/// 经 <c>steps</c> 次推进后从<paramref name="state"/>起的**直接**结果。
		/// </summary>
		public static ulong StateAdvance(ulong state, ulong steps)
		{
			// acc and accB hold the affine map state → acc·state + accB for the steps consumed so
			// far; the identity map starts it.
			ulong acc = 1ul;
			ulong accB = 0ul;
			ulong mult = Multiplier;
			ulong inc = Addend;
			while (true)
			{
				if ((steps & 1ul) != 0ul)
				{
					acc = unchecked(mult * acc & StateMask);
					// Composes the current power-of-two step onto the accumulated map.
					accB = unchecked(mult * accB + inc & StateMask);
				}
				// Squares the step map: applying (mult, inc) twice gives (mult², inc·mult + inc).
				inc = unchecked(inc * mult + inc & StateMask);
				mult = unchecked(mult * mult & StateMask);
				// The break runs after the squaring, so the loop also ends correctly for steps =
				// 0, which returns the masked state.
				if (steps == 0ul) { break; }
				steps >>= 1;
			}
			// E.g. steps = 1 gives Multiplier·state + 11, the same state one Int() call would
			// produce.
			return unchecked(acc * state + accB & StateMask);
		}

		/// <summary>从当前状态连续推进 <paramref name="count"/> 次，返回每次的 <c>Int()</c> 结果（会推进本实例）。</summary>
		public int[] Take(int count) {
			if (count <= 0)
			{
				return Array.Empty<int>();
			}
			int[] values = new int[count];
			for (int i = 0; i < count; i++) { values[i] = Int(); }
			return values;
		}
	}
}
