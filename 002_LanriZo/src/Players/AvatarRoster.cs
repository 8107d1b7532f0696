using System;
using System.Collections.Generic;

namespace LanriZo.Players;

/// <summary>One change of the roster, reported to the caller.</summary>
public sealed class AvatarRosterChange
{
    public AvatarRosterAction Action;
    public PlayerKey Key;
    public int ClientId;
    public int Slot;
    public string Identity = string.Empty;
    public string Name = string.Empty;
    public PlayerAppearance Appearance;
    public bool IsHost;
    public string Reason = string.Empty;
}

/// <summary>One seat-entry in the roster. One client may own several players.</summary>
public sealed class AvatarRosterEntry
{
    public PlayerKey Key;
    public int ClientId;
    public int Slot;
    public string Identity = string.Empty;
    internal string IdentityKey = string.Empty;
    public string Name = string.Empty;
    public PlayerAppearance Appearance;
    public bool IsHost;
    public bool IsSelf;
    public string Signature = string.Empty;
}

/// <summary>
/// Local cache of other players' appearance.
/// Key is PlayerKey(transport clientId, session slot). One identity+slot maps to one entry;
/// a reconnect under a new key replaces the old entry.
/// </summary>
public sealed class AvatarRoster
{
    private readonly Dictionary<PlayerKey, AvatarRosterEntry> m_byKey = new Dictionary<PlayerKey, AvatarRosterEntry>();
    private readonly Dictionary<string, PlayerKey> m_keyByIdentity = new Dictionary<string, PlayerKey>(StringComparer.Ordinal);

    public int Count => m_byKey.Count;

    /// <summary>Local client id for IsSelf marking; set on session join.</summary>
    public int LocalClientId { get; set; } = -1;

    public IReadOnlyList<AvatarRosterEntry> Entries
    {
        get
        {
            var list = new List<AvatarRosterEntry>(m_byKey.Values);
            // Sorted by ClientId, then Slot, so callers get a stable order independent of
            // dictionary order.
            list.Sort((left, right) => left.ClientId != right.ClientId
                ? left.ClientId.CompareTo(right.ClientId)
                : left.Slot.CompareTo(right.Slot));
            return list;
        }
    }

    public bool TryGet(PlayerKey key, out AvatarRosterEntry entry) => m_byKey.TryGetValue(key, out entry);

    /// <summary>The slot-0 entry of the client.</summary>
    public bool TryGet(int clientId, out AvatarRosterEntry entry) => m_byKey.TryGetValue(new PlayerKey(clientId, 0), out entry);

    public bool TryGetByIdentity(string identity, out AvatarRosterEntry entry) =>
        TryGetByIdentity(identity, 0, out entry);

    /// <summary>The entry of the character bound to the identity and slot now.</summary>
    public bool TryGetByIdentity(string identity, int slot, out AvatarRosterEntry entry)
    {
        entry = null;
        if (string.IsNullOrWhiteSpace(identity)) return false;
        // Must build the same string as PlayerKey.IdentityKey for a non-empty identity, or lookups
        // miss entries written by Apply.
        string key = identity.Trim() + "#" + slot;
        return m_keyByIdentity.TryGetValue(key, out PlayerKey owner) && m_byKey.TryGetValue(owner, out entry);
    }

    public void Clear()
    {
        m_byKey.Clear();
        m_keyByIdentity.Clear();
    }

    /// <summary>Single-player adapter: the entry of the PlayerKey(clientId, slot 0).</summary>
    public IReadOnlyList<AvatarRosterChange> Apply(
        int clientId, string identity, string name, PlayerAppearance appearance, bool isHost, string reason) =>
        Apply(new PlayerKey(clientId, 0), identity, name, appearance, isHost, reason);

