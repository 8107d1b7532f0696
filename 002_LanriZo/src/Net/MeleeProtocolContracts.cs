/*
 * Defines shared melee protocol values: result effect bits with a readable description, reason
 * strings with a category key and a rejection test, and a target identity value type. The target
 * is either air, a creature by id, or an avatar by client id and slot, and it can be projected to
 * a PlayerKey.
 */
using System.Text;
using LanriZo.Players;
using LanriZo.Protocol.Melee;

namespace LanriZo.Net
{
/// <summary>
/// 近战结果的效果位。
/// </summary>
public static class MeleeEffectFlags
{
public const uint ImpactSound = 1u;
public const uint DamagePopup = 2u;
public const uint MissMarker = 4u;
public const uint Swoosh = 8u;
public const uint Invulnerable = 16u;
public const uint AirSwing = 32u;
public const uint HealthChanged = 64u;
/// <summary>
/// 127 is the OR of the seven defined bits, 1 through 64.
/// </summary>
public const uint KnownMask = 127u;

/// <summary>人读描述，形如 <c>impact|popup</c>；无位时为 <c>none</c>。</summary>
public static string Describe(uint flags)
{
// Bits outside KnownMask produce no text, so flags holding only unknown bits give an empty string
// rather than "none"; 65 gives "impact|hp-".
if (flags == 0u) return "none";
StringBuilder builder = new StringBuilder();
Append(builder, flags, ImpactSound, "impact");
Append(builder, flags, DamagePopup, "popup");
Append(builder, flags, MissMarker, "miss");
Append(builder, flags, Swoosh, "swoosh");
Append(builder, flags, Invulnerable, "invuln");
Append(builder, flags, AirSwing, "air");
Append(builder, flags, HealthChanged, "hp-");
return builder.ToString();
}

static void Append(StringBuilder builder, uint flags, uint bit, string name)
{
if ((flags & bit) == 0u) return;
// A separator is written only between names, never before the first one.
if (builder.Length > 0) builder.Append('|');
builder.Append(name);
}
}

/// <summary>
/// 共用的拒绝原因常量（击打与空挥共用一套 reason 字母表）。
/// </summary>
public static class MeleeReasons
{
/// <summary>
/// An empty reason; Key maps it to Accepted.
/// </summary>
public const string None = "";

/// <summary>空挥。</summary>
public const string AirSwing = "air-swing";

public const string AttackerUnknown = "attacker-unknown";
public const string AttackerDead = "attacker-dead";
public const string TargetMissing = "target-missing";
public const string TargetDead = "target-dead";
public const string TargetSelf = "target-self";
public const string ToolLevel = "tool-level";
public const string FriendlyFire = "friendly-fire";
public const string Cooldown = "cooldown";

/// <summary>reach 声明非法。</summary>
public const string ReachInvalid = "reach-invalid";

public const string OutOfReach = "out-of-reach";
public const string Aim = "aim";
public const string LineOfSight = "line-of-sight";
public const string TargetMismatch = "target-mismatch";
public const string HostUnavailable = "host-unavailable";

/// <summary>未命中。</summary>
public const string Miss = "miss";

public const string Accepted = "accepted";

/// <summary>分类键。reason 形状为 <c>分类: 细节</c>，分类段即 log key；
/// 空 reason 视为 accepted。</summary>
public static string Key(string reason)
{
// Key takes the text before the first colon when that colon is not the first character, then trims
// it. "too-far: 5 m" gives "too-far", and a blank or whitespace head gives Accepted.
if (string.IsNullOrEmpty(reason)) return Accepted;
int colon = reason.IndexOf(':');
string head = colon > 0 ? reason.Substring(0, colon) : reason;
head = head.Trim();
return head.Length == 0 ? Accepted : head;
}

/// <summary>
/// 非空且不是空挥或 miss 的 reason 视为拒绝。
/// </summary>
public static bool IsRejection(string reason)
{
// The comparison is exact, so "miss: detail" counts as a rejection.
return !string.IsNullOrEmpty(reason) && reason != AirSwing && reason != Miss;
}
}

/// <summary>
/// 近战目标身份：空气、生物（按实体 Id）或玩家角色（按 ClientId 与 Slot）。
/// </summary>
public readonly struct MeleeTargetRef : System.IEquatable<MeleeTargetRef>
{
/// <summary>
/// The constructor does not check that unused fields are zero; the factories below set them to 0.
/// </summary>
public MeleeTargetRef(MeleeTargetKind kind, int id, int clientId, int slot)
{
Kind = kind;
Id = id;
ClientId = clientId;
Slot = slot;
}

/// <summary>目标种类。</summary>
public MeleeTargetKind Kind { get; }

/// <summary>生物目标的键。</summary>
public int Id { get; }

/// <summary>玩家角色目标的 ClientId。</summary>
public int ClientId { get; }

/// <summary>玩家角色目标的 Slot。</summary>
public int Slot { get; }

public bool IsAir { get { return Kind == MeleeTargetKind.MeleeTargetNone; } }
public bool IsCreature { get { return Kind == MeleeTargetKind.MeleeTargetCreature; } }
public bool IsAvatar { get { return Kind == MeleeTargetKind.MeleeTargetAvatar; } }

public static MeleeTargetRef Air { get { return new MeleeTargetRef(MeleeTargetKind.MeleeTargetNone, 0, 0, 0); } }

public static MeleeTargetRef Creature(int key)
{
return new MeleeTargetRef(MeleeTargetKind.MeleeTargetCreature, key, 0, 0);
}

public static MeleeTargetRef Avatar(int clientId, int slot)
{
return new MeleeTargetRef(MeleeTargetKind.MeleeTargetAvatar, 0, clientId, slot);
}

/// <summary>
/// 玩家角色目标的稳定身份投影。只接受 Avatar 目标，失败时给出原因。
/// </summary>
public bool TryGetPlayerKey(out PlayerKey key, out string reason)
{
// For avatar targets, both the key and the reason come from PlayerKey.TryCreate.
key = default(PlayerKey);
if (!IsAvatar)
{
reason = "目标种类 " + Kind + " 不是玩家角色（不是 PlayerKey）";
return false;
}
return PlayerKey.TryCreate(ClientId, Slot, out key, out reason);
}

/// <summary>人读描述。</summary>
public string Describe()
{
switch (Kind)
{
case MeleeTargetKind.MeleeTargetCreature:
    return "creature#" + Id;
case MeleeTargetKind.MeleeTargetAvatar:
    return "avatar#" + ClientId + ":" + Slot;
default:
    return "air";
}
}

public bool Equals(MeleeTargetRef other)
{
// All four fields are compared, so an avatar built through the constructor with a nonzero Id
// differs from the one Avatar() builds.
return Kind == other.Kind && Id == other.Id && ClientId == other.ClientId && Slot == other.Slot;
}

public override bool Equals(object obj)
{
return obj is MeleeTargetRef && Equals((MeleeTargetRef)obj);
}

public override int GetHashCode()
{
// Arithmetic wraps on overflow; 397 and 31 spread Kind, Id and ClientId before Slot is XORed in.
unchecked
{
int hash = (int)Kind;
hash = (hash * 397) ^ Id;
hash = (hash * 397) ^ (ClientId * 31);
hash = hash ^ Slot;
return hash;
}
}

/// <summary>
/// Both operators delegate to Equals, so they follow the same four-field rule.
/// </summary>
public static bool operator ==(MeleeTargetRef left, MeleeTargetRef right)
{
return left.Equals(right);
}

public static bool operator !=(MeleeTargetRef left, MeleeTargetRef right)
{
return !left.Equals(right);
}
}
}
