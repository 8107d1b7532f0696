/*
 * Provides the avatar module's logging helpers, its teardown and the host-side record and peer
 * queries. Error logging comes in two forms, rate-limited per key and once-only per key, and
 * ResolveName shares the once-only key set with ErrorOnce. Detach first unhooks transport events,
 * the terrain link and message handlers. It then copies each spawned avatar's progress into
 * m_records and saves, and only after that forgets the spawner and clears per-session collections.
 * The ISpawnPointProvider methods read and write the same m_records table, and CaptureHostPeers
 * merges spawned avatars with m_pendingPeers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Engine;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using Game;

namespace LanriZo.Modules
{
    public sealed partial class PlayerAvatarModule :
        IMultiplayerModule,
        IAvatarTerrainLink,
        IHelloProfileGate,
        IPlayerSkinRecordPort,
        IPlayerProfileAuthorityPort,
        IProfileSkinCatalog,
        ISpawnPointProvider
    {
        /// <summary>Logs an error at most once per rate-limit interval for each key.</summary>
        private void ErrorRateLimited(string key, string message)
        {
            // Time.RealTime is in seconds, so it is scaled to milliseconds and truncated by the
            // cast; for example, 12.3456 s becomes 12345 ms.
            long nowMs = (long)(Time.RealTime * 1000.0);
            // A key seen before is suppressed while less than the interval has passed. For
            // example, if the last log was at 10000 ms and it is now 10400 ms, the 400 ms
            // difference is compared with RateLimitedLogIntervalMs.
            if (m_lastRateLimitedLogMs.TryGetValue(key, out long lastMs)
                && (nowMs - lastMs) < RateLimitedLogIntervalMs)
            {
                return;
            }
            // The timestamp is only refreshed when a message is actually logged, so a steady
            // stream of the same error still produces one log per interval rather than being
            // silenced for good.
            m_lastRateLimitedLogMs[key] = nowMs;
            Error(message);
        }

        /// <summary>Reports how a peer's name was resolved. A missing name is reported
        /// once as an error (no placeholder name is substituted); a resolved name is
        /// reported once per identity and name.</summary>
        private void ResolveName(string recordKey, string name, string source)
        {
            // A whitespace-only name counts as missing. Both counters rise on every such call,
            // even though the error text is logged only once per record key.
            if (string.IsNullOrWhiteSpace(name))
            {
                m_avatarNameUnresolved++;
                m_avatarAppearanceUnavailable++;
                // The key is per record key, so repeated misses for the same identity keep adding
                // to the counters without logging again.
                ErrorOnce("name-missing:" + recordKey,
                    "身份 " + PlayerIdentity.Describe(recordKey)
                    + " 没有可用名字（来源：" + source + "）"
                    + "→ 不拿 \"Player\"/\"Android User\" 兜底；等真实名字到达后再建/更新化身");
                return;
            }
            // This shares m_reportedProblems with ErrorOnce, and the "name:" prefix keeps it apart
            // from "name-missing:" keys. Because the name is part of the key, a later different
            // name for the same identity is logged again.
            if (!m_reportedProblems.Add("name:" + recordKey + ":" + name))
            {
                return;
            }
            // Counts distinct identity and name pairs, not calls.
            m_avatarNamesResolved++;
            Info("名字解析：身份 " + PlayerIdentity.Describe(recordKey)
                 + " → 「" + name + "」（来源：" + source + "）");
        }

        /// <summary>
        /// Without a context (before attach or after one is lost), messages are dropped without
        /// error.
        /// </summary>
        private void Info(string message)
        {
            m_context?.Diagnostics.Info(m_descriptor.Id, message);
        }

        private void Warn(string message)
        {
            m_context?.Diagnostics.Warn(m_descriptor.Id, message);
        }

        private void Error(string message)
        {
            // Passes null for the third argument, so no exception object is attached.
            m_context?.Diagnostics.Error(m_descriptor.Id, message, null);
        }

        /// <summary>Logs an error only the first time its key is seen.</summary>
        private void ErrorOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present. Detach does not clear
            // m_reportedProblems, so once-only keys stay suppressed across a detach and a later
            // attach.
            if (!m_reportedProblems.Add(key))
            {
                return;
            }
            m_context?.Diagnostics.Error(m_descriptor.Id, message, null);
        }

        /// <summary>
        /// Teardown order matters: event handlers are removed first so that join and leave
        /// callbacks stop arriving while state is being cleared. Each external call is wrapped in
        /// its own try so that one failure does not skip the later steps.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null)
            {
                try
                {
                    // Each unsubscribe has its own try, so a throw here still lets ClientLeft be
                    // removed.
                    m_transport.ClientJoined -= HandleClientJoined;
                }
                catch (Exception)
                {
                    // Transport already gone - fine.
                }
                try
                {
                    m_transport.ClientLeft -= HandleClientLeft;
                }
                catch (Exception)
                {
                    // Transport already gone - fine.
                }
            }

            if (m_terrainBridge != null)
            {
                try
                {
                    // Binding null detaches this module as the terrain avatar link. The field is
                    // nulled afterwards whether or not the call threw.
                    m_terrainBridge.BindAvatarTerrainLink(null);
                }
                catch (Exception)
                {
                    // Terrain may already be closing - fine.
                }
                m_terrainBridge = null;
            }

            if (m_messages != null)
            {
                try
                {
                    // Removes every message registration held under this module's id, and any
                    // exception is ignored.
                    m_messages.Registry.UnregisterOwner(m_descriptor.Id);
                }
                catch (Exception)
                {
                }
            }

            // Capture every avatar's progress onto its record and persist it
            // before the avatar instances are forgotten.
            if (m_records.WorldDirectory.Length > 0 && m_project != null)
            {
                // This runs only when there is a world directory and a project. It iterates over a
                // copied array of keys, and avatars with no record key are skipped.
                foreach (PlayerKey avatarKey in m_spawner.Keys.ToArray())
                {
                    if (m_spawner.TryGetRecordKey(avatarKey, out string recordKey))
                    {
                        // The TryGet result is ignored, so existing may be null when there is no
                        // record yet; it is passed to CaptureForStorage either way.
                        m_records.TryGet(recordKey, out NetworkPlayerRecord existing);
                        NetworkPlayerRecord captured = CaptureForStorage(avatarKey, existing);
                        // A null capture leaves any stored record unchanged.
                        if (captured != null)
                        {
                            m_records.Put(recordKey, captured);
                        }
                    }
                }
                // A single save after all the Put calls, instead of one save per avatar.
                m_records.SaveIfDirty();
            }

            // This must come after the capture loop, because forgetting the avatars first would
            // lose the progress that has not yet been saved.
            m_spawner.ForgetAll();
            m_pendingPeers.Clear();
            m_recordKeyOwner.Clear();
            m_peerIdentities.Clear();
            m_peerSlots.Clear();
            m_slotAwareClients.Clear();
            m_peerSlotCounts.Clear();
            m_hostSlotSignatures.Clear();
            m_roster.Clear();
            m_appliedAvatarSignatures.Clear();
            // The normalize state is reset so that a later attach starts with fresh normalize
            // flags and no remembered failure text.
            m_normalizeProject = null;
            m_normalizeApplied = false;
            m_normalizeAlreadyLogged = false;
            m_normalizeLastFailure = string.Empty;
            m_normalizeNoPortLogged = false;
            m_normalizeNoWorldLogged = false;
            m_normalizeNotClientLogged = false;
            m_capacityRefusedKeys.Clear();
            // The signatures are reset to empty strings rather than null.
            m_appliedAssignedProfileSignature = string.Empty;
            m_keptLocalStoreSignature = string.Empty;
            m_handshake = null;
            m_broadcast = null;
            m_messages = null;
            m_transport = null;
            m_downloadedWorlds = null;
            // The counters read by StatusLine, m_records and m_deferredLeaves are not reset here,
            // so the status totals keep accumulating across attaches.
            m_attached = false;
            Info("联机角色模块下线（" + reason + "）：只清理本模块自己的状态");
        }

        #region ISpawnPointProvider

        /// <summary>
        /// Returns two views: every non-null record, and a map from record key to the client id of
        /// a spawned avatar with ClientId &gt; 0. If two avatars share a record key, the first one
        /// enumerated wins.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, NetworkPlayerRecord>> CaptureNetworkPlayerRecords(
            out IReadOnlyDictionary<string, int> onlineByRecordKey)
        {
            // Online status by record key, taken from the spawned remote avatars.
            Dictionary<string, int> online = new Dictionary<string, int>(StringComparer.Ordinal);
            if (m_spawner != null)
            {
                foreach (PlayerKey key in m_spawner.Keys)
                {
                    // Example: keys (client 0), (client 3, "abc") and (client 5, "abc") give
                    // online = {"abc": 3}.
                    if (key.ClientId > 0
                        && m_spawner.TryGetRecordKey(key, out string rk)
                        && !string.IsNullOrEmpty(rk)
                        && !online.ContainsKey(rk))
                    {
                        online[rk] = key.ClientId;
                    }
                }
            }
            onlineByRecordKey = online;
            List<KeyValuePair<string, NetworkPlayerRecord>> snapshot =
                new List<KeyValuePair<string, NetworkPlayerRecord>>();
            // The snapshot holds the record objects as they are in m_records, with null entries
            // dropped.
            foreach (KeyValuePair<string, NetworkPlayerRecord> kv in m_records.Entries)
            {
                if (kv.Value != null)
                {
                    snapshot.Add(kv);
                }
            }
            return snapshot;
        }

        public NetworkPlayerRecord GetNetworkPlayerRecord(string recordKey)
        {
            // A null or empty key returns null without a lookup.
            if (string.IsNullOrEmpty(recordKey))
            {
                return null;
            }
            return m_records.TryGet(recordKey, out NetworkPlayerRecord r) ? r : null;
        }

        public bool SaveNetworkPlayerRecord(string recordKey, NetworkPlayerRecord record, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(recordKey))
            {
                reason = "Record key is empty.";
                return false;
            }
            if (record == null)
            {
                reason = "Record is null.";
                return false;
            }
            // Put returning false is reported as a host-only rejection.
            if (!m_records.Put(recordKey, record))
            {
                reason = "The host record table rejected the change (only the host may write it).";
                return false;
            }
            // If the save fails, the record stays in the in-memory table even though the method
            // returns false.
            if (!m_records.SaveIfDirty())
            {
                reason = "Saving LanriZoPlayers.xml failed; see the log.";
                return false;
            }
            return true;
        }

        public bool DeleteNetworkPlayerRecord(string recordKey, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(recordKey))
            {
                reason = "Record key is empty.";
                return false;
            }
            // Remove returns false when the key is absent, and in that case nothing is saved.
            if (!m_records.Remove(recordKey))
            {
                reason = "No such player record: " + recordKey;
                return false;
            }
            // As with saving, a failed write leaves the removal in memory only.
            if (!m_records.SaveIfDirty())
            {
                reason = "Saving LanriZoPlayers.xml failed; see the log.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Example: spawned avatars for clients 2 and 2, plus pending peers for clients 2 and 4,
        /// give two entries. The entry for 2 comes from the spawned avatar and the entry for 4
        /// comes from the pending peer.
        /// </summary>
        public IReadOnlyList<HostPeerInfo> CaptureHostPeers()
        {
            // The host's currently spawned remote peers, one entry per client id.
            List<HostPeerInfo> peers = new List<HostPeerInfo>();
            if (m_spawner == null)
            {
                return peers;
            }
            HashSet<int> seen = new HashSet<int>();
            foreach (PlayerKey key in m_spawner.Keys)
            {
                // A client can own several spawned keys, and seen keeps one entry per client id.
                // Ids of zero or below are not listed.
                if (key.ClientId <= 0 || !seen.Add(key.ClientId))
                {
                    continue;
                }
                // Falls back to "client#<id>" when there is no profile or the profile has no name.
                PlayerProfileSnapshot profile = GetPeerProfile(key);
                m_peerIdentities.TryGetValue(key.ClientId, out string identity);
                peers.Add(new HostPeerInfo
                {
                    ClientId = key.ClientId,
                    Name = profile != null && profile.HasName ? profile.Name : "client#" + key.ClientId,
                    Identity = identity ?? string.Empty
                });
            }
            // Peers that announced themselves but have no spawned avatar yet.
            foreach (PendingPeer pending in m_pendingPeers.Values)
            {
                int clientId = pending.Key.ClientId;
                // Pending peers are added only when no spawned avatar already covered that client
                // id.
                if (clientId > 0 && seen.Add(clientId))
                {
                    peers.Add(new HostPeerInfo
                    {
                        ClientId = clientId,
                        Name = string.IsNullOrWhiteSpace(pending.Name) ? "client#" + clientId : pending.Name,
                        Identity = pending.Identity ?? string.Empty
                    });
                }
            }
            return peers;
        }

        #endregion

        /// <summary>
        /// Builds one line of counters. localSlots reports the host slot count while hosting and
        /// the local slot count otherwise, and tooManySlots sums the module's count with the
        /// spawner's.
        /// </summary>
        public string StatusLine()
        {
            return "player-avatar: host-avatars=" + m_createdClientAvatars
                + " client-host-avatars=" + m_createdHostAvatars
                + " removed=" + m_removedClientAvatars
                + " boatStandingSkips=" + (m_spawner?.BoatStandingSkips ?? 0L)
                + " standingMountFlag=" + (m_spawner?.StandingMountFlagSnaps ?? 0L)
                + " standingBodySnapshots=" + (m_spawner?.StandingBodySnapshots ?? 0L)
                + " deferred=" + m_deferredLeaves.Count
                + " takeovers=" + m_identityTakeovers
                + " avatarsCreated=" + m_avatarsCreated
                + " avatarsUpdated=" + m_avatarsUpdated
                + " avatarsRemoved=" + m_avatarsRemoved
                + " avatarAppearanceApplied=" + m_avatarAppearanceApplied
                + " avatarNameResolved=" + m_avatarNamesResolved
                + " avatarNameUnresolved=" + m_avatarNameUnresolved
                + " avatarAppearanceUnavailable=" + m_avatarAppearanceUnavailable
                + " roster=" + m_roster.Count
                + " pending=" + m_pendingPeers.Count
                + " records=" + m_records.Count
                + " remote-positions=" + m_spawner.RemotePositionCount
                + " posApply=" + m_spawner.RemotePositionsApplied
                + " posSkippedOwn=" + m_spawner.RemotePositionsSkippedOwn
                + " posSkipped=" + m_spawner.RemotePositionsSkipped
                + " moveVelSent=" + m_spawner.MoveVelocitySent
                + " moveVelApplied=" + m_spawner.MoveVelocityApplied
                + " authorityImpulse(sent/applied/explicit/collision)=" + m_spawner.AuthorityImpulsesCaptured + "/" + m_spawner.AuthorityImpulsesApplied
                + "/" + m_spawner.ExplicitImpulsesCaptured + "/" + m_spawner.CollisionImpulsesCaptured
                + " slotsAnnounced=" + m_slotsAnnounced
                + " slotsRegistered=" + m_slotsRegistered
                + " normalizedLocalPlayers=" + m_normalizeLocalPlayers
                + " normalizedRemoved=" + m_normalizeRemoved
                + " normalizedKept=" + m_normalizeKept
                + " normalizeFailures=" + m_normalizeFailures
                + " normalizeSkippedNoWorld=" + m_normalizeSkippedNoWorld
                + " normalizeSkippedNotClient=" + m_normalizeSkippedNotClient
                + " normalizeSkippedAlready=" + m_normalizeSkippedAlready
                + " normalizeCapacityRefusals=" + m_normalizeCapacityRefusals
                + " normalizeAmbiguous=" + m_normalizeAmbiguous
                + " avatarCapacityRefusals=" + m_avatarCapacityRefusals
                + " localSlots=" + ((m_broadcast?.IsHosting ?? false) ? m_hostSlotsCount : m_localSlotsCount)
                + " tooManySlots=" + (m_tooManySlots + m_spawner.TooManyLocalSlots)
                + " legacyDefaultSlot=" + m_legacyDefaultSlot
                + " rosterMismatch=" + m_rosterMismatch
                + " hostUpdateLocations=" + m_spawner.DescribeHostUpdateLocations()
                + " updateLocationMoves=" + m_spawner.UpdateLocationMoves
                + (m_records.LoadFailed ? " 记录文件损坏(本会话不写盘)" : string.Empty)
                + " rejected=" + m_rejectedPeers
                + " assignedPlacementApplied=" + m_placementApplied
                + " assignedPlacementPendingTicks=" + m_placementPendingTicks
                + " recordSpawnPointSaved=" + m_recordSpawnPointSaved
                + " assignedProfileApplied=" + m_assignedProfileApplied
                + " assignedProfileKeptLocal=" + m_assignedProfileKeptLocal
                + " · " + m_editCounters.Describe();
        }

        /// <summary>Interface forwarder.</summary>
        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            // An explicit interface implementation that forwards to the class's own Tick.
            Tick(in tick);
        }

        /// <summary>
        /// Forwards the interface call to the class's own handler with the snapshot passed by
        /// reference.
        /// </summary>
        void IAvatarTerrainLink.OnRemotePlayerPositionReceived(PlayerKey key, in PlayerPositionSnapshot snapshot)
        {
            OnRemotePlayerPositionReceived(key, in snapshot);
        }

        bool IAvatarTerrainLink.ApplyAuthoritativeLocalImpulse(
            PlayerKey key, in PlayerPositionSnapshot snapshot)
        {
            // Returns the class method's result unchanged.
            return ApplyAuthoritativeLocalImpulse(key, in snapshot);
        }

        /// <summary>Peer that announced before the target world had loaded on the host.
        /// The spawn record + name are kept so Tick can retry without the client
        /// re-announcing.</summary>
        private sealed class PendingPeer
        {
            /// <summary>
            /// Identifies the peer's player key, used as its entry in m_pendingPeers.
            /// </summary>
            public PlayerKey Key;
            public string Name;
            public string Identity;
            public string RecordKey;
            /// <summary>Latest hello profile of the peer.</summary>
            public PlayerProfileSnapshot Profile;
            public long LastAttemptMs;
        }

        /// <summary>A remote peer's identity, name, record key and profile.</summary>
        private sealed class PeerSlot
        {
            public PlayerKey Key;
            /// <summary>
            /// String fields default to empty rather than null, so readers can use them without
            /// null checks. Profile can still be null.
            /// </summary>
            public string Identity = string.Empty;
            public string Name = string.Empty;
            public string RecordKey = string.Empty;
            public PlayerProfileSnapshot Profile;
        }

        /// <summary>A client leave whose handling is deferred until its due time.</summary>
        private sealed class DeferredLeaveEntry
        {
            /// <summary>
            /// The client whose leave is deferred.
            /// </summary>
            public int ClientId;
            public string Reason;
            public double DueTime;
        }
    }
}
