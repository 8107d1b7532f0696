/*
 * Tracks, per player key, whether a sleep request is in flight and whether the key has been let go
 * since the last accepted tap. NoteInput is fed each frame to mark release, and OnTap decides
 * whether to send. The four outcome callbacks clear the in-flight request and differ only in how
 * they leave the release flag. Entries are created on first use and removed only by Clear.
 */
using System.Collections.Generic;
using LanriZo.Players;

namespace LanriZo.Net;

/// <summary>
/// 每个玩家的"请求睡觉"闸门：同一次按下只发一次请求，已发出的请求在确认 / 拒绝 /
/// 超时 / 发送失败之前不会重发。
/// </summary>
public sealed class PlayerSleepRequestGate
{
    public int Count => m_entries.Count;

    public bool Contains(PlayerKey key)
    {
        return m_entries.ContainsKey(key);
    }

    public void CopyKeys(List<PlayerKey> target)
    {
        if (target == null)
        {
            return;
        }
        target.Clear();
        foreach (var key in m_entries.Keys)
        {
            target.Add(key);
        }
    }

    public void Clear()
    {
        m_entries.Clear();
    }

    private Entry Get(PlayerKey key)
    {
        if (!m_entries.TryGetValue(key, out var entry))
        {
            // A new entry starts released so the first tap for a player can send at once.
            entry = new Entry { PressReleased = true };
            m_entries[key] = entry;
        }
        return entry;
    }

    public void Register(PlayerKey key)
    {
        Get(key);
    }

    /// <summary>记录本帧是否有输入；没有输入即视为按键已松开。返回按键是否已松开。</summary>
    public bool NoteInput(PlayerKey key, bool anyInput)
    {
        var entry = Get(key);
        // Input never sets PressReleased back to false here; only an accepted tap or a
        // confirmation does that.
        if (!anyInput)
        {
            entry.PressReleased = true;
        }
        return entry.PressReleased;
    }

    public PlayerSleepRequestAction OnTap(PlayerKey key, in PlayerSleepRequestViewState state, long requestSequence, out string reason)
    {
        reason = null;
        // Sleeping and dead are checked before Get, so these taps do not create an entry.
        if (state.Sleeping)
        {
            reason = "already-sleeping";
            return PlayerSleepRequestAction.SuppressedSleeping;
        }
        if (state.Dead)
        {
            reason = "dead";
            return PlayerSleepRequestAction.SuppressedDead;
        }
        var entry = Get(key);
        if (!entry.PressReleased)
        {
            reason = "same-press";
            return PlayerSleepRequestAction.SuppressedSamePress;
        }
        if (entry.RequestSent)
        {
            reason = "already-sent";
            return PlayerSleepRequestAction.SuppressedAlreadyRequested;
        }
        // Sequences must lie in 1..long.MaxValue-1; 0 and long.MaxValue are both refused.
        if (requestSequence <= 0L || requestSequence > long.MaxValue - 1)
        {
            reason = "invalid-sequence";
            return PlayerSleepRequestAction.SuppressedInvalidSequence;
        }
        entry.RequestSent = true;
        entry.RequestSequence = requestSequence;
        // Marking the press as held means a key kept down over later frames yields same-press
        // until NoteInput sees a frame without input.
        entry.PressReleased = false;
        return PlayerSleepRequestAction.SendRequest;
    }

    public void OnSendFailed(PlayerKey key)
    {
        if (!m_entries.TryGetValue(key, out var entry))
        {
            return;
        }
        entry.RequestSent = false;
        entry.RequestSequence = 0L;
        // Failure and rejection also mark the press released, so the player may tap again
        // immediately.
        entry.PressReleased = true;
    }

    public void OnRejected(PlayerKey key)
    {
        if (!m_entries.TryGetValue(key, out var entry))
        {
            return;
        }
        entry.RequestSent = false;
        entry.RequestSequence = 0L;
        entry.PressReleased = true;
    }

    public void OnTimeout(PlayerKey key)
    {
        if (!m_entries.TryGetValue(key, out var entry))
        {
            return;
        }
        entry.RequestSent = false;
        // A timeout leaves PressReleased untouched, so a key still held since the tap must be let
        // go before a retry.
        entry.RequestSequence = 0L;
    }

    public void OnSleepConfirmed(PlayerKey key)
    {
        if (!m_entries.TryGetValue(key, out var entry))
        {
            return;
        }
        entry.RequestSent = false;
        entry.RequestSequence = 0L;
        // After confirmation the press counts as held until a frame with no input arrives.
        entry.PressReleased = false;
    }

    public bool TryGetRequest(PlayerKey key, out bool sent, out long sequence)
    {
        sent = false;
        sequence = 0L;
        // Unknown keys return false with sent false and sequence 0; a known key with no request
        // differs only by returning true.
        if (!m_entries.TryGetValue(key, out var entry))
        {
            return false;
        }
        sent = entry.RequestSent;
        sequence = entry.RequestSequence;
        return true;
    }

    private readonly Dictionary<PlayerKey, Entry> m_entries = new Dictionary<PlayerKey, Entry>();

    private sealed class Entry
    {
        public bool RequestSent;
        public long RequestSequence;
        public bool PressReleased;
    }
}

public readonly struct PlayerSleepRequestViewState
{
    public PlayerSleepRequestViewState(bool sleeping, bool dead)
    {
        Sleeping = sleeping;
        Dead = dead;
    }

    public bool Sleeping { get; }
    public bool Dead { get; }
}