    public IReadOnlyList<AvatarRosterChange> Apply(
        PlayerKey key, string identity, string name, PlayerAppearance appearance, bool isHost, string reason)
    {
        var changes = new List<AvatarRosterChange>(2);
        // Identity = identity+slot: the same UniqueId entering the host from two seats gives two entries.
        string identityKey = key.IdentityKey(identity);
        // A newline separates name and appearance so that a name containing the appearance text
        // cannot mimic another signature.
        string signature = (name ?? string.Empty) + "\n" + (appearance?.Signature ?? string.Empty);

        // Reconnect: one character — one entry. Any other key holding this identity gives way.
        if (m_keyByIdentity.TryGetValue(identityKey, out PlayerKey previousKey) && previousKey != key)
        {
            RemoveCore(previousKey, "同一身份+槽位换了连接（重连）：先摘掉旧键", changes);
        }

        // The slot has been reused under another identity — the old one leaves.
        if (m_byKey.TryGetValue(key, out AvatarRosterEntry occupant)
            && !string.Equals(occupant.IdentityKey, identityKey, StringComparison.Ordinal))
        {
            RemoveCore(key, "槽位被另一个身份复用：先摘掉旧的身份", changes);
        }

        bool isNew;
        AvatarRosterEntry entry;
        if (m_byKey.TryGetValue(key, out entry))
        {
            isNew = false;
            bool identical = string.Equals(entry.Signature, signature, StringComparison.Ordinal);
            // Keys starting "client:" stand for an entry with no real identity, so the public
            // Identity is left empty.
            entry.Identity = identityKey.StartsWith("client:", StringComparison.Ordinal)
                ? string.Empty
                : (identity ?? string.Empty).Trim();
            entry.Name = name ?? string.Empty;
            // Appearance is cloned so later changes by the caller do not alter the cached copy.
            entry.Appearance = appearance?.Clone();
            entry.IsHost = isHost;
            entry.IsSelf = key.ClientId == LocalClientId;
            entry.Signature = signature;
            // Fields are refreshed even when nothing visible changed, but no change is reported;
            // IsHost or IsSelf may still differ without a report.
            if (identical) return changes;
        }
        else
        {
            isNew = true;
            entry = new AvatarRosterEntry
            {
                Key = key,
                ClientId = key.ClientId,
                Slot = key.Slot,
                Identity = identityKey.StartsWith("client:", StringComparison.Ordinal)
                    ? string.Empty
                    : (identity ?? string.Empty).Trim(),
                IdentityKey = identityKey,
                Name = name ?? string.Empty,
                Appearance = appearance?.Clone(),
                IsHost = isHost,
                IsSelf = key.ClientId == LocalClientId,
                Signature = signature,
            };
            m_byKey[key] = entry;
            m_keyByIdentity[identityKey] = key;
        }

        // Own entries are kept in the roster like foreign ones, but produce no change.
        if (entry.IsSelf) return changes;
        changes.Add(new AvatarRosterChange
        {
            Action = isNew ? AvatarRosterAction.Add : AvatarRosterAction.Update,
            Key = key,
            ClientId = key.ClientId,
            Slot = key.Slot,
            Identity = entry.Identity,
            Name = entry.Name,
            Appearance = entry.Appearance,
            IsHost = entry.IsHost,
            Reason = reason ?? string.Empty,
        });
        return changes;
    }

    public IReadOnlyList<AvatarRosterChange> Remove(PlayerKey key, string reason)
    {
        var changes = new List<AvatarRosterChange>(1);
        RemoveCore(key, reason, changes);
        return changes;
    }

    /// <summary>Single-player adapter: remove the PlayerKey(clientId, slot 0).</summary>
    public IReadOnlyList<AvatarRosterChange> Remove(int clientId, string reason) =>
        Remove(new PlayerKey(clientId, 0), reason);

    /// <summary>The client disconnected: all its players leave the roster.</summary>
    public IReadOnlyList<AvatarRosterChange> RemoveClient(int clientId, string reason)
    {
        var changes = new List<AvatarRosterChange>(4);
        // Only slots 0 to 3 are cleared; an entry for a higher slot of this client would remain.
        for (int slot = 0; slot <= 3; slot++)
        {
            RemoveCore(new PlayerKey(clientId, slot), reason, changes);
        }
        return changes;
    }

    public IReadOnlyList<AvatarRosterChange> RemoveByIdentity(string identity, string reason)
    {
        var changes = new List<AvatarRosterChange>(1);
        if (string.IsNullOrWhiteSpace(identity)) return changes;
        // Only the slot-0 entry of the identity is removed.
        string identityKey = identity.Trim() + "#0";
        if (m_keyByIdentity.TryGetValue(identityKey, out PlayerKey key)) RemoveCore(key, reason, changes);
        return changes;
    }

    private void RemoveCore(PlayerKey key, string reason, List<AvatarRosterChange> changes)
    {
        if (!m_byKey.TryGetValue(key, out AvatarRosterEntry entry)) return;
        m_byKey.Remove(key);
        // The identity map is cleared only if it still points at this key, so a newer owner of the
        // identity is not unbound.
        if (m_keyByIdentity.TryGetValue(entry.IdentityKey, out PlayerKey owner) && owner == key)
        {
            m_keyByIdentity.Remove(entry.IdentityKey);
        }

        // Own entries leave the roster without a reported change (see Apply).
        if (entry.IsSelf) return;
        changes.Add(new AvatarRosterChange
        {
            Action = AvatarRosterAction.Remove,
            Key = key,
            ClientId = key.ClientId,
            Slot = key.Slot,
            Identity = entry.Identity,
            Name = entry.Name,
            Appearance = entry.Appearance,
            IsHost = entry.IsHost,
            Reason = reason ?? string.Empty,
        });
    }
}
