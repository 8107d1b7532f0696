/*
 * Deterministic per-attack random values and the melee settlement built on them. CombatRngStream
 * holds only a seed and a cursor. Every read builds a fresh CombatRng from the seed and the attack
 * index, so Peek, Consume and RollsAt all return the same four values for the same index, and
 * nothing carries over between calls. CombatHitProbability turns a block probability, a tool flag
 * and a target speed into a threshold. CombatSettlement.Settle consumes one index, compares its u
 * against that threshold and scales power by its f.
 */
using System;

namespace LanriZo.Net
{
    /// <summary>
    /// 战斗确定性随机流（第二十五节 3.5.2）。
    /// </summary>
    public sealed class CombatRngStream
    {
        /// <summary>每次攻击瞬时消费 4 个稳定槽位（u, f, a, reserved）。</summary>
        public const int SlotsPerAttack = 4;

        /// <summary>
        /// Private, so outside code sets an arbitrary cursor only through FromState. FromState
        /// passes nextIndex through unchecked, unlike SetIndex, and a negative value then makes the
        /// next Peek or Consume throw from GeneratorAt.
        /// </summary>
        CombatRngStream(ulong seed, long nextIndex)
        {
            Seed = seed;
            NextIndex = nextIndex;
        }

        public CombatRngStream(ulong seed) : this(seed, 0) { }

        /// <summary>按快照载入序号（主机注入或重连恢复）。nextIndex 是下一次要消费的序号。</summary>
        public static CombatRngStream FromState(ulong seed, long nextIndex)
        {
            return new CombatRngStream(seed, nextIndex);
        }

        public ulong Seed { get; }

        /// <summary>下一次 Consume() 要消费的序号，也是当前已消费的攻击次数。</summary>
        public long NextIndex { get; private set; }

        /// <summary>不改游标地预读当前序号的常驻槽位，用于预测命中快照留存。</summary>
        public CombatSlotRolls Peek()
        {
            var rng = GeneratorAt(NextIndex);
            return Draw(ref rng, NextIndex);
        }

        /// <summary>消费当前序号：READ 四个稳定槽位，游标 +1。</summary>
        public CombatSlotRolls Consume()
        {
            // Consume takes the same steps as Peek and then increments the cursor. The cursor
            // moves only after the draw has succeeded, so a throw from GeneratorAt leaves
            // NextIndex unchanged.
            var rng = GeneratorAt(NextIndex);
            var rolls = Draw(ref rng, NextIndex);
            NextIndex++;
            return rolls;
        }

