using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Creature;

namespace LanriZo.Creatures
{
    /// <summary>
    /// Authoritative creature lifecycle for the SuperAPI composition model.
    /// Engine-generated natural creatures run on the host. Clients suppress their local natural generation and
    /// receive only records assigned to their own avatar regions. Explicit creature placements remain a separate
    /// map/blueprint/chunk model; markers and peaceful templates are never implicitly spawned by this module.
    /// </summary>
    public sealed class CreatureSpawnModule : IMultiplayerModule, ICreatureSender, IZalneRexMessageModule
    {
        /// <summary>
        /// Defaults for region size, per-client count, pump and trim intervals, the per-pump budget
        /// and resync throttling, all in metres and milliseconds.
        /// </summary>
        public sealed class CreatureSpawnOptions
        {
            public float RegionRadius = 68f;
            public int PerClientLimit = 26;
            public int HostPumpIntervalMs = 20;
            public int MaxRecordsPerClientPump = 64;
            public int ClientTrimIntervalMs = 1000;
            public int ResyncRequestIntervalMs = 2000;
        }

        private readonly ModuleDescriptor m_descriptor;
        private readonly ICreatureWorld m_world;
        private readonly ICreatureRegionSource m_regions;
        private readonly CreatureSpawnOptions m_options;
        private readonly Dictionary<string, long> m_lastLogTimes = new Dictionary<string, long>(StringComparer.Ordinal);

        // Host state.
        private readonly Dictionary<object, int> m_keyByToken = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<int, HashSet<int>> m_sentByClient = new Dictionary<int, HashSet<int>>();
        // Per-client send states, kept separate from m_sentByClient so the membership planner (and its tests)
        // stay untouched. One entry per (client, creature) that has had at least one Add/Update scheduled.
        private readonly Dictionary<int, Dictionary<int, HostSendState>> m_sendStatesByClient =
            new Dictionary<int, Dictionary<int, HostSendState>>();
        private readonly HashSet<int> m_fullSnapshotPending = new HashSet<int>();
        private readonly Dictionary<int, Vector3> m_clientPositions = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, CreatureStateRecord> m_creaturesByKey = new Dictionary<int, CreatureStateRecord>();
        /// <summary>
        /// Five buckets, indexed by the numeric tier value from 0 to 4.
        /// </summary>
        private readonly List<CreatureSyncEntry>[] m_tierBuckets = new List<CreatureSyncEntry>[]
        {
            new List<CreatureSyncEntry>(),
            new List<CreatureSyncEntry>(),
            new List<CreatureSyncEntry>(),
            new List<CreatureSyncEntry>(),
            new List<CreatureSyncEntry>()
        };
        private readonly List<CreatureStateRecord> m_hostCapture = new List<CreatureStateRecord>();
        private int m_nextKey = 1;

        // Client state.
        private readonly Dictionary<int, CreatureStateRecord> m_replicas = new Dictionary<int, CreatureStateRecord>();
        private readonly CreatureReplicaInterpolation m_interpolation = new CreatureReplicaInterpolation();
        private readonly List<CreatureSnapEvent> m_snapEvents = new List<CreatureSnapEvent>();
        private readonly List<int> m_presentationKeys = new List<int>();
        private readonly HashSet<int> m_failedKeys = new HashSet<int>();
        private int m_fullSnapshotId;
        private HashSet<int> m_fullSnapshotKeys;
        private bool m_worldReady;
        private bool m_resyncWhenWorldReady;
        private bool m_snapshotResyncRequired;
        private string m_resyncWhenWorldReadyReason = string.Empty;
        // Records that arrived while the world was not operable (the client had not loaded its world yet). They become
        // the host's full baseline for this client, so a join that races the world load must not lose them (av-0035).
        private readonly Dictionary<int, CreatureStateRecord> m_deferredAdds = new Dictionary<int, CreatureStateRecord>();
        private readonly Dictionary<int, CreatureStateRecord> m_deferredUpdates = new Dictionary<int, CreatureStateRecord>();
        private readonly HashSet<int> m_deferredRemoves = new HashSet<int>();
        /// <summary>
        /// Cap on the combined deferred cache across adds, updates and removes.
        /// </summary>
        private const int MaxDeferredRecords = 512;
        private int m_deferredSnapshotId;
        private bool m_deferredSnapshotComplete;
        private long m_deferredDropped;
        private long m_deferredApplied;

        private IModuleContext m_context;
        private ITransportPort m_transport;
        private IMessageRegistryPort m_messages;
        private bool m_attached;
        private bool m_host;
        private bool m_replicaClient;
        private double m_now;
        private long m_nextHostPumpMs;
        private long m_lastClientTrimMs;
        private long m_lastResyncRequestMs;
        private int m_serverTick;
        private int m_snapshotSequence;

        private long m_regionUnavailable;
        private long m_captureFailures;
        private long m_recordsSkipped;
        private long m_addsSent;
        private long m_updatesSent;
        private long m_removesSent;
        private long m_sendFailures;
        private long m_encodeFailures;
        private long m_wrongDirectionFrames;
        private long m_fullSnapshotsSent;
        private long m_clientJoins;
        private long m_clientLeaves;
        private long m_addsApplied;
        private long m_updatesApplied;
        private long m_removesApplied;
        private long m_duplicateAdds;
        private long m_orphanUpdates;
        // Orphan updates recovered from a self-describing record (template present, Add lost to a transport blip).
        private long m_orphanUpdatesRecovered;
        private long m_orphanRemoves;
        private long m_createFailures;
        private long m_applyFailures;
        private long m_removeFailures;
        private long m_unassignedTrimmed;
        private long m_decodeFailures;
        private long m_resyncRequests;
        private long m_snapshotRestarts;
        private long m_preWorldBatches;
        private long m_preWorldRecords;
        private long m_worldReadyResyncs;
        private long m_presentationFailures;
        private long m_interpolationSnaps;
        private long m_changeSends;
        private long m_heartbeatSends;
        private long m_stateChangeSends;
        private long m_initialSends;
        private long m_budgetSkipped;
        private long m_rateWindowSends;
        private long m_lastSendRatePerSecond;
        private readonly long[] m_tierSends = new long[5];
        private long m_rateWindowStartMs = -1;

        public CreatureSpawnModule(ICreatureWorld world, ICreatureRegionSource regions, CreatureSpawnOptions options = null)
        {
            m_world = world ?? throw new ArgumentNullException(nameof(world));
            m_regions = regions;
            m_options = options ?? new CreatureSpawnOptions();
            m_descriptor = new ModuleDescriptor("creature-spawn", "生物生成与同步")
            {
                RequiresCapabilities = new[] { "transport" },
                PreferredCapabilities = new[] { "player.avatars" },
                ProvidesCapabilities = new[] { "creature.sync" },
                HotPluggable = true
            };
        }

        public ModuleDescriptor Descriptor { get { return m_descriptor; } }
        public string ModuleId { get { return m_descriptor.Id; } }

        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            registry.UnregisterOwner(ModuleId);
            registry.Register(
                MessageType.CreatureState,
                CreatureState.Parser,
                new DelegateMessageHandler<CreatureState>(OnCreatureState),
                ModuleId);
            registry.Register(
                MessageType.CreatureResyncRequest,
                CreatureResyncRequest.Parser,
                new DelegateMessageHandler<CreatureResyncRequest>(OnCreatureResyncRequest),
                ModuleId);
        }

        /// <summary>Creature records are applied only on a connected replica client; the host drops them.</summary>
        private void OnCreatureState(MessageContext context, CreatureState message)
        {
            // Records are accepted only by a non-host with a connected transport. Anything else is
            // counted as a frame going the wrong way and dropped.
            var ownsTransport = !m_host && m_transport != null && m_transport.IsConnected;
            if (!ownsTransport)
            {
                m_wrongDirectionFrames++;
                LogThrottled("record-on-host", "主机收到了生物记录帧（方向错误）→ 丢弃（客户端不应发送这类帧）", 5000);
                return;
            }
            ApplyBatch(message);
        }

        /// <summary>Спросили полный набор — только хост, и только о получателе самого запроса.</summary>
        private void OnCreatureResyncRequest(MessageContext context, CreatureResyncRequest message)
        {
            // Replica clients ignore resync requests. Only the requester's own id is queued, and
            // the next host pump serves it.
            if (m_replicaClient) return;
            m_fullSnapshotPending.Add(context.ClientId);
            LogThrottled("resync-req:" + context.ClientId.ToString(),
                "clientId=" + context.ClientId.ToString() + " 请求生物全量重发（" + (message.Reason ?? string.Empty) +
                "）→ 下一次扫描给它发全量快照", 2000);
        }

