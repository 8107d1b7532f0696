/*
 * Keeps editable truth-table and memory-bank block contents in step between a host and its client
 * replicas, with per-cell revision numbers deciding which state wins. On a client, edits go out
 * through a request sink, and host broadcasts are applied passively only when their revision is
 * not below the highest one already applied. When the host does not accept an edit, the client
 * drops its replica copy. On the host, client and local edits pass a fixed chain of checks, are
 * merged into the captured host content, written back and given the next revision, which the
 * return value or the HostStateChanged event hands on. Pump must run each frame so that both
 * revision tables are discarded when the project or the role changes.
 */
using System;
using System.Collections.Generic;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    /// 可编辑内容（真值表 / 记忆库）的联机桥梁。
    ///
    /// 状态源是主机 Project，由主线程调用。<see cref="Pump"/> 在换局 / 换角色时作废 revision 表。
    /// 客户端：提交编辑、按 revision 应用主机广播、主机不接受时丢弃副本内容并提示。
    /// 主机：重判格子 / 距离 / contents / 基线，把用户编辑合并进主机内容，落地后经
    /// <see cref="HostStateChanged"/> 或返回值交给广播层。
    /// </summary>
    public sealed class EditableBlockBridge : IEditableBlockPort
    {
        /// <summary>广播收件人离编辑位置的距离平方上界。</summary>
        private const float MaxBroadcastDistanceSq = 4096f;

        /// <summary>revision 表过大时整表清空的上界。</summary>
        private const int MaxTrackedRevisions = 4096;

        /// <summary>
        /// Identifies one editable cell of one kind. All four parts take part in equality, so a
        /// truth table and a memory bank at the same coordinates keep separate revisions. Serves as
        /// the key of both revision tables.
        /// </summary>
        private readonly struct CellKey : IEquatable<CellKey>
        {
            public CellKey(int x, int y, int z, int kind) { X = x; Y = y; Z = z; Kind = kind; }

            public int X { get; }
            public int Y { get; }
            public int Z { get; }
            public int Kind { get; }

            public bool Equals(CellKey other) { return X == other.X && Y == other.Y && Z == other.Z && Kind == other.Kind; }
            public override bool Equals(object obj) { return obj is CellKey key && Equals(key); }
            /// <summary>
            /// Mixes the coordinates through the multiplier 397 and the kind through 31. Equal keys
            /// always hash alike, which is all the dictionaries rely on.
            /// </summary>
            public override int GetHashCode() { return (((X * 397) ^ Y) * 397) ^ Z ^ (Kind * 31); }
            public string Describe() { return X + "," + Y + "," + Z + ":" + EditableKinds.Name(Kind); }
        }

        /// <summary>
        /// Source of connected client ids, their player data, their avatar cells and the local
        /// player. It is required: the constructor throws on null.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        /// <summary>
        /// Decides whether a requester's distance to a cell is within reach. It is required.
        /// </summary>
        private readonly InteractionReachGate m_reachGate;
        /// <summary>
        /// Optional log sink. Log and LogProblem do nothing when it is null.
        /// </summary>
        private readonly IModuleDiagnostics m_diagnostics;
        private readonly string m_ownerId;

        /// <summary>
        /// Project seen by the last Pump. A different reference means a new session, and both
        /// revision tables are emptied.
        /// </summary>
        private GameEntitySystem.Project m_project;
        /// <summary>
        /// Role seen by the last Pump. It is compared each frame, so a switch between host and
        /// replica also empties the tables.
        /// </summary>
        private bool m_clientReplica;
        /// <summary>
        /// Where SubmitClientEdit sends requests. It is null until SetRequestSink is called, and a
        /// null sink makes every submit fail with module-detached.
        /// </summary>
        private IEditableRequestSink m_sink;

        // 客户端单调水位：收到过的最大 revision。
        private readonly Dictionary<CellKey, int> m_clientRevisions = new Dictionary<CellKey, int>();
        // 主机权威 revision。
        private readonly Dictionary<CellKey, int> m_hostRevisions = new Dictionary<CellKey, int>();

        // 问题日志节流。
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Minimum gap, in real-time milliseconds, between two warnings that share a key.
        /// </summary>
        private const int ProblemLogMs = 10000;

        /// <summary>
        /// Counters read only by Describe. They are plain increments and are never reset, not even
        /// when the revision tables are cleared.
        /// </summary>
        private long m_clientSubmits;
        private long m_clientSubmitFailures;
        private long m_clientNotReplica;
        private long m_clientNotConnected;
        private long m_clientStatesApplied;
        private long m_clientStatesStale;
        private long m_clientDrops;
        private long m_clientNotifyRejected;
        private long m_clientNotifyMissing;
        private long m_hostApplied;
        private long m_hostRejected;
        private long m_hostLocalApplied;
        private long m_hostLocalRejected;
        private long m_hostCaptures;
        private long m_hostCaptureFailures;
        private long m_recipients;
        private long m_recipientsSkipped;
        private long m_recipientsNoAvatar;
        private long m_revisionClears;
        private long m_broadcastEvents;
        private long m_broadcastFaults;

        public EditableBlockBridge(NetworkAvatarSpawner spawner, IModuleDiagnostics diagnostics, string ownerId,
            InteractionReachGate reachGate)
        {
            // Spawner and reach gate are required and diagnostics may be null. An empty owner id
            // falls back to a fixed name, which is used as the log source.
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_reachGate = reachGate ?? throw new ArgumentNullException(nameof(reachGate));
            m_diagnostics = diagnostics;
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "editable-sync" : ownerId;
        }

        /// <summary>主机落地成功后，把最终快照交给广播层。客户端副本内容改变不触发（那是被动应用的结果）。</summary>
        public event Action<EditableStateData> HostStateChanged;

        // ================================================================= 每帧：角色判定 / 换局

        public void Pump()
        {
            // Compares by reference, so any reloaded project object counts as a change. The first
            // call that sees a project also clears, which does nothing visible on empty tables.
            GameEntitySystem.Project project = Game.GameManager.Project;
            if (!ReferenceEquals(project, m_project)) { m_project = project; ResetRevisions("project-change"); }

            // The role is re-read every frame from the terrain subsystem. When the project has no
            // replica-aware terrain, this side counts as host.
            bool clientReplica = IsClientReplica(project);
            if (clientReplica != m_clientReplica) { m_clientReplica = clientReplica; ResetRevisions("role-change"); }
        }

        public void SetRequestSink(IEditableRequestSink sink)
        {
            m_sink = sink;
        }

        /// <summary>
        /// 换局 / 角色切换。清掉 revision 表，让它们回到按 base 内容判定的状态。
        /// 继续留着上一局 / 上一角色的 revision，会把新一局的编辑卡成旧 revision。
        /// </summary>
        private void ResetRevisions(string reason)
        {
            // The counts are taken before clearing only so the log can report them. Nothing is
            // logged when both tables were already empty.
            int client = m_clientRevisions.Count;
            int host = m_hostRevisions.Count;
            m_clientRevisions.Clear();
            m_hostRevisions.Clear();
            if (client > 0 || host > 0)
            {
                Log("可编辑内容 revision 表作废（" + reason + "）："
                    + "client=" + client + " host=" + host + "（之后按 base 内容重新判定，不把旧 revision 当当前值）");
            }
        }

        /// <summary>本机是否为客户端副本，由地形子系统判定。</summary>
        private static bool IsClientReplica(GameEntitySystem.Project project)
        {
            // Only the SuSubsystemTerrain subtype carries the replica flag. A plain terrain
            // subsystem or a null project reads as host.
            if (project != null && project.FindSubsystem<Game.SubsystemTerrain>(false) is SuSubsystemTerrain terrain)
            {
                return terrain.ClientReplica;
            }
            return false;
        }

        // ================================================================= 客户端：请求与应用

        /// <summary>客户端已应用的某可编辑格 revision；没有记录时为 0。</summary>
        public int GetClientRevision(int kind, int x, int y, int z)
        {
            // A missing entry reads as 0, the same value the host uses for a cell it has no
            // revision for. Both sides therefore start from the same baseline after a clear.
            return m_clientRevisions.TryGetValue(new CellKey(x, y, z, kind), out int revision) ? revision : 0;
        }

        /// <summary>
        /// 客户端：把面板上的编辑发往主机。只有发送成功才返回 true；失败时给出原因并记日志。
        /// 本地副本不在这里写。
        /// </summary>
        public bool SubmitClientEdit(int kind, int x, int y, int z, int contents, int baseRevision, byte[] baseData,
            byte[] data, out string reason)
        {
            reason = null;
            // The role is checked on every call rather than read from m_clientReplica, so a submit
            // made before the next Pump still sees the current role.
            if (!IsClientReplica(Game.GameManager.Project))
            {
                m_clientNotReplica++;
                reason = "not-client-replica";
                LogProblem("submit-not-replica", "可编辑内容提交被拒：本端不是客户端副本（"
                    + EditableKinds.Name(kind) + " @" + x + "," + y + "," + z + "）");
                return false;
            }

            // Copied to a local so that the null check and the submit use the same sink.
            IEditableRequestSink sink = m_sink;
            if (sink == null)
            {
                m_clientNotConnected++;
                reason = "module-detached";
                LogProblem("submit-no-sink", "可编辑内容提交失败：同步模块没有挂接（" + EditableKinds.Name(kind) + " @" + x + "," + y + "," + z
                    + "）→ 客户端不写本地副本（明确失败）");
                return false;
            }

            // The request carries the local reach with the true flag as its HasReach. The host
            // passes both to its reach gate when it checks distance.
            var request = new EditableEditRequestData(0, x, y, z, contents, kind, baseRevision, baseData, data,
                true, EngineReach.LocalReach());
            // On failure the sink's reason is passed out unchanged and nothing is written locally.
            // The replica changes only when the host's state comes back through
            // ApplyEditableState.
            if (!sink.TrySubmitBlockEdit(request, out reason))
            {
                m_clientSubmitFailures++;
                return false;
            }
            m_clientSubmits++;
            return true;
        }

        /// <summary>
        /// 客户端：应用主机下发的权威内容。
        ///
        /// revision 低于已应用值的广播视为过期、不覆盖（返回 Stale）；被动应用走
        /// <see cref="IEditableBlockContentHost.ApplyContent"/>（<c>notify=false</c>）。
        /// </summary>
        public EditableStateApplyOutcome ApplyEditableState(EditableStateData state, out string reason)
        {
            reason = null;
            // These early failures change no counter and no revision entry.
            if (state == null) { reason = "empty-state"; return EditableStateApplyOutcome.Failed; }
            if (!IsClientReplica(Game.GameManager.Project))
            {
                reason = "not-client-replica";
                return EditableStateApplyOutcome.Failed;
            }

            var cell = new CellKey(state.X, state.Y, state.Z, state.Kind);
            // Only a strictly lower revision is stale. With 3 applied, a broadcast of 3 is applied
            // again and one of 2 is refused. A cell with no entry accepts any revision, including
            // 0.
            if (m_clientRevisions.TryGetValue(cell, out int current) && state.Revision < current)
            {
                m_clientStatesStale++;
                reason = "revision " + state.Revision + " < 已应用 " + current;
                return EditableStateApplyOutcome.Stale;
            }

            // The lookup happens on each call, so the matching content subsystem must exist in the
            // current project. A missing one fails without recording the revision.
            IEditableBlockContentHost host = FindContentHost(Game.GameManager.Project, state.Kind);
            if (host == null)
            {
                reason = "subsystem-missing: " + EditableKinds.Name(state.Kind) + "（引擎注入未生效？）";
                return EditableStateApplyOutcome.Failed;
            }
            // notify=false marks this as a passive write. The revision is recorded only after the
            // write succeeds, so a failed write lets the same broadcast be applied later.
            if (!host.ApplyContent(state.X, state.Y, state.Z, state.Contents, state.Data, false, out reason))
            {
                return EditableStateApplyOutcome.Failed;
            }

            // This overwrites instead of taking a maximum, which gives the same result because
            // lower revisions were refused above.
            m_clientRevisions[cell] = state.Revision;
            m_clientStatesApplied++;
            return EditableStateApplyOutcome.Applied;
        }

        /// <summary>
        /// 主机不接受时：丢弃客户端副本的未经确认改动。
        /// 连同这格的 revision 记录一起清掉（否则下一次合法广播的旧 revision 还会被挡）。
        /// </summary>
        public void DropReplicaContent(int kind, int x, int y, int z, string reason)
        {
            // The entry is removed first, even when no content host is found, so the next host
            // broadcast for this cell is accepted whatever its revision.
            m_clientRevisions.Remove(new CellKey(x, y, z, kind));
            IEditableBlockContentHost host = FindContentHost(Game.GameManager.Project, kind);
            if (host == null)
            {
                LogProblem("drop-no-host", "丢弃副本内容失败：找不到 " + EditableKinds.Name(kind) + " 的副本子系统（@"
                    + x + "," + y + "," + z + "，" + reason + "）");
                return;
            }
            host.DropContent(x, y, z);
            m_clientDrops++;
            // The throttle key includes the coordinates. Drops at different cells are each logged,
            // while repeats at one cell within ten seconds are not.
            LogProblem("drop:" + x + "," + y + "," + z, "已丢弃副本内容 " + EditableKinds.Name(kind) + " @" + x + "," + y + "," + z + "（" + reason + "）");
        }

        /// <summary>
        /// 编辑未通过时记日志，并给本地玩家一条可见提示；取不到玩家或界面时只记日志。
        /// </summary>
        public void NotifyEditRejected(int kind, int x, int y, int z, string reason)
        {
            // The rejection is counted and logged before any UI lookup, so the reason is recorded
            // even when no message can be shown.
            m_clientNotifyRejected++;
            LogProblem("notify-reject", "可编辑内容编辑未通过：" + reason + " @" + x + "," + y + "," + z + " · " + EditableKinds.Name(kind));

            GameEntitySystem.Project project = Game.GameManager.Project;
            // With no project the method returns without raising the missing counter. Only a
            // missing player, a missing GUI or a display exception raises it.
            if (project == null)
            {
                return;
            }
            if (!m_spawner.TryGetLocalPlayer(project, out Game.PlayerData self, out string getReason))
            {
                m_clientNotifyMissing++;
                LogProblem("notify-no-player", "取不到本机玩家，无法显示编辑失败提示（" + getReason + "）；原因已写入日志");
                return;
            }
            Game.ComponentGui gui = self?.ComponentPlayer?.ComponentGui;
            if (gui == null)
            {
                m_clientNotifyMissing++;
                LogProblem("notify-no-gui", "本机玩家没有 ComponentGui，无法显示编辑失败提示；原因已写入日志");
                return;
            }

            string hint = "编辑未通过：" + reason;
            // Caps the shown text at 120 characters. A longer hint keeps its first 117 characters
            // plus three dots, which again totals 120.
            if (hint.Length > 120)
            {
                hint = hint.Substring(0, 117) + "...";
            }
            // A display exception is caught and counted, so rejection handling never throws back
            // into its caller.
            try
            {
                gui.DisplaySmallMessage(hint, global::Engine.Color.White, false, false);
            }
            catch (Exception e)
            {
                m_clientNotifyMissing++;
                LogProblem("notify-fault", "显示编辑失败提示异常（" + e.GetType().Name + " " + e.Message + "）；原因已写入日志");
            }
        }

        // ================================================================= 主机：应用客户端请求

        /// <summary>
        /// 主机：应用客户端的编辑请求。校验顺序：project / 主机角色 → 请求者在线且有角色 → 格子 → reach →
        /// contents / 种类 → 内容格式 → 主机内容基线 → 主机 revision 基线 → 落地 → 返回最终快照。
        ///
        /// 基线规则：主机这格 revision 为 0、请求 baseRev 为 0、且 base 内容与主机不一致时，单靠 base 内容比不出
        /// 基线，按 base 逐字节合并用户改动，并记一条问题日志。其余情况下 base 内容与主机不一致是冲突，明确拒绝。
        /// </summary>
        public bool TryApplyEditableEdit(int clientId, in EditableEditRequestData request, out EditableHostOutcome outcome,
            out string reason)
        {
            outcome = null;
            reason = null;

            GameEntitySystem.Project project = Game.GameManager.Project;
            if (project == null)
            {
                reason = "no-project: 没有加载中的 Project";
                m_hostRejected++;
                return false;
            }
            // A replica must never land content. This check comes before any player or terrain
            // lookup.
            if (IsClientReplica(project))
            {
                reason = "not-host: 客户端副本不能落地可编辑内容";
                m_hostRejected++;
                return false;
            }

            // The requester must have a spawned player with a body, because the reach check
            // measures from that body's position.
            if (!m_spawner.TryGet(clientId, out Game.PlayerData player) || player?.ComponentPlayer?.ComponentBody == null)
            {
                reason = "requester-missing: clientId=" + clientId + " 没有联机角色（未加入 / 已离开）";
                m_hostRejected++;
                return false;
            }
            Game.ComponentPlayer component = player.ComponentPlayer;

            Game.SubsystemTerrain terrain = project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
            {
                reason = "no-terrain: 主机地形子系统不可用";
                m_hostRejected++;
                return false;
            }

            // Coordinates are bounds-checked and the chunk must be loaded before any cell value is
            // read. An unloaded chunk is refused.
            int x = request.X, y = request.Y, z = request.Z;
            if (!terrain.Terrain.IsCellValid(x, y, z))
            {
                reason = "block-changed: 坐标越界 " + x + "," + y + "," + z;
                m_hostRejected++;
                return false;
            }
            if (terrain.Terrain.GetChunkAtCell(x, z) == null)
            {
                reason = "block-changed: 目标区块未加载 " + x + "," + y + "," + z;
                m_hostRejected++;
                return false;
            }

            // 先距离、后内容。
            var target = new global::Engine.Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
            // The reach gate gets the true distance, not its square, measured from the player's
            // body to the centre of the cell. It also gets the request's reach and whether the
            // project is in creative mode.
            float distance = global::Engine.MathUtils.Sqrt(global::Engine.Vector3.DistanceSquared(component.ComponentBody.Position, target));
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(project), distance, out string reachReason))
            {
                reason = reachReason;
                m_hostRejected++;
                return false;
            }

            // There are two contents checks. The cell must still hold what the client saw when it
            // built the request, and that must be the block type of the requested kind. Either
            // mismatch is reported as block-changed.
            int currentContents = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValue(x, y, z));
            if (currentContents != request.Contents)
            {
                reason = "block-changed: 主机该格 contents=" + currentContents + "，请求 contents=" + request.Contents;
                m_hostRejected++;
                return false;
            }
            int expectedContents = EditableKinds.BlockContents(request.Kind);
            if (currentContents != expectedContents)
            {
                reason = "block-changed: 主机该格 contents=" + currentContents + " 不是 "
                    + EditableKinds.Name(request.Kind) + "（contents=" + expectedContents + "）";
                m_hostRejected++;
                return false;
            }

            // Only the new data is validated. The base data is used only for comparison and is not
            // validated.
            if (!EditableCodec.ValidateContent(request.Kind, request.Data, "data", out string validateReason))
            {
                reason = "malformed: " + validateReason;
                m_hostRejected++;
                return false;
            }

            IEditableBlockContentHost host = FindContentHost(project, request.Kind);
            if (host == null)
            {
                reason = "subsystem-missing: 主机没有 " + EditableKinds.Name(request.Kind) + " 的方块行为（引擎注入未生效？）";
                m_hostRejected++;
                return false;
            }

            // The host's live content is captured, so the base comparison and the merge work on
            // what the content host actually reports now.
            if (!host.CaptureContent(x, y, z, out byte[] current, out string captureReason))
            {
                reason = "capture-failed: " + captureReason;
                m_hostRejected++;
                return false;
            }

            var cell = new CellKey(x, y, z, request.Kind);
            // Revision 0 means no recorded state since the last clear. With host rev 0, baseRev 0
            // and base bytes that differ from the host's, the edit goes through the byte merge
            // below. With host rev 2, baseRev 0 and a differing base, it is refused as
            // stale-content.
            int currentRevision = GetRevision(m_hostRevisions, cell);
            bool firstBaseMismatchAccepted = currentRevision == 0 && request.BaseRevision == 0
                && !EditableCodec.SameUserContent(request.Kind, current, request.BaseData);

            // When SameUserContent reports that the base equals the host's content, a lower
            // baseRev is still accepted. For example, host rev 5 with baseRev 3 passes, because
            // the content shows nothing conflicting changed.
            if (!EditableCodec.SameUserContent(request.Kind, current, request.BaseData) && !firstBaseMismatchAccepted)
            {
                reason = "stale-content: 主机内容已变化（主机 rev=" + currentRevision + "，请求 baseRev="
                    + request.BaseRevision + "，主机=" + EditableCodec.DescribeData(current)
                    + "，请求 base=" + EditableCodec.DescribeData(request.BaseData) + "）";
                m_hostRejected++;
                return false;
            }
            // 请求的 baseRev 高于主机 revision：明确拒绝。
            if (request.BaseRevision > currentRevision)
            {
                // This also covers a host whose table was emptied by the size cap. A client still
                // holding baseRev 4 against a host back at 0 is refused here.
                reason = "stale-revision: 请求 baseRev=" + request.BaseRevision + " > 主机 rev=" + currentRevision
                    + "（主机重置 / 请求来自未来）";
                m_hostRejected++;
                return false;
            }

            byte[] desired;
            if (firstBaseMismatchAccepted)
            {
                // 首次落地且无 revision 基线：按 base 逐字节合并——用户动过的部分采用客户端，没动过的部分保主机。
                // 用户清空整段内容与此在字节层不可区分，这种清空会被保留回主机原有内容。
                LogProblem("baseline-mismatch", "可编辑内容首次 base 不一致：主机 rev=0，按用户改动合并（"
                    + EditableKinds.Name(request.Kind) + " @" + x + "," + y + "," + z + "）");
                // The merged result is only as long as the shorter of the host content and the
                // request data.
                desired = MergeBaselineMismatch(request.Kind, current, request.BaseData, request.Data);
            }
            else
            {
                // In the normal path, merging the user's data into the host content is left to
                // EditableCodec. Host-local edits use the same call.
                desired = EditableCodec.MergeUserContent(request.Kind, request.Data, current);
            }

            // notify=true here, unlike the client's passive apply. Because the write happens
            // before the revision bump, a failed write leaves the cell at its old revision.
            if (!host.ApplyContent(x, y, z, currentContents, desired, true, out string applyReason))
            {
                reason = "apply-failed: " + applyReason;
                m_hostRejected++;
                return false;
            }

            // Each accepted edit adds exactly one, so a host at rev 2 answers with rev 3. The
            // snapshot carries the merged bytes actually written, not the client's request data.
            int acceptedRevision = currentRevision + 1;
            SetRevision(m_hostRevisions, cell, acceptedRevision, "host");
            var final = new EditableStateData(x, y, z, currentContents, request.Kind, acceptedRevision, desired);
            // This path does not raise HostStateChanged. The returned outcome is what the caller
            // hands to the broadcast layer.
            outcome = new EditableHostOutcome(final);
            m_hostApplied++;
            Log("主机落地可编辑内容 clientId=" + clientId + " " + final.Describe());
            return true;
        }

        /// <summary>
        /// 首次 base 不一致时的逐字节合并：base 缺失或与 desired 不同的字节取 desired，其余保留主机当前内容。
        /// </summary>
        private static byte[] MergeBaselineMismatch(int kind, byte[] current, byte[] baseData, byte[] desired)
        {
            // The length is the shorter of host content and desired data, so bytes past either end
            // are dropped. A null on either side gives an empty array.
            int count = Math.Min(current != null ? current.Length : 0, desired != null ? desired.Length : 0);
            var merged = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Example: current [4,2,9], base [1,0,3], desired [1,5,3]. Indexes 0 and 2 equal
                // the base, so they keep host 4 and 9. Index 1 differs, so it takes 5, giving
                // [4,5,9]. Where the base is null or too short, every uncovered byte counts as
                // edited.
                bool userEdited = baseData == null || i >= baseData.Length || baseData[i] != desired[i];
                merged[i] = userEdited ? desired[i] : current[i];
            }
            return merged;
        }

        // ================================================================= 主机：本机落地放置后的初始内容

        /// <summary>
        /// 方块放置之后调用：把这格刚生成的内容取出来、记一个新 revision 并广播一次；
        /// 否则客户端要到下一次改动才看到这格的内容。没有广播订阅者时返回 false。
        /// </summary>
        public bool PublishPlacedBlock(int x, int y, int z, int contents)
        {
            // The kind is inferred from the block contents. Any other block type returns false
            // without touching revisions.
            int kind = contents == EditableKinds.BlockContents(EditableKinds.TruthTable) ? EditableKinds.TruthTable
                : contents == EditableKinds.BlockContents(EditableKinds.MemoryBank) ? EditableKinds.MemoryBank
                : -1;
            if (kind < 0)
            {
                return false;
            }

            // The capture runs every terrain and content check. The revision it returns is
            // replaced below by the raised one.
            if (!TryCaptureEditableState(x, y, z, kind, out EditableStateData state, out string reason))
            {
                LogProblem("placed-state:" + reason, "放置方块内容广播失败 @" + x + "," + y + "," + z + "：" + reason);
                return false;
            }

            // 放置是一次新的权威状态，revision 在主机当前值上加一。
            var cell = new CellKey(x, y, z, kind);
            // The revision is raised and stored before the subscriber check, so a placement
            // advances it from 0 to 1 whether or not anything is broadcast.
            int revision = GetRevision(m_hostRevisions, cell) + 1;
            SetRevision(m_hostRevisions, cell, revision, "host-placed");
            var final = new EditableStateData(x, y, z, state.Contents, kind, revision, state.Data);

            // Copied to a local so that the null check and the invocation see the same delegate.
            Action<EditableStateData> handler = HostStateChanged;
            if (handler == null)
            {
                return false;
            }
            // A throwing handler is counted and logged, and the method returns false while the
            // raised revision stays recorded.
            try
            {
                handler(final);
                m_broadcastEvents++;
                return true;
            }
            catch (Exception e)
            {
                m_broadcastFaults++;
                LogProblem("placed-state-handler", "放置方块内容广播回调异常（" + e.GetType().Name + " " + e.Message + "）@" + x + "," + y + "," + z);
                return false;
            }
        }

        /// <summary>
        /// 取主机这格的可编辑内容快照，附上主机当前 revision（只读，不改 revision）。
        /// </summary>
        public bool TryCaptureEditableState(int x, int y, int z, int kind, out EditableStateData state, out string reason)
        {
            state = null;
            reason = null;

            GameEntitySystem.Project project = Game.GameManager.Project;
            // Each failed check counts as a capture failure and leaves state null.
            if (project == null) { reason = "no-project"; m_hostCaptureFailures++; return false; }
            Game.SubsystemTerrain terrain = project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null) { reason = "no-terrain"; m_hostCaptureFailures++; return false; }
            if (!terrain.Terrain.IsCellValid(x, y, z)) { reason = "block-changed: 坐标越界 " + x + "," + y + "," + z; m_hostCaptureFailures++; return false; }
            if (terrain.Terrain.GetChunkAtCell(x, z) == null) { reason = "chunk-not-loaded: " + x + "," + y + "," + z; m_hostCaptureFailures++; return false; }

            // Reads the live cell, so the snapshot reflects the block present now and not a value
            // supplied by the caller.
            int contents = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValue(x, y, z));
            int expected = EditableKinds.BlockContents(kind);
            if (contents != expected)
            {
                reason = "block-changed: contents=" + contents + " 不是 " + EditableKinds.Name(kind) + "（contents=" + expected + "）";
                m_hostCaptureFailures++;
                return false;
            }

            IEditableBlockContentHost host = FindContentHost(project, kind);
            if (host == null)
            {
                reason = "subsystem-missing: " + EditableKinds.Name(kind);
                m_hostCaptureFailures++;
                return false;
            }
            if (!host.CaptureContent(x, y, z, out byte[] data, out string captureReason))
            {
                reason = "capture-failed: " + captureReason;
                m_hostCaptureFailures++;
                return false;
            }

            // Read only: a cell not written since the last clear reports revision 0.
            int revision = GetRevision(m_hostRevisions, new CellKey(x, y, z, kind));
            state = new EditableStateData(x, y, z, contents, kind, revision, data);
            m_hostCaptures++;
            return true;
        }

        // ================================================================= 主机：收件范围

        /// <summary>
        /// 主机：权威内容的收件人——除 <paramref name="exceptClientId"/> 外、角色离该格距离平方不超过
        /// <see cref="MaxBroadcastDistanceSq"/> 的在线客户端，追加到 <paramref name="recipients"/>。
        /// 返回跳过的数量（距离过远或取不到角色）。
        /// </summary>
        public int CollectEditableStateRecipients(int x, int y, int z, int exceptClientId, List<int> recipients)
        {
            // A null list, a missing project or a call on a replica adds nothing and reports 0
            // skipped.
            if (recipients == null)
            {
                return 0;
            }
            GameEntitySystem.Project project = Game.GameManager.Project;
            if (project == null || IsClientReplica(project))
            {
                return 0;
            }

            var target = new global::Engine.Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
            int skipped = 0;
            // Recipients are appended, so entries already in the list are kept. The excluded
            // client is neither added nor counted as skipped.
            foreach (int clientId in m_spawner.ClientIds)
            {
                if (clientId == exceptClientId)
                {
                    continue;
                }
                // A client without an avatar cell is skipped and counted, and its warning is
                // throttled per client id.
                if (!m_spawner.TryGetAvatarCell(clientId, out global::Engine.Vector3 avatarCell, out string problem))
                {
                    skipped++;
                    m_recipientsNoAvatar++;
                    LogProblem("recipient-no-avatar:" + clientId, "可编辑内容广播跳过 clientId=" + clientId + "（" + problem + "）");
                    continue;
                }
                // The bound applies to the squared distance from the avatar cell to the block
                // centre, and 4096 is 64 units squared. An avatar 60 units away is included, one
                // 65 units away is skipped, and exactly 64 is still included.
                if (global::Engine.Vector3.DistanceSquared(avatarCell, target) > MaxBroadcastDistanceSq)
                {
                    skipped++;
                    m_recipientsSkipped++;
                    continue;
                }
                recipients.Add(clientId);
                m_recipients++;
            }
            return skipped;
        }

        /// <summary>
        /// 主机本机落地编辑，成功后经 <see cref="HostStateChanged"/> 广播。
        /// <paramref name="cellValue"/> 是对话框打开时这格的值。
        /// </summary>
        public bool TryApplyHostLocalEdit(int kind, int x, int y, int z, int cellValue, byte[] data,
            out EditableStateData state, out string reason)
        {
            state = null;
            reason = null;

            GameEntitySystem.Project project = Game.GameManager.Project;
            if (project == null)
            {
                reason = "no-project"; m_hostLocalRejected++; return false;
            }
            if (IsClientReplica(project))
            {
                reason = "not-host: 客户端副本不能落地本机编辑"; m_hostLocalRejected++; return false;
            }

            Game.SubsystemTerrain terrain = project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
            {
                reason = "no-terrain"; m_hostLocalRejected++; return false;
            }
            if (!terrain.Terrain.IsCellValid(x, y, z))
            {
                reason = "block-changed: 坐标越界 " + x + "," + y + "," + z; m_hostLocalRejected++; return false;
            }
            if (terrain.Terrain.GetChunkAtCell(x, z) == null)
            {
                reason = "block-changed: 目标区块未加载 " + x + "," + y + "," + z; m_hostLocalRejected++; return false;
            }

            // The contents come from the value captured when the dialog opened. They must first
            // match the kind, and the live cell must then still hold the same contents.
            int contents = Game.Terrain.ExtractContents(cellValue);
            int expected = EditableKinds.BlockContents(kind);
            if (contents != expected)
            {
                reason = "block-changed: 对话框打开时的方块 contents=" + contents + " 不是 "
                    + EditableKinds.Name(kind) + "（contents=" + expected + "）";
                m_hostLocalRejected++;
                return false;
            }
            // 再核一次主机该格当前的 contents（对话框打开后方块可能已被换掉）。
            int nowContents = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValue(x, y, z));
            if (nowContents != contents)
            {
                reason = "block-changed: 主机该格现在是 contents=" + nowContents + "（对话框打开时 " + contents + "）";
                m_hostLocalRejected++;
                return false;
            }

            if (!EditableCodec.ValidateContent(kind, data, "data", out string validateReason))
            {
                reason = "malformed: " + validateReason; m_hostLocalRejected++; return false;
            }

            IEditableBlockContentHost host = FindContentHost(project, kind);
            if (host == null)
            {
                reason = "subsystem-missing: 主机没有 " + EditableKinds.Name(kind) + " 的方块行为";
                m_hostLocalRejected++;
                return false;
            }
            if (!host.CaptureContent(x, y, z, out byte[] current, out string captureReason))
            {
                reason = "capture-failed: " + captureReason; m_hostLocalRejected++; return false;
            }

            // Unlike a client request, a host-local edit has no base comparison or revision check,
            // so it always merges over whatever is stored now.
            byte[] desired = EditableCodec.MergeUserContent(kind, data, current);
            if (!host.ApplyContent(x, y, z, contents, desired, true, out string applyReason))
            {
                reason = "apply-failed: " + applyReason; m_hostLocalRejected++; return false;
            }

            var cell = new CellKey(x, y, z, kind);
            // The revision is raised only after the write has succeeded, one step above the stored
            // value.
            int revision = GetRevision(m_hostRevisions, cell) + 1;
            SetRevision(m_hostRevisions, cell, revision, "host-local");
            state = new EditableStateData(x, y, z, contents, kind, revision, desired);
            m_hostLocalApplied++;
            m_broadcastEvents++;

            Log("主机本机落地可编辑内容 " + state.Describe());

            // A throwing handler does not undo anything. Content and revision are already in
            // place, so the method still returns true with state set.
            Action<EditableStateData> handler = HostStateChanged;
            if (handler != null)
            {
                try
                {
                    handler(state);
                }
                catch (Exception e)
                {
                    m_broadcastFaults++;
                    LogProblem("host-state-handler", "可编辑内容广播回调异常（" + e.GetType().Name + " " + e.Message
                        + "）→ 主机内容已落地，客户端可能收不到这次内容");
                }
            }
            return true;
        }

        // ================================================================= 子系统查找与 revision 表

        /// <summary>
        /// 按可编辑内容种类在 Project 里找内容宿主子系统；找不到时返回 null，调用方必须把原因报出来。
        /// </summary>
        private static IEditableBlockContentHost FindContentHost(GameEntitySystem.Project project, int kind)
        {
            if (project == null)
            {
                return null;
            }
            // Returns the first content host whose kind matches, in the order the project yields
            // them. Null entries are passed over.
            foreach (IEditableBlockContentHost host in project.FindSubsystems<IEditableBlockContentHost>())
            {
                if (host != null && host.EditableKind == kind)
                {
                    return host;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing entry reads as 0, the shared starting revision.
        /// </summary>
        private static int GetRevision(Dictionary<CellKey, int> table, CellKey key)
        {
            return table.TryGetValue(key, out int revision) ? revision : 0;
        }

        private void SetRevision(Dictionary<CellKey, int> table, CellKey key, int revision, string what)
        {
            // Only a new key can trigger the cap, so updating an existing cell never clears. With
            // 4096 entries, adding a fresh cell empties the table and leaves only that entry.
            if (!table.ContainsKey(key) && table.Count >= MaxTrackedRevisions)
            {
                int before = table.Count;
                table.Clear();
                m_revisionClears++;
                LogProblem("revision-cap:" + what, "可编辑内容 revision 表（" + what + "）超过 " + MaxTrackedRevisions
                    + " 项（" + before + "）→ 整表清空（之后按 base 内容重新判定；客户端 baseRev 高于主机的请求会被明确拒绝一次，权威内容随后补发）");
            }
            table[key] = revision;
        }

        /// <summary>
        /// Puts every counter on one line for diagnostics.
        /// </summary>
        public string Describe()
        {
            return "editable(clientSubmits=" + m_clientSubmits + " submitFailed=" + m_clientSubmitFailures
                + " notReplica=" + m_clientNotReplica + " noSink=" + m_clientNotConnected
                + " statesApplied=" + m_clientStatesApplied + " statesStale=" + m_clientStatesStale
                + " drops=" + m_clientDrops + " notifyRejected=" + m_clientNotifyRejected
                + " notifyMissing=" + m_clientNotifyMissing
                + " · hostApplied=" + m_hostApplied + " hostRejected=" + m_hostRejected
                + " hostLocalApplied=" + m_hostLocalApplied + " hostLocalRejected=" + m_hostLocalRejected
                + " captures=" + m_hostCaptures + " captureFailed=" + m_hostCaptureFailures
                + " recipients=" + m_recipients + " skippedFar=" + m_recipientsSkipped
                + " skippedNoAvatar=" + m_recipientsNoAvatar + " revisionClears=" + m_revisionClears
                + " broadcastEvents=" + m_broadcastEvents + " broadcastFaults=" + m_broadcastFaults + ")";
        }

        private void Log(string message)
        {
            m_diagnostics?.Info(m_ownerId, message);
        }

        /// <summary>问题日志，按 key 节流，避免主线程每帧刷屏。</summary>
        private void LogProblem(string key, string message)
        {
            // Uses the engine's real-time clock in milliseconds. The first message for a key
            // always passes; later ones pass only once 10000 ms have elapsed since the last one
            // logged.
            long now = (long)(global::Engine.Time.RealTime * 1000);
            if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = now;
            m_diagnostics?.Warn(m_ownerId, message);
        }
    }
}
