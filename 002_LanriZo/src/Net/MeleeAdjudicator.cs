/*
 * Runs a server-side melee request through ordered checks against precomputed inputs and returns a
 * MeleeVerdict at the first failure; it also builds the result records that get published.
 * Evaluate does no lookups of its own. Every verdict, rejections included, carries a
 * MeleeReachRule decision. MeleeResults turns an outcome into MeleeAttackResultData, with a flag
 * word set from the target and the hit state.
 */
using Engine;

namespace LanriZo.Net;

/// <summary>
/// 服务端判决顺序、<see cref="MeleeTargetRef"/>、距离、朝向、视线和执行者状态。
/// 不分配临时集合；紧凑结构体通过 <c>in</c> 读取。
/// </summary>
public static class MeleeAdjudicator
{
    public static MeleeVerdict Evaluate(in MeleeAttackRequestData request, in MeleeAdjudicationInputs inputs)
    {
        // Attacker identity and liveness are checked before the target marker, so even an air
        // swing from an unknown or dead attacker is rejected.
        if (!inputs.AttackerKnown)
            return Reject("attacker-unknown", in inputs);
        if (!inputs.AttackerAlive)
            return Reject("attacker-dead", in inputs);

        // 空挥最先检查目标标记；挥空沿用同一玩家冷却和
        // 同一权威 reach 限制。
        if (request.Target.IsAir)
        {
            if (!inputs.CooldownReady)
                return Reject("cooldown", in inputs);
            // The reach decision is stored in the verdict, but its Valid flag is not consulted on
            // this path, and the reported measured distance is 0.
            MeleeReachDecision airReach = MeleeReachRule.Evaluate(
                request.HasReach, request.Reach,
                inputs.HostCreative, inputs.ServerMaxMeters, inputs.EngineReachMeters);
            // 空挥不依赖目标生命周期或视线。
            return new MeleeVerdict(true, "air-swing", in airReach, 0f);
        }

        // The checks run in this order and the first failure names the reason: a dead target that
        // is also still in cooldown reports "target-dead".
        if (!inputs.TargetExists)
            return Reject("target-missing", in inputs);
        if (!inputs.TargetAlive)
            return Reject("target-dead", in inputs);
        if (inputs.TargetIsSelf)
            return Reject("target-self", in inputs);
        if (!inputs.ToolLevelSufficient)
            return Reject("tool-level", in inputs);
        if (!inputs.FriendlyFireAllowed)
            return Reject("friendly-fire", in inputs);
        if (!inputs.CooldownReady)
            return Reject("cooldown", in inputs);

        MeleeReachDecision reach = MeleeReachRule.Evaluate(
            request.HasReach, request.Reach,
            inputs.HostCreative, inputs.ServerMaxMeters, inputs.EngineReachMeters);
        if (!reach.Valid)
            return new MeleeVerdict(false, "reach-invalid", in reach, inputs.MeasuredMeters);
        // Written as a negated <= so that a NaN distance also fails. For example, measured 3.2
        // against an allowed 3.0 gives "out-of-reach", while exactly 3.0 passes.
        if (!(inputs.MeasuredMeters <= reach.AllowedDistanceMeters))
            return new MeleeVerdict(false, "out-of-reach", in reach, inputs.MeasuredMeters);
        if (!inputs.AimInCone)
            return new MeleeVerdict(false, "aim", in reach, inputs.MeasuredMeters);
        if (!inputs.AimRayHitsTarget)
            return new MeleeVerdict(
                false,
                inputs.AimRayHitsOtherBody ? "target-mismatch" : "line-of-sight",
                in reach, inputs.MeasuredMeters);

        return new MeleeVerdict(true, "", in reach, inputs.MeasuredMeters);
    }