        public void Attach(IModuleContext context)
        {
            m_context = context;
            // Returning here leaves m_attached false, so Tick does nothing for this module.
            if (!context.TryGetPort(out m_transport))
            {
                Error("没有拿到传输端口（transport 能力缺失）→ 生物不会同步；主机仍按原生模型生成，客户端会明确抑制本地生成但收不到复制记录");
                return;
            }
            if (context.TryGetPort<IMessageRegistryPort>(out var registry) && registry != null)
            {
                m_messages = registry;
                registry.Registry.RegisterModule(this);
            }
            else
            {
                Warn("没有拿到 IMessageRegistryPort → 生物记录收不到（请组合根注册 IMessageRegistryPort）");
            }
            m_transport.ClientJoined += HandleClientJoined;
            m_transport.ClientLeft += HandleClientLeft;
            m_attached = true;
            m_world.ConfigureClientRegion(m_options.RegionRadius);
            // The world passes (now, deltaTime), and the method takes them in the opposite order.
            m_world.ReplicaPresentationPump = (now, deltaTime) => AdvanceReplicaPresentations(deltaTime, now);
            Info("生物同步模块就绪：主机权威生成 · 每客户端 " + m_options.PerClientLimit.ToString() + " 只 / " +
                 m_options.RegionRadius.ToString() + " 米区域 · 客户端只做复制（不跑本地随机生成）");
            if (m_regions == null)
            {
                Warn("没有接上客户端区域来源（联机角色模块缺失）→ 主机不知道玩家端位置，不会给任何客户端分配生物（不按区块中心或 index 猜位置）");
            }
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) return;
            m_now = tick.Now;
            m_host = tick.IsHost;
            // IsHost is a framework ROLE, not a per-tick proof that the invoked function also has the owning port. Derive
            // replica client from its DIRECTION only (a live inbound host transport), so a stale IsHost=true with the host port
            // gone cannot claim the host path, and a client empty world stays inert (av-0036).
            var inboundHost = m_transport != null && m_transport.IsConnected;
            // A replica client is defined by having no host role and a connected transport. With
            // neither, the module only clears leftovers.
            m_replicaClient = !m_host && inboundHost;

