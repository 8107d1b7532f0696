using System;
using System.Collections.Generic;
using LanriZo.Players;

namespace LanriZo.Net
{
    /// <summary>
    /// Client-side guard for the death screen. Tracks one respawn request per dead player:
    /// a 1.5 s pre-guard after the death, a retry gap after a cooldown rejection, a request
    /// timeout and the rejection of stale host results. Only TapToRespawn lets a tap send a
    /// request; every other mode is suppressed with the mode's description as reason.
    ///
    /// This type carries no engine dependency and can be instantiated in unit tests with a
    /// fixed clock.
    /// </summary>
    public sealed class PlayerRespawnGate
    {
        private readonly Func<long> m_now;
        private readonly Dictionary<PlayerKey, Entry> m_entries = new Dictionary<PlayerKey, Entry>();

        public PlayerRespawnGate() { }

        /// <summary>Constructed with the host's wall-clock in milliseconds, used by <see cref="NoteInput(PlayerKey, bool)"/>.</summary>
        public PlayerRespawnGate(Func<long> nowMs)
        {
            m_now = nowMs;
        }

        /// <summary>Reset the gate for a session transition (connect/disconnect/server switch).</summary>
        public void Clear() => m_entries.Clear();

        public bool Contains(PlayerKey key) => m_entries.ContainsKey(key);

        /// <summary>Snapshot of all player keys currently tracked by the gate.</summary>
        public IReadOnlyList<PlayerKey> Keys
        {
            get
            {
                List<PlayerKey> keys = new List<PlayerKey>(m_entries.Count);
                foreach (PlayerKey key in m_entries.Keys) keys.Add(key);
                return keys;
            }
        }

        /// <summary>Number of tracked entries.</summary>
        public int Count => m_entries.Count;

        public bool TryGet(PlayerKey key, out PlayerRespawnPending pending)
        {
            pending = default;
            if (!m_entries.TryGetValue(key, out Entry entry)) return false;
            pending = new PlayerRespawnPending(key, entry.DeathRevision, entry.DeathAtMs, entry.Mode,
                entry.RequestSent, entry.RequestAtMs, entry.RequestSequence, entry.Resolved, entry.TimedOut, entry.ResultReason);
            return true;
        }

        /// <summary>
        /// Called on the engine death-screen edge. Returns true only when a fresh request
        /// state was started. deathAtMs is used by the 1.5s pre-guard; a re-entry for a
        /// death that is already tracked (not an event edge, or a revision that is not above
        /// the current one) keeps the entry and its timestamp while its request is still open.
        /// An event edge whose request already resolved or timed out starts a fresh state.
        /// </summary>
        public bool OnDeath(PlayerKey key, uint revision, PlayerRespawnMode mode, long nowMs, bool isEventEdge = true)
        {
            // A tracked death is only replaced on an event edge with a higher revision, or on an
            // event edge whose request already resolved or timed out; anything else falls through
            // to the update-in-place branch.
            if (m_entries.TryGetValue(key, out Entry existing) && (!isEventEdge || revision <= existing.DeathRevision))
            {
                // OnDeath is being re-entered (frame-skip / duplicate event). Update the
                // revision and mode but leave the request state alone, so OnRespawn is never
                // triggered on these paths.
                if ((!existing.Resolved && !existing.TimedOut) || !isEventEdge)
                {
                    // The revision only moves forward; a lower or equal revision on re-entry
                    // leaves it unchanged.
                    if (existing.DeathRevision < revision) existing.DeathRevision = revision;
                    existing.Mode = mode;
                    return false;
                }
            }
            // A fresh entry resets RetryNotBeforeMs, LastInputMs and PressReleased too, since none
            // of them carry over from the previous entry.
            m_entries[key] = new Entry
            {
                DeathRevision = revision,
                DeathAtMs = nowMs,
                Mode = mode,
                RequestSent = false,
                RequestAtMs = 0,
                RequestSequence = 0,
                Resolved = false,
                TimedOut = false,
                ResultReason = string.Empty
            };
            return true;
        }

        /// <summary>Called when the local respawn path actually runs for this player.</summary>
        public bool OnRespawn(PlayerKey key)
        {
            // Dropping the entry means every later tap, tick or result for this key reports
            // no-death or does nothing until the next OnDeath.
            return m_entries.Remove(key);
        }