        /// <summary>校正游标为指定攻击序号（主机下发覆写）。须非负。</summary>
        public void SetIndex(long index)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), index, "attackIndex 不能为负");
            NextIndex = index;
        }

        /// <summary>只读预测某个历史序号的四槽，不改游标（供客户端诊断和 R 对账）。</summary>
        public CombatSlotRolls RollsAt(long index)
        {
            // The cursor is neither read nor moved here, so any non-negative index can be read,
            // ahead of the cursor or behind it.
            var rng = GeneratorAt(index);
            return Draw(ref rng, index);
        }

        CombatRng GeneratorAt(long index)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), index, "attackIndex 不能为负");
            // Each attack owns four consecutive generator positions: index 3 starts at position 12
            // and index 4 at position 16. Consecutive attacks share no position as long as Draw
            // reads exactly SlotsPerAttack values.
            var slots = (ulong)(index * SlotsPerAttack);
            var state = CombatRng.StateAdvance(Seed, slots);
            return new CombatRng(state);
        }

        /// <summary>Draw：取定义顺序 u、f、a、reserved。读取方法有序列副作用，顺序不可调换。</summary>
        static CombatSlotRolls Draw(ref CombatRng generator, long index)
        {
            // The order of these four calls decides which generator position feeds each value.
            // Swapping two calls swaps their meanings, and a fifth read would land on the next
            // attack's first position.
            float u = generator.Float();
            float f = generator.Float(0.8f, 1.2f);
            float a = generator.Float();
            float reserved = generator.Float();
            return new CombatSlotRolls(index, u, f, a, reserved);
        }
    }

    /// <summary>
    /// 命中概率计算（第二十五节 3.4）。阈值比较：u &lt; p。
    /// </summary>
    public static class CombatHitProbability
    {
        /// <summary>没有工具时的基础命中概率。</summary>
        public const float NoToolProbability = 0.66f;

        /// <summary>严格小于该速度时概率乘 3（与 MeleeAttack 现行常量一致）。</summary>
        public const float SlowTargetSpeed = 0.05f;

        /// <summary>慢速目标时的概率倍率（与 MeleeAttack 一致）。</summary>
        public const float SlowTargetMultiplier = 3f;

        /// <summary>基础命中概率：没有工具取 NoToolProbability，其余完全跟方块表。</summary>
        public static float Base(float blockProbability, bool hasTool)
        {
            return hasTool ? blockProbability : NoToolProbability;
        }

        /// <summary>应用慢速目标的概率倍率。</summary>
        public static float Apply(float baseProbability, float targetSpeed)
        {
            // The speed test is strict: a speed of 0.05 keeps the factor at 1, while 0.04 triples
            // the probability. The product is returned as is, so the no-tool 0.66 becomes 1.98. A
            // NaN speed fails the comparison and keeps the factor at 1.
            return baseProbability * (targetSpeed < SlowTargetSpeed ? SlowTargetMultiplier : 1f);
        }

        /// <summary>命中概率 = f(baseProbability, targetSpeed)。</summary>
        public static float Compute(bool hasTool, float blockProbability, float targetSpeed)
        {
            return Apply(Base(blockProbability, hasTool), targetSpeed);
        }

        /// <summary>阈值比较：u 落在概率区间内即命中。</summary>
        public static bool Hit(float u, float probability)
        {
            // Because the test is strict, u equal to the probability counts as a miss, and a
            // probability of 0 never hits.
            return u < probability;
        }
    }

    /// <summary>一次近战攻击的结算结果（只读）。</summary>
    public readonly struct CombatSettlementResult
    {
        /// <summary>
        /// Values are stored exactly as passed; Settle is the code here that fills them.
        /// </summary>
        public CombatSettlementResult(CombatSlotRolls rolls, float probability, bool hit, float power)
        {
            Rolls = rolls;
            Probability = probability;
            Hit = hit;
            Power = power;
        }

        /// <summary>本次消费的四槽值。</summary>
        public CombatSlotRolls Rolls { get; }

        /// <summary>慢速倍率已应用的命中概率。</summary>
        public float Probability { get; }

        /// <summary>u &lt; probability。</summary>
        public bool Hit { get; }

        /// <summary>f 不参与阈值判定，只影响攻击力采样：meleePower * attackPower * f * strengthFactor。</summary>
        public float Power { get; }
    }

    /// <summary>
    /// 近战攻击结算（第二十五节 §5.3-§5.6）。同形 seed + index + 输入恒得同一结果。
    /// </summary>
    public static class CombatSettlement
    {
        /// <summary>
        /// 消费 Rolls@index → 算概率 → u &lt; probability 做命中阈值 → Power = meleePower * attackPower * f * strengthFactor。
        /// 游标 +1。
        /// </summary>
        public static CombatSettlementResult Settle(
            CombatRngStream stream,
            float baseProbability,
            float targetSpeed,
            float meleePower,
            float attackPower,
            float strengthFactor)
        {
            // Every check runs before Consume, so rejected arguments leave the stream cursor
            // untouched. targetSpeed is not checked and goes into Apply as is.
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (!float.IsFinite(baseProbability)) throw new ArgumentOutOfRangeException(nameof(baseProbability), baseProbability, "命中概率必须有限");
            if (!float.IsFinite(meleePower) || !float.IsFinite(attackPower) || !float.IsFinite(strengthFactor))
                throw new ArgumentOutOfRangeException(nameof(meleePower), "攻击力因子必须有限");
            var rolls = stream.Consume();
            // Settle applies only the speed factor to the probability it is given. The tool rule
            // in Base is not applied here.
            var probability = CombatHitProbability.Apply(baseProbability, targetSpeed);
            var hit = CombatHitProbability.Hit(rolls.U, probability);
            // Example: meleePower 2, attackPower 5, f 1.1 and strengthFactor 1 give a power of 11.
            // Power is computed whether or not the attack hits.
            var power = meleePower * attackPower * rolls.F * strengthFactor;
            return new CombatSettlementResult(rolls, probability, hit, power);
        }
    }
}
