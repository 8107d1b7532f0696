/*
 * Helpers for items a player drops by hand. HostDropVelocity scales a direction into a launch
 * velocity and rejects directions that are non-finite or nearly zero in length.
 * OwnDropPredictionTable remembers the contents and position of each drop this client makes. It
 * later matches an incoming item against them by equal contents and a distance limit, and consumes
 * one entry per match. Entries expire after their lifetime and the list holds at most 64.
 */
using System;
using System.Collections.Generic;
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace LanriZo.Net;

/// <summary>玩家手动丢弃掉落物的服务端速度。</summary>
public static class HostDropVelocity
{
    public const float ManualSpeed = 8f; // 沿当前视角方向

    public const float UiDropSpeed = 12f;

    /// <summary>
    /// The direction is not normalized here, so the speed scales with its length. A unit vector
    /// gives 8, and a vector of length 2 gives 16.
    /// </summary>
    public static Vector3 ForManualDrop(Vector3 eyeForward) => ManualSpeed * eyeForward;

    public static Vector3 ForUiDrop(Vector3 dragDirection) => UiDropSpeed * dragDirection;

    public static bool IsUsableDirection(Vector3 direction)
    {
        if (float.IsNaN(direction.X) || float.IsInfinity(direction.X)
            || float.IsNaN(direction.Y) || float.IsInfinity(direction.Y)
            || float.IsNaN(direction.Z) || float.IsInfinity(direction.Z))
            return false;
        // A squared length of 1e-6 corresponds to a length of 0.001.
        return direction.LengthSquared() > 0.000001f;
    }
}

/// <summary>
/// 本客户端手动丢弃物的预测表：记住内容与位置，超时前按内容与距离认领。
/// </summary>
public sealed class OwnDropPredictionTable
{
    public const double DefaultLifetimeSeconds = 5.0;

    public const int MaxEntries = 64;

    /// <summary>
    /// 9 squared units, which is a radius of 3.
    /// </summary>
    public const float ClaimDistanceSquared = 3f * 3f;

    struct Entry
    {
        public int Contents;
        public Vector3 Position;
        public double Expiry;
        public bool Consumed;
    }

    /// <summary>
    /// Entry is a struct, so changing an entry means copying it, editing the copy and writing it
    /// back into the list.
    /// </summary>
    readonly List<Entry> m_entries = new List<Entry>();

    public long Remembered { get; private set; }

    public long Claimed { get; private set; }

    public int Pending
    {
        get
        {
            int count = 0;
            for (int i = 0; i < m_entries.Count; ++i)
                if (!m_entries[i].Consumed)
                    ++count;
            return count;
        }
    }

    public void Remember(int contents, Vector3 position, double now,
        double lifetimeSeconds = DefaultLifetimeSeconds)
    {
        // Zero contents are never remembered.
        if (contents == 0) return;
        Prune(now);

        if (m_entries.Count >= MaxEntries)
        {
            for (int i = 0; i < m_entries.Count; ++i)
                if (m_entries[i].Consumed)
                {
                    m_entries.RemoveAt(i);
                    break;
                }
        }
        // When the list is full, the oldest entry (index 0) is dropped.
        if (m_entries.Count >= MaxEntries) m_entries.RemoveAt(0);
        m_entries.Add(new Entry {
            Contents = contents,
            Position = position,
            Expiry = now + Math.Max(0.1, lifetimeSeconds),
        });
        ++Remembered;
    }

    /// <summary>
    /// Scans in insertion order, so the oldest matching entry wins.
    /// </summary>
    public bool TryClaim(int contents, Vector3 position, double now,
        float maxDistanceSquared = ClaimDistanceSquared)
    {
        Prune(now);
        for (int i = 0; i < m_entries.Count; ++i)
        {
            var entry = m_entries[i];
            if (entry.Contents != contents) continue;
            if (Vector3.DistanceSquared(entry.Position, position) > maxDistanceSquared) continue;
            // The claimed entry is only marked here. The next Prune removes it.
            entry.Consumed = true;
            m_entries[i] = entry;
            ++Claimed;
            return true;
        }
        return false;
    }

    /// <summary>到期(含已消费)项会从列表彻底移除,防止已完成/停机客户端条目堆积。</summary>
    public int Prune(double now)
    {
        if (m_entries.Count == 0) return 0;
        int removed = 0;
        // Walks backwards, so RemoveAt does not shift entries that have not been visited yet.
        for (int i = m_entries.Count - 1; i >= 0; --i)
            if (m_entries[i].Consumed || now >= m_entries[i].Expiry)
            {
                m_entries.RemoveAt(i);
                ++removed;
            }
        return removed;
    }

    public void Clear() => m_entries.Clear();

    public string Describe()
    {
        return "remembered=" + Remembered.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               " claimed=" + Claimed.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               " pending=" + Pending.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