        /// <summary>Records a local input sample and returns true for a new press or the first release.</summary>
        public bool NoteInput(PlayerKey key, bool pressed)
        {
            // Without a clock, hasTime is false and the 50 ms release window below never applies,
            // so only an explicit release re-arms a press.
            if (m_now != null) return NoteInputEdge(key, m_now(), pressed, true);
            return NoteInputEdge(key, 0, pressed, false);
        }

        public bool NoteInput(PlayerKey key, long nowMs, bool pressed)
        {
            return NoteInputEdge(key, nowMs, pressed, true);
        }

        private bool NoteInputEdge(PlayerKey key, long nowMs, bool pressed, bool hasTime)
        {
            // Input for a player with no tracked death is ignored and never counted as an edge.
            if (!m_entries.TryGetValue(key, out Entry entry)) return false;
            if (!pressed)
            {
                // Only the first release after a press reports true; repeated release samples
                // return false.
                bool first = !entry.PressReleased;
                entry.PressReleased = true;
                entry.LastInputMs = hasTime ? nowMs : 0;
                return first;
            }

            bool held = !entry.PressReleased;
            // LastInputMs of 0 means no timed sample yet, so a press that follows an untimed
            // sample is treated as still held.
            if (held && hasTime && entry.LastInputMs > 0)
            {
                // A press sample more than 50 ms after the last sample counts as a new press even
                // without a release, so dropped release frames do not lock the gate. Example: last
                // sample at 1000, press at 1060 gives 60 > 50, a new press.
                held = nowMs - entry.LastInputMs <= PlayerRespawnRules.SamePressWindowMs;
            }
            entry.LastInputMs = hasTime ? nowMs : 0;
            if (held) return false;
            entry.PressReleased = false;
            return true;
        }

        /// <summary>
        /// Reports whether the last sampled input for this player was released. The state
        /// remains false while a key or screen button is held across frames, preventing one
        /// long press from being counted several times.
        /// </summary>
        public bool TryGetPressEdge(PlayerKey key, out bool pressReleased)
        {
            pressReleased = false;
            if (!m_entries.TryGetValue(key, out Entry entry)) return false;
            pressReleased = entry.PressReleased;
            return true;
        }

        /// <summary>
        /// Local UI has seen a tap. The request sequence is recorded only when a request may
        /// be sent.
        /// </summary>
        public PlayerRespawnGateAction OnTap(PlayerKey key, long nowMs, long requestSequence, out string reason)
        {
            reason = null;
            // The checks run in a fixed order, so the reason reports the first failing rule:
            // terminal state, then the 1.5 s pre-guard, then the retry gap, then mode, then
            // duplicate send.
            if (!m_entries.TryGetValue(key, out Entry entry))
            {
                reason = "no-death";
                return PlayerRespawnGateAction.IgnoredNoDeath;
            }
            if (entry.Resolved || entry.TimedOut)
            {
                reason = entry.TimedOut ? "request-timeout" : "already-resolved";
                return PlayerRespawnGateAction.SuppressedResolved;
            }
            // Example: a death at 10000 blocks taps until 11500.
            if (nowMs - entry.DeathAtMs < PlayerRespawnRules.TapGuardMs)
            {
                reason = "pre-guard";
                return PlayerRespawnGateAction.SuppressedEarly;
            }
            // A RetryNotBeforeMs of 0 means no cooldown rejection has re-armed this entry.
            if (entry.RetryNotBeforeMs > 0 && nowMs < entry.RetryNotBeforeMs)
            {
                reason = "retry-gap";
                return PlayerRespawnGateAction.SuppressedEarly;
            }
            if (entry.Mode != PlayerRespawnMode.TapToRespawn)
            {
                reason = PlayerRespawnRules.Describe(entry.Mode);
                return PlayerRespawnGateAction.SuppressedMode;
            }
            if (entry.RequestSent)
            {
                reason = "already-sent";
                return PlayerRespawnGateAction.SuppressedAlreadyRequested;
            }
            // A non-positive sequence is refused before any state changes, so a later valid tap
            // can still send.
            if (requestSequence <= 0)
            {
                reason = "invalid-sequence";
                return PlayerRespawnGateAction.SuppressedResolved;
            }

            // The sequence stored here is the only one OnResult will accept.
            entry.RequestSent = true;
            entry.RequestAtMs = nowMs;
            entry.RequestSequence = requestSequence;
            reason = null;
            return PlayerRespawnGateAction.SendRequest;
        }