            string reason;
            if (!m_world.BeginTick(m_host, m_replicaClient, m_now, out reason))
            {
                // One authority owns natural generation. If the world is gone or changed generation (new/quit/load),
                // drop client creature references and request a snapshot once a fresh world appears — never leave a
                // phantom replica (client presentation can go stale until topology is re-initialised; documented).
                m_worldReady = false;
                // Replicas are forgotten without calling into the world, because the world cannot
                // be operated at this point.
                if (!m_host && m_replicas.Count > 0) ForgetClientReplicas("世界不可用（Project 为空/已卸载），清掉旧世界的复制体引用");
                LogThrottled("world-unavailable", "生物世界当前不可操作：" + reason, 5000);
                return;
            }
            m_worldReady = true;
            if (m_host) TickHost();
            else if (m_replicaClient)
            {
                // The order matters here. Cached records land first, then the pending resync goes
                // out, and only then does normal trimming run against the restored replicas.
                ApplyDeferredBatches();
                if (m_resyncWhenWorldReady)
                {
                    m_resyncWhenWorldReady = false;
                    m_worldReadyResyncs++;
                    // Forced, so the world-ready request is not swallowed by a recent
                    // failure-driven request.
                    SendResyncRequest(m_resyncWhenWorldReadyReason, true);
                }
                TickClient(tick.DeltaTime);
            }
            else if (m_replicas.Count > 0)
            {
                ClearClientReplicas("不在联机会话（通道未连接），清掉上一次会话的复制体");
            }
        }

        /// <summary>Host authoritative pump: region allocation per client, set-delta + upsert sends.</summary>
        private void TickHost()
        {
            var nowMs = (long)(m_now * 1000.0);
            // The gate compares against the time of the last pump that ran, not a scheduled next
            // time. With a 20 ms interval and a last pump at 1000 ms, a tick at 1015 ms is skipped
            // and one at 1020 ms runs, which then becomes the new reference.
            if (nowMs - m_nextHostPumpMs < m_options.HostPumpIntervalMs) return;
            m_nextHostPumpMs = nowMs;
            m_serverTick++;

            // An unknown region (nobody in the world, or the position source mid-rebuild) must not delete anyone's
            // creatures: both the desired set and the membership-delta removal skip unknown regions (av-0038).
            HashSet<int> unknownRegions;
            var regions = BuildRegions(out unknownRegions);
            string maintainReason;
            m_world.MaintainHostPopulation(regions, m_now, out maintainReason);
            if (!string.IsNullOrEmpty(maintainReason))
                LogThrottled("maintain:" + maintainReason, "主机远端生物维持未执行：" + maintainReason, 5000);

            var creatures = m_hostCapture;
            string captureReason;
            if (m_world.CaptureHostCreatures(creatures, out captureReason) < 0)
            {
                m_captureFailures++;
                LogThrottled("capture-failed", "主机枚举生物失败（本帧不下发、不猜）：" + captureReason, 5000, error: true);
                return;
            }
            SynchronizeKeys(creatures);

            var desired = CreatureAllocation.Compute(creatures, regions, m_options.RegionRadius, m_options.PerClientLimit);
            // Iterate the union of known sent-state clients AND the desired clients, so a transport-level client that
            // has no avatar region yet still gets a (possibly empty) desired set to trim from: an empty desired set is
            // the explicit trim-under-both-caps signal for a no-avatar peer, while a wholly unknown pass keeps the
            // union so known membership is preserved (av-0037).
            var clients = new HashSet<int>(m_sentByClient.Keys);
            m_clientPositions.Clear();
            for (int i = 0; i < regions.Count; i++)
            {
                clients.Add(regions[i].ClientId);
                m_clientPositions[regions[i].ClientId] = regions[i].Position;
            }

            m_creaturesByKey.Clear();
            for (int i = 0; i < creatures.Count; i++)
                if (creatures[i] != null && creatures[i].Key != 0) m_creaturesByKey[creatures[i].Key] = creatures[i];

            UpdateSendRate(nowMs);
            foreach (var clientId in clients)
            {
                // A client whose position is unknown this pass is skipped entirely. Its sent set,
                // send states and any pending snapshot stay untouched until a later pass knows
                // where it is.
                if (unknownRegions.Contains(clientId)) continue;
                List<int> desiredList;
                desired.TryGetValue(clientId, out desiredList);
                Vector3 clientPosition;
                m_clientPositions.TryGetValue(clientId, out clientPosition);
                // When the allocation has no entry for this client, the desired set is empty and
                // every known key becomes a removal below.
                var desiredSet = new HashSet<int>(desiredList ?? new List<int>());
                HashSet<int> sent;
                m_sentByClient.TryGetValue(clientId, out sent);
                var known = sent == null ? new HashSet<int>() : new HashSet<int>(sent);

                // A full snapshot (see TrySendFullSnapshot) must be that client's complete, coherent picture. Don't
                // patch over it with the hysteresis-retention record set (the retention was deciding against the old
                // membership) or a membership delta in the same pass; the next pass runs the ordinary path again.
                if (m_fullSnapshotPending.Remove(clientId))
                {
                    if (SendFullSnapshot(clientId, desiredList ?? new List<int>(), creatures))
                    {
                        m_fullSnapshotsSent++;
                        ResetSendStates(clientId, desiredList ?? new List<int>(), clientPosition, nowMs);
                        // After a snapshot the client holds exactly the desired keys, so the sent
                        // set is replaced rather than merged.
                        known = desiredSet;
                        m_sentByClient[clientId] = known;
                    }
                    else
                    {
                        // Snapshot attempt failed (e.g. transport backpressure during connection boot). Keep the
                        // pending request so the next pump pass tries again, and spend no membership work on it.
                        m_fullSnapshotPending.Add(clientId);
                    }
                    continue;
                }

                var removals = new List<CreatureSyncEntry>();
                foreach (var key in known)
                {
                    if (!desiredSet.Contains(key))
                        removals.Add(new CreatureSyncEntry(CreatureSyncAction.Remove, new CreatureStateRecord { Key = key }));
                }
                // Removals never budget-defer (that would leave the client with orphan replicas): the membership
                // delta is bounded by the fixed region candidate count (each hysteresis boundary keeps the larger of
                // the previously kept set and MaxCount), so even the budget-disabled path cannot grow the payload
                // without bound. unknownRegions is already excluded from the desiredSet above, so partial hysteresis
                // knowledge never vanish-removes a creature near a temporarily unknown client.
                if (removals.Count > 0)
                {
                    // SendEntries is atomic: it mutates nothing on failure, so a failed batch must not be committed into
                    // send state (one client's failure cannot block another, and it retries whole next pump, av-0053).
                    if (!SendEntries(clientId, removals, false)) continue;
                    m_removesSent += removals.Count;
                    for (int i = 0; i < removals.Count; i++)
                    {
                        known.Remove(removals[i].Record.Key);
                        RemoveSendState(clientId, removals[i].Record.Key);
                    }
                    // Removals are stored before upserts are tried. A failed upsert send below
                    // leaves the committed removals in place.
                    m_sentByClient[clientId] = known;
                }

                var upserts = PlanClientUpserts(clientId, desiredList, known, clientPosition, nowMs);
                if (upserts.Count > 0)
                {
                    // On failure nothing is committed. The planned Adds still have HasSent false
                    // in their send state, so the next pump plans them again.
                    if (!SendEntries(clientId, upserts, false)) continue;
                    CommitSentEntries(clientId, upserts, clientPosition, nowMs);
                    for (int i = 0; i < upserts.Count; i++) known.Add(upserts[i].Record.Key);
                }
                m_sentByClient[clientId] = known;
            }
        }

        private List<CreatureSyncEntry> PlanClientUpserts(
            int clientId,
            List<int> desiredList,
            HashSet<int> known,
            Vector3 clientPosition,
            long nowMs)
        {
            // The buckets are shared instance lists that are refilled for each client in turn. The
            // result must be copied into upserts before the next client is planned.
            for (int tier = 0; tier < 5; tier++) m_tierBuckets[tier].Clear();
            var states = GetSendStates(clientId);
            if (desiredList != null)
            {
                for (int desiredIndex = 0; desiredIndex < desiredList.Count; desiredIndex++)
                {
                    var key = desiredList[desiredIndex];
                    CreatureStateRecord record;
                    if (!m_creaturesByKey.TryGetValue(key, out record)) continue;

                    HostSendState state;
                    if (!states.TryGetValue(key, out state))
                    {
                        // A send state created here stays with HasSent false until
                        // CommitSentEntries runs. It therefore still counts as never sent if this
                        // record is cut by the budget or the send fails.
                        state = new HostSendState();
                        states.Add(key, state);
                    }
                    var tier = CreatureSyncCadence.SelectTier(
                        record.Activity,
                        CreatureSyncCadence.HorizontalDistanceSquared(record.Position, clientPosition));
                    // Membership is taken from the host's sent set, not from the send state. A key
                    // without a confirmed send is always planned as an Add.
                    var action = known.Contains(key) ? CreatureSyncAction.Update : CreatureSyncAction.Add;
                    // A tier change is sent at once; activity, orientation, feeding, shapeshifting and motion
                    // changes wait for the tier's ordinary interval.
                    var tierChanged = state.HasSent && state.Tier != tier;
                    var activityChanged = state.HasSent && state.LastActivity != record.Activity;
                    // A look-angle difference of at most 0.0087 on both axes is not treated as a
                    // change.
                    var orientationChanged = state.HasSent &&
                        (MathUtils.Abs(state.LookAngles.X - record.LookAngles.X) > 0.0087f ||
                         MathUtils.Abs(state.LookAngles.Y - record.LookAngles.Y) > 0.0087f);
                    var feedOrderChanged = state.HasSent && state.FeedOrder != record.FeedOrder;
                    var shapeshiftingChanged = state.HasSent && state.Shapeshifting != record.Shapeshifting;
                    // Every change flag is false until the first send, so a new record is due only
                    // through the Add or never-sent paths.
                    var changed = state.HasSent &&
                        (activityChanged || orientationChanged || feedOrderChanged || shapeshiftingChanged || CreatureSyncCadence.ValuesDiffer(
                            state.Position,
                            state.Rotation,
                            state.Velocity,
                            state.Health,
                            record));
                    // A changed creature is due once its tier interval has passed; an unchanged one still gets a
                    // heartbeat after the longer of its tier interval and one second.
                    var ordinaryDue = !state.HasSent ||
                        nowMs - state.LastSendMs >= CreatureSyncCadence.IntervalMs(tier);
                    var urgentDue = !state.HasSent ||
                        nowMs - state.LastSendMs >= Math.Max(CreatureSyncCadence.IntervalMs(tier), 1000);
                    // Adds and tier changes bypass both intervals. Everything else needs either a
                    // change plus the ordinary interval, or the heartbeat interval.
                    if (action == CreatureSyncAction.Add || tierChanged || (changed && ordinaryDue) || urgentDue)
                        m_tierBuckets[(int)tier].Add(new CreatureSyncEntry(action, record));
                }
            }

            // The budget is at least one record, even if the option is set to zero or below.
            var limit = Math.Max(1, m_options.MaxRecordsPerClientPump);
            var upserts = new List<CreatureSyncEntry>(Math.Min(limit, desiredList == null ? 0 : desiredList.Count));
            // Higher tiers fill the budget first, so idle/far records cannot crowd out important ones.
            for (int tier = 4; tier >= 0; tier--)
            {
                var bucket = m_tierBuckets[tier];
                for (int i = 0; i < bucket.Count; i++)
                {
                    // Once the budget is full, each remaining bucket is counted whole as skipped.
                    // The break only leaves the inner loop. Example: with limit 64, 10 records in
                    // tier 4, 70 in tier 3 and 5 in tier 2, the send takes 10 + 54 and counts 16 +
                    // 5 = 21 skipped.
                    if (upserts.Count >= limit)
                    {
                        m_budgetSkipped += bucket.Count - i;
                        break;
                    }
                    upserts.Add(bucket[i]);
                }
            }
            return upserts;
        }

        /// <summary>
        /// This runs only after the batch was sent. The tier and change classification is
        /// recomputed here so the counters reflect the state actually sent.
        /// </summary>
        private void CommitSentEntries(
            int clientId,
            List<CreatureSyncEntry> entries,
            Vector3 clientPosition,
            long nowMs)
        {
            var states = GetSendStates(clientId);
            for (int i = 0; i < entries.Count; i++)
            {
                var action = entries[i].Action;
                var record = entries[i].Record;
                HostSendState state;
                if (!states.TryGetValue(record.Key, out state))
                {
                    state = new HostSendState();
                    states.Add(record.Key, state);
                }
                var tier = CreatureSyncCadence.SelectTier(
                    record.Activity,
                    CreatureSyncCadence.HorizontalDistanceSquared(record.Position, clientPosition));
                var activityChanged = state.HasSent && state.LastActivity != record.Activity;
                var orientationChanged = state.HasSent &&
                    (MathUtils.Abs(state.LookAngles.X - record.LookAngles.X) > 0.0087f ||
                     MathUtils.Abs(state.LookAngles.Y - record.LookAngles.Y) > 0.0087f);
                var feedOrderChanged = state.HasSent && state.FeedOrder != record.FeedOrder;
                var shapeshiftingChanged = state.HasSent && state.Shapeshifting != record.Shapeshifting;
                var changed = state.HasSent &&
                    (activityChanged || orientationChanged || feedOrderChanged || shapeshiftingChanged || CreatureSyncCadence.ValuesDiffer(
                        state.Position,
                        state.Rotation,
                        state.Velocity,
                        state.Health,
                        record));
                if (action == CreatureSyncAction.Add)
                {
                    m_addsSent++;
                    if (!state.HasSent) m_initialSends++;
                }
                else
                {
                    m_updatesSent++;
                    // An Update with no prior send happens after a snapshot reset or a rejoin. It
                    // counts as initial, not as a change or a heartbeat.
                    if (!state.HasSent) m_initialSends++;
                    else if (state.Tier != tier) m_stateChangeSends++;
                    else if (changed) m_changeSends++;
                    else m_heartbeatSends++;
                }
                // The tier array has five slots, indexed by the tier value.
                m_tierSends[(int)tier]++;
                m_rateWindowSends++;
                state.HasSent = true;
                state.Tier = tier;
                state.LastActivity = record.Activity;
                state.LookAngles = record.LookAngles;
                state.FeedOrder = record.FeedOrder;
                state.Shapeshifting = record.Shapeshifting;
                state.FeedOrder = record.FeedOrder;
                state.LastSendMs = nowMs;
                state.Position = record.Position;
                state.Rotation = record.Rotation;
                state.Velocity = record.Velocity;
                state.Health = record.Health;
            }
        }

        /// <summary>
        /// After a full snapshot every desired creature counts as just sent at nowMs. Updates then
        /// resume only on the normal cadence and are not re-sent as changes.
        /// </summary>
        private void ResetSendStates(int clientId, List<int> desiredList, Vector3 clientPosition, long nowMs)
        {
            var states = GetSendStates(clientId);
            states.Clear();
            if (desiredList == null) return;
            for (int i = 0; i < desiredList.Count; i++)
            {
                CreatureStateRecord record;
                // Desired keys missing from this capture get no send state. They are planned as
                // new the next time they appear.
                if (!m_creaturesByKey.TryGetValue(desiredList[i], out record)) continue;
                var tier = CreatureSyncCadence.SelectTier(
                    record.Activity,
                    CreatureSyncCadence.HorizontalDistanceSquared(record.Position, clientPosition));
                states[record.Key] = new HostSendState
                {
                    HasSent = true,
                    Tier = tier,
                    LastSendMs = nowMs,
                    Position = record.Position,
                    Rotation = record.Rotation,
                    Velocity = record.Velocity,
                    Health = record.Health,
                    FeedOrder = record.FeedOrder,
                    Shapeshifting = record.Shapeshifting
                };
            }
        }

        /// <summary>
        /// Send states are created lazily per client and dropped on join, leave and detach.
        /// </summary>
        private Dictionary<int, HostSendState> GetSendStates(int clientId)
        {
            Dictionary<int, HostSendState> states;
            if (!m_sendStatesByClient.TryGetValue(clientId, out states))
            {
                states = new Dictionary<int, HostSendState>();
                m_sendStatesByClient.Add(clientId, states);
            }
            return states;
        }

        private void RemoveSendState(int clientId, int key)
        {
            Dictionary<int, HostSendState> states;
            if (m_sendStatesByClient.TryGetValue(clientId, out states)) states.Remove(key);
        }

        /// <summary>
        /// The rate is published once at least one second has passed. Example: 130 sends over 1300
        /// ms gives 130 * 1000 / 1300 = 100 per second. The first call only opens the window.
        /// </summary>
        private void UpdateSendRate(long nowMs)
        {
            if (m_rateWindowStartMs < 0)
            {
                m_rateWindowStartMs = nowMs;
                return;
            }
            var elapsed = nowMs - m_rateWindowStartMs;
            if (elapsed < 1000) return;
            m_lastSendRatePerSecond = m_rateWindowSends * 1000L / Math.Max(1L, elapsed);
            m_rateWindowStartMs = nowMs;
            m_rateWindowSends = 0;
        }

        private List<CreatureRegion> BuildRegions(out HashSet<int> unavailable)
        {
            var regions = new List<CreatureRegion>();
            unavailable = new HashSet<int>();
            // Without a region source, no client has a region. All desired sets are then empty and
            // known clients are trimmed to nothing.
            if (m_regions == null) return regions;
            IReadOnlyList<int> ids;
            try { ids = m_regions.ClientIds; }
            catch (Exception ex)
            {
                m_regionUnavailable++;
                LogThrottled("region-list-failed", "读取客户端列表失败：" + ex.GetType().Name + " " + ex.Message, 5000, error: true);
                return regions;
            }
            // A null id list is treated like an empty one: no regions and no unknown clients.
            if (ids == null) return regions;

            for (int i = 0; i < ids.Count; i++)
            {
                var clientId = ids[i];
                Vector3 position;
                string reason;
                // A client without a position goes into the unknown set, not the region list.
                // TickHost then preserves what it already has.
                if (!m_regions.TryGetClientPosition(clientId, out position, out reason))
                {
                    unavailable.Add(clientId);
                    m_regionUnavailable++;
                    LogThrottled("region:" + clientId.ToString(),
                        "clientId=" + clientId.ToString() + " 的联机角色位置未知（" + reason +
                        "）→ 本帧保留它上一次的分配，不新增也不删除", 5000);
                    continue;
                }
                regions.Add(new CreatureRegion(clientId, position, m_options.RegionRadius));
            }
            return regions;
        }

        private void SynchronizeKeys(List<CreatureStateRecord> creatures)
        {
            // Tokens are compared by reference, so two distinct engine objects never share a key,
            // even if their Equals says they are equal.
            var live = new HashSet<object>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < creatures.Count; i++)
            {
                var record = creatures[i];
                if (record == null) continue;
                var token = record.Token;
                if (token == null)
                {
                    m_recordsSkipped++;
                    LogThrottled("record-no-token", "主机生物记录缺少身份令牌（模板 " + (record.TemplateName ?? string.Empty) + "）→ 跳过它（不伪造网络 id）", 5000, error: true);
                    continue;
                }
                int key;
                // Keys start at 1 and only grow. A token keeps its key for as long as it appears
                // in every capture, so zero always means no key was assigned.
                if (!m_keyByToken.TryGetValue(token, out key))
                {
                    key = m_nextKey++;
                    m_keyByToken.Add(token, key);
                }
                record.Key = key;
                live.Add(token);
            }

            var dead = new List<object>();
            // A token missing from one capture loses its key. If the same object shows up again
            // later, it gets a new key.
            foreach (var pair in m_keyByToken) if (!live.Contains(pair.Key)) dead.Add(pair.Key);
            for (int i = 0; i < dead.Count; i++) m_keyByToken.Remove(dead[i]);
        }

        /// <summary>Engine token for a host creature key from the latest capture.</summary>
        public bool TryGetHostCreatureToken(int key, out object token, out string reason)
        {
            token = null;
            reason = null;
            // Keys are always at least 1, so zero and negative keys are rejected before the
            // lookup.
            if (key <= 0) { reason = "生物网络键 " + key.ToString() + " 非法（必须 > 0）"; return false; }
            CreatureStateRecord record;
            if (!m_creaturesByKey.TryGetValue(key, out record) || record == null || record.Token == null)
            {
                reason = "主机当前没有生物网络键 " + key.ToString() + "（还没同步 / 已移除）";
                return false;
            }
            token = record.Token;
            return true;
        }

        /// <summary>Reverse lookup the roled hit resolvers use to turn their engine response into the host's network key.</summary>
        public bool TryGetHostCreatureKey(object token, out int key)
        {
            key = 0;
            return token != null && m_keyByToken.TryGetValue(token, out key) && key > 0;
        }

        public int HostCreatureCount { get { return m_creaturesByKey.Count; } }

        /// <summary>
        /// This is a linear scan for each key, so a snapshot costs keys × creatures comparisons.
        /// </summary>
        private static CreatureStateRecord FindByKey(List<CreatureStateRecord> creatures, int key)
        {
            for (int i = 0; i < creatures.Count; i++)
                if (creatures[i] != null && creatures[i].Key == key) return creatures[i];
            return null;
        }

        private bool SendFullSnapshot(int clientId, List<int> keys, List<CreatureStateRecord> creatures)
        {
            var entries = new List<CreatureSyncEntry>(keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                var record = FindByKey(creatures, keys[i]);
                if (record != null) entries.Add(new CreatureSyncEntry(CreatureSyncAction.Add, record));
            }
            return SendEntries(clientId, entries, true);
        }

        /// <summary>
        /// Send the entries split into batches of at most 64 records. One batch is exactly one send.
        /// </summary>
        private bool SendEntries(int clientId, List<CreatureSyncEntry> entries, bool fullSnapshot)
        {
            // An empty delta is a no-op that reports success. An empty full snapshot still sends
            // one frame, flagged full and last, which tells the client to trim everything.
            if (!fullSnapshot && (entries == null || entries.Count == 0)) return true;
            // One id for the whole snapshot: a client retains records across its chunks until the final batch, and
            // only a new id restarts that carry-over. Delta batches carry no id (find-or-create is idempotent).
            var snapshotId = fullSnapshot ? ++m_snapshotSequence : 0;

            int start = 0;
            bool ok = true;
            do
            {
                // Example: 150 entries go out as batches of 64, 64 and 22. Every batch carries
                // flag 1 when the send is a full snapshot, and only the 22-record batch carries
                // flag 2 (last).
                var count = entries == null ? 0 : Math.Min(64, entries.Count - start);
                var slice = new List<CreatureSyncEntry>(count);
                for (int i = 0; i < count; i++) slice.Add(entries[start + i]);
                var isLast = entries == null || start + count >= entries.Count;
                byte flags = 0;
                if (fullSnapshot) flags |= 1;
                if (isLast) flags |= 2;

                byte[] payload;
                try { payload = CreatureSyncCodec.Encode(slice, m_serverTick, flags, snapshotId); }
                catch (Exception ex)
                {
                    m_encodeFailures++;
                    LogThrottled("encode-failed", "生物同步载荷编码失败（本批不发）：" + ex.GetType().Name + " " + ex.Message, 5000, error: true);
                    // An encode failure returns at once. Batches already sent stay sent, but the
                    // caller treats the whole send as failed.
                    return false;
                }

                // A failure mid-snapshot leaves the client holding earlier chunks with no last
                // batch. The retry uses a new id, and the client restarts its bookkeeping for it.
                if (!TrySendTo(clientId, payload))
                {
                    m_sendFailures++;
                    LogThrottled("send:" + clientId.ToString(),
                        "发给 clientId=" + clientId.ToString() + " 的生物记录发送失败（背压/连接不可用）→ 下一帧重试，不假装已发送", 3000, error: true);
                    ok = false;
                    break;
                }
                // This break keeps the loop condition from reading Count on a null list.
                if (entries == null || entries.Count == 0) break; // Empty snapshot = trim everything; one frame is it.
                start += count;
            }
            while (start < entries.Count);
            return ok;
        }

        public bool TrySendTo(int clientId, byte[] payload)
        {
            return m_transport != null &&
                   m_transport.TrySendTo(clientId, MessageType.CreatureState, payload);
        }

        private void TickClient(float deltaTime)
        {
            var nowMs = (long)(m_now * 1000.0);
            // When the world drives presentation from its own pump, the module does not advance it here.
            if (!m_world.ExternalPresentationPump)
                AdvanceReplicaPresentations(deltaTime, m_now);
            // Trimming runs at most once per ClientTrimIntervalMs, while presentation advances
            // every tick.
            if (nowMs - m_lastClientTrimMs < m_options.ClientTrimIntervalMs) return;
            m_lastClientTrimMs = nowMs;

            int removed;
            string reason;
            // A negative count from the world means failure, and interpolation pruning is skipped
            // for this pass.
            removed = m_world.TrimReplicasTo(new HashSet<int>(m_replicas.Keys), out reason);
            if (removed > 0) m_unassignedTrimmed += removed;
            if (removed < 0) { LogThrottled("trim-failed", "清理非主机分配的生物失败：" + reason, 5000, error: true); return; }
            // Interpolation entries whose replica is gone are dropped so they do not keep being
            // presented.
            m_interpolation.CopyKeys(m_presentationKeys);
            for (int i = 0; i < m_presentationKeys.Count; i++)
                if (!m_replicas.ContainsKey(m_presentationKeys[i])) m_interpolation.Remove(m_presentationKeys[i]);
        }

        /// <summary>
        /// Short-lived, discontinuity-bounded presentation smoothing for assigned replica creatures. The host record
        /// state remains authoritative; large disagreement or non-contiguous territory always snaps.
        /// </summary>
        private void AdvanceReplicaPresentations(float deltaTime, double now)
        {
            if (m_replicas.Count == 0) return;
            m_snapEvents.Clear();
            m_interpolation.Advance(now, deltaTime, m_snapEvents);
            for (int i = 0; i < m_snapEvents.Count; i++)
            {
                m_interpolationSnaps++;
                LogThrottled("interp-snap:" + m_snapEvents[i].Key.ToString(),
                    "生物插值误差 " + m_snapEvents[i].ErrorMeters.ToString("0.##") + " m 超过对齐阈值 " +
                    3f.ToString() +
                    " m → key=" + m_snapEvents[i].Key.ToString() + " 直接对齐一次（丢包过久 / 传送 / 模板重建）", 5000);
            }
            // The loop runs over a copied key list, so removing entries inside it does not disturb
            // the iteration.
            m_interpolation.CopyKeys(m_presentationKeys);
            for (int i = 0; i < m_presentationKeys.Count; i++)
            {
                var key = m_presentationKeys[i];
                // Keys with interpolation history but no replica are left alone here; the trim
                // pass prunes them.
                if (!m_replicas.ContainsKey(key)) continue;
                // Local Mount actor: rides smoothly through the same ~30 Hz stream, never snap-teleports
                // (av-0012). Remote players keep their ordinary snap behaviour.
                m_interpolation.SetAlwaysSmooth(key, m_world.IsLocalMountReplica(key));
                Vector3 position;
                Quaternion rotation;
                Vector3 velocity;
                Vector2 look;
                string applyReason;
                // Presentation is applied only when interpolation has a value. A failure drops the
                // replica and asks for a full resync.
                if (m_interpolation.TryGetPresentation(key, out position, out rotation, out velocity, out look) &&
                    !m_world.TryApplyReplicaPresentation(key, position, rotation, velocity, look, out applyReason))
                {
                    m_presentationFailures++;
                    m_replicas.Remove(key);
                    m_interpolation.Remove(key);
                    LogThrottled("presentation-failed:" + key.ToString(),
                        "施加生物插值失败 key=" + key.ToString() + "：" + applyReason + " → 丢掉本地引用并请求主机重发全量", 5000, error: true);
                    RequestResync("施加插值失败 key=" + key.ToString());
                }
            }
        }

        private void ApplyBatch(CreatureState message)
        {
            CreatureSyncCodec.CreatureBatch batch;
            string reason;
            if (!CreatureSyncCodec.TryConvert(message, out batch, out reason))
            {
                m_decodeFailures++;
                LogThrottled("decode-failed", "生物记录解码失败（整批丢弃）：" + reason, 5000, error: true);
                RequestResync("解码失败");
                return;
            }
            // While the world is not ready, even a decoded batch is cached rather than applied.
            if (!m_worldReady || !m_world.HasWorld)
            {
                // The host still believes this client got its natural respawn seed. A join racing the client's world
                // load must not lose that seed: cache the batch as a deferred baseline and apply it the moment the
                // new generation trims and accepts records. Keep requesting a fresh full snapshot too (av-0035).
                DeferBatch(batch, m_worldReady ? "世界当前不可操作（Project 已卸载/换新）" : "世界还没加载完（世界传输/导入中）");
                return;
            }

            if (batch.IsFullSnapshot)
            {
                // Once a real snapshot is flowing it supersedes anything still cached from before the world became
                // operable: applying both would let the stale cache's final batch trim away the live ones.
                if (HasDeferredRecords())
                {
                    // A live snapshot that shares its id with the cached one may be missing the
                    // chunks that only reached the cache. After its final batch, one more full
                    // resync is requested.
                    var carriedOver = m_deferredSnapshotId != 0 && batch.SnapshotId == m_deferredSnapshotId;
                    ClearDeferredRecords("实时全量快照已到达（缓存的旧快照被取代）");
                    if (carriedOver) m_snapshotResyncRequired = true;
                }
                // A (re)starting snapshot restarts its own bookkeeping. While the snapshot keeps flowing the set
                // keeps accumulating across its chunk batches; a pump that only carries over retained records (no
                // id) never clears what earlier chunks already contributed.
                if (batch.SnapshotId != m_fullSnapshotId)
                {
                    if (m_fullSnapshotId != 0) m_snapshotRestarts++;
                    m_fullSnapshotId = batch.SnapshotId;
                    m_fullSnapshotKeys = new HashSet<int>();
                }
                else if (m_fullSnapshotKeys == null)
                {
                    m_fullSnapshotKeys = new HashSet<int>();
                }
            }
            for (int i = 0; i < batch.Entries.Count; i++)
            {
                var entry = batch.Entries[i];
                var record = entry.Record;
                bool applied = true;
                switch (entry.Action)
                {
                    case CreatureSyncAction.Add:
                        applied = ApplyAdd(record);
                        break;
                    case CreatureSyncAction.Update:
                        ApplyUpdate(record);
                        break;
                    case CreatureSyncAction.Remove:
                        ApplyRemove(record.Key);
                        break;
                }
                // Only successfully created Adds, plus Updates and Removes, enter the snapshot
                // set. A failed create is therefore trimmed at the final batch.
                if (batch.IsFullSnapshot && applied) m_fullSnapshotKeys.Add(record.Key);
            }

            // Trim and pruning happen only on the final batch. Earlier chunks just accumulate
            // keys.
            if (batch.IsFullSnapshot && batch.IsLastBatch)
            {
                int removed;
                string trimReason;
                removed = m_world.TrimReplicasTo(m_fullSnapshotKeys, out trimReason);
                if (removed > 0) m_unassignedTrimmed += removed;
                if (removed < 0) LogThrottled("snapshot-trim-failed", "全量快照后清理失败：" + trimReason, 5000, error: true);

                // A snapshot removal wins over an equal Add id (its host removed it after capture). Drop the replica
                // even if the world trim above is failing, so no removed creature lingers client-side.
                var remove = new List<int>(m_replicas.Keys);
                for (int i = 0; i < remove.Count; i++)
                {
                    // Replicas not confirmed by this snapshot are dropped locally whether or not
                    // the world trim succeeded.
                    if (m_fullSnapshotKeys.Contains(remove[i])) continue;
                    m_replicas.Remove(remove[i]);
                    m_interpolation.Remove(remove[i]);
                }
                // Resetting to 0 means the next snapshot batch always starts fresh bookkeeping.
                m_fullSnapshotId = 0;
                m_fullSnapshotKeys = null;

                if (m_snapshotResyncRequired)
                {
                    m_snapshotResyncRequired = false;
                    RequestResync("全量快照有批次在世界就绪前被缓存过，需要完整重发一次");
                }
            }
        }

        private void DeferBatch(CreatureSyncCodec.CreatureBatch batch, string reason)
        {
            m_preWorldBatches++;
            m_preWorldRecords += batch.Entries.Count;
            // Every deferred batch also schedules a forced resync for when the world becomes
            // ready.
            m_resyncWhenWorldReady = true;
            m_resyncWhenWorldReadyReason = reason;
            if (batch.IsFullSnapshot)
            {
                // A new snapshot restarts a chunk set that came from the same world generation. Its final batch is
                // the only thing allowed to make that set authoritative; earlier chunks still land in the caches.
                if (batch.SnapshotId != m_deferredSnapshotId)
                {
                    ClearDeferredRecords("开始缓存新的全量快照 id=" + batch.SnapshotId.ToString());
                    m_deferredSnapshotId = batch.SnapshotId;
                }
                AppendDeferred(batch.Entries);
                // Only the final batch marks the cache complete. Without it, ApplyDeferredBatches
                // discards everything.
                if (batch.IsLastBatch) m_deferredSnapshotComplete = true;
            }
            else
            {
                // Last record wins for Add/Update. Remove wins until a later Add recreates it, matching host order.
                AppendDeferred(batch.Entries);
            }
            LogThrottled("pre-world-batch", "收到生物记录批次（" + batch.Entries.Count.ToString() + " 条 / 全量=" +
                batch.IsFullSnapshot.ToString() + "）但" + reason + " → 整批缓存，等世界就绪后落地（已累计 " +
                m_preWorldBatches.ToString() + " 批 / " + m_preWorldRecords.ToString() + " 条；缓存 " +
                DeferredRecordCount().ToString() + " 条）；世界就绪后还会重拿一次全量刷新位置", 5000);
        }

        private int DeferredRecordCount()
        {
            return m_deferredAdds.Count + m_deferredUpdates.Count + m_deferredRemoves.Count;
        }

        private bool HasDeferredRecords()
        {
            return DeferredRecordCount() > 0;
        }

        private void ClearDeferredRecords(string reason)
        {
            var cleared = DeferredRecordCount();
            m_deferredAdds.Clear();
            m_deferredUpdates.Clear();
            m_deferredRemoves.Clear();
            m_deferredSnapshotId = 0;
            m_deferredSnapshotComplete = false;
            if (cleared > 0) Info("清掉缓存中的 " + cleared.ToString() + " 条生物记录（" + reason + "）");
        }

        private void AppendDeferred(List<CreatureSyncEntry> entries)
        {
            var count = entries == null ? 0 : entries.Count;
            for (int i = 0; i < count; i++)
            {
                var entry = entries[i];
                var record = entry.Record;
                if (record == null) continue;
                // The cap of 512 counts adds, updates and removes together. Reaching it clears the
                // whole cache and skips the rest of the batch, and the next world-ready snapshot
                // rebuilds from scratch.
                if (DeferredRecordCount() >= MaxDeferredRecords)
                {
                    // Dropped counts the cleared cache plus the unprocessed tail of this batch.
                    // Example: a cache of 512 reached at i = 3 of 10 entries counts 512 + 7.
                    m_deferredDropped += DeferredRecordCount();
                    // The incoming batch that tripped the cap is dropped too: it alone must not decide removal
                    // contents, which would trim away live creatures the client already confirmed (av-0055).
                    var discarded = count - i;
                    m_deferredDropped += discarded;
                    ClearDeferredRecords("缓存超过上限 " + MaxDeferredRecords.ToString() + " 条");
                    m_resyncWhenWorldReady = true;
                    m_resyncWhenWorldReadyReason = "世界就绪前的生物记录缓存溢出（已丢弃 " + m_deferredDropped.ToString() + " 条）";
                    LogThrottled("deferred-overflow", "世界就绪前缓存的生物记录超过上限 " + MaxDeferredRecords.ToString() +
                        " 条 → 丢掉缓存（世界就绪后按全量快照重建），累计丢弃 " + m_deferredDropped.ToString() + " 条", 5000, error: true);
                    return;
                }
                switch (entry.Action)
                {
                    case CreatureSyncAction.Add:
                        // An Add replaces any cached Remove or Update for the key. A Remove
                        // replaces any cached Add or Update.
                        m_deferredRemoves.Remove(record.Key);
                        m_deferredUpdates.Remove(record.Key);
                        m_deferredAdds[record.Key] = record;
                        break;
                    case CreatureSyncAction.Remove:
                        m_deferredAdds.Remove(record.Key);
                        m_deferredUpdates.Remove(record.Key);
                        m_deferredRemoves.Add(record.Key);
                        break;
                    default:
                        // An Update for a key with a cached Add is discarded, since the Add
                        // already carries the full state. An Update after a cached Remove is kept
                        // alongside that Remove.
                        if (!m_deferredAdds.ContainsKey(record.Key)) m_deferredUpdates[record.Key] = record;
                        break;
                }
            }
        }

        private void ApplyDeferredBatches()
        {
            if (!HasDeferredRecords()) return;
            // Partial caches are never applied, because their final trim would remove live
            // replicas missing from the set.
            if (!m_deferredSnapshotComplete)
            {
                // A snapshot's trim is only correct against the whole creature set. If the final batch never made
                // it, applying what did arrive would remove the rest of a live world - so the cache is discarded
                // and the full snapshot is simply requested again instead.
                var dropped = DeferredRecordCount();
                m_deferredDropped += dropped;
                ClearDeferredRecords("世界就绪时缓存的记录不是一份完整全量快照");
                m_resyncWhenWorldReady = true;
                m_resyncWhenWorldReadyReason = "世界就绪时缓存的生物记录不完整（缺全量快照尾批）";
                LogThrottled("deferred-incomplete", "世界就绪时缓存的生物记录不是一份完整全量快照（" + dropped.ToString() +
                    " 条）→ 丢掉缓存并请求全量（不拿半个集合裁剪世界实体），累计丢弃 " + m_deferredDropped.ToString() + " 条", 5000, error: true);
                return;
            }

            var applied = new HashSet<int>();
            var applyCount = 0;
            if (m_deferredAdds.Count > 0)
            {
                var adds = new List<CreatureStateRecord>(m_deferredAdds.Values);
                for (int i = 0; i < adds.Count; i++)
                {
                    var record = adds[i];
                    if (ApplyAdd(record)) { applied.Add(record.Key); applyCount++; }
                }
            }
            if (m_deferredUpdates.Count > 0)
            {
                var updates = new List<CreatureStateRecord>(m_deferredUpdates.Values);
                for (int i = 0; i < updates.Count; i++)
                {
                    var record = updates[i];
                    // Keys created by a deferred Add skip their deferred Update.
                    if (applied.Contains(record.Key)) continue;
                    ApplyUpdate(record);
                    applied.Add(record.Key);
                    applyCount++;
                }
            }
            if (m_deferredRemoves.Count > 0)
            {
                // Removes run last. A key left with both an Update and a Remove therefore ends up
                // removed.
                foreach (var key in new List<int>(m_deferredRemoves)) ApplyRemove(key);
            }
            m_deferredApplied += applyCount;
            ClearDeferredRecords("缓存记录已落地");

            // Once the complete cached snapshot is replayed, trim the whole pre-existing world, not only those keys:
            // that is the same baseline ownership a real world-ready snapshot would have established.
            int removed;
            string trimReason;
            // The trim keeps only keys restored from the cache. Replicas that already existed are
            // removed if the cache did not contain them.
            removed = m_world.TrimReplicasTo(applied, out trimReason);
            if (removed > 0) m_unassignedTrimmed += removed;
            if (removed < 0) LogThrottled("deferred-trim-failed", "缓存记录落地后清理失败：" + trimReason, 5000, error: true);
            LogThrottled("deferred-applied", "世界就绪 → 已把缓存的 " + applyCount.ToString() + " 条生物记录落成复制体（replicas=" +
                m_replicas.Count.ToString() + "，其中 " + applied.Count.ToString() + " 条来自这份快照）；随后再请求一次全量刷新位置", 5000);
        }

        private bool ApplyAdd(CreatureStateRecord record)
        {
            var wasKnown = m_replicas.ContainsKey(record.Key);
            string reason;
            if (!m_world.TryCreateReplica(record, out reason))
            {
                m_createFailures++;
                // The create failure is logged only the first time for each key, until a later
                // create succeeds.
                if (m_failedKeys.Add(record.Key))
                    LogThrottled("create:" + record.Key.ToString(),
                        "创建生物复制体失败 key=" + record.Key.ToString() + " 模板=" + (record.TemplateName ?? string.Empty) +
                        "：" + reason + " → 请求主机重发全量（不伪造本地生物）", 5000, error: true);
                // A failed create also drops any existing replica for the key, so a replaced
                // creature never keeps stale state.
                m_replicas.Remove(record.Key);
                m_interpolation.Remove(record.Key);
                RequestResync("创建复制体失败 key=" + record.Key.ToString());
                return false;
            }
            m_failedKeys.Remove(record.Key);
            // A clone is stored so that later changes to the decoded record cannot alter the
            // replica state.
            m_replicas[record.Key] = record.Clone();
            // A Remove on the wire or a new generation drops Remove(key) above; a later Add/replacement must become a
            // fresh interpolation history, not extrapolate from the old behaviour state (av-0009).
            if (m_interpolation.Contains(record.Key))
                m_interpolation.Observe(record, m_now);
            else
                m_interpolation.Seed(record, m_now);
            // An Add for a key already held counts as a duplicate, the expected case after a
            // rejoin or a repeated snapshot.
            if (wasKnown) m_duplicateAdds++;
            else m_addsApplied++;
            return true;
        }

        private void ApplyUpdate(CreatureStateRecord record)
        {
            if (!m_replicas.ContainsKey(record.Key))
            {
                // An update is a complete, authoritative state. When its record still carries the engine blueprint
                // template, self-heal a replica from it exactly like the npc-sync client (NpcStateChannel records
                // carry model/template/clothes as full state): we lose state continuity but gain convergence instead
                // of waiting on an unreliable transport's rare Add frame. Without a template nothing can be created
                // honestly, so that case keeps the orphan + resync behaviour of before.
                string recoverReason = "记录没有生物模板名（无法创建复制体）";
                // Recovery requires a non-blank template name. Otherwise the preset reason is
                // kept, and the update is ignored with a resync request.
                if (!string.IsNullOrWhiteSpace(record.TemplateName) && m_world.TryCreateReplica(record, out recoverReason))
                {
                    m_replicas[record.Key] = record.Clone();
                    m_interpolation.Seed(record, m_now);
                    m_orphanUpdatesRecovered++;
                    LogThrottled("orphan-recovered:" + record.Key.ToString(),
                        "收到未知生物 key=" + record.Key.ToString() + " 的更新（模板=" + record.TemplateName +
                        "）→ 按记录里的完整状态自愈创建复制体（已累计 " + m_orphanUpdatesRecovered.ToString() +
                        " 次；不请求全量、不跑本地生成）", 5000);
                    return;
                }
                m_orphanUpdates++;
                LogThrottled("orphan-update:" + record.Key.ToString(),
                    "收到未知生物 key=" + record.Key.ToString() + " 的状态更新（本端还没有复制体）：" + recoverReason + " → 忽略并请求主机重发全量", 5000);
                RequestResync("未知复制体的更新 key=" + record.Key.ToString());
                return;
            }
            string reason;
            if (!m_world.TryApplyReplicaState(record, out reason))
            {
                m_applyFailures++;
                // A replica whose state failed to apply is dropped locally before the resync, so
                // nothing stays stuck.
                m_replicas.Remove(record.Key);
                m_interpolation.Remove(record.Key);
                LogThrottled("apply:" + record.Key.ToString(),
                    "施加生物状态失败 key=" + record.Key.ToString() + "：" + reason + " → 丢掉本地引用并请求主机重发全量（不保留一个卡住的复制体）", 5000, error: true);
                RequestResync("施加状态失败 key=" + record.Key.ToString());
                return;
            }
            m_replicas[record.Key] = record.Clone();
            m_interpolation.Observe(record, m_now);
            m_updatesApplied++;
        }

        private void ApplyRemove(int key)
        {
            // A remove for an unknown key is counted and ignored, and no resync is requested.
            if (!m_replicas.Remove(key))
            {
                // A duplicated or reordered Remove for an identity this client already dropped (or learnt only as a
                // bare memberless key): there is no local record to converge, so no full snapshot is justified (av-0063).
                m_orphanRemoves++;
                LogThrottled("orphan-remove:" + key.ToString(),
                    "收到未知生物 key=" + key.ToString() + " 的删除（本端没有它的复制体）→ 忽略（无需请求全量；删除本身是幂等的）", 5000);
                return;
            }
            // Interpolation and the replica entry are dropped before the world removal. If that
            // removal fails, the module no longer tracks the key, and only a later trim can clean
            // it up.
            m_interpolation.Remove(key);
            string reason;
            if (!m_world.TryRemoveReplica(key, out reason))
            {
                m_removeFailures++;
                LogThrottled("remove:" + key.ToString(), "删除生物复制体失败 key=" + key.ToString() + "：" + reason, 5000, error: true);
                return;
            }
            m_removesApplied++;
        }

        private void RequestResync(string reason)
        {
            SendResyncRequest(reason, false);
        }

        private void SendResyncRequest(string reason, bool force)
        {
            // Without a connected transport nothing is sent and the throttle timer stays
            // unchanged.
            if (m_transport == null || !m_transport.IsConnected) return;
            var nowMs = (long)(m_now * 1000.0);
            // Requests are limited to one per ResyncRequestIntervalMs, except forced world-ready
            // requests. A throttled request is simply dropped, not queued.
            if (!force && nowMs - m_lastResyncRequestMs < m_options.ResyncRequestIntervalMs) return;
            m_lastResyncRequestMs = nowMs;
            m_resyncRequests++;

            var request = new CreatureResyncRequest { Reason = reason ?? string.Empty };
            if (!m_transport.TrySend(MessageType.CreatureResyncRequest, request.ToByteArray()))
            {
                LogThrottled("resync-send-failed", "生物全量重发请求发送失败（" + reason + "）", 3000, error: true);
                return;
            }
            LogThrottled("resync-sent", "已请求主机重发生物全量（" + reason + "）", 2000);
        }

        /// <summary>The local world cannot be read at all (Project empty/unloaded). Drop the old world's replica refs
        /// and wait for a fresh generation before requesting a snapshot — creature presentation also needs topology
        /// re-init (actor/skin/model/bones/body/mass), which is a documented single-user limitation, not done here.</summary>
        private void ForgetClientReplicas(string reason)
        {
            var count = m_replicas.Count;
            m_replicas.Clear();
            m_interpolation.Clear();
            m_fullSnapshotId = 0;
            m_fullSnapshotKeys = null;
            m_snapshotResyncRequired = false;
            ClearDeferredRecords("世界不可用，丢掉旧世界的缓存记录");
            m_resyncWhenWorldReady = true;
            m_resyncWhenWorldReadyReason = reason;
            if (count > 0) Info("清掉 " + count.ToString() + " 个生物复制体引用（" + reason + "）；世界就绪后请求全量");
        }

        private void ClearClientReplicas(string reason)
        {
            string trimReason;
            if (m_world.TrimReplicasTo(new HashSet<int>(), out trimReason) < 0)
                LogThrottled("clear-failed", "清理复制体失败：" + trimReason, 5000, error: true);
            var count = m_replicas.Count;
            m_replicas.Clear();
            m_interpolation.Clear();
            m_fullSnapshotId = 0;
            m_fullSnapshotKeys = null;
            m_snapshotResyncRequired = false;
            ClearDeferredRecords("清掉复制体时一起丢掉缓存记录");
            if (count > 0) Info("清掉 " + count.ToString() + " 个生物复制体：" + reason);
        }

        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            m_clientJoins++;
            // A joining id starts with no sent set, so the snapshot that follows treats every
            // record as new.
            m_sentByClient.Remove(clientId); // Never stream old identity sets into a new client label.
            m_sendStatesByClient.Remove(clientId);
            m_fullSnapshotPending.Add(clientId);
            Info("玩家端加入 clientId=" + clientId.ToString() + "（" + (name ?? string.Empty) + "）→ 下一次扫描给它发区域内的全量生物记录" +
                 (rejoin ? "（重连：客户端可能已有复制体，Add 幂等去重）" : string.Empty));
        }

        private void HandleClientLeft(int clientId, string reason)
        {
            m_clientLeaves++;
            m_sentByClient.Remove(clientId);
            m_sendStatesByClient.Remove(clientId);
            // The pending snapshot is cancelled so a later pump does not send to an id that has
            // left.
            m_fullSnapshotPending.Remove(clientId);
            // No outbound removals are emitted on failure/timeout disconnect: the client's own local state went with
            // the connection. Its identity assignment is simply forgotten (documented ownership policy).
            Warn("玩家端离开 clientId=" + clientId.ToString() + "（" + (reason ?? string.Empty) + "）→ 忘掉它的生物分配（不向已断开的连接发送删除）");
        }

        public string StatusLine()
        {
            if (m_host)
            {
                return "creature-spawn: host creatures=" + m_keyByToken.Count.ToString() +
                       " clients=" + m_sentByClient.Count.ToString() +
                       " adds=" + m_addsSent.ToString() + " updates=" + m_updatesSent.ToString() +
                       " removes=" + m_removesSent.ToString() + " full=" + m_fullSnapshotsSent.ToString() +
                       " sendFail=" + m_sendFailures.ToString() + " encodeFail=" + m_encodeFailures.ToString() +
                       " wrongDirection=" + m_wrongDirectionFrames.ToString() + " regionUnknown=" + m_regionUnavailable.ToString() +
                       " captureFail=" + m_captureFailures.ToString() + " skipped=" + m_recordsSkipped.ToString() +
                       " tierIdle=" + m_tierSends[0].ToString() +
                       " tierFar=" + m_tierSends[1].ToString() +
                       " tierMid=" + m_tierSends[2].ToString() +
                       " tierNear=" + m_tierSends[3].ToString() +
                       " tierPriority=" + m_tierSends[4].ToString() +
                       " sendRate=" + m_lastSendRatePerSecond.ToString() + "/s" +
                       " initial=" + m_initialSends.ToString() +
                       " stateChange=" + m_stateChangeSends.ToString() +
                       " change=" + m_changeSends.ToString() +
                       " heartbeat=" + m_heartbeatSends.ToString() +
                       " budgetSkip=" + m_budgetSkipped.ToString() +
                       " joins=" + m_clientJoins.ToString() + " leaves=" + m_clientLeaves.ToString();
            }
            return "creature-spawn: client replicas=" + m_replicas.Count.ToString() +
                   " adds=" + m_addsApplied.ToString() + " updates=" + m_updatesApplied.ToString() +
                   " removes=" + m_removesApplied.ToString() + " duplicateAdds=" + m_duplicateAdds.ToString() +
                   " createFail=" + m_createFailures.ToString() + " applyFail=" + m_applyFailures.ToString() +
                   " removeFail=" + m_removeFailures.ToString() + " orphanUpdate=" + m_orphanUpdates.ToString() +
                   " orphanRecovered=" + m_orphanUpdatesRecovered.ToString() +
                   " orphanRemove=" + m_orphanRemoves.ToString() + " trimmed=" + m_unassignedTrimmed.ToString() +
                   " decodeFail=" + m_decodeFailures.ToString() + " resync=" + m_resyncRequests.ToString() +
                   " preWorldBatches=" + m_preWorldBatches.ToString() + " preWorldRecords=" + m_preWorldRecords.ToString() +
                   " deferredApplied=" + m_deferredApplied.ToString() + " deferredDropped=" + m_deferredDropped.ToString() +
                   " worldReadyResync=" + m_worldReadyResyncs.ToString() +
                   " snaps=" + m_interpolationSnaps.ToString() +
                   " presentFail=" + m_presentationFailures.ToString() +
                   " snapshotRestarts=" + m_snapshotRestarts.ToString();
        }

        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null)
            {
                try { m_transport.ClientJoined -= HandleClientJoined; } catch (Exception) { }
                try { m_transport.ClientLeft -= HandleClientLeft; } catch (Exception) { }
            }
            if (m_messages != null)
            {
                m_messages.Registry.UnregisterOwner(ModuleId);
                m_messages = null;
            }
            // Replicas are cleared while the world reference is still in use, before suppression
            // is released below.
            if (m_replicas.Count > 0) ClearClientReplicas("模块下线");
            // Switch the engine back to its native creature model (respawn allowed again) for the rest of the session.
            try
            {
                string deactivateReason;
                // BeginTick with host and client both false puts the world back to local
                // generation.
                m_world.BeginTick(false, false, m_now, out deactivateReason);
                Warn("模块下线 → 已关闭客户端复制抑制（引擎原生生成恢复；生物同步不再工作：" + deactivateReason + "）");
            }
            catch (Exception ex)
            {
                // Detach must still clear local state even when releasing the spawn suppression fails.
                Error("模块下线时关闭复制抑制失败（引擎会保持当前的生成抑制状态）：" + ex.GetType().Name + " " + ex.Message);
            }
            m_sentByClient.Clear();
            m_sendStatesByClient.Clear();
            m_fullSnapshotPending.Clear();
            m_keyByToken.Clear();
            m_hostCapture.Clear();
            m_interpolation.Clear();
            ClearDeferredRecords("模块下线");
            m_transport = null;
            m_attached = false;
            Info("生物同步模块下线（" + reason.ToString() + "）：只清理本模块自己的状态");
        }

        private void Info(string message) { if (m_context != null) m_context.Diagnostics.Info(m_descriptor.Id, message); }
        private void Warn(string message) { if (m_context != null) m_context.Diagnostics.Warn(m_descriptor.Id, message); }
        private void Error(string message) { if (m_context != null) m_context.Diagnostics.Error(m_descriptor.Id, message, null); }

        private void LogThrottled(string key, string message, int intervalMs, bool error = false)
        {
            var now = (long)(m_now * 1000.0);
            long last;
            // Throttling is keyed separately for each message key and uses module time. The first
            // message under any key is always logged.
            if (m_lastLogTimes.TryGetValue(key, out last) && now - last < intervalMs) return;
            m_lastLogTimes[key] = now;
            if (error) Error(message);
            else Info(message);
        }

        void IMultiplayerModule.Tick(in ModuleTickContext tick) { Tick(tick); }

        /// <summary>
        /// Last sent values for each client and creature, which planning compares against to detect
        /// change.
        /// </summary>
        private sealed class HostSendState
        {
            public bool HasSent;
            public CreatureSyncTier Tier;
            public long LastSendMs;
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.Identity;
            public Vector3 Velocity;
            public float Health = 1f;
            public CreatureActivity LastActivity;
            public global::Engine.Vector2 LookAngles;
            public bool FeedOrder;
            public bool Shapeshifting;
        }
    }
}