    /// <summary>
    /// Early rejections evaluate reach with no client reach (HasReach false, value 0), so the reach
    /// attached to them never depends on the reach the request claimed.
    /// </summary>
    private static MeleeVerdict Reject(string reason, in MeleeAdjudicationInputs inputs)
    {
        MeleeReachDecision reach = MeleeReachRule.Evaluate(
            false, 0f, inputs.HostCreative, inputs.ServerMaxMeters, inputs.EngineReachMeters);
        return new MeleeVerdict(false, reason, in reach, inputs.MeasuredMeters);
    }
}

/// <summary>
/// 结构化结果构造：拒绝路径也固定发布 attackIndex。
/// </summary>
public static class MeleeResults
{
    /// <summary>
    /// A rejection publishes zero damage, zero health drop and the default rolls; healthAfter and
    /// streamIndex default to -1 when the caller has no value.
    /// </summary>
    public static MeleeAttackResultData Rejected(
        in MeleeAttackRequestData request,
        int attackerClientId,
        int attackerSlot,
        string reason,
        long serverTick,
        float measuredMeters,
        float allowedMeters,
        float serverMaxMeters,
        float engineReachMeters,
        Vector3 position,
        Vector3 direction,
        float healthAfter = -1f,
        long attackIndex = 0,
        long streamIndex = -1)
    {
        // An unrecognised reason is replaced, so the published reason is always one that
        // MeleeReasons accepts as a rejection.
        if (!MeleeReasons.IsRejection(reason)) reason = "host-unavailable";
        // The base word 12 is bits 8 and 4, the same bits Executed sets for a miss; the accepted
        // field tells the two apart. Bit 32 is added for an air target.
        uint flags = 12u;
        if (request.Target.IsAir) flags |= 32u;
        return new MeleeAttackResultData(
            request.Sequence, serverTick, attackerClientId, attackerSlot,
            false, false, reason, request.Target, 0f, healthAfter, 0f,
            position, direction, flags, measuredMeters, allowedMeters,
            serverMaxMeters, engineReachMeters, attackIndex, streamIndex,
            0f, 1f, 0f, 0f, 0f, false);
    }

    public static MeleeAttackResultData Executed(
        in MeleeAttackRequestData request,
        int attackerClientId,
        int attackerSlot,
        long serverTick,
        bool hit,
        float damage,
        float healthAfter,
        float healthDrop,
        bool targetInvulnerable,
        Vector3 position,
        Vector3 direction,
        float measuredMeters,
        float allowedMeters,
        float serverMaxMeters,
        float engineReachMeters,
        long attackIndex = 0,
        long streamIndex = -1,
        float rollU = 0f,
        float rollF = 1f,
        float rollA = 0f,
        float rollReserved = 0f,
        float hitProbability = 0f,
        bool hasRolls = false)
    {
        // 接受只表示“主持拥有结构化执行结果”，不是命中或伤害许可。
        uint flags = 8u;
        // Flags start at 8. An air target adds only 32 (40 in all), whatever hit says. A hit adds
        // 1, plus 2 when damage > 0, 64 when healthDrop > 0 and 16 when the target is
        // invulnerable. A non-air miss adds 4. For example, a hit of 5 damage that drops health by
        // 5 gives 8|1|2|64 = 75.
        if (request.Target.IsAir)
        {
            flags |= 32u;
        }
        else if (hit)
        {
            flags |= 1u;
            if (damage > 0f) flags |= 2u;
            if (healthDrop > 0f) flags |= 64u;
            if (targetInvulnerable) flags |= 16u;
        }
        else
        {
            flags |= 4u;
        }

        return new MeleeAttackResultData(
            request.Sequence, serverTick, attackerClientId, attackerSlot,
            true, hit,
            request.Target.IsAir ? "air-swing" : (hit ? "" : "miss"),
            request.Target, damage, healthAfter, healthDrop,
            position, direction, flags,
            measuredMeters, allowedMeters, serverMaxMeters, engineReachMeters,
            attackIndex, streamIndex, rollU, rollF, rollA, rollReserved,
            hitProbability, hasRolls);
    }
}