        public void OnSendFailed(PlayerKey key)
        {
            if (!m_entries.TryGetValue(key, out Entry entry)) return;
            // A resolved request keeps its sequence; only an unresolved send is rolled back so the
            // player can tap again.
            if (entry.Resolved) return;
            entry.RequestSent = false;
            entry.RequestAtMs = 0;
            entry.RequestSequence = 0;
        }

        /// <summary>Once a host decision has been applied, a late timeout must not emit a second state.</summary>
        public PlayerRespawnGateAction OnTick(PlayerKey key, long nowMs, out string reason)
        {
            reason = null;
            if (!m_entries.TryGetValue(key, out Entry entry)) return PlayerRespawnGateAction.None;
            if (!entry.RequestSent || entry.Resolved || entry.TimedOut) return PlayerRespawnGateAction.None;
            // Example: a request sent at 20000 times out on the first tick at or after 25000. A
            // timed-out entry stays terminal until the next event-edge death.
            if (nowMs - entry.RequestAtMs < 5000) return PlayerRespawnGateAction.None;
            entry.TimedOut = true;
            reason = "timeout";
            return PlayerRespawnGateAction.Timeout;
        }

        /// <summary>Reject stale host results whose request sequence no longer matches the active request.</summary>
        public PlayerRespawnGateAction OnResult(PlayerKey key, long requestSequence, bool accepted, string reason, out string staleReason)
        {
            staleReason = null;
            if (!m_entries.TryGetValue(key, out Entry entry))
            {
                staleReason = "no-death";
                return PlayerRespawnGateAction.IgnoredNoDeath;
            }
            // A result must match the live sequence; after OnSendFailed or a cooldown re-arm the
            // stored sequence is 0, so late results for the old request are stale.
            if (!entry.RequestSent || entry.RequestSequence != requestSequence)
            {
                staleReason = $"sequence-mismatch (sent={(entry.RequestSent ? entry.RequestSequence : 0)} got={requestSequence})";
                return PlayerRespawnGateAction.ResultStale;
            }
            if (entry.Resolved)
            {
                staleReason = "already-resolved";
                return PlayerRespawnGateAction.ResultStale;
            }
            entry.Resolved = true;
            // A null reason is stored as empty, which OnRejected reads as the accepted key.
            entry.ResultReason = reason ?? string.Empty;
            if (!accepted) return PlayerRespawnGateAction.ResultRejected;
            return PlayerRespawnGateAction.ResultAccepted;
        }

        /// <summary>
        /// Host rejected this attempt. Only a cooldown rejection re-arms the gate, allowing
        /// another tap after a 2 s retry gap; any other reason is final and reported back.
        /// </summary>
        public bool OnRejected(PlayerKey key, long nowMs, out long retryAtMs, out string reason)
        {
            retryAtMs = 0;
            reason = null;
            if (!m_entries.TryGetValue(key, out Entry entry)) return false;
            // Only a resolved entry can be re-armed; this also covers the case of no result having
            // arrived yet.
            if (!entry.Resolved) return false;
            if (PlayerRespawnReasons.Key(entry.ResultReason) != "cooldown")
            {
                reason = "不可恢复的拒绝原因：" + PlayerRespawnReasons.Key(entry.ResultReason);
                return false;
            }
            entry.Resolved = false;
            entry.RequestSent = false;
            entry.RequestAtMs = 0;
            entry.RequestSequence = 0;
            entry.TimedOut = false;
            // Example: a cooldown rejection handled at 30000 allows the next tap at 32000.
            entry.RetryNotBeforeMs = nowMs + PlayerRespawnRules.RetryAfterRejectMs;
            retryAtMs = entry.RetryNotBeforeMs;
            reason = "主机以 cooldown 拒绝 → 2000 ms 后允许再点一次";
            return true;
        }

        private sealed class Entry
        {
            public uint DeathRevision;
            public long DeathAtMs;
            public PlayerRespawnMode Mode;
            public bool RequestSent;
            public long RequestAtMs;
            public long RequestSequence;
            public bool Resolved;
            public bool TimedOut;
            public long RetryNotBeforeMs;
            public long LastInputMs;
            public string ResultReason = string.Empty;
            /// <summary>
            /// Starts released so the first press after a death counts as an edge.
            /// </summary>
            public bool PressReleased = true;
        }
    }
}
