/*
 * Decides which local player records a client keeps in a downloaded multiplayer world and which it
 * drops as copies of the host's characters. It also flags when the kept locals plus remote avatars
 * exceed the four-slot engine limit. Per-slot snapshot types copy name, sex, skin and clothes out
 * of profiles; Capture builds a snapshot, and Compare turns an entering and an exiting snapshot
 * into per-slot changes with field flags. Validation helpers check slot, name, skin and clothes,
 * and PlayerEditCounters tallies edit-screen events and rejection reasons with per-key log
 * throttling. Decide and the sync helpers keep no state between calls; only the counters object
 * accumulates.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Players;

/// <summary>
/// Result of Decide. Apply becomes true only after every skip and failure check has passed. Skip
/// and Failed are separate outcomes: a skip means normalization does not apply here, while Failed
/// means it should apply but the input is not usable yet.
/// </summary>
public sealed class LocalPlayerNormalizePlan
{
    public bool Apply;
    public LocalPlayerNormalizeSkip Skip;
    public string Reason = string.Empty;
    public bool Failed;
    public string FailureReason = string.Empty;
    /// <summary>
    /// Both counts read the lists directly, so they can never drift from Keep and Remove.
    /// </summary>
    public int KeptCount => Keep.Count;
    public int RemovedCount => Remove.Count;
    /// <summary>
    /// Counts candidates that matched both the host roster and the own roster; each of these is
    /// still put into Remove.
    /// </summary>
    public int AmbiguousMatches;
    public bool HostRosterMissing;
    public bool CapacityLimited;
    /// <summary>
    /// Set only when CapacityLimited is set: Keep.Count plus remotes minus MaxLocalCharacters.
    /// </summary>
    public int CapacityRefusedRemotes;
    public string CapacityReason = string.Empty;
    public int LocalPlayerCount;
    public readonly List<LocalPlayerCandidate> Keep = new List<LocalPlayerCandidate>();
    public readonly List<LocalPlayerCandidate> Remove = new List<LocalPlayerCandidate>();
    /// <summary>
    /// Runs parallel to Remove; the private Remove helper appends to both lists together, so index
    /// i of one explains index i of the other.
    /// </summary>
    public readonly List<string> RemoveReasons = new List<string>();
}

public static class LocalPlayerNormalization
{
    /// <summary>引擎能真正装下并保住记录的玩家数上限（SubsystemPlayers.MaxPlayers == 4）。</summary>
    public const int MaxLocalCharacters = 4;

    /// <summary>
    /// The checks run in a fixed order, and each early return leaves Apply false. Example: non-null
    /// candidates have PlayerIndex 0, 1 and 2, none is adopted, hostSlots matches index 1, ownSlots
    /// is empty and the hint is 2. Index 0 is kept as the fallback, index 1 is removed as a host
    /// match, and index 2 is kept because Keep.Count is 1 and the limit is 2. With 3 remotes, 2 + 3
    /// = 5 exceeds 4, so 1 remote is refused.
    /// </summary>
    public static LocalPlayerNormalizePlan Decide(
        bool isClient,
        bool worldReady,
        bool downloadedWorld,
        bool alreadyNormalized,
        IReadOnlyList<LocalPlayerCandidate> localPlayers,
        IReadOnlyList<LocalPlayerSlotRef> hostSlots,
        IReadOnlyList<LocalPlayerSlotRef> ownSlots,
        int ownLocalCountHint,
        int remoteCharacterCount)
    {
        LocalPlayerNormalizePlan plan = new LocalPlayerNormalizePlan();
        // Checked first, so a repeated call skips whatever the other inputs say.
        if (alreadyNormalized)
        {
            plan.Skip = LocalPlayerNormalizeSkip.AlreadyNormalized;
            plan.Reason = "这个 Project 已经归一化过（每个世界安装只做一次；重连 / 重装世界会换 Project 再跑）";
            return plan;
        }
        if (!isClient)
        {
            plan.Skip = LocalPlayerNormalizeSkip.NotClient;
            plan.Reason = "本端不是客户端（主机自己的本机角色就是世界里的角色，不做下载世界归一化）";
            return plan;
        }
        if (!worldReady)
        {
            plan.Skip = LocalPlayerNormalizeSkip.NoWorld;
            plan.Reason = "Project / 世界目录还没就绪（世界仍在加载）→ 等世界就绪后的第一个客户端 tick";
            return plan;
        }
        if (!downloadedWorld)
        {
            plan.Skip = LocalPlayerNormalizeSkip.NotDownloadedWorld;
            plan.Reason = "当前世界不是下载来的联机世界（单机世界 / 主机自己的世界）→ 本机角色全部属于本机";
            return plan;
        }
        // An empty list is reported as Failed rather than Skip, which lets the caller retry once
        // player data exists.
        if (localPlayers == null || localPlayers.Count == 0)
        {
            plan.Failed = true;
            plan.FailureReason = "下载世界里没有任何本机角色（PlayersData 为空）：主机可能没有角色，引擎会先走角色创建流程 → 暂不归一化，等 PlayerData 建好后重试";
            return plan;
        }

        // Null entries are dropped here, so LocalPlayerCount counts only non-null candidates.
        List<LocalPlayerCandidate> candidates = new List<LocalPlayerCandidate>(localPlayers.Count);
        for (int i = 0; i < localPlayers.Count; i++)
        {
            if (localPlayers[i] != null) candidates.Add(localPlayers[i]);
        }
        if (candidates.Count == 0)
        {
            plan.Failed = true;
            plan.FailureReason = "本机角色列表里没有有效条目（全是 null）";
            return plan;
        }
        // Sorting by PlayerIndex makes the fallback pick the lowest index and keeps the Keep order
        // stable across calls. List.Sort is not stable, so the relative order of equal indices is
        // not guaranteed.
        candidates.Sort((left, right) => left.PlayerIndex.CompareTo(right.PlayerIndex));
        plan.LocalPlayerCount = candidates.Count;

        // The first IsAdoptedSelf candidate in sorted order wins. Any later candidate with the
        // same flag goes through matching like the rest.
        LocalPlayerCandidate adopted = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].IsAdoptedSelf)
            {
                adopted = candidates[i];
                break;
            }
        }
        // The adopted candidate is always kept and is never checked against either roster.
        if (adopted == null) adopted = candidates[0];
        plan.Keep.Add(adopted);

        // With no host slots, FindMatch returns null for every candidate, so no host matches
        // occur. The flag itself only changes the reason text.
        plan.HostRosterMissing = hostSlots == null || hostSlots.Count == 0;
        // The limit is at least 1, at least the hint, and at least the highest valid own slot plus
        // one. Example: hint 0 with own keys in slots 0 and 2 gives a limit of 3. The adopted
        // candidate already counts toward Keep.Count.
        int ownSlotLimit = Math.Max(1, ownLocalCountHint);
        if (ownSlots != null)
        {
            for (int i = 0; i < ownSlots.Count; i++)
            {
                LocalPlayerSlotRef slot = ownSlots[i];
                if (slot != null && slot.Key.IsValid) ownSlotLimit = Math.Max(ownSlotLimit, slot.Key.Slot + 1);
            }
        }

        for (int i = 0; i < candidates.Count; i++)
        {
            LocalPlayerCandidate candidate = candidates[i];
            if (ReferenceEquals(candidate, adopted)) continue;

            LocalPlayerSlotRef hostMatch = FindMatch(hostSlots, candidate);
            LocalPlayerSlotRef ownMatch = FindMatch(ownSlots, candidate);
            // A host match takes precedence, so a candidate matching both rosters is removed and
            // never kept.
            if (hostMatch != null && ownMatch != null)
            {
                plan.AmbiguousMatches++;
                Remove(plan, candidate, "名字/性别/皮肤同时匹配主机本机槽位 " + hostMatch.Describe() +
                    " 与本机资料 " + ownMatch.Describe() +
                    " → 按\"下载世界里除本机自己那条外的角色都来自主机档案\"判为主机角色副本（显式边界，不静默二选一）");
                continue;
            }
            if (hostMatch != null)
            {
                Remove(plan, candidate, "匹配主机本机槽位 " + hostMatch.Describe() + " → 下载来的主机角色副本（它的表示是远端化身，不是本机角色）");
                continue;
            }
            if (ownMatch != null)
            {
                // An own-roster match is kept only while Keep, which includes the adopted entry,
                // is below the limit. Any surplus match is treated as a duplicate.
                if (plan.Keep.Count < ownSlotLimit)
                {
                    plan.Keep.Add(candidate);
                }
                else
                {
                    Remove(plan, candidate, "匹配本机槽位 " + ownMatch.Describe() + "，但本机已知槽位数只有 " + ownSlotLimit.ToString() +
                        " 个 → 这是重复 / 残留的本地角色副本");
                }
                continue;
            }

            // Unmatched candidates also fill the remaining space up to the limit. With a limit of
            // 1, every non-adopted unmatched candidate is removed.
            if (plan.Keep.Count < ownSlotLimit)
            {
                plan.Keep.Add(candidate);
                continue;
            }
            Remove(plan, candidate, "既没有匹配主机本机槽位、也没有匹配本机自己的槽位" +
                (plan.HostRosterMissing ? "（客户端还没收到主机槽位名册）" : "") +
                "：下载世界里除本机自己那条以外的角色都来自主机档案 → 按下载来的主机角色副本移除（不静默留下幽灵角色）");
        }

        plan.Apply = true;
        plan.Reason = "本机角色 " + plan.LocalPlayerCount.ToString() + " 个 → 保留 " + plan.Keep.Count.ToString() +
            " 个、移除 " + plan.Remove.Count.ToString() + " 个" +
            (plan.HostRosterMissing ? "（还没有主机槽位名册：除保留项外的本地角色都按下载来的主机副本处理）" : "");

        // A negative remote count clamps to 0. Going over capacity never touches Keep; only the
        // number of remotes to refuse is recorded, and Apply stays true.
        int remotes = Math.Max(0, remoteCharacterCount);
        int requestedCharacters = plan.Keep.Count + remotes;
        if (requestedCharacters > MaxLocalCharacters)
        {
            plan.CapacityLimited = true;
            plan.CapacityRefusedRemotes = requestedCharacters - MaxLocalCharacters;
            plan.CapacityReason = "引擎上限 " + MaxLocalCharacters.ToString() +
                " 个玩家槽位（SubsystemPlayers.MaxPlayers / SubsystemGameWidgets.MaxGameWidgets）：本机角色 " +
                plan.Keep.Count.ToString() + " 个 + 名册里的远端角色 " + remotes.ToString() + " 个 = " +
                requestedCharacters.ToString() + " > " + MaxLocalCharacters.ToString() +
                " → limited roster：必须明确拒绝 " + plan.CapacityRefusedRemotes.ToString() +
                " 个远端化身（本机角色一个都不退让；拒绝的每个键都会写日志并计数）";
        }
        return plan;
    }

    /// <summary>名字 + 性别 + 皮肤同时匹配才算同一个角色（名字单独可能与陌生玩家重名）。</summary>
    public static LocalPlayerSlotRef FindMatch(IReadOnlyList<LocalPlayerSlotRef> slots, LocalPlayerCandidate candidate)
    {
        // The candidate name is trimmed, and an empty name never matches. Comparisons are ordinal
        // and case-sensitive, and the first matching slot in list order is returned.
        if (slots == null || candidate == null) return null;
        string name = Trim(candidate.Name);
        if (name.Length == 0) return null;
        string skin = Trim(candidate.SkinName);
        for (int i = 0; i < slots.Count; i++)
        {
            LocalPlayerSlotRef slot = slots[i];
            if (slot == null) continue;
            if (!string.Equals(name, Trim(slot.Name), StringComparison.Ordinal)) continue;
            // Sex must be equal. Skin is compared only when the slot has a non-blank skin name, so
            // a blank slot skin matches any candidate skin.
            if (slot.Sex != candidate.Sex) continue;
            string slotSkin = Trim(slot.SkinName);
            if (slotSkin.Length > 0 && !string.Equals(skin, slotSkin, StringComparison.Ordinal)) continue;
            return slot;
        }
        return null;
    }

    /// <summary>
    /// Keeps Remove and RemoveReasons aligned index for index.
    /// </summary>
    private static void Remove(LocalPlayerNormalizePlan plan, LocalPlayerCandidate candidate, string reason)
    {
        plan.Remove.Add(candidate);
        plan.RemoveReasons.Add(reason);
    }

    /// <summary>
    /// Null becomes the empty string, so callers can compare without null checks.
    /// </summary>
    private static string Trim(string value) => (value ?? string.Empty).Trim();
}

/// <summary>
/// One profile slot copied out for editing and diffing. Strings are never left null by the factory
/// methods.
/// </summary>
public sealed class PlayerEditSlotSnapshot
{
    public int Slot;
    public string Name = string.Empty;
    public PlayerSex Sex;
    public string SkinName = string.Empty;
    public byte[] SkinSha256 = Array.Empty<byte>();
    public int[][] Clothes = PlayerAppearance.CreateEmptyClothes();

    public bool HasName => !string.IsNullOrWhiteSpace(Name);
    public bool HasSkin => !string.IsNullOrWhiteSpace(SkinName);
    public bool IsCustomSkin => SkinAssetPolicy.IsCustomSkinName(SkinName);

    /// <summary>
    /// Newline-separated fields: slot, name, sex as an integer, skin name, and the hash as hex
    /// (empty when absent). Then come exactly four clothes lines, each a comma list. Outfits past
    /// the fourth are ignored. A null outfit and an empty outfit both produce an empty line, so
    /// they give the same signature.
    /// </summary>
    public string Signature
    {
        get
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(96);
            builder.Append(Slot).Append('\n');
            builder.Append(Name ?? string.Empty).Append('\n');
            builder.Append((int)Sex).Append('\n');
            builder.Append(SkinName ?? string.Empty).Append('\n');
            builder.Append(SkinSha256 != null && SkinSha256.Length > 0 ? Convert.ToHexString(SkinSha256) : string.Empty);
            for (int outfit = 0; outfit < 4; outfit++)
            {
                builder.Append('\n');
                int[] ids = Clothes != null && outfit < Clothes.Length ? Clothes[outfit] : null;
                if (ids != null) builder.Append(string.Join(",", ids));
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Null strings become empty and the hash array is cloned, so changing the copy's hash bytes
    /// does not affect this instance. Clothes go through PlayerAppearance.CloneClothes.
    /// </summary>
    public PlayerEditSlotSnapshot Clone()
    {
        return new PlayerEditSlotSnapshot
        {
            Slot = Slot,
            Name = Name ?? string.Empty,
            Sex = Sex,
            SkinName = SkinName ?? string.Empty,
            SkinSha256 = SkinSha256 != null ? (byte[])SkinSha256.Clone() : Array.Empty<byte>(),
            Clothes = PlayerAppearance.CloneClothes(Clothes)
        };
    }

    /// <summary>
    /// A null profile yields null. A missing appearance falls back to a new PlayerAppearance's
    /// defaults. The skin name is trimmed but the name is kept as given.
    /// </summary>
    public static PlayerEditSlotSnapshot FromProfile(int slot, PlayerProfileSnapshot profile)
    {
        if (profile == null) return null;
        PlayerAppearance appearance = profile.Appearance ?? new PlayerAppearance();
        string skin = (appearance.SkinName ?? string.Empty).Trim();
        return new PlayerEditSlotSnapshot
        {
            Slot = slot,
            Name = profile.Name ?? string.Empty,
            Sex = appearance.Sex,
            SkinName = skin,
            SkinSha256 = appearance.SkinSha256 != null ? (byte[])appearance.SkinSha256.Clone() : Array.Empty<byte>(),
            Clothes = PlayerAppearance.CloneClothes(appearance.Clothes)
        };
    }

    /// <summary>
    /// Reverse of FromProfile: builds a fresh appearance, cloning the hash and passing clothes
    /// through CloneClothes.
    /// </summary>
    public PlayerProfileSnapshot ToProfile()
    {
        return new PlayerProfileSnapshot
        {
            Name = Name ?? string.Empty,
            Appearance = new PlayerAppearance
            {
                Sex = Sex,
                SkinName = SkinName ?? string.Empty,
                SkinSha256 = SkinSha256 != null ? (byte[])SkinSha256.Clone() : Array.Empty<byte>(),
                Clothes = PlayerAppearance.CloneClothes(Clothes)
            }
        };
    }

    /// <summary>
    /// For custom skins, reports the hash length in bytes rather than its content.
    /// </summary>
    public string Describe()
    {
        return "slot=" + Slot.ToString() +
               " 名字=\"" + (Name ?? string.Empty) + "\"" +
               " 性别=" + Sex.ToString() +
               " 皮肤=\"" + (SkinName ?? string.Empty) + "\"" +
               (IsCustomSkin ? "（自定义 · " + (SkinSha256 != null ? SkinSha256.Length : 0).ToString() + "B 哈希）" : "（内置）");
    }
}

/// <summary>
/// Every captured slot for one identity. Slot numbers come from profile positions, not from list
/// indices.
/// </summary>
public sealed class PlayerEditSnapshot
{
    public string Identity = string.Empty;
    public string Source = string.Empty;
    public bool HasWorld;
    public string Reason = string.Empty;
    public List<PlayerEditSlotSnapshot> Slots = new List<PlayerEditSlotSnapshot>(4);
    public bool HasAnySlot => Slots != null && Slots.Count > 0;

    /// <summary>
    /// Identity, '|', a 1/0 world flag, then one line per slot. Source and Reason are excluded, so
    /// snapshots taken from different sources with equal slots produce equal signatures. A null
    /// slot contributes an empty line.
    /// </summary>
    public string Signature
    {
        get
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(256);
            builder.Append(Identity ?? string.Empty).Append('|').Append(HasWorld ? '1' : '0');
            for (int i = 0; Slots != null && i < Slots.Count; i++)
            {
                builder.Append('\n').Append(Slots[i]?.Signature ?? string.Empty);
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Linear search that returns the first entry with the requested Slot number; later entries
    /// with the same number are never returned.
    /// </summary>
    public bool TryGetSlot(int slot, out PlayerEditSlotSnapshot value)
    {
        value = null;
        if (Slots == null) return false;
        for (int i = 0; i < Slots.Count; i++)
        {
            if (Slots[i] == null || Slots[i].Slot != slot) continue;
            value = Slots[i];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Null slots are dropped from the copy, and each remaining slot is cloned through its own
    /// Clone.
    /// </summary>
    public PlayerEditSnapshot Clone()
    {
        PlayerEditSnapshot copy = new PlayerEditSnapshot
        {
            Identity = Identity ?? string.Empty,
            Source = Source ?? string.Empty,
            HasWorld = HasWorld,
            Reason = Reason ?? string.Empty
        };
        if (Slots != null)
        {
            for (int i = 0; i < Slots.Count; i++)
            {
                if (Slots[i] != null) copy.Slots.Add(Slots[i].Clone());
            }
        }
        return copy;
    }

    /// <summary>
    /// Leaves Identity empty and Slots as an empty list.
    /// </summary>
    public static PlayerEditSnapshot Empty(string source, bool hasWorld, string reason)
    {
        return new PlayerEditSnapshot
        {
            Source = source ?? string.Empty,
            HasWorld = hasWorld,
            Reason = reason ?? string.Empty
        };
    }
}

/// <summary>
/// Bit flags, so one change can carry several fields together, for example Name | Skin.
/// </summary>
[Flags]
public enum PlayerEditFields
{
    None = 0,
    Name = 1 << 0,
    Sex = 1 << 1,
    Skin = 1 << 2,
    Clothes = 1 << 3
}

public enum PlayerEditSlotChangeKind
{
    Unchanged = 0,
    Added = 1,
    Removed = 2,
    Updated = 3
}

/// <summary>
/// One slot's difference between two snapshots. Before is null for Added, and After is null for
/// Removed.
/// </summary>
public sealed class PlayerEditSlotChange
{
    public int Slot;
    public PlayerEditSlotChangeKind Kind;
    public PlayerEditFields Fields;
    public PlayerEditSlotSnapshot Before;
    public PlayerEditSlotSnapshot After;

    /// <summary>
    /// The post-change slot when one exists, otherwise the slot as it was before removal.
    /// </summary>
    public PlayerEditSlotSnapshot Effective => After ?? Before;
    public bool Added => Kind == PlayerEditSlotChangeKind.Added;
    public bool Removed => Kind == PlayerEditSlotChangeKind.Removed;
    public bool NameChanged => (Fields & PlayerEditFields.Name) != 0;
    public bool SexChanged => (Fields & PlayerEditFields.Sex) != 0;
    public bool SkinChanged => (Fields & PlayerEditFields.Skin) != 0;
    public bool ClothesChanged => (Fields & PlayerEditFields.Clothes) != 0;
    public bool AnyFieldChanged => Fields != PlayerEditFields.None;
    /// <summary>
    /// Decided from Effective, so for an update it reflects the new skin.
    /// </summary>
    public bool IsCustomSkin => Effective != null && Effective.IsCustomSkin;

    public string Describe()
    {
        string fields = DescribeFields(Fields);
        // Any kind other than Added or Removed is labelled as an update.
        string action = Kind == PlayerEditSlotChangeKind.Added ? "新增" : Kind == PlayerEditSlotChangeKind.Removed ? "移除" : "更新";
        return action + " 槽位 " + Slot.ToString() + " · " + fields +
               (Before != null ? " · 之前[" + Before.Describe() + "]" : string.Empty) +
               (After != null ? " · 之后[" + After.Describe() + "]" : string.Empty);
    }

    /// <summary>
    /// Joins the field labels with '/' in the order Name, Sex, Skin, Clothes; for example Name |
    /// Skin gives two labels separated by one slash.
    /// </summary>
    public static string DescribeFields(PlayerEditFields fields)
    {
        if (fields == PlayerEditFields.None) return "无变化";
        System.Text.StringBuilder builder = new System.Text.StringBuilder(32);
        if ((fields & PlayerEditFields.Name) != 0) Append(builder, "名字");
        if ((fields & PlayerEditFields.Sex) != 0) Append(builder, "性别");
        if ((fields & PlayerEditFields.Skin) != 0) Append(builder, "皮肤");
        if ((fields & PlayerEditFields.Clothes) != 0) Append(builder, "衣服");
        return builder.ToString();
    }

    private static void Append(System.Text.StringBuilder text, string item)
    {
        if (text.Length > 0) text.Append('/');
        text.Append(item);
    }
}

/// <summary>
/// Ordered list of per-slot changes produced by PlayerEditSync.Compare.
/// </summary>
public sealed class PlayerEditDiff
{
    public List<PlayerEditSlotChange> Changes = new List<PlayerEditSlotChange>(4);
    public bool AnyChanged => Changes != null && Changes.Count > 0;
    /// <summary>
    /// Each count skips null entries and counts a change once per flagged field.
    /// </summary>
    public int NameChangedCount => Count(change => change.NameChanged);
    public int SkinChangedCount => Count(change => change.SkinChanged);
    public int SexChangedCount => Count(change => change.SexChanged);
    public int ClothesChangedCount => Count(change => change.ClothesChanged);

    /// <summary>
    /// Removed changes carry no field flags, so they never make this true.
    /// </summary>
    public bool HasCustomSkinChange
    {
        get
        {
            if (Changes == null) return false;
            for (int i = 0; i < Changes.Count; i++)
            {
                if (Changes[i] != null && Changes[i].SkinChanged && Changes[i].IsCustomSkin) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Returns the first change for the slot, or null when the slot did not change.
    /// </summary>
    public PlayerEditSlotChange ForSlot(int slot)
    {
        if (Changes == null) return null;
        for (int i = 0; i < Changes.Count; i++)
        {
            if (Changes[i] != null && Changes[i].Slot == slot) return Changes[i];
        }
        return null;
    }

    private int Count(Func<PlayerEditSlotChange, bool> predicate)
    {
        int count = 0;
        if (Changes == null) return count;
        for (int i = 0; i < Changes.Count; i++)
        {
            if (Changes[i] != null && predicate(Changes[i])) count++;
        }
        return count;
    }

    public string Describe()
    {
        if (!AnyChanged) return "没有资料变化";
        System.Text.StringBuilder builder = new System.Text.StringBuilder(160);
        for (int i = 0; i < Changes.Count; i++)
        {
            if (Changes[i] == null) continue;
            if (builder.Length > 0) builder.Append("；");
            builder.Append(Changes[i].Describe());
        }
        return builder.ToString();
    }
}

public static class PlayerEditSync
{
    /// <summary>
    /// Per-outfit cap on clothing ids enforced by TryValidateClothes.
    /// </summary>
    public const int MaxClothesPerSlot = 64;

    /// <summary>
    /// Each profile's list index becomes its slot number, so a skipped entry leaves a gap instead
    /// of shifting later slots. Null profiles and entries whose name and skin are both blank are
    /// dropped. The identity is trimmed.
    /// </summary>
    public static PlayerEditSnapshot Capture(string identity, IList<PlayerProfileSnapshot> profiles, string source, bool hasWorld, string reason)
    {
        PlayerEditSnapshot snapshot = new PlayerEditSnapshot
        {
            Identity = (identity ?? string.Empty).Trim(),
            Source = source ?? string.Empty,
            HasWorld = hasWorld,
            Reason = reason ?? string.Empty
        };
        if (profiles == null) return snapshot;
        for (int i = 0; i < profiles.Count; i++)
        {
            PlayerEditSlotSnapshot slot = PlayerEditSlotSnapshot.FromProfile(i, profiles[i]);
            if (slot == null) continue;
            if (!slot.HasName && !slot.HasSkin) continue;
            snapshot.Slots.Add(slot);
        }
        return snapshot;
    }

    /// <summary>
    /// A null snapshot gives an empty diff. Slot numbers from both sides are merged in a SortedSet,
    /// so changes come out in ascending slot order. Example: enter has slot 0 named Ann; exit has
    /// slot 0 named Anna with nothing else changed, plus a new slot 1. The result is Updated slot 0
    /// with Name, followed by Added slot 1 with all four flags.
    /// </summary>
    public static PlayerEditDiff Compare(PlayerEditSnapshot enter, PlayerEditSnapshot exit)
    {
        PlayerEditDiff diff = new PlayerEditDiff();
        if (enter == null || exit == null) return diff;

        SortedSet<int> slots = new SortedSet<int>();
        for (int i = 0; enter.Slots != null && i < enter.Slots.Count; i++)
        {
            if (enter.Slots[i] != null) slots.Add(enter.Slots[i].Slot);
        }
        for (int i = 0; exit.Slots != null && i < exit.Slots.Count; i++)
        {
            if (exit.Slots[i] != null) slots.Add(exit.Slots[i].Slot);
        }

        foreach (int slot in slots)
        {
            enter.TryGetSlot(slot, out PlayerEditSlotSnapshot before);
            exit.TryGetSlot(slot, out PlayerEditSlotSnapshot after);
            if (before == null && after == null) continue;
            if (before == null)
            {
                diff.Changes.Add(new PlayerEditSlotChange
                {
                    Slot = slot,
                    Kind = PlayerEditSlotChangeKind.Added,
                    Fields = PlayerEditFields.Name | PlayerEditFields.Sex | PlayerEditFields.Skin | PlayerEditFields.Clothes,
                    After = after
                });
                continue;
            }
            if (after == null)
            {
                diff.Changes.Add(new PlayerEditSlotChange
                {
                    Slot = slot,
                    Kind = PlayerEditSlotChangeKind.Removed,
                    Fields = PlayerEditFields.None,
                    Before = before
                });
                continue;
            }

            PlayerEditFields fields = PlayerEditFields.None;
            // Ordinal comparison, with null treated as empty. Names are not trimmed here, so a
            // trailing space counts as a change.
            if (!string.Equals(before.Name ?? string.Empty, after.Name ?? string.Empty, StringComparison.Ordinal)) fields |= PlayerEditFields.Name;
            if (before.Sex != after.Sex) fields |= PlayerEditFields.Sex;
            // A skin counts as changed when either the name or the hash bytes differ, so
            // re-uploading the same name with new bytes is still detected.
            if (!string.Equals(before.SkinName ?? string.Empty, after.SkinName ?? string.Empty, StringComparison.Ordinal) ||
                !SkinAssetPolicy.BytesEqual(before.SkinSha256, after.SkinSha256)) fields |= PlayerEditFields.Skin;
            if (!SameClothes(before.Clothes, after.Clothes)) fields |= PlayerEditFields.Clothes;
            // Slots with no differing field are left out, so the diff contains only real changes.
            if (fields == PlayerEditFields.None) continue;
            diff.Changes.Add(new PlayerEditSlotChange
            {
                Slot = slot,
                Kind = PlayerEditSlotChangeKind.Updated,
                Fields = fields,
                Before = before,
                After = after
            });
        }
        return diff;
    }

    /// <summary>
    /// Length is counted in UTF-16 chars and must be 2 to 14. char.IsLetterOrDigit accepts Unicode
    /// letters and digits. Leading or trailing spaces are rejected, but interior runs of spaces
    /// pass. Example: "A_b" fails on '_'; " Al" passes the character loop and then fails the edge
    /// check.
    /// </summary>
    public static bool TryValidateName(string name, out string reason)
    {
        reason = null;
        if (string.IsNullOrEmpty(name))
        {
            reason = "名字为空（引擎要求 2..14 个字符）";
            return false;
        }
        if (name.Length < 2 || name.Length > 14)
        {
            reason = "名字长度 " + name.Length.ToString() + " 非法（允许 2..14）";
            return false;
        }
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            if (char.IsLetterOrDigit(ch) || ch == ' ') continue;
            reason = "名字包含非法字符 '" + ch.ToString() + "'（只允许字母/数字/空格）";
            return false;
        }
        if (name[0] == ' ' || name[name.Length - 1] == ' ')
        {
            reason = "名字首尾不能是空格";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Valid slots are 0 through MaxLocalCharacters minus 1, that is 0 to 3.
    /// </summary>
    public static bool TryValidateSlot(int slot, out string reason)
    {
        reason = null;
        if (slot < 0 || slot >= LocalPlayerNormalization.MaxLocalCharacters)
        {
            reason = "槽位 " + slot.ToString() + " 非法（允许 0.." + (LocalPlayerNormalization.MaxLocalCharacters - 1).ToString() + "）";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks run in order: slot, name, skin name, then the custom-skin hash and the sex implied by
    /// the skin name, then clothes. The first failure's reason is returned. The skin name is
    /// trimmed before checking, but the name is not.
    /// </summary>
    public static bool TryValidateSlotSnapshot(PlayerEditSlotSnapshot snapshot, out string reason)
    {
        reason = null;
        if (snapshot == null)
        {
            reason = "槽位快照为空";
            return false;
        }
        if (!TryValidateSlot(snapshot.Slot, out reason)) return false;
        if (!TryValidateName(snapshot.Name, out reason)) return false;
        string skin = (snapshot.SkinName ?? string.Empty).Trim();
        if (!SkinAssetPolicy.TryValidateSkinName(skin, true, out reason)) return false;
        if (SkinAssetPolicy.IsCustomSkinName(skin))
        {
            if (!SkinAssetPolicy.IsValidHash(snapshot.SkinSha256))
            {
                reason = "自定义皮肤 \"" + skin + "\" 缺少合法的 32 字节 SHA-256";
                return false;
            }
            if (SkinAssetPolicy.TryGetClassHint(skin, out PlayerSex hinted) && hinted != snapshot.Sex)
            {
                reason = "自定义皮肤 \"" + skin + "\" 名称暗示性别 " + hinted.ToString() +
                         "，资料却是 " + snapshot.Sex.ToString() + "（不静默改性别）";
                return false;
            }
        }
        return TryValidateClothes(snapshot.Clothes, out reason);
    }

    /// <summary>
    /// Converts the profile to a snapshot at the given slot, so profile data goes through the same
    /// rules as edited slots.
    /// </summary>
    public static bool TryValidateProfile(PlayerProfileSnapshot profile, int slot, out string reason)
    {
        reason = null;
        if (profile == null)
        {
            reason = "资料为空";
            return false;
        }
        return TryValidateSlotSnapshot(PlayerEditSlotSnapshot.FromProfile(slot, profile), out reason);
    }

    /// <summary>
    /// Null clothes and null outfits are accepted. More than four outfits, more than
    /// MaxClothesPerSlot ids in one outfit, or any negative id fails, and the reason names the
    /// outfit and the id's position. Zero ids are accepted.
    /// </summary>
    public static bool TryValidateClothes(int[][] clothes, out string reason)
    {
        reason = null;
        if (clothes == null) return true;
        if (clothes.Length > 4)
        {
            reason = "衣服槽位 " + clothes.Length.ToString() + " 超过引擎上限 " + 4.ToString();
            return false;
        }
        for (int outfit = 0; outfit < clothes.Length; outfit++)
        {
            int[] ids = clothes[outfit];
            if (ids == null) continue;
            if (ids.Length > MaxClothesPerSlot)
            {
                reason = "衣服槽位 " + outfit.ToString() + " 有 " + ids.Length.ToString() + " 个 id，超过上限 " + MaxClothesPerSlot.ToString();
                return false;
            }
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] >= 0) continue;
                reason = "衣服槽位 " + outfit.ToString() + " 第 " + i.ToString() + " 个 id 为负（" + ids[i].ToString() + "）";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares only the first four outfits, element by element and in order, so [1,2] and [2,1]
    /// differ. A null outfit equals an empty one, which matches how Signature treats them.
    /// </summary>
    private static bool SameClothes(int[][] left, int[][] right)
    {
        for (int outfit = 0; outfit < 4; outfit++)
        {
            int[] a = left != null && outfit < left.Length ? left[outfit] : null;
            int[] b = right != null && outfit < right.Length ? right[outfit] : null;
            int aLength = a != null ? a.Length : 0;
            int bLength = b != null ? b.Length : 0;
            if (aLength != bLength) return false;
            for (int i = 0; i < aLength; i++)
            {
                if (a[i] != b[i]) return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Running tallies for the player edit flow, plus per-reason rejection counts and per-key log
/// timestamps held in instance dictionaries.
/// </summary>
public sealed class PlayerEditCounters
{
    /// <summary>诊断日志节流间隔。</summary>
    public const long LogIntervalMs = 10000;

    /// <summary>
    /// Counters only ever grow. The On* methods with a count ignore zero or negative values.
    /// </summary>
    public long Entered { get; private set; }
    public long Exited { get; private set; }
    public long ProfileResubmitted { get; private set; }
    public long NameChanged { get; private set; }
    public long SkinChanged { get; private set; }
    public long HostProfileBroadcast { get; private set; }
    public long MissingAsset { get; private set; }
    public long Rejected { get; private set; }
    public long UiNameCommitted { get; private set; }
    public long UiSkinCommitted { get; private set; }
    public long UiCommitFailures { get; private set; }

    private readonly Dictionary<string, long> m_lastLogMs = new Dictionary<string, long>(StringComparer.Ordinal);
    private readonly Dictionary<string, long> m_rejectedReasons = new Dictionary<string, long>(StringComparer.Ordinal);

    public void OnEditScreenEntered() { Entered++; }
    public void OnEditScreenExited() { Exited++; }
    public void OnUiNameCommitted(long count = 1) { if (count > 0) UiNameCommitted += count; }
    public void OnUiSkinCommitted(long count = 1) { if (count > 0) UiSkinCommitted += count; }
    public void OnUiCommitFailure(long count = 1) { if (count > 0) UiCommitFailures += count; }
    public void OnProfileResubmitted(long count = 1) { if (count > 0) ProfileResubmitted += count; }
    public void OnNameChanged(long count = 1) { if (count > 0) NameChanged += count; }
    public void OnSkinChanged(long count = 1) { if (count > 0) SkinChanged += count; }
    public void OnHostProfileBroadcast(long count = 1) { if (count > 0) HostProfileBroadcast += count; }
    public void OnMissingAsset(long count = 1) { if (count > 0) MissingAsset += count; }

    /// <summary>
    /// The trimmed reason is the dictionary key, and blank reasons share a placeholder key. The
    /// total and the per-reason count both increase by one.
    /// </summary>
    public void OnProfileUpdateRejected(string reason)
    {
        string key = string.IsNullOrWhiteSpace(reason) ? "(未给出原因)" : reason.Trim();
        Rejected++;
        m_rejectedReasons.TryGetValue(key, out long count);
        m_rejectedReasons[key] = count + 1;
    }

    /// <summary>
    /// Exposes the live dictionary, so it reflects later rejections without being re-read.
    /// </summary>
    public IReadOnlyDictionary<string, long> RejectedReasons => m_rejectedReasons;

    /// <summary>
    /// Returns true the first time a key is seen and whenever at least intervalMs has passed since
    /// the last true result. Only a true result records nowMs. Example with 10000: calls at 0, 5000
    /// and 10000 return true, false, true. If nowMs moves backwards, the difference is negative and
    /// calls keep returning false. Null and empty keys share one entry.
    /// </summary>
    public bool ShouldLog(string key, long nowMs, long intervalMs = LogIntervalMs)
    {
        string normalized = string.IsNullOrEmpty(key) ? "(default)" : key;
        if (m_lastLogMs.TryGetValue(normalized, out long last) && nowMs - last < intervalMs) return false;
        m_lastLogMs[normalized] = nowMs;
        return true;
    }

    /// <summary>
    /// Rejection reasons are sorted ordinally and appended in brackets directly after the last
    /// counter, with no separating space.
    /// </summary>
    public string Describe()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder(192);
        builder.Append("editScreenEntered=").Append(Entered)
            .Append(" editScreenExited=").Append(Exited)
            .Append(" profileResubmitted=").Append(ProfileResubmitted)
            .Append(" nameChanged=").Append(NameChanged)
            .Append(" skinChanged=").Append(SkinChanged)
            .Append(" hostProfileBroadcast=").Append(HostProfileBroadcast)
            .Append(" missingAsset=").Append(MissingAsset)
            .Append(" profileUpdateRejected=").Append(Rejected)
            .Append(" uiNameCommitted=").Append(UiNameCommitted)
            .Append(" uiSkinCommitted=").Append(UiSkinCommitted)
            .Append(" uiCommitFailures=").Append(UiCommitFailures);
        List<string> reasons = new List<string>(m_rejectedReasons.Keys);
        reasons.Sort(StringComparer.Ordinal);
        if (reasons.Count > 0)
        {
            builder.Append('[');
            for (int i = 0; i < reasons.Count; i++)
            {
                if (i > 0) builder.Append(", ");
                builder.Append(reasons[i]).Append('=').Append(m_rejectedReasons[reasons[i]]);
            }
            builder.Append(']');
        }
        return builder.ToString();
    }
}
