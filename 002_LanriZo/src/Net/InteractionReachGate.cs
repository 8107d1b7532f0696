using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanriZo.Net
{
/// <summary>
/// 客户端随互动发送的 reach 声明（米）；缺席表示旧客户端未发送。
/// </summary>
public readonly struct InteractionReachClaim
{
public InteractionReachClaim(bool hasValue, float meters)
{
HasValue = hasValue;
Meters = meters;
}

public bool HasValue { get; }

public float Meters { get; }

public static InteractionReachClaim Missing { get { return default(InteractionReachClaim); } }

/// <summary>
/// Formats the claimed distance with at most two decimals and invariant culture, so logs read the
/// same in every locale.
/// </summary>
public string Describe()
{
if (!HasValue) return "missing";
return Meters.ToString("0.##", CultureInfo.InvariantCulture) + " m";
}
}

/// <summary>
/// 一次互动 reach 解析结果（host 侧数学，纯函数输出）。
/// </summary>
public readonly struct InteractionReachDecision
{
internal InteractionReachDecision(bool valid, bool usedDefault, bool clamped,
    float effectiveReachMeters, float allowedDistanceMeters, string invalidReason)
{
Valid = valid;
UsedDefault = usedDefault;
Clamped = clamped;
EffectiveReachMeters = effectiveReachMeters;
AllowedDistanceMeters = allowedDistanceMeters;
InvalidReason = invalidReason;
}

/// <summary>claim 缺席或在合法范围 0.5..1024 内。</summary>
public bool Valid { get; }

/// <summary>缺席 claim（旧客户端）→ 使用服务端默认。</summary>
public bool UsedDefault { get; }

/// <summary>有效 reach 因超过服务端上限被夹到上限。</summary>
public bool Clamped { get; }

/// <summary>进入距离判定的有效 reach（米，<= serverMax）。</summary>
public float EffectiveReachMeters { get; }

/// <summary>允许的距离：effective + 0.5 米，不超过 serverMax。</summary>
public float AllowedDistanceMeters { get; }

/// <summary>非法 claim 的原因文本。</summary>
public string InvalidReason { get; }
}

/// <summary>
/// 审计用计数器：检查总数 / 被夹到服务端上限 / 非法被拒 / 旧客户端默认。
/// </summary>
public sealed class InteractionReachCounters
{
long m_checks;
long m_clamped;
long m_invalid;
long m_defaults;

public long Checks { get { return Interlocked.Read(ref m_checks); } }
public long ClampedToServerMax { get { return Interlocked.Read(ref m_clamped); } }
public long Invalid { get { return Interlocked.Read(ref m_invalid); } }
public long Defaults { get { return Interlocked.Read(ref m_defaults); } }

internal void NoteCheck() { Interlocked.Increment(ref m_checks); }
internal void NoteClamped() { Interlocked.Increment(ref m_clamped); }
internal void NoteInvalid() { Interlocked.Increment(ref m_invalid); }
internal void NoteDefault() { Interlocked.Increment(ref m_defaults); }

public string Describe()
{
return "reachAwareChecks=" + Checks
    + " reachClampedToServerMax=" + ClampedToServerMax
    + " reachInvalid=" + Invalid
    + " reachDefault=" + Defaults;
}
}

/// <summary>
/// 互动 reach 的服务端夹子/合法判定门卫。
///
/// <para>声明 ≤ serverMax 原样采信；&gt; serverMax 夹到 serverMax；非法（非有限值 / &lt; 0.5 /
/// &gt; 1024）得到 reason=reach-invalid。缺席 claim（旧客户端）落 7.5m/5m 默认。
/// 本类只做纯数学。</para>
/// </summary>
public sealed class InteractionReachGate
{
/// <summary>生存 vanilla 互动射线长度（米）。</summary>
public const float SurvivalReachMeters = 5f;

/// <summary>创造默认 reach（米）。</summary>
public const float DefaultCreativeReachMeters = 7.5f;

/// <summary>服务端 reach 上限的默认值（米）。</summary>
public const float DefaultServerMaxMeters = 16f;

/// <summary>服务端上限的下限（米）。</summary>
public const float MinServerMaxMeters = 5f;

/// <summary>服务端上限的上限（米）。</summary>
public const float MaxServerMaxMeters = 64f;

/// <summary>判定容差（米）。</summary>
public const float ToleranceMeters = 0.5f;

/// <summary>合法 claim 下界（米）。</summary>
public const float MinClaimMeters = 0.5f;

/// <summary>合法 claim 上界（米）：超过即非法（reason=reach-invalid）。</summary>
public const float MaxClaimMeters = 1024f;

/// <summary>客户端发送的 reach 上限（米）。</summary>
public const float ClientSendMaxMeters = 128f;

readonly float m_serverMaxMeters;

/// <summary>单调计数（Interlocked，可跨线程读取快照）。</summary>
public InteractionReachCounters Counters { get; } = new InteractionReachCounters();

/// <param name="serverMaxMeters">服务端 reach 上限（米），必须在
/// [<see cref="MinServerMaxMeters"/>, <see cref="MaxServerMaxMeters"/>]。</param>
public InteractionReachGate(float serverMaxMeters)
{
// The NaN check comes first, because NaN compares false against both bounds and would otherwise
// pass.
if (!float.IsFinite(serverMaxMeters)
    || serverMaxMeters < MinServerMaxMeters
    || serverMaxMeters > MaxServerMaxMeters)
{
throw new ArgumentOutOfRangeException(
    "serverMaxMeters",
    serverMaxMeters,
    "serverMax 必须在 " + MinServerMaxMeters + ".." + MaxServerMaxMeters + " m 之间");
}
m_serverMaxMeters = serverMaxMeters;
}

/// <summary>构造时确定的服务端 reach 上限（米）。</summary>
public float ServerMaxMeters { get { return m_serverMaxMeters; } }

/// <summary>
/// 客户端生成侧的有效 reach：创造模式用 <paramref name="creativeReach"/>，非创造取 5.0；
/// 非有限值回落到默认，再钳制到 [0.5, <see cref="ClientSendMaxMeters"/>]。
/// </summary>
public static float LocalReach(bool creative, float creativeReach)
{
float reach = creative ? creativeReach : SurvivalReachMeters;
// A NaN or infinite setting falls back to the default reach before clamping, so the claim is
// always finite.
if (!float.IsFinite(reach)) reach = creative ? DefaultCreativeReachMeters : SurvivalReachMeters;
if (reach < MinClaimMeters) reach = MinClaimMeters;
if (reach > ClientSendMaxMeters) reach = ClientSendMaxMeters;
return reach;
}

/// <summary>客户端发送侧按本地模式打包 claim（恒在 0.5..128 区间内）。</summary>
public static InteractionReachClaim LocalClaim(bool creative, float creativeReach)
{
return new InteractionReachClaim(true, LocalReach(creative, creativeReach));
}

/// <summary>
/// 缺席 claim（旧客户端）的默认 reach：创造 7.5m，生存 5m。
/// </summary>
public static float DefaultReach(bool creative)
{
return creative ? DefaultCreativeReachMeters : SurvivalReachMeters;
}

/// <summary>
/// 主机侧 reach 判定：缺席（旧客户端）→ 默认；合法值 ≤ serverMax 原样采信；
/// &gt; serverMax 夹到 serverMax；非法（非有限 / &lt; 下界 / &gt; 上界）→ reason=reach-invalid。
/// 允许距离为有效 reach 加容差，且不超过 serverMax。
/// </summary>
public InteractionReachDecision Evaluate(bool hasReach, float reach, bool hostCreative)
{
Counters.NoteCheck();
if (!hasReach)
{
Counters.NoteDefault();
float fallback = DefaultReach(hostCreative);
// A missing claim uses the host's mode default. For example, creative gives 7.5 + 0.5 = 8 m
// allowed, capped by serverMax.
return new InteractionReachDecision(
    true, true, false, fallback, System.Math.Min(fallback + ToleranceMeters, m_serverMaxMeters), null);
}
// Only claims outside 0.5..1024 are rejected. Claims from 128 to 1024 are accepted but clamped
// below.
if (!float.IsFinite(reach) || reach < MinClaimMeters || reach > MaxClaimMeters)
{
Counters.NoteInvalid();
return new InteractionReachDecision(
    false, false, false, 0f, 0f,
    "reach-invalid: " + Format(reach) + " m（合法范围 " + Format(MinClaimMeters) + ".." + Format(MaxClaimMeters) + " m）");
}
bool clamped = reach > m_serverMaxMeters;
if (clamped) Counters.NoteClamped();
float effective = clamped ? m_serverMaxMeters : reach;
return new InteractionReachDecision(
    true, false, clamped, effective, System.Math.Min(effective + ToleranceMeters, m_serverMaxMeters), null);
}

/// <summary>
/// 判定并核对单次互动距离（host 侧主入口）。claim 非法 → false + reach-invalid reason；
/// 距离超过允许值 → false + too-far reason。
/// </summary>
public bool TryCheckDistance(bool hasReach, float reach, bool hostCreative, float measuredMeters, out string reason)
{
InteractionReachDecision decision = Evaluate(hasReach, reach, hostCreative);
if (!decision.Valid)
{
reason = decision.InvalidReason;
return false;
}
// Written in negated form so a NaN measured distance fails the check instead of passing.
if (!(measuredMeters <= decision.AllowedDistanceMeters))
{
reason = TooFarReason(measuredMeters, decision);
return false;
}
reason = null;
return true;
}

/// <summary>
/// reason 的稳定分类：形状 `&lt;class&gt;: &lt;detail&gt;`，返回冒号前的分类段；
/// 空 reason 返回 `unknown`。
/// </summary>
public static string ReasonCode(string reason)
{
if (string.IsNullOrEmpty(reason)) return "unknown";
int colon = reason.IndexOf(':');
// Only a colon after the first character splits the reason; a leading colon leaves the whole
// string as the code.
string code = (colon > 0 ? reason.Substring(0, colon) : reason).Trim();
return code.Length > 0 ? code : "unknown";
}

/// <summary>too-far 文本。</summary>
public string TooFarReason(float measuredMeters, in InteractionReachDecision decision)
{
return "too-far: " + Format(measuredMeters) + " m > " + Format(decision.AllowedDistanceMeters) + " m"
    + "（reach=" + Format(decision.EffectiveReachMeters) + " m"
    + (decision.Clamped ? ", clamped serverMax=" + Format(m_serverMaxMeters) + " m" : string.Empty)
    + (decision.UsedDefault ? ", old-client default" : string.Empty)
    + ", tolerance=" + Format(ToleranceMeters) + " m）";
}

private static string Format(float value)
{
if (!float.IsFinite(value)) return value.ToString(CultureInfo.InvariantCulture);
return value.ToString("0.##", CultureInfo.InvariantCulture);
}
}
}
