/*
 * Keeps a multiplayer furniture design table in step between a host, which owns the real table,
 * and clients, which hold a replica in m_store. Tick pumps the port, resets everything when the
 * port's session serial changes, then runs HostTick or ClientTick. On the client, designs already
 * in the world are adopted into m_store, a full sync is requested until a Full content table
 * matches, design requests wait in m_pending for a result or a timeout, local library changes are
 * uploaded, and leaked designs are swept. On the host, incoming requests and uploads pass gate
 * checks before the port applies them. Polled fingerprint changes are diffed against
 * m_lastHostRecords, the last published view from which every content table is built, and sent as
 * deltas to synced clients or as full snapshots to the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Google.Protobuf;
using LanriZo;
using LanriZo.Furniture;
using LanriZo.Net;
using LanriZo.Protocol;
using FurnitureSetRecord = LanriZo.Furniture.FurnitureSetRecord;
using FurnitureDesignRecord = LanriZo.Furniture.FurnitureDesignRecord;
using ProtoSetRecord = LanriZo.Protocol.FurnitureSetRecord;

namespace LanriZo.Modules
{
	/// <summary>
	/// 多人家具系统的客户端↔主机链路（**服务器权威的家具设计表**）。
	///
	/// **客户端 = 纯请求 + 副本表**：
	/// - 经 `FurnitureDesignRequest(77)` 提交设计请求；只有主机回执 `FurnitureDesignResult(78)` 与
	///   `FurnitureDesignState(79)` 下发的记录才装进副本表（`TryInstallReplica`），副本**绝不写存档**；
	///   被拒绝 / 超时 → 明确失败（控制台诊断 + 客户端提示），**不**伪造设计。
	/// - `FurnitureContentState(81)` 内容对账：副本表里多出主机没有的记录 → 回滚移除；
	///   缺失 / 哈希不符 → 重新发 `FurnitureDesignSyncRequest(80)` 请求全量。
	/// - 会话换代 / 断线重连后重新请求全量设计表；本地家具库变化时上传给主机合并（`FurnitureLibraryRequest`）。
	///
	/// **主机 = 权威源**：
	/// - 收到设计请求：来源 / 载荷 / 结构校验 → 请求序号严格递增去重 → 落地 → 回执 + 有界广播。
	/// - 周期轮询设计表指纹与集合表：变化 → 对已同步客户端发差量状态与内容表，未同步客户端发全量快照。
	/// - 客户端加入时不主动灌设计表，等它自己发全量同步请求。
	/// </summary>
	public sealed class FurnitureSyncModule : IMultiplayerModule, IZalneRexMessageModule, IFurnitureDesignRequestSink
	{
		/// <summary>
		/// Tick writes the counter summary on this period. LogProblem uses ProblemLogMs to throttle
		/// repeats of each problem key.
		/// </summary>
		private const int SummaryLogMs = 10000;
		private const int ProblemLogMs = 10000;
		/// <summary>
		/// Host poll period for the design fingerprint and the set table. Until a baseline exists
		/// it is also the retry period for the baseline capture.
		/// </summary>
		private const int HostPollIntervalMs = 500;
		/// <summary>
		/// While unsynced, the client sends a full-sync request every SyncRetryMs. After SyncWarnMs
		/// of waiting since the first request, it also logs a warning once per SyncWarnMs.
		/// </summary>
		private const int SyncRetryMs = 2000;
		private const int SyncWarnMs = 10000;
		/// <summary>
		/// One timeout serves both the design requests in m_pending (see ExpirePendingRequests) and
		/// the wait for a FurnitureLibraryResult after a library upload.
		/// </summary>
		private const int RequestTimeoutMs = 5000;
		/// <summary>
		/// When a submit pushes m_pending past this count, the entry with the smallest sequence is
		/// dropped and counted as a timeout.
		/// </summary>
		private const int MaxPendingRequests = 32;
		/// <summary>
		/// ClientTick runs SweepClientLibrary at most once per this interval, so replica reinstall
		/// and leak removal happen about once a second.
		/// </summary>
		private const int LeakSweepIntervalMs = 1000;
		/// <summary>单批家具状态保守载荷上限（记录数另按批拆分）。</summary>
		private const int MaxStatePayloadBytes = 48 * 1024;
		/// <summary>主机家具记录数上限。</summary>
		private const int MaxHostDesigns = 1024;

		/// <summary>
		/// Built in the constructor. Its Id is also the owner key for message registration and the
		/// source tag for diagnostics.
		/// </summary>
		private readonly ModuleDescriptor m_descriptor;
		private readonly IFurniturePort m_port;
		private readonly Func<double> m_clock;
		/// <summary>
		/// The three policy delegates are optional. Every place that reads them treats a null
		/// delegate as false, so with none supplied, client deletes, imports and exports are all
		/// disallowed.
		/// </summary>
		private readonly Func<bool> m_allowClientFurnitureDelete;
		private readonly Func<bool> m_allowFurnitureImport;
		private readonly Func<bool> m_allowFurnitureExport;
		/// <summary>
		/// m_policyKnown stays false until the first BroadcastPolicyIfChanged, so the first host
		/// poll after a baseline always sends the policy.
		/// </summary>
		private bool m_policyKnown;
		private bool m_lastAllowImport;
		private bool m_lastAllowExport;
		/// <summary>
		/// Signature and set hash of the last library upload that was actually sent. They are
		/// updated only after a successful send, so a failed or oversized upload is retried on the
		/// next scan.
		/// </summary>
		private long m_lastLibrarySignature;
		private long m_lastLibrarySetHash;
		/// <summary>
		/// True between a sent library upload and its result, its timeout, or a request reset.
		/// While set, scans, host set application and the leak sweep all hold off.
		/// </summary>
		private bool m_libraryUploadPending;
		private long m_librarySequence;
		private long m_libraryUploadStartedMs;
		private long m_nextLibraryScanMs;
		/// <summary>
		/// HashSets value of the host set table last broadcast. It starts at 0, which differs from
		/// the hash seed of an empty table, so the first successful set poll always broadcasts.
		/// </summary>
		private long m_hostSetsFingerprint;
		private long m_nextHostSetPollMs;
		/// <summary>
		/// Set names seen at the previous changed library scan. A name that disappears turns the
		/// replica designs in that set into delete candidates for the host.
		/// </summary>
		private readonly HashSet<string> m_previousClientSetNames =
			new HashSet<string>(StringComparer.Ordinal);
		private readonly List<int> m_deletedDesignCandidates =
			new List<int>(8);

		private IModuleContext m_context;
		private IPeerBroadcastPort m_broadcast;
		private ITransportPort m_transport;
		private ITransportControlPort m_control;
		private IMessageRegistryPort m_messages;
		private bool m_attached;
		private bool m_wasConnected;
		private long m_nextSummaryMs;

		/// <summary>
		/// The host does not diff or broadcast until a baseline capture succeeds.
		/// m_hostUnavailableLogged limits the capture-failure warning to one per outage.
		/// </summary>
		private bool m_hostBaselineValid;
		private bool m_hostUnavailableLogged;
		/// <summary>
		/// Host revision stamped on every state and content message. NextRevision bumps it and
		/// keeps it positive. Clients compare it with their store revision.
		/// </summary>
		private int m_hostRevision;
		/// <summary>
		/// Fingerprint and count of the last table the host published or snapshotted. HostTick
		/// compares each poll against this pair, and writing 0 here forces the next poll to diff.
		/// </summary>
		private long m_hostFingerprint;
		private int m_hostDesignCount;
		private long m_nextHostPollMs;
		/// <summary>
		/// m_clientAdopted: the world's loaded designs have been taken into m_store.
		/// m_clientSynced: a Full content table has reconciled with nothing missing.
		/// </summary>
		private bool m_clientAdopted;
		private bool m_clientSynced;
		private long m_nextSyncRequestMs;
		private long m_nextSyncWarnMs;
		/// <summary>
		/// 0 means no sync wait is in progress. Otherwise it holds the time of the first unanswered
		/// full-sync request, which drives the long-wait warning.
		/// </summary>
		private long m_clientSyncFirstRequestMs;
		private long m_nextLeakSweepMs;
		/// <summary>
		/// int.MinValue means "not seen yet", so the first real client id or serial always counts
		/// as a change and starts the matching reset path.
		/// </summary>
		private int m_lastLocalClientId = int.MinValue;
		private int m_lastSessionSerial = int.MinValue;
		private int m_clientSessionSerial = int.MinValue;

		/// <summary>客户端写入自身世界用的**副本**家具设计表：index + proto 字段 +
		/// 内容哈希 + revision。随世界走（换世界 / 切换 → 清空，
		/// 重新请求全量），**绝不写存档**。</summary>
		private readonly FurnitureDesignStore m_store = new FurnitureDesignStore();
		/// <summary>在途的家具设计请求（按序号）；超时 / 断连 / 会话换代 → 作废（明确失败）。</summary>
		private readonly Dictionary<long, PendingDesignRequest> m_pending =
			new Dictionary<long, PendingDesignRequest>();
		/// <summary>问题日志节拍（同 key 10 秒一次）。</summary>
		private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
		/// <summary>
		/// Rejection counts keyed by ReasonCode. Summary prints them through RejectedReasons.
		/// </summary>
		private readonly Dictionary<string, long> m_rejectedByReason = new Dictionary<string, long>(StringComparer.Ordinal);
		/// <summary>
		/// Shared scratch list, overwritten by every host capture and also by client adoption. Read
		/// it only right after the capture that filled it.
		/// </summary>
		private readonly List<FurnitureDesignRecord> m_hostCapture = new List<FurnitureDesignRecord>(1024);
		/// <summary>
		/// The host's last published view by index. Diffs, library import checks and every content
		/// table are built from it, so it must change whenever clients are sent designs.
		/// </summary>
		private readonly Dictionary<int, FurnitureDesignRecord> m_lastHostRecords = new Dictionary<int, FurnitureDesignRecord>();
		/// <summary>
		/// Clients that received a full snapshot. They get delta batches and delta content. Any
		/// other reachable client is sent a full snapshot instead when changes go out.
		/// </summary>
		private readonly HashSet<int> m_syncedClients = new HashSet<int>();
		/// <summary>
		/// Highest accepted request sequence per client. A missing entry reads as 0, so a client's
		/// first request must carry a sequence of at least 1.
		/// </summary>
		private readonly Dictionary<int, long> m_lastRequestSequence = new Dictionary<int, long>();
		private readonly List<FurnitureDesignRecord> m_publishUpserts = new List<FurnitureDesignRecord>(8);
		private readonly List<int> m_publishRemoved = new List<int>(8);
		private readonly List<FurnitureDesignRecord> m_clientLibraryDesigns = new List<FurnitureDesignRecord>(64);
		private readonly List<FurnitureSetRecord> m_clientLibrarySets = new List<FurnitureSetRecord>(16);
		private readonly List<FurnitureDesignRecord> m_libraryUploadDesigns = new List<FurnitureDesignRecord>(16);
		private readonly List<FurnitureSetRecord> m_hostSetCapture = new List<FurnitureSetRecord>(16);
		/// <summary>
		/// Scratch index and hash lists that SendContentTo refills on every call.
		/// </summary>
		private readonly List<int> m_contentIndices = new List<int>(1024);
		private readonly List<long> m_contentHashes = new List<long>(1024);
		private readonly List<int> m_leakRemoved = new List<int>(8);
		private readonly List<int> m_reinstalled = new List<int>(8);
		private readonly List<long> m_expiredPending = new List<long>(4);
		/// <summary>
		/// Shared by RejectedReasons and the removal or leak logs. Each user clears it first and
		/// the module is driven from one thread, so the uses do not overlap.
		/// </summary>
		private readonly StringBuilder m_builder = new StringBuilder(512);
		private readonly List<PlayerPeerUser> m_peerScratch = new List<PlayerPeerUser>(8);
		private readonly List<int> m_onlineScratch = new List<int>(8);

		private long m_designSent;
		private long m_designRecv;
		private long m_designApplied;
		private long m_designAccepted;
		private long m_designRejected;
		private long m_designMalformed;
		private long m_designDuplicate;
		private long m_designRemoved;
		private long m_designTimeout;
		private long m_designSendFailed;
		private long m_designDirectionErrors;
		private long m_designStateStale;
		private long m_designStateConflict;
		private long m_designStateMissing;
		private long m_designSyncRequests;
		private long m_designSyncTimeout;
		private long m_designResultUnknown;
		private long m_designPickableMissing;
		private long m_contentSent;
		private long m_contentRecv;
		private long m_contentApplied;
		private long m_contentRejected;
		private long m_contentStale;
		private long m_contentMalformed;
		private long m_contentRolledBack;
		private long m_contentPut;
		private long m_contentTaken;
		private long m_contentMissing;
		private long m_contentSendFailed;
		private long m_contentDirectionErrors;
		private long m_contentRefreshed;
		private long m_contentRefreshFailed;
		/// <summary>
		/// Last design request sequence the client handed out. NextSequence keeps it strictly
		/// increasing and positive, which matches the host's duplicate check.
		/// </summary>
		private long m_nextSequence;
		private long m_clientLibraryRejected;
		private long m_clientLibraryLeaks;
		private long m_clientLibrarySweeps;
		private long m_clientLibraryReinstalled;

		/// <summary>
		/// Only the port is required. The clock returns seconds, and every caller multiplies by
		/// 1000 to get the millisecond values used by timeouts and throttles.
		/// </summary>
		public FurnitureSyncModule(IFurniturePort port, Func<bool> allowClientFurnitureDelete = null, Func<bool> allowFurnitureImport = null, Func<bool> allowFurnitureExport = null, Func<double> clock = null)
		{
			m_port = port ?? throw new ArgumentNullException("port");
			m_allowClientFurnitureDelete = allowClientFurnitureDelete;
			m_allowFurnitureImport = allowFurnitureImport;
			m_allowFurnitureExport = allowFurnitureExport;
			m_clock = clock ?? (() => global::Engine.Time.RealTime);
			m_descriptor = new ModuleDescriptor(
				"furniture-sync",
				"家具设计 / 内容同步（主机权威）");
			// Declares that the module needs the transport capability. Attach also stops early
			// without transport and control ports.
			m_descriptor.RequiresCapabilities = new string[] { "transport" };
			m_descriptor.ProvidesCapabilities = new string[] { "furniture.sync" };
			// 热插拔不支持：设计表随会话装载（会话换代时清空副本 / 重装）。
			m_descriptor.HotPluggable = false;
		}

		public ModuleDescriptor Descriptor { get { return m_descriptor; } }
		public string ModuleId { get { return m_descriptor.Id; } }

		/// <summary>当前副本家具设计数量（面板 / 诊断）。</summary>
		public int ReplicaDesignCount { get { return m_store.Count; } }

		/// <summary>客户端已完成一次全量同步。</summary>
		public bool IsSynced { get { return !IsHosting && m_clientSynced; } }

		/// <summary>副本设计索引（面板 / 诊断遍历）。</summary>
		public IReadOnlyCollection<int> ReplicaDesignIndices { get { return m_store.Indices; } }

		/// <summary>只读视图：副本家具设计记录。</summary>
		public bool TryGetReplicaDesign(int index, out FurnitureDesignRecord record)
		{
			return m_store.TryGet(index, out record);
		}

		/// <summary>副本家具索引判定。</summary>
		public bool IsReplicaDesign(int designIndex)
		{
			return m_store.Contains(designIndex);
		}

		/// <summary>状态行。</summary>
		public string StatusLine() { return "furniture-sync: " + Summary() + " · " + m_port.Describe(); }

		/// <summary>
		/// Order matters. Transport and control ports are required, and without either one
		/// m_attached stays false, so Tick does nothing. The broadcast port is optional: without it
		/// CollectOnlinePlayers returns nothing, and broadcasts reach only m_syncedClients. Without
		/// the registry, no furniture messages arrive.
		/// </summary>
		public void Attach(IModuleContext context)
		{
			m_context = context;
			if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
			{
				Log("没有拿到传输端口（transport 能力缺失）→ 家具同步不启用");
				return;
			}
			if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
			{
				Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，家具同步不启用（不猜方向）");
				return;
			}
			context.TryGetPort<IPeerBroadcastPort>(out m_broadcast);
			if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
				m_messages.Registry.RegisterModule(this);
			else Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到家具设计 / 内容消息");

			m_transport.ClientJoined += HandleClientJoined;
			m_transport.ClientLeft += HandleClientLeft;
			// Registers this module as the port's request sink, so port code that submits designs
			// reaches TrySubmitDesignRequest. Detach clears it again.
			m_port.SetRequestSink(this);
			// Resetting the sentinels means the first tick after a re-attach treats the client id
			// and session serial as new, and runs the matching resets.
			m_lastLocalClientId = int.MinValue;
			m_lastSessionSerial = int.MinValue;
			m_attached = true;
			Log("家具同步就绪：客户端 = 请求 + 副本设计表（不写存档）；主机 = 校验 + 权威设计表 + 有界广播");
		}

		/// <summary>
		/// Unregistering the owner first lets registration run again without duplicate handlers.
		/// All eight handlers are registered in both roles, and each one checks IsHosting itself to
		/// drop messages sent in the wrong direction.
		/// </summary>
		public void Register(MessageRegistry registry)
		{
			if (registry == null) throw new ArgumentNullException("registry");
			registry.UnregisterOwner(ModuleId);
			registry.Register(
				(int)MessageType.FurnitureDesignRequest,
				FurnitureDesignRequest.Parser,
				new DelegateMessageHandler<FurnitureDesignRequest>(OnDesignRequest),
				ModuleId);
			registry.Register(
				(int)MessageType.FurnitureDesignResult,
				FurnitureDesignResult.Parser,
				new DelegateMessageHandler<FurnitureDesignResult>(OnDesignResult),
				ModuleId);
			registry.Register(
				(int)MessageType.FurnitureDesignState,
				FurnitureDesignState.Parser,
				new DelegateMessageHandler<FurnitureDesignState>(OnDesignState),
				ModuleId);
			registry.Register(
				(int)MessageType.FurnitureContentState,
				FurnitureContentState.Parser,
				new DelegateMessageHandler<FurnitureContentState>(OnContentState),
				ModuleId);
			registry.Register(
				(int)MessageType.FurnitureDesignSyncRequest,
				FurnitureDesignSyncRequest.Parser,
				new DelegateMessageHandler<FurnitureDesignSyncRequest>(OnSyncRequest),
				ModuleId);
			registry.Register(
				(int)MessageType.FurnitureLibraryRequest,
				FurnitureLibraryRequest.Parser,
				new DelegateMessageHandler<FurnitureLibraryRequest>(OnLibraryRequest),
				ModuleId);
			registry.Register(
				(int)MessageType.FurnitureLibraryResult,
				FurnitureLibraryResult.Parser,
				new DelegateMessageHandler<FurnitureLibraryResult>(OnLibraryResult),
				ModuleId);
			registry.Register(
				(int)MessageType.FurniturePolicyState,
				FurniturePolicyState.Parser,
				new DelegateMessageHandler<FurniturePolicyState>(OnPolicyState),
				ModuleId);
		}

		public void Detach(ModuleDetachReason reason)
		{
			// The summary is taken before the counters and tables are cleared, so the final log
			// line shows the values from this session.
			string before = Summary();
			// The sink is cleared before the port shuts down, so no design request can reach the
			// module during teardown. Exceptions from unregistering or shutting down are swallowed
			// so the rest of the cleanup still runs.
			m_port.SetRequestSink(null);
			if (m_transport != null)
			{
				m_transport.ClientJoined -= HandleClientJoined;
				m_transport.ClientLeft -= HandleClientLeft;
			}
			if (m_messages != null)
			{
				try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
				m_messages = null;
			}
			try { m_port.Shutdown(); } catch (Exception) { }
			ResetClientRequests("detach");
			m_store.Reset();
			m_pending.Clear();
			m_lastHostRecords.Clear();
			m_syncedClients.Clear();
			m_lastRequestSequence.Clear();
			m_lastProblemMs.Clear();
			m_hostBaselineValid = false;
			m_hostRevision = 0;
			m_hostFingerprint = 0L;
			m_hostDesignCount = 0;
			m_attached = false;
			Log("家具同步下线（" + reason + "）：" + before);
		}

		public void Tick(in ModuleTickContext tick)
		{
			if (!m_attached) return;
			// The port is pumped before any state is read, so the role ticks see its latest
			// session serial, replica flag and world readiness.
			m_port.Pump();
			long nowMs = (long)(tick.Now * 1000.0);
			bool hosting = IsHosting;
			bool connected = m_transport != null && m_transport.IsConnected;

			// 世界切换 / 主机重开（端口看到 serial 变化）→ 清空设计表与已同步记录，重新同步。
			if (m_port.SessionSerial != m_lastSessionSerial)
				OnSessionChanged(hosting, m_port.SessionSerial);

			// The host polls only while connected. ClientTick runs even when disconnected so it
			// can see the falling edge through m_wasConnected.
			if (hosting) { if (connected) HostTick(nowMs); }
			else ClientTick(nowMs, connected);

			// Updated after the role tick on purpose: ClientTick must compare against the previous
			// frame's connection state to reset requests exactly once per disconnect.
			m_wasConnected = connected;
			if (nowMs - m_nextSummaryMs >= SummaryLogMs)
			{
				m_nextSummaryMs = nowMs + SummaryLogMs;
				Log(Summary() + " · " + m_port.Describe());
			}
		}

		/// <summary>会话换代（世界加载 serial 变化）：作废一切家具请求 / 基线 / 已同步状态；客户端清空副本表。</summary>
		private void OnSessionChanged(bool hosting, int serial)
		{
			// Both serial copies are set here, so ClientTick's own serial check does not fire a
			// second reset in the same tick.
			m_lastSessionSerial = serial;
			m_clientSessionSerial = serial;
			ResetClientRequests("session-change");
			// **换世界 / 会话换代 = 客户端副本设计表必须清空**。
			m_store.Reset();
			m_clientAdopted = false;
			m_clientSynced = false;
			m_clientSyncFirstRequestMs = 0L;
			// With the baseline invalid and the poll time at 0, the next HostTick captures a new
			// baseline at once instead of diffing against the old world's records.
			m_hostBaselineValid = false;
			m_hostRevision = 0;
			m_hostFingerprint = 0L;
			m_hostDesignCount = 0;
			m_lastHostRecords.Clear();
			m_syncedClients.Clear();
			m_lastRequestSequence.Clear();
			m_nextHostPollMs = 0L;
			m_nextSyncRequestMs = 0L;
			m_nextSyncWarnMs = 0L;
			Log("家具同步会话换代（serial=" + serial + " · " + (hosting ? "host" : "client") + "）→ 设计表基线 / 客户端副本全部作废，重新同步");
		}

		/// <summary>主机每周期：周期轮询家具设计表与集合表；发现变化 → 有界广播。</summary>
		private void HostTick(long nowMs)
		{
			// Before a baseline exists, each poll only tries to capture one, and nothing is
			// broadcast on that tick. Clients get the table by asking for a full sync.
			if (!m_hostBaselineValid)
			{
				if (nowMs < m_nextHostPollMs) return;
				m_nextHostPollMs = nowMs + HostPollIntervalMs;
				TryCaptureHostBaseline(nowMs);
				return;
			}
			if (nowMs < m_nextHostPollMs) return;
			m_nextHostPollMs = nowMs + HostPollIntervalMs;

			BroadcastPolicyIfChanged();

			long fingerprint;
			int count;
			string fingerprintReason;
			// Only the fingerprint and count are compared here. A difference in either one
			// triggers the full capture and diff in PublishHostDesignChanges.
			if (!m_port.TryCaptureHostFingerprint(out fingerprint, out count, out fingerprintReason))
			{
				LogProblem("host-fingerprint:" + fingerprintReason, "主机抓不到家具设计表指纹（" + fingerprintReason + "）→ 本拍不广播（客户端仍会按请求做全量同步）");
				return;
			}
			if (fingerprint != m_hostFingerprint || count != m_hostDesignCount)
				PublishHostDesignChanges(nowMs, "fingerprint-change");
			// The set table has its own poll time. OnLibraryRequest sets it to 0 after a merge, so
			// the merged sets are re-polled on the next host tick.
			if (nowMs >= m_nextHostSetPollMs)
			{
				m_nextHostSetPollMs = nowMs + HostPollIntervalMs;
				m_hostSetCapture.Clear();
				string setReason;
				if (m_port.CaptureHostSets(m_hostSetCapture, out setReason))
				{
					long setFingerprint = HashSets(m_hostSetCapture);
					if (setFingerprint != m_hostSetsFingerprint)
					{
						m_hostSetsFingerprint = setFingerprint;
						PublishHostSetChanges();
					}
				}
				else LogProblem("host-set-poll:" + ReasonCode(setReason), "主机抓取家具集合失败（" + setReason + "）→ 本拍不广播集合");
			}
		}

		private static long HashSets(IReadOnlyList<FurnitureSetRecord> sets)
		{
			long hash = 1469598103934665603L;
			if (sets != null)
			{
				for (int i = 0; i < sets.Count; i++)
				{
					FurnitureSetRecord set = sets[i];
					if (set == null) continue;
					string text = (set.Name ?? string.Empty) + "\u0001" + (set.ImportedFrom ?? string.Empty);
					for (int c = 0; c < text.Length; c++)
					{
						hash ^= text[c];
						hash = unchecked(hash * 1099511628211L);
					}
				}
			}
			return hash;
		}

		/// <summary>主机自己的家具库集合表变化：集合名不进设计指纹，必须单独广播完整集合表。</summary>
		private void PublishHostSetChanges()
		{
			// The peers are the synced clients plus online players from the broadcast port,
			// without duplicates. Unsynced peers get a full snapshot, which already carries the
			// sets. Synced peers get only a content table, because set names travel in content
			// messages.
			List<int> peers = new List<int>(m_syncedClients);
			CollectOnlinePlayers(m_onlineScratch);
			for (int i = 0; i < m_onlineScratch.Count; i++)
				if (peers.IndexOf(m_onlineScratch[i]) < 0) peers.Add(m_onlineScratch[i]);
			for (int i = 0; i < peers.Count; i++)
			{
				int clientId = peers[i];
				if (!m_transport.IsClientSendable(clientId)) continue;
				if (!m_syncedClients.Contains(clientId)) SendFullSnapshot(clientId, "set-change-baseline");
				else if (!SendContentTo(clientId, false, "set-change")) LogProblem("set-content:" + clientId, "家具集合变化内容状态发送失败（clientId=" + clientId + "）");
			}
			Log("主机家具集合表变化 → 已广播 sets=" + m_hostSetCapture.Count);
		}

		/// <summary>主机首次建立设计表指纹基线：记录当前记录，但**不**广播（主机是事实源）。
		/// 客户端加入时会自己请求全量。</summary>
		private bool TryCaptureHostBaseline(long nowMs)
		{
			m_hostCapture.Clear();
			int count;
			long fingerprint;
			string capReason;
			// A negative count means the capture failed. No baseline is recorded then, so an
			// unloaded world is never published as an empty table.
			count = m_port.CaptureHostDesigns(m_hostCapture, MaxHostDesigns, out fingerprint, out capReason);
			if (count < 0)
			{
				if (!m_hostUnavailableLogged)
				{
					m_hostUnavailableLogged = true;
					// 抓取失败不记录「空表」——保持基线关闭直到设计表可抓取。
					LogProblem("host-baseline:" + capReason, "主机暂时抓不到家具设计表（" + capReason + "）→ 等世界加载完成后再建立基线");
				}
				return false;
			}
			m_hostUnavailableLogged = false;
			m_lastHostRecords.Clear();
			for (int i = 0; i < m_hostCapture.Count; i++)
			{
				FurnitureDesignRecord r = m_hostCapture[i];
				if (r != null) m_lastHostRecords[r.Index] = r;
			}
			m_hostFingerprint = fingerprint;
			m_hostDesignCount = count;
			// Math.Max keeps the revision at least 1. Starting from 0 after a session reset, the
			// first baseline gets revision 1.
			m_hostRevision = Math.Max(1, m_hostRevision + 1);
			m_hostBaselineValid = true;
			Log("主机的家具设计表基线已建立：designs=" + count + " rev=" + m_hostRevision + "（客户端加入时按请求发全量快照）");
			return true;
		}

		/// <summary>客户端每周期：采纳副本表；
		/// 断线重连 / 世界切换后重新申请全量。</summary>
		private void ClientTick(long nowMs, bool connected)
		{
			// When the port no longer reports this end as a replica client, the replica table is
			// cleared once, only if it had been adopted. The engine's designs are left alone.
			if (!m_port.IsClientReplica)
			{
				if (m_clientAdopted)
				{
					ResetClientRequests("role-change");
					// 本端不再是客户端 → 清空副本表；引擎里的设计表保持当前世界内容。
					m_store.Reset();
					m_clientAdopted = false;
					m_clientSynced = false;
					Log("本端不再是联机客户端 → 家具副本表已清空（引擎设计表保持当前世界内容）");
				}
				return;
			}
			// 会话换代（新世界 / 切换）→ 重新接管并重新请求。
			if (m_port.SessionSerial != m_clientSessionSerial)
			{
				m_clientSessionSerial = m_port.SessionSerial;
				m_clientAdopted = false;
				m_clientSynced = false;
				m_nextSyncRequestMs = 0L;
			}
			// Adoption runs once per session or role change. Designs already loaded in the world
			// enter m_store with revision 0. Conflicts count slots whose content differs, and a
			// later host full state overwrites them.
			if (!m_clientAdopted)
			{
				m_hostCapture.Clear();
				string adoptReason;
				if (!m_port.TryAdoptClientLibrary(m_hostCapture, out adoptReason))
				{
					LogProblem("client-adopt:" + adoptReason, "客户端接管已加载的家具设计失败（" + adoptReason + "）→ 本拍不建立副本表");
					return;
				}
				int adopted;
				int conflicts;
				adopted = m_store.Adopt(m_hostCapture, 0, out conflicts);
				m_clientAdopted = true;
				m_clientSynced = false;
				Log("客户端接管世界里的家具设计为**副本**：designs=" + adopted + (conflicts > 0 ? "（同槽位不同内容 " + conflicts + " 条，等主机全量覆盖）" : "") + " · 这些设计**不写客户端存档**");
			}

			// Without a transport the id reads as -1. The first real id after the MinValue
			// sentinel is logged as a first connect. A later change counts as a reconnect and
			// starts a fresh full sync.
			int localId = m_transport?.LocalClientId ?? -1;
			if (localId != m_lastLocalClientId)
			{
				bool wasConnected = m_lastLocalClientId != int.MinValue;
				m_lastLocalClientId = localId;
				// 换连接了（重连 / 换 clientId）→ 在途请求作废，按新连接重新申请设计表全量。
				ResetClientRequests(wasConnected ? "client-id-change" : "first-connect");
				m_nextSyncRequestMs = 0L;
				if (wasConnected)
					LogProblem("client-reconnect", "客户端连接已更换（LocalClientId → " + localId + "）→ 作废在途请求并按新连接重新申请设计表全量同步");
			}
			if (!connected)
			{
				// Resets only on the connected-to-disconnected edge. The replica stays so the
				// world keeps rendering. Pending requests are voided, because their results can no
				// longer be matched.
				if (m_wasConnected)
				{
					ResetClientRequests("disconnected");
					Log("客户端断开 → 作废在途家具请求；副本设计表保留（世界仍在渲染），重连后重新申请全量同步");
				}
				return;
			}
			ExpirePendingRequests(nowMs);
			// Example with the world ready at t=0 and no reply: requests go out at 0, 2000, 4000
			// ms and so on. The first warning comes at 10000 ms, and later ones every 10 s.
			// m_designSyncTimeout counts warnings, not requests.
			if (m_port.IsWorldReady && !m_clientSynced && nowMs >= m_nextSyncRequestMs)
			{
				m_nextSyncRequestMs = nowMs + SyncRetryMs;
				if (m_clientSyncFirstRequestMs == 0) m_clientSyncFirstRequestMs = nowMs;
				RequestFullSync("join");
				if (nowMs - m_clientSyncFirstRequestMs >= SyncWarnMs && nowMs >= m_nextSyncWarnMs)
				{
					m_nextSyncWarnMs = nowMs + SyncWarnMs;
					m_designSyncTimeout++;
					LogProblem(
						"sync-timeout:" + m_designSyncTimeout,
						"客户端已等待 " + SyncWarnMs + "ms 仍未收到主机家具设计表全量（已请求 " + m_designSyncTimeout + " 次）→ 继续每 " + (SyncRetryMs / 1000.0).ToString(CultureInfo.InvariantCulture) + "s 重试；家具面板此时可能为空（明确失败，不伪造设计）");
				}
			}
			// The upload start time was taken from m_clock, so the elapsed time is measured with
			// m_clock too, not with the tick's nowMs.
			if (m_libraryUploadPending && (long)(m_clock() * 1000.0) - m_libraryUploadStartedMs >= RequestTimeoutMs)
			{ m_libraryUploadPending = false; LogProblem("library-timeout", "客户端家具库上传 seq=" + m_librarySequence + " 超过 " + RequestTimeoutMs + "ms 没有回执 → 解除等待"); }
			// The library scan runs on a fixed 1000 ms period. The sweep uses LeakSweepIntervalMs.
			if (nowMs >= m_nextLibraryScanMs) { m_nextLibraryScanMs = nowMs + 1000L; ScanClientLibrary(); }
			if (nowMs >= m_nextLeakSweepMs) { m_nextLeakSweepMs = nowMs + LeakSweepIntervalMs; SweepClientLibrary(nowMs); }
		}

		/// <summary>
		/// Fills target with distinct positive client ids of the player users. The list stays empty
		/// when there is no broadcast port.
		/// </summary>
		private void CollectOnlinePlayers(List<int> target)
		{
			target.Clear();
			if (m_broadcast == null) return;
			m_peerScratch.Clear();
			m_broadcast.CapturePlayerUsers(m_peerScratch);
			for (int i = 0; i < m_peerScratch.Count; i++)
			{
				int id = m_peerScratch[i].ClientId;
				if (id > 0 && !target.Contains(id)) target.Add(id);
			}
		}

		/// <summary>
		/// Host gate for a client library upload. The host checks role and source, decodes every
		/// design (any bad record rejects the whole upload), validates set names, filters delete
		/// indices, checks the import policy, and then lets the port merge. Accepted results update
		/// m_lastHostRecords before anything is broadcast.
		/// </summary>
		private void OnLibraryRequest(MessageContext context, FurnitureLibraryRequest message)
		{
			if (!IsHosting) { LogProblem("library-on-client", "客户端收到了 FurnitureLibraryRequest（方向错误）→ 丢弃"); return; }
			int clientId = context.ClientId;
			if (clientId <= 0 || context.Type != MessageType.FurnitureLibraryRequest)
			{
				LogProblem("library-source", "FurnitureLibraryRequest 来源非法（clientId=" + clientId + "）→ 拒绝");
				// With a non-positive clientId, SendLibraryResult sends nothing, so this rejection
				// only reaches the log.
				SendLibraryResult(clientId, message.Sequence, false, "source", 0, 0);
				return;
			}
			List<FurnitureDesignRecord> designs = new List<FurnitureDesignRecord>(message.Designs.Count);
			List<FurnitureSetRecord> sets = new List<FurnitureSetRecord>(message.Sets.Count);
			bool isImport = message.IsImport;
			for (int i = 0; i < message.Designs.Count; i++)
			{
				FurnitureDesignRecord r;
				string validate;
				if (!FurnitureDesignCodec.TryFromProto(message.Designs[i], out r, out validate))
				{
					LogProblem("library-record", "家具库上传记录非法（" + validate + "）→ 整条拒绝");
					SendLibraryResult(clientId, message.Sequence, false, validate, 0, 0);
					return;
				}
				designs.Add(r);
				// 导入由主机按已下发的设计表判定（同客户端规则：只改集合归属不算导入），不信客户端标记。
				FurnitureDesignRecord known;
				// The host can only turn isImport on. A client flag of true is kept, and a record
				// counts as an import when the host never published that index or it differs in
				// more than its set membership.
				if (!m_lastHostRecords.TryGetValue(r.Index, out known) || !known.SameDesignExceptSet(r)) isImport = true;
			}
			for (int i = 0; i < message.Sets.Count; i++)
			{
				ProtoSetRecord set = message.Sets[i];
				if (set != null && !string.IsNullOrEmpty(set.Name))
				{
					string setValidate;
					if (!FurnitureDesignCodec.TryValidateSetName(set.Name, out setValidate))
					{ SendLibraryResult(clientId, message.Sequence, false, "set-name:" + setValidate, 0, 0); return; }
					sets.Add(new FurnitureSetRecord(set.Name, set.ImportedFrom));
				}
			}
			List<int> candidates = new List<int>(message.DeletedDesigns.Count);
			for (int i = 0; i < message.DeletedDesigns.Count; i++)
			{
				int idx = message.DeletedDesigns[i];
				// Delete candidates must pass the store's index check and are kept once each. For
				// example, [5,5,-1] becomes [5] if -1 fails IsValidIndex.
				if (FurnitureDesignStore.IsValidIndex(idx) && !candidates.Contains(idx)) candidates.Add(idx);
			}
			// Imports need a non-null delegate that returns true. A null delegate rejects every
			// import.
			if (isImport && !(m_allowFurnitureImport != null && m_allowFurnitureImport()))
			{ m_designRejected++; LogProblem("import-disabled", "主机设置不允许客户端导入家具（clientId=" + clientId + "）→ 拒绝本次导入"); SendLibraryResult(clientId, message.Sequence, false, "import-disabled", 0, 0); return; }
			List<FurnitureDesignRecord> installed = new List<FurnitureDesignRecord>(designs.Count);
			List<int> removed = new List<int>(candidates.Count);
			bool allowDelete = m_allowClientFurnitureDelete != null && m_allowClientFurnitureDelete();
			string reason;
			if (!m_port.TryApplyClientLibrary(clientId, designs, sets, message.ReplaceSets, candidates,
				allowDelete, installed, removed, out reason))
			{
				m_designRejected++;
				LogProblem("library-merge:" + ReasonCode(reason), "客户端家具库上传被主机拒绝（" + reason + "）");
				SendLibraryResult(clientId, message.Sequence, false, reason, 0, 0);
				return;
			}
			// One revision covers the whole merge, and every synced peer gets its batches under
			// it.
			int revision = NextRevision();
			for (int i = 0; i < installed.Count; i++) m_lastHostRecords[installed[i].Index] = installed[i];
			for (int i = 0; i < removed.Count; i++) m_lastHostRecords.Remove(removed[i]);
			// The uploader gets its result before any peer gets states. The result carries the
			// installed count and 0 for created sets.
			SendLibraryResult(clientId, message.Sequence, true, string.Empty, installed.Count, 0);
			// 新记录先送给上传者，再广播给其它同步客户端。
			List<int> peers = new List<int>(m_syncedClients);
			CollectOnlinePlayers(m_onlineScratch);
			for (int i = 0; i < m_onlineScratch.Count; i++)
				if (peers.IndexOf(m_onlineScratch[i]) < 0) peers.Add(m_onlineScratch[i]);
			for (int i = 0; i < peers.Count; i++)
			{
				int id = peers[i];
				if (!m_transport.IsClientSendable(id)) continue;
				if (!m_syncedClients.Contains(id)) SendFullSnapshot(id, "library-baseline");
				else
				{
					if (installed.Count > 0 || removed.Count > 0) SendDesignBatchesTo(id, installed, removed, revision, "library");
					if (!SendContentTo(id, false, "library")) LogProblem("library-content:" + id, "家具库上传后内容状态发送失败（clientId=" + id + "）");
				}
			}
			// Zeroing the fingerprint forces the next poll to diff. Because m_lastHostRecords
			// already holds the merged records, that diff only finds other changes made by the
			// port during the merge.
			m_hostFingerprint = 0L;
			m_nextHostSetPollMs = 0L;
			Log("主机合并客户端 clientId=" + clientId + " 家具库：designs=" + message.Designs.Count + " sets=" + message.Sets.Count + " installed=" + installed.Count + " deletedCandidates=" + candidates.Count + " gcRemoved=" + removed.Count + " allowDelete=" + allowDelete + " rev=" + revision);
		}

	/// <summary>
	/// Sends the policy to all peers only on the first call or when either flag changes. The
	/// delegates are read again on every host poll.
	/// </summary>
	private void BroadcastPolicyIfChanged()
	{
		bool allowImport = m_allowFurnitureImport != null && m_allowFurnitureImport();
		bool allowExport = m_allowFurnitureExport != null && m_allowFurnitureExport();
		if (m_policyKnown && allowImport == m_lastAllowImport && allowExport == m_lastAllowExport) return;
		m_policyKnown = true;
		m_lastAllowImport = allowImport;
		m_lastAllowExport = allowExport;
			List<int> peers = new List<int>(m_syncedClients);
			CollectOnlinePlayers(m_onlineScratch);
			for (int i = 0; i < m_onlineScratch.Count; i++)
				if (peers.IndexOf(m_onlineScratch[i]) < 0) peers.Add(m_onlineScratch[i]);
		for (int i = 0; i < peers.Count; i++) SendPolicyTo(peers[i]);
	}

	/// <summary>
	/// The flags are read again when sending, so each message carries the policy as it is at that
	/// moment.
	/// </summary>
	private void SendPolicyTo(int clientId)
	{
		if (m_transport == null || clientId <= 0) return;
		FurniturePolicyState state = new FurniturePolicyState();
		state.AllowImport = m_allowFurnitureImport != null && m_allowFurnitureImport();
		state.AllowExport = m_allowFurnitureExport != null && m_allowFurnitureExport();
		if (!m_transport.TrySendTo(clientId, MessageType.FurniturePolicyState, MessageExtensions.ToByteArray(state)))
			LogProblem("policy-send:" + clientId, "FurniturePolicyState 发送失败（clientId=" + clientId + "）");
	}

	/// <summary>
	/// The client hands the host's flags to the port. Apart from the role check, nothing about the
	/// sender is verified here.
	/// </summary>
	private void OnPolicyState(MessageContext context, FurniturePolicyState message)
	{
		if (IsHosting) { LogProblem("policy-on-host", "主机收到了 FurniturePolicyState（方向错误）→ 丢弃"); return; }
		m_port.SetFurniturePolicy(message.AllowImport, message.AllowExport);
		Log("客户端应用主机家具策略：import=" + message.AllowImport + " export=" + message.AllowExport);
	}

	private void OnLibraryResult(MessageContext context, FurnitureLibraryResult message)
	{
			if (IsHosting) { LogProblem("library-result-on-host", "主机收到了 FurnitureLibraryResult（方向错误）→ 丢弃"); return; }
			// Any library result clears the pending flag, whatever its sequence, so set
			// application and leak sweeps start again.
			m_libraryUploadPending = false;
			if (!message.Accepted)
			{
				LogProblem("library-rejected", "主机拒绝客户端家具库上传：seq=" + message.Sequence + " reason=" + message.Reason);
				// When the host refuses an import, the client is told and a full sync is sent at
				// once, so the host's full state and content table can be applied again over the
				// refused local changes.
				if (string.Equals(message.Reason, "import-disabled", StringComparison.Ordinal))
				{
					m_port.TryShowClientMessage("Furniture import is disabled by the host for this world.");
					m_nextSyncRequestMs = 0L;
					RequestFullSync("import-disabled");
				}
				return;
			}
			Log("客户端家具库上传已接受：seq=" + message.Sequence + " installed=" + message.Installed + " newSets=" + message.CreatedSets);
		}

		private void SendLibraryResult(int clientId, long sequence, bool accepted, string reason, int installed, int createdSets)
		{
			if (m_transport == null || clientId <= 0) return;
			FurnitureLibraryResult result = new FurnitureLibraryResult();
			result.Sequence = sequence; result.Accepted = accepted; result.Reason = reason ?? string.Empty; result.Installed = installed; result.CreatedSets = createdSets;
			if (!m_transport.TrySendTo(clientId, MessageType.FurnitureLibraryResult, MessageExtensions.ToByteArray(result)))
				LogProblem("library-result-send:" + clientId, "FurnitureLibraryResult 发送失败（clientId=" + clientId + "）");
		}

		/// <summary>
		/// The client's last sequence is forgotten, so numbering from the new connection is judged
		/// afresh. It also leaves the synced set and gets a full snapshot on its next request or
		/// the next broadcast.
		/// </summary>
		private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
		{
			if (!IsHosting) return;
			// 加入 / 重连 = 等它重新请求全量同步。
			m_lastRequestSequence.Remove(clientId);
			if (m_syncedClients.Remove(clientId))
				Log("客户端 clientId=" + clientId + "（" + (name ?? string.Empty) + "，" + (rejoin ? "重连" : "加入") + "）→ 移出已同步集合，等它发全量同步请求");
		}

		private void HandleClientLeft(int clientId, string reason)
		{
			if (!IsHosting) return;
			m_lastRequestSequence.Remove(clientId);
			m_syncedClients.Remove(clientId);
		}

			private void OnSyncRequest(MessageContext context, FurnitureDesignSyncRequest message)
		{
			// A sync request is answered only by the host, only for a positive client id, and only
			// after the baseline exists. Before that, the client's 2 s retry covers the gap.
			if (!IsHosting) { m_designDirectionErrors++; LogProblem("sync-on-client", "客户端收到了 FurnitureDesignSyncRequest（方向错误）→ 丢弃"); return; }
			int clientId = context.ClientId;
			if (clientId <= 0)
				{ m_designRejected++; AddReason("sync-source"); LogProblem("sync-source", "FurnitureDesignSyncRequest 来源非法（clientId=" + clientId + "）→ 拒绝"); return; }
			m_designSyncRequests++;
			if (!m_hostBaselineValid)
				{ LogProblem("sync-before-baseline", "clientId=" + clientId + " 请求全量家具设计表，但主机的设计表基线还没建立 → 本拍不回（客户端会重试）"); return; }
				// 全量快照会改写差量基线：轮询还没广播的主机变化先按差量发给已同步客户端，免得被快照吞掉。
				PublishHostDesignChanges((long)(m_clock() * 1000.0), "sync-request");
				SendFullSnapshot(clientId, message.Reason ?? "sync-request");
		}

		/// <summary>对**一个**客户端发全量家具设计表快照。记录按索引升序切成有界批（每批记录数 + 载荷估算）；设计表为空时也发一条空的全量；之后附带一条当前内容表（`Full=true`）与家具策略。</summary>
		private void SendFullSnapshot(int clientId, string reason)
		{
			// Capture, sort by index, replace m_lastHostRecords, then send batches. Batching
			// example: with an estimate of 10240 bytes per record, four records make 40960 bytes,
			// and a fifth would make 51200, over the 49152 cap, so batches hold 4. At most 8
			// records go in any batch.
			m_hostCapture.Clear();
			int count;
			long fingerprint;
			string capReason;
			count = m_port.CaptureHostDesigns(m_hostCapture, MaxHostDesigns, out fingerprint, out capReason);
			if (count < 0)
				{ LogProblem("snapshot-capture:" + capReason, "主机抓取家具设计表失败（" + capReason + "）→ clientId=" + clientId + " 收不到全量（客户端会按 2s 重试）"); return; }
			List<FurnitureDesignRecord> sorted = new List<FurnitureDesignRecord>(m_hostCapture);
			sorted.Sort(delegate(FurnitureDesignRecord a, FurnitureDesignRecord b) { return a.Index.CompareTo(b.Index); });
			m_lastHostRecords.Clear();
			for (int i = 0; i < sorted.Count; i++) m_lastHostRecords[sorted[i].Index] = sorted[i];
			int batchCount = 0;
			for (int start = 0; start < sorted.Count; )
			{
				int bytes = 0;
				List<FurnitureDesignRecord> batch = new List<FurnitureDesignRecord>(8);
				for (; start < sorted.Count && batch.Count < 8; start++)
				{
					int estimated = FurnitureDesignCodec.EstimateRecordBytes(sorted[start]);
					// The batch.Count > 0 guard means a record whose estimate alone is over the
					// cap still goes into a batch of its own. SendDesignStateTo then refuses it on
					// encoded size, and the snapshot stops there.
					if (batch.Count > 0 && bytes + estimated > MaxStatePayloadBytes) break;
					bytes += estimated;
					batch.Add(sorted[start]);
				}
				batchCount++;
				// A failed batch returns before the client is added to m_syncedClients. The client
				// stays unsynced and keeps requesting.
				if (!SendDesignStateTo(clientId, batch, null, m_hostRevision, true, reason + " batch=" + batchCount)) { LogProblem("snapshot-send:" + clientId, "全量家具设计表第 " + batchCount + " 批发送失败（clientId=" + clientId + " designs=" + batch.Count + "）→ 客户端会继续请求"); return; }
			}
			// An empty table still gets one empty full state, so the client applies the host's
			// revision before the content table arrives.
			if (sorted.Count == 0 && !SendDesignStateTo(clientId, Array.Empty<FurnitureDesignRecord>(), null, m_hostRevision, true, reason + " empty")) return;
				// 主机权威内容表随设计表全量一起下发。
				SendContentTo(clientId, true, reason + " content");
				SendPolicyTo(clientId);
				// The client counts as synced once all design batches are sent. The results of the
				// content and policy sends do not change this.
				m_syncedClients.Add(clientId);
				// The snapshot's own capture becomes the fingerprint baseline, matching the
				// m_lastHostRecords just written.
				m_hostFingerprint = fingerprint;
				m_hostDesignCount = count;
				Log("已向 clientId=" + clientId + " 发送家具设计表全量：designs=" + sorted.Count + " rev=" + m_hostRevision + " · " + reason);
		}

		/// <summary>主机家具设计表发生变化：算出新增 / 变更与删除 → 有界广播给在线客户端；尚未同步的客户端改发全量快照。</summary>
		private void PublishHostDesignChanges(long nowMs, string why)
		{
			// Diff example: last published {1,2,3}, current {1,3',4} where 3' has changed content.
			// Upserts are [3',4] and removed is [2], both sorted by index and sent under one new
			// revision. With no difference, only the fingerprint and count are refreshed and no
			// revision is spent.
			m_hostCapture.Clear();
			int count;
			long fingerprint;
			string capReason;
			count = m_port.CaptureHostDesigns(m_hostCapture, MaxHostDesigns, out fingerprint, out capReason);
			if (count < 0) { LogProblem("host-capture:" + capReason, "主机抓不到家具设计表（" + capReason + "）→ 本拍不广播"); return; }
			Dictionary<int, FurnitureDesignRecord> current = new Dictionary<int, FurnitureDesignRecord>(m_hostCapture.Count);
			for (int i = 0; i < m_hostCapture.Count; i++)
			{
				FurnitureDesignRecord r = m_hostCapture[i];
				if (r != null) current[r.Index] = r;
			}
			m_publishUpserts.Clear();
			m_publishRemoved.Clear();
			foreach (KeyValuePair<int, FurnitureDesignRecord> kv in current)
			{
				FurnitureDesignRecord old;
				if (!m_lastHostRecords.TryGetValue(kv.Key, out old) || !old.SameContent(kv.Value)) m_publishUpserts.Add(kv.Value);
			}
			foreach (KeyValuePair<int, FurnitureDesignRecord> kv in m_lastHostRecords)
				if (!current.ContainsKey(kv.Key)) m_publishRemoved.Add(kv.Key);
			m_publishUpserts.Sort(delegate(FurnitureDesignRecord a, FurnitureDesignRecord b) { return a.Index.CompareTo(b.Index); });
			m_publishRemoved.Sort();
			if (m_publishUpserts.Count == 0 && m_publishRemoved.Count == 0)
				{ m_hostFingerprint = fingerprint; m_hostDesignCount = count; return; }
			int revision = NextRevision();
			m_hostFingerprint = fingerprint;
			m_hostDesignCount = count;
			m_lastHostRecords.Clear();
			foreach (KeyValuePair<int, FurnitureDesignRecord> kv in current) m_lastHostRecords[kv.Key] = kv.Value;
			List<int> peers = new List<int>(m_syncedClients);
			CollectOnlinePlayers(m_onlineScratch);
			for (int i = 0; i < m_onlineScratch.Count; i++)
				if (peers.IndexOf(m_onlineScratch[i]) < 0) peers.Add(m_onlineScratch[i]);
			for (int i = 0; i < peers.Count; i++)
			{
				int id = peers[i];
				// A peer that cannot be sent to is dropped from the synced set, so a later return
				// gets a full snapshot instead of deltas it might have missed.
				if (!m_transport.IsClientSendable(id))
				{
					m_syncedClients.Remove(id);
					LogProblem("peer-gone:" + id, "clientId=" + id + " 已不可发送 → 移出已同步集合（重连后重新全量同步）");
					continue;
				}
				if (!m_syncedClients.Contains(id)) SendFullSnapshot(id, "global-change-baseline");
				else
				{
					SendDesignBatchesTo(id, m_publishUpserts, m_publishRemoved, revision, "change");
					SendContentTo(id, false, "change");
				}
			}
			// These counters grow once per changed record, not once per client that received it.
			m_designApplied += m_publishUpserts.Count;
			m_designRemoved += m_publishRemoved.Count;
			if (m_publishRemoved.Count > 0)
			{
				m_builder.Clear();
				// Only the first eight removed indices go into the log line.
				for (int i = 0; i < m_publishRemoved.Count && i < 8; i++) { if (m_builder.Length > 0) m_builder.Append(','); m_builder.Append(m_publishRemoved[i]); }
				Log("主机家具设计表移除 " + m_publishRemoved.Count + " 条（index=" + m_builder + "）→ 已广播（客户端会从副本表删除）· " + why);
			}
			if (m_publishUpserts.Count > 0) Log("主机家具设计表更新 " + m_publishUpserts.Count + " 条 → 已广播 rev=" + revision + " · " + why);
		}

		/// <summary>
		/// Increments the host revision. If the increment wraps past int.MaxValue to a non-positive
		/// value, it restarts at 1, so revisions stay positive.
		/// </summary>
		private int NextRevision()
		{
			m_hostRevision++;
			if (m_hostRevision <= 0) m_hostRevision = 1;
			return m_hostRevision;
		}

		/// <summary>主机收到**某客户端**的家具设计请求（主机闸门）。</summary>
		private void OnDesignRequest(MessageContext context, FurnitureDesignRequest message)
		{
			// Gates in order: role, source, payload size, decode, positive sequence, structural
			// check against the port's block count, then strictly increasing per-client sequence.
			// Only after all of them does the port apply the request. The receive counter grows
			// even for misdirected messages.
			m_designRecv++;
			if (!IsHosting) { m_designDirectionErrors++; LogProblem("design-request-on-client", "客户端收到了 FurnitureDesignRequest（方向错误）→ 丢弃"); return; }
			int clientId = context.ClientId;
			if (clientId <= 0 || context.Type != MessageType.FurnitureDesignRequest)
				{ m_designRejected++; AddReason("request-source"); LogProblem("design-source", "FurnitureDesignRequest 来源非法（clientId=" + clientId + "）→ 拒绝"); return; }
			FurnitureDesignRequestData request;
			string decodeReason;
			if (context.PayloadBytes > MaxStatePayloadBytes)
				{ m_designMalformed++; LogProblem("design-payload:" + context.PayloadBytes, "FurnitureDesignRequest 载荷 " + context.PayloadBytes + " 字节 > 上限 " + MaxStatePayloadBytes + "（clientId=" + clientId + "）→ 整条拒绝"); SendResult(clientId, new FurnitureDesignResultData(message.Sequence, false, "payload-too-large", 0, 0L, false, m_hostRevision, false)); return; }
			if (!FurnitureDesignCodec.TryDecodeRequest(message, out request, out decodeReason))
			{
				m_designMalformed++;
				LogProblem("design-decode:" + decodeReason, "FurnitureDesignRequest 载荷非法（" + decodeReason + "，clientId=" + clientId + "）→ 整条拒绝");
				SendResult(clientId, new FurnitureDesignResultData(message.Sequence, false, "malformed:" + decodeReason, 0, 0L, false, m_hostRevision, false));
				return;
			}
			// No result is sent, because SendResult skips non-positive sequences and the client
			// could not match it anyway.
			if (request.Sequence <= 0)
				{ m_designMalformed++; LogProblem("design-sequence:0", "FurnitureDesignRequest sequence <= 0（clientId=" + clientId + "）→ 整条拒绝（回执无法关联）"); return; }
			string invalidReason;
			if (!FurnitureDesignCodec.TryValidateRequest(in request, m_port.BlockCount, out invalidReason))
			{
				m_designMalformed++;
				LogProblem("design-validate:" + invalidReason, "FurnitureDesignRequest 结构校验失败（" + invalidReason + "，clientId=" + clientId + " " + request.Describe() + "）→ 拒绝");
				SendResult(clientId, new FurnitureDesignResultData(request.Sequence, false, "malformed:" + invalidReason, 0, 0L, false, m_hostRevision, false));
				return;
			}
			// 请求序号去重：严格递增，重复只记拒绝。
			long lastSequence;
			m_lastRequestSequence.TryGetValue(clientId, out lastSequence);
			if (request.Sequence <= lastSequence)
			{
				m_designRejected++;
				AddReason("duplicate-request");
				LogProblem("design-seq:" + clientId, "clientId=" + clientId + " 的设计请求序号 " + request.Sequence + " <= 已处理 " + lastSequence + " → 拒绝（不重复落地）");
				SendResult(clientId, new FurnitureDesignResultData(request.Sequence, false, "duplicate-request", 0, 0L, false, m_hostRevision, false));
				return;
			}
			// The sequence is recorded before the apply, so a request that the port rejects or
			// that throws still uses up its number. A retry must carry a higher sequence.
			m_lastRequestSequence[clientId] = request.Sequence;
			FurnitureDesignResultData result;
			FurnitureDesignRecord record;
			string applyReason;
			bool ok;
			long newFingerprint;
			int newCount;
			string fpReason;
			// Whether the host table still matches the last published fingerprint before the apply;
			// a host change the poll has not published yet (e.g. the host's own new design) must
			// keep the old fingerprint so the next poll still diffs and broadcasts it.
			bool baselineCurrent = m_port.TryCaptureHostFingerprint(out newFingerprint, out newCount, out fpReason)
				&& newFingerprint == m_hostFingerprint && newCount == m_hostDesignCount;
			try
			{
				ok = m_port.TryApplyHostDesignRequest(clientId, in request, out result, out record, out applyReason);
			}
			catch (Exception ex)
			{
				m_designRejected++;
				AddReason("host-exception");
				LogProblem("design-exception:" + ex.GetType().Name, "主机落地家具设计请求抛异常（clientId=" + clientId + " " + request.Describe() + "）：" + ex.GetType().Name + " " + ex.Message + " → 回明确失败，不假装成功");
				SendResult(clientId, new FurnitureDesignResultData(request.Sequence, false, "host-exception:" + ex.GetType().Name, 0, 0L, false, m_hostRevision, false));
				return;
			}
			if (!ok)
			{
				m_designRejected++;
				AddReason(ReasonCode(applyReason));
				LogProblem("design-apply:" + ReasonCode(applyReason), "主机拒绝 clientId=" + clientId + " 的家具设计请求 " + request.Describe() + "（" + applyReason + "）→ 客户端不会新增任何设计");
				SendResult(clientId, new FurnitureDesignResultData(request.Sequence, false, applyReason, 0, 0L, false, m_hostRevision, false));
				return;
			}
			// 主机设计表已成功改变：先把记录发给请求者，再广播给其它客户端。
			m_designAccepted++;
			m_designApplied++;
			if (result.Duplicate) m_designDuplicate++;
			if (!result.PickableSpawned) m_designPickableMissing++;
			// With a null record, the port changed nothing that needs sending, so only the result
			// goes out. With a record, the requester gets the state first, then the other peers.
			// Unsynced peers get a full snapshot instead.
			if (record != null)
			{
				int revision;
				revision = NextRevision();
				m_lastHostRecords[record.Index] = record;
				SendDesignStateTo(clientId, new FurnitureDesignRecord[] { record }, null, revision, false, "request");
				List<int> peers = new List<int>(m_syncedClients);
				CollectOnlinePlayers(m_onlineScratch);
				for (int i = 0; i < m_onlineScratch.Count; i++)
					if (m_onlineScratch[i] != clientId && peers.IndexOf(m_onlineScratch[i]) < 0) peers.Add(m_onlineScratch[i]);
				for (int i = 0; i < peers.Count; i++)
				{
					if (peers[i] == clientId || !m_transport.IsClientSendable(peers[i])) continue;
					if (!m_syncedClients.Contains(peers[i])) SendFullSnapshot(peers[i], "global-request-baseline");
					else SendDesignStateTo(peers[i], new FurnitureDesignRecord[] { record }, null, revision, false, "request-broadcast");
				}
				// Content goes out after all the states, to the requester and to synced peers
				// only. Peers sent a full snapshot already got content with it.
				SendContentTo(clientId, false, "request");
				for (int i = 0; i < peers.Count; i++)
				{
					if (peers[i] == clientId || !m_transport.IsClientSendable(peers[i]) || !m_syncedClients.Contains(peers[i])) continue;
					SendContentTo(peers[i], false, "request-broadcast");
				}
			}
			// The result is rebuilt to mark it accepted with an empty reason and to stamp the host
			// revision after this request's bump.
			result = new FurnitureDesignResultData(result.Sequence, true, string.Empty, result.DesignIndex, result.ContentHash, result.Duplicate, m_hostRevision, result.PickableSpawned);
			// Refreshing the fingerprint after the apply keeps HostTick from republishing a change
			// that was just broadcast. If capture fails, or another change was pending, the old
			// fingerprint stays and the next poll re-diffs; that is harmless because the record is
			// already in m_lastHostRecords.
			if (baselineCurrent && m_port.TryCaptureHostFingerprint(out newFingerprint, out newCount, out fpReason))
			{
				m_hostFingerprint = newFingerprint;
				m_hostDesignCount = newCount;
			}
			SendResult(clientId, result);
			Log("主机接受 clientId=" + clientId + " 的家具设计请求：index=" + result.DesignIndex + " duplicate=" + result.Duplicate + " pickable=" + result.PickableSpawned + " rev=" + m_hostRevision + " · " + request.Describe());
		}

		/// <summary>回请求者的设计请求回执（`FurnitureDesignResult(78)`）。</summary>
		private void SendResult(int clientId, in FurnitureDesignResultData result)
		{
			// Results with a non-positive sequence are never sent, because the client matches
			// results to m_pending by sequence.
			if (m_transport == null || result.Sequence <= 0) return;
			byte[] payload = FurnitureDesignCodec.EncodeResultBytes(result);
			if (!m_transport.TrySendTo(clientId, MessageType.FurnitureDesignResult, payload))
			{
				m_designSendFailed++;
				LogProblem("result-send:" + clientId, "FurnitureDesignResult 发送失败（clientId=" + clientId + " seq=" + result.Sequence + " accepted=" + result.Accepted + "）→ 客户端会按请求超时处理");
			}
		}

		// ------------------------------------------------------------------
		// 客户端：提交家具设计请求（`IFurnitureDesignRequestSink`）
		// ------------------------------------------------------------------

		/// <summary>向主机发起家具设计请求（`IFurnitureDesignRequestSink.TrySubmitDesignRequest`）。</summary>
		public bool TrySubmitDesignRequest(in FurnitureDesignRequestData request, out string reason)
		{
			// Client path: check attachment, role and connection, accept only ops 0, 1 and 2, and
			// validate with the same codec check the host runs. Then stamp a new sequence, encode,
			// check the size against the host's 48 KiB cap, and send. Nothing is added locally;
			// the design appears only when the host's state arrives.
			reason = null;
			// 主机本端 / 单机不走这里：主机直接操作自己的设计表。
			if (!m_attached) { reason = "module-detached"; return false; }
			if (IsHosting) { reason = "hosting"; return false; }
			if (m_transport == null || !m_transport.IsConnected) { reason = "not-connected"; return false; }
			if (request.Op != 0 && request.Op != 1 && request.Op != 2)
			{ m_designMalformed++; reason = "op:" + request.Op.ToString(CultureInfo.InvariantCulture); LogProblem("submit-op:" + request.Op, "家具请求操作码非法（" + reason + "）→ 不发送"); return false; }
			string invalidReason;
			if (!FurnitureDesignCodec.TryValidateRequest(in request, m_port.BlockCount, out invalidReason))
			{
				m_designMalformed++;
				reason = invalidReason;
				LogProblem("submit-validate:" + invalidReason, "家具设计请求结构校验失败（" + invalidReason + "）→ 不发送（明确失败）");
				return false;
			}
			// The sequence is taken before encoding, so a failed encode or send still uses up a
			// number. The host only needs sequences to increase strictly, so gaps are fine.
			long sequence = NextSequence();
			FurnitureDesignRequestData stamped = request.WithSequence(sequence);
			FurnitureDesignRequest wire;
			string wireReason;
			if (!FurnitureDesignCodec.TryEncodeRequest(in stamped, out wire, out wireReason))
			{
				m_designMalformed++;
				reason = wireReason;
				LogProblem("submit-encode:" + wireReason, "家具设计请求编码失败（" + wireReason + "）→ 不发送");
				return false;
			}
			// 编码长度预检。
			byte[] framed = wire.ToByteArray();
			if (framed.Length > MaxStatePayloadBytes)
			{
				m_designMalformed++;
				reason = "payload:" + framed.Length;
				LogProblem("submit-payload:" + framed.Length, "家具设计请求编码后 " + framed.Length + " 字节 > 上限 " + MaxStatePayloadBytes + " → 不发送（明确失败）");
				return false;
			}
			if (!m_transport.TrySend(MessageType.FurnitureDesignRequest, framed))
			{
				m_designSendFailed++;
				reason = "send-failed";
				LogProblem("request-send", "家具设计请求发送失败（" + stamped.Describe() + "）→ 客户端**不新增**本地设计（本次操作无效果），累计失败 " + m_designSendFailed);
				return false;
			}
			m_designSent++;
			// A request enters m_pending only after a successful send, with its send time from
			// m_clock, which ExpirePendingRequests compares against.
			m_pending[sequence] = new PendingDesignRequest { Sequence = sequence, SentMs = (long)(m_clock() * 1000.0), Op = stamped.Op, Name = stamped.Name };
			if (m_pending.Count > MaxPendingRequests)
			{
				// 在途请求过多（回执丢了很久）→ 最旧一条按超时处理，**绝不**静默丢。
				long oldest = long.MaxValue;
				// Sequences increase, so the smallest key is the earliest one sent. For example,
				// with keys 1 to 33, key 1 is dropped and counted as a timeout.
				foreach (KeyValuePair<long, PendingDesignRequest> kv in m_pending) if (kv.Key < oldest) oldest = kv.Key;
				if (oldest != long.MaxValue)
				{
					m_pending.Remove(oldest);
					m_designTimeout++;
					LogProblem("pending-overflow", "在途家具请求超过 " + MaxPendingRequests + " 条 → 最旧的一条按超时处理（不静默丢）");
				}
			}
			Log("客户端提交家具设计请求 seq=" + sequence + " · " + stamped.Describe());
			return true;
		}

		/// <summary>
		/// Keeps request sequences positive even if the long counter wraps, because the host
		/// rejects sequences of 0 or less.
		/// </summary>
		private long NextSequence()
		{
			m_nextSequence++;
			if (m_nextSequence <= 0) m_nextSequence = 1;
			return m_nextSequence;
		}

		/// <summary>客户端收到家具设计回执。</summary>
		private void OnDesignResult(MessageContext context, FurnitureDesignResult message)
		{
			if (IsHosting) { m_designDirectionErrors++; LogProblem("result-on-host", "主机收到了 FurnitureDesignResult（方向错误）→ 丢弃"); return; }
			FurnitureDesignResultData result;
			string decodeReason;
			if (!FurnitureDesignCodec.TryDecodeResult(message, out result, out decodeReason))
				{ m_designMalformed++; LogProblem("result-decode:" + decodeReason, "FurnitureDesignResult 载荷非法（" + decodeReason + "）→ 丢弃"); return; }
			PendingDesignRequest pending;
			// Results whose sequence is no longer pending (timed out, dropped on overflow, or
			// voided by a reset) are counted and ignored.
			if (!m_pending.TryGetValue(result.Sequence, out pending))
				{ m_designResultUnknown++; LogProblem("result-unknown:" + result.Sequence, "收到未知序号的家具设计回执 seq=" + result.Sequence + "（重连 / 重复 / 主机重启）→ 不应用"); return; }
			m_pending.Remove(result.Sequence);
			if (!result.Accepted)
			{
				m_designRejected++;
				AddReason(ReasonCode(result.Reason));
				LogProblem("result-rejected:" + ReasonCode(result.Reason), "家具设计请求被主机拒绝 seq=" + result.Sequence + "（" + result.Reason + "）→ 客户端没有新增任何本地设计");
				m_port.TryShowClientMessage("家具设计未通过主机校验：" + result.Reason);
				return;
			}
			m_designAccepted++;
			// 副本表还没有该记录 → 请求全量同步。
			if (!m_store.Contains(result.DesignIndex))
			{
				m_designStateMissing++;
				LogProblem("result-state-missing:" + result.DesignIndex, "主机接受了家具设计 index=" + result.DesignIndex + "，但客户端副本表里还没有该记录 → 请求全量同步（不伪造设计）");
				m_nextSyncRequestMs = 0L;
			}
			if (!result.PickableSpawned) m_port.TryShowClientMessage("主机已保存设计，但没能为你在世界里生成家具物品");
			Log("客户端收到家具设计回执 seq=" + result.Sequence + " accepted=true index=" + result.DesignIndex + " duplicate=" + result.Duplicate + " rev=" + result.Revision);
		}

		/// <summary>客户端收到主机家具设计状态：**设计真相的唯一来源**——按主机字段安装 / 移除渲染副本（`TryInstallReplica` / `TryRemoveReplica`，**不新建本地设计**）并写本地副本表。</summary>
		private void OnDesignState(MessageContext context, FurnitureDesignState message)
		{
			// Message gates: role, payload size, decode, then revision. Because the stale test is
			// strictly less-than, every batch of one snapshot shares a revision and all of them
			// apply. A delta at a revision below m_store.Revision is dropped whole.
			if (IsHosting) { m_designDirectionErrors++; LogProblem("state-on-host", "主机收到了 FurnitureDesignState（方向错误）→ 丢弃"); return; }
			if (context.PayloadBytes > MaxStatePayloadBytes)
				{ m_designMalformed++; LogProblem("state-payload:" + context.PayloadBytes, "FurnitureDesignState 载荷 " + context.PayloadBytes + " 字节 > 上限 → 整条拒绝"); return; }
			FurnitureDesignStateData state;
			string decodeReason;
			if (!FurnitureDesignCodec.TryDecodeState(message, out state, out decodeReason))
				{ m_designMalformed++; LogProblem("state-decode:" + decodeReason, "FurnitureDesignState 载荷非法（" + decodeReason + "）→ 整条拒绝"); return; }
			// 过期 Revision 丢弃。
			if (state.Revision < m_store.Revision)
				{ m_designStateStale++; LogProblem("state-stale:" + state.Revision, "丢弃过期的家具设计状态 rev=" + state.Revision + "（已应用 " + m_store.Revision + "）→ 不安装任何记录"); return; }
			// 先校验整批记录：任一非法 → 整批拒绝。
			List<FurnitureDesignRecord> validated = new List<FurnitureDesignRecord>(state.Designs.Count);
			// Validation covers the whole batch before anything is installed. One bad record
			// rejects the message, so the replica never takes part of a batch that failed
			// validation.
			for (int i = 0; i < state.Designs.Count; i++)
			{
				FurnitureDesignRecord r = state.Designs[i];
				string validate;
				if (!FurnitureDesignCodec.TryValidateRecord(r, m_port.BlockCount, out validate))
					{ m_designMalformed++; LogProblem("record-invalid:" + validate, "主机下发的家具设计记录非法（" + validate + " " + (r == null ? "<null>" : r.Describe()) + "）→ 整条拒绝（不部分应用）"); return; }
				validated.Add(r);
			}
			// 逐条安装渲染副本；安装失败的不进入副本表。
			List<FurnitureDesignRecord> installed = new List<FurnitureDesignRecord>(validated.Count);
			// Installs are handled record by record. A failed install is logged and left out of
			// m_store, so the next content reconcile reports it as missing and asks for a full
			// sync.
			for (int i = 0; i < validated.Count; i++)
			{
				string installReason;
				if (!m_port.TryInstallReplica(validated[i], out installReason))
				{
					m_designRejected++;
					AddReason("install-" + ReasonCode(installReason));
					LogProblem("install:" + ReasonCode(installReason), "客户端安装家具设计副本失败 " + validated[i].Describe() + "（" + installReason + "）→ 该条不进入副本表（内容对账会请求重发）");
				}
				else installed.Add(validated[i]);
			}
			// 移除主机已删除的副本。
			for (int i = 0; i < state.Removed.Count; i++)
			{
				string removeReason;
				if (!m_port.TryRemoveReplica(state.Removed[i], out removeReason))
					LogProblem("remove:" + ReasonCode(removeReason), "客户端移除家具设计副本失败 index=" + state.Removed[i] + "（" + removeReason + "）→ 继续对账");
			}
			// The store gets only the records the port installed, plus the host's removals, and
			// checks the revision again itself. Its counts feed the design and content counters.
			FurnitureDesignApplyResult apply = m_store.Apply(installed, state.Removed, state.Revision);
			if (apply.Stale) { m_designStateStale++; LogProblem("state-stale:" + state.Revision, "丢弃过期的家具设计状态 rev=" + state.Revision + "（已应用 " + m_store.Revision + "）"); return; }
			m_designApplied += apply.Added + apply.Updated;
			m_contentPut += apply.Added;
			m_contentTaken += apply.Removed;
			m_designDuplicate += apply.Duplicate;
			m_designStateConflict += apply.Conflict;
			m_designRemoved += apply.Removed;
			if (apply.Conflict > 0) LogProblem("state-conflict", "家具设计状态与本地副本冲突 " + apply.Conflict + " 条 → 按主机内容覆盖（冲突计数 " + m_designStateConflict + "）");
			// The furniture inventory is refreshed after every applied state, so the panel follows
			// the replica. A failure is only counted and logged.
			m_contentRefreshFurnitureInventory();
			Log("客户端应用家具设计状态 rev=" + state.Revision + (state.Full ? " full" : " delta") + " added=" + apply.Added + " updated=" + apply.Updated + " duplicate=" + apply.Duplicate + " removed=" + apply.Removed + " · " + (state.Reason ?? string.Empty));
		}

		/// <summary>客户端收到主机权威内容表（`FurnitureContentState(81)`）：与副本表对账——本地多出的索引
		/// （主机没有 = 客户端本地产生的设计 / 残留）安全地从本地渲染移除（`TryRemoveReplica`），缺失的请求全量同步。</summary>
	private void OnContentState(MessageContext context, FurnitureContentState message)
	{
		// The store compares the host's sorted index and hash lists with the replica. Malformed or
		// stale tables send the client back to an immediate sync attempt. Extra local indices are
		// removed from the engine, and missing or mismatched ones make the client unsynced.
		if (IsHosting) { m_contentDirectionErrors++; LogProblem("content-on-host", "主机收到了 FurnitureContentState（方向错误）→ 丢弃"); return; }
		m_contentRecv++;
			FurnitureContentData content;
			string decodeReason;
			if (!FurnitureDesignCodec.TryDecodeContent(message, out content, out decodeReason))
				{ m_contentMalformed++; m_contentRejected++; LogProblem("content-decode:" + decodeReason, "FurnitureContentState 载荷非法（" + decodeReason + "）→ 整条拒绝"); return; }
			FurnitureContentReconcileResult rec = m_store.Reconcile(content.Indices, content.Hashes, content.Revision);
			if (rec.Malformed)
				{ m_contentMalformed++; m_contentRejected++; LogProblem("content-malformed:" + content.Revision, "家具内容表非法（索引越界 / 重复 / 数组长度不符）rev=" + content.Revision + " → 整条拒绝并请求全量同步"); m_nextSyncRequestMs = 0L; return; }
			if (rec.Stale)
				{ m_contentStale++; LogProblem("content-stale:" + content.Revision, "丢弃过期 / 非法的家具内容表 rev=" + content.Revision + "（已应用 " + m_store.Revision + "）→ 请求全量同步"); m_nextSyncRequestMs = 0L; return; }
			// 本地多余副本 = 客户端本地家具 / 残留 → 回滚移除。
			if (rec.Extra > 0 && rec.RolledBack != null)
			{
				for (int i = 0; i < rec.RolledBack.Count; i++)
				{
					int extra = rec.RolledBack[i];
					string removeReason;
					if (!m_port.TryRemoveReplica(extra, out removeReason))
						LogProblem("rollback-remove:" + ReasonCode(removeReason), "回滚移除客户端家具副本失败 index=" + extra + "（" + removeReason + "）→ 继续对账");
				}
				m_contentRolledBack += rec.Extra;
				m_contentTaken += rec.Extra;
				LogProblem("content-rollback", "客户端副本表里有 " + rec.Extra + " 条主机内容表没有的家具设计 → 已回滚移除（rollback 计数 " + m_contentRolledBack + "）");
			}
			// 应用主机权威集合名；客户端家具库上传等待回执期间跳过。
			if (!m_libraryUploadPending && (content.Full || content.Sets.Count > 0))
			{
				string setReason;
				if (!m_port.ApplyHostSets(content.Sets, out setReason))
					LogProblem("host-sets-apply:" + ReasonCode(setReason), "客户端应用主机家具集合失败（" + setReason + "）");
			}
			// 缺失 / 哈希不符 → 请求全量同步，不显示缺失设计。
			m_contentMissing += rec.Missing;
			if (rec.Missing > 0)
			{
				// 已同步的客户端也退回未同步：ClientTick 只在未同步时请求全量。
				m_clientSynced = false;
				m_nextSyncRequestMs = 0L;
				LogProblem("content-missing:" + rec.Missing, "主机内容表有 " + rec.Missing + " 条设计不在客户端副本表（或内容哈希不符）→ 请求全量同步（不显示缺失设计）");
			}
			else
			{
				m_contentApplied++;
				if (content.Full)
				{
					m_clientSynced = true;
					m_clientSyncFirstRequestMs = 0L;
					m_nextSyncWarnMs = 0L;
				}
			}
			m_contentRefreshFurnitureInventory();
			Log("客户端应用家具内容表 rev=" + content.Revision + (content.Full ? " full" : " delta") + " matched=" + rec.Matched + " missing=" + rec.Missing + " extra=" + rec.Extra + " designs=" + m_store.Count + " · " + (content.Reason ?? string.Empty));
		}

		/// <summary>刷新本机家具库存；失败只计数并告警。</summary>
		private bool m_contentRefreshFurnitureInventory()
		{
			int refreshed;
			string reason;
			if (!m_port.TryRefreshFurnitureInventory(out refreshed, out reason))
			{
				m_contentRefreshFailed++;
				LogProblem("inventory-refresh:" + ReasonCode(reason), "刷新本机家具库存失败（" + reason + "）→ 面板内容可能滞后（明确失败）");
				return false;
			}
			m_contentRefreshed++;
			return true;
		}

		/// <summary>客户端请求全量设计表同步（`FurnitureDesignSyncRequest(80)`）。</summary>
		private void RequestFullSync(string reason)
		{
			// The request carries the store revision as KnownRevision. The counter grows only
			// after a successful send. A failed send is retried by ClientTick's 2 s cadence while
			// unsynced.
			if (m_transport == null || !m_transport.IsConnected) return;
			FurnitureDesignSyncRequest request = new FurnitureDesignSyncRequest();
			request.KnownRevision = m_store.Revision;
			request.Reason = reason ?? string.Empty;
			if (!m_transport.TrySend(MessageType.FurnitureDesignSyncRequest, request.ToByteArray()))
				{ m_designSendFailed++; LogProblem("sync-send", "家具设计表全量同步请求发送失败（" + reason + "）→ 下个周期重试"); return; }
			m_designSyncRequests++;
			Log("客户端请求家具设计表全量同步（knownRev=" + m_store.Revision + " · " + reason + "）");
		}

	/// <summary>
	/// Upload pass: capture the local library, skip if its signature matches the last upload, work
	/// out delete candidates from vanished set names, keep designs that are missing from the
	/// replica or differ from it, and send everything with ReplaceSets so the host gets the full
	/// set list each time.
	/// </summary>
	private void ScanClientLibrary()
	{
		if (!m_port.IsWorldReady || m_libraryUploadPending) return;
		m_clientLibraryDesigns.Clear(); m_clientLibrarySets.Clear();
		string reason;
		if (!m_port.TryCaptureClientLibrary(m_clientLibraryDesigns, m_clientLibrarySets, out reason))
		{ LogProblem("client-library-capture:" + ReasonCode(reason), "抓取客户端家具库失败（" + reason + "）→ 本拍不上传"); return; }
		long signature = HashLibrary(m_clientLibraryDesigns, m_clientLibrarySets);
		if (signature == m_lastLibrarySignature) return;
		m_deletedDesignCandidates.Clear();
		HashSet<string> currentSetNames = new HashSet<string>(StringComparer.Ordinal);
		for (int i = 0; i < m_clientLibrarySets.Count; i++) if (m_clientLibrarySets[i] != null && !string.IsNullOrEmpty(m_clientLibrarySets[i].Name)) currentSetNames.Add(m_clientLibrarySets[i].Name);
		// On the first scan the previous names are empty, so no deletes are proposed. Example:
		// previous {A,B}, current {A}. Every replica whose FurnitureSet is "B" becomes a delete
		// candidate.
		if (m_previousClientSetNames.Count > 0)
		{
			// 上次还在、这次消失的集合：其中的副本设计作为删除候选交给主机。
			foreach (string old in m_previousClientSetNames)
				if (!currentSetNames.Contains(old))
					foreach (FurnitureDesignRecord r in m_store.SnapshotSorted())
					{ if (string.Equals(r.FurnitureSet,old,StringComparison.Ordinal)) m_deletedDesignCandidates.Add(r.Index); }
		}
		// Set names are recorded before the early return below, so a vanished set yields delete
		// candidates only once.
		m_previousClientSetNames.Clear(); foreach (string name in currentSetNames) m_previousClientSetNames.Add(name);
		m_libraryUploadDesigns.Clear();
		for (int i = 0; i < m_clientLibraryDesigns.Count; i++)
		{
			FurnitureDesignRecord record = m_clientLibraryDesigns[i];
			FurnitureDesignRecord replica;
			if (!m_store.TryGet(record.Index, out replica) || !replica.SameDesign(record)) m_libraryUploadDesigns.Add(record);
		}
		long setHash = HashSets(m_clientLibrarySets);
		// When nothing differs from the replica and the set hash is unchanged, nothing is sent,
		// and the signature is not recorded. The next scan compares again.
		if (m_libraryUploadDesigns.Count == 0 && m_deletedDesignCandidates.Count == 0 && setHash == m_lastLibrarySetHash) return;
		m_librarySequence++;
		// 只有集合归属变化的设计不算导入；其余变化按导入上传。
		bool needsMerge = false;
		for (int i = 0; i < m_libraryUploadDesigns.Count; i++)
		{
			FurnitureDesignRecord record = m_libraryUploadDesigns[i];
			FurnitureDesignRecord replica;
			if (!m_store.TryGet(record.Index, out replica) || !replica.SameDesignExceptSet(record)) needsMerge = true;
		}
		FurnitureLibraryRequest request = new FurnitureLibraryRequest();
		request.Sequence = m_librarySequence; request.Reason = "client-library"; request.ReplaceSets = true; request.IsImport = needsMerge;
		for (int i = 0; i < m_libraryUploadDesigns.Count; i++) request.Designs.Add(FurnitureDesignCodec.ToProto(m_libraryUploadDesigns[i]));
		for (int i = 0; i < m_deletedDesignCandidates.Count; i++) request.DeletedDesigns.Add(m_deletedDesignCandidates[i]);
		for (int i = 0; i < m_clientLibrarySets.Count; i++) { FurnitureSetRecord set=m_clientLibrarySets[i]; if(set!=null&&!string.IsNullOrEmpty(set.Name)) request.Sets.Add(new ProtoSetRecord{Name=set.Name,ImportedFrom=set.ImportedFrom??string.Empty}); }
		// A packet over the host's 48 KiB cap is not sent at all. The sequence number has already
		// been spent, and the signature is left unrecorded.
		byte[] packet = request.ToByteArray();
		if (packet.Length > MaxStatePayloadBytes)
		{ LogProblem("client-library-payload:" + packet.Length, "客户端家具库上传载荷 " + packet.Length + " 字节超限 → 本次不上传（导入家具过大）"); return; }
		if (!m_transport.TrySend(MessageType.FurnitureLibraryRequest, packet))
		{ LogProblem("client-library-send", "客户端家具库上传发送失败 → 下个周期重试"); return; }
		m_lastLibrarySignature = signature;
		m_lastLibrarySetHash = setHash;
		// While an upload is pending, the host's set names are not applied in OnContentState and
		// the leak sweep is skipped. Without this, the uploaded designs could be swept or the sets
		// overwritten before the host merges them. The flag clears on a FurnitureLibraryResult,
		// after RequestTimeoutMs without one, or when client requests are reset.
		m_libraryUploadPending = true;
		m_libraryUploadStartedMs = (long)(m_clock() * 1000.0);
		Log("客户端上传家具库：designs=" + m_libraryUploadDesigns.Count + " sets=" + m_clientLibrarySets.Count + " seq=" + m_librarySequence);
	}

	/// <summary>
	/// Order-dependent signature of the library. For each design, the index and the content hash
	/// folded to 32 bits (low XOR high) are mixed in, then each set's name and source are hashed
	/// the same way as in HashSets.
	/// </summary>
	private static long HashLibrary(IReadOnlyList<FurnitureDesignRecord> designs, IReadOnlyList<FurnitureSetRecord> sets)
	{
		long hash = 1469598103934665603L;
		// 指纹覆盖设计索引 + 内容哈希，以及集合名 / 来源。
		for (int i = 0; i < designs.Count; i++)
		{
			FurnitureDesignRecord design=designs[i]; if(design==null) continue;
			hash = FurnitureDesignHash.Mix(hash, design.Index); hash = FurnitureDesignHash.Mix(hash,unchecked((int)(design.ContentHash^(design.ContentHash>>32))));
		}
		if (sets != null)
			for (int i = 0; i < sets.Count; i++)
			{ FurnitureSetRecord set=sets[i]; if(set==null) continue; string text=(set.Name??string.Empty)+"\u0001"+(set.ImportedFrom??string.Empty); for(int c=0;c<text.Length;c++){ hash^=text[c]; hash=unchecked(hash*1099511628211L);} }
		return hash;
	}

	/// <summary>
	/// Reinstalls replicas that the engine lost on every sweep, even while an upload is waiting.
	/// Removing designs outside m_store is skipped during an upload, so the uploaded designs are
	/// not swept before the host merges them.
	/// </summary>
	private void SweepClientLibrary(long nowMs)
	{
		m_reinstalled.Clear();
		int reinstalled = m_port.EnsureReplicaIntegrity(m_store.SnapshotSorted(), m_reinstalled);
		m_clientLibrarySweeps++;
		m_clientLibraryReinstalled += reinstalled;
		if (reinstalled > 0)
			LogProblem("replica-reinstall:" + reinstalled, "客户端家具副本有 " + reinstalled + " 条被引擎 GC / 其它路径清掉 → 已按主机记录重装");
		m_leakRemoved.Clear();
		if (m_libraryUploadPending) return;
		int removed = m_port.SweepClientLibraryLeaks(m_store.Indices, m_leakRemoved);
		if (removed <= 0) return;
		// m_clientLibraryRejected adds the number of designs removed. m_clientLibraryLeaks counts
		// the sweeps that found any.
		m_clientLibraryRejected += removed;
		m_clientLibraryLeaks++;
		m_builder.Clear();
		for (int i = 0; i < m_leakRemoved.Count && i < 8; i++) { if (m_builder.Length > 0) m_builder.Append(','); m_builder.Append(m_leakRemoved[i]); }
		LogProblem("client-library-leak:" + m_clientLibraryLeaks, "客户端家具库里出现 " + removed + " 条**不是主机下发**的设计（index=" + m_builder + "）→ 已移除；多人家具设计只能由主机创建（clientLibraryRejected=" + m_clientLibraryRejected + "）");
	}

		/// <summary>
		/// Uses the snapshot's batching, but removals ride only on the last batch. Example: 10
		/// upserts and 3 removals under the byte cap give batches of 8 and 2, with the removals in
		/// the second. Returns false at the first failed send.
		/// </summary>
		private bool SendDesignBatchesTo(int clientId, IReadOnlyList<FurnitureDesignRecord> upserts, IReadOnlyList<int> removed, int revision, string reason)
		{
			for (int start = 0; start < upserts.Count; )
			{
				int bytes = 0;
				List<FurnitureDesignRecord> batch = new List<FurnitureDesignRecord>(8);
				for (; start < upserts.Count && batch.Count < 8; start++)
				{
					int estimated = FurnitureDesignCodec.EstimateRecordBytes(upserts[start]);
					if (batch.Count > 0 && bytes + estimated > MaxStatePayloadBytes) break;
					bytes += estimated;
					batch.Add(upserts[start]);
				}
				bool last = start >= upserts.Count;
				if (!SendDesignStateTo(clientId, batch, last ? removed : null, revision, false, reason)) return false;
			}
			// With no upserts and some removals, one message with no designs carries the removals.
			// With both lists empty, nothing is sent and the result is true.
			return upserts.Count != 0 || removed == null || removed.Count <= 0 || SendDesignStateTo(clientId, System.Array.Empty<FurnitureDesignRecord>(), removed, revision, false, reason);
		}

		/// <summary>发一条家具设计状态消息（`FurnitureDesignState(79)`）；返回**发送是否成功**。</summary>
		private bool SendDesignStateTo(int clientId, IReadOnlyList<FurnitureDesignRecord> designs, IReadOnlyList<int> removed, int revision, bool full, string reason)
		{
			// Encodes, checks the encoded size against the cap, then sends. The sent counter grows
			// by records delivered, not by messages.
			if (m_transport == null) return false;
			FurnitureDesignState proto;
			string encodeReason;
			if (!FurnitureDesignCodec.TryEncodeState(new FurnitureDesignStateData(revision, full, reason, designs, removed), out proto, out encodeReason))
				{ m_designSendFailed++; LogProblem("state-encode:" + encodeReason, "FurnitureDesignState 编码失败（" + encodeReason + "）→ 本批不发送（明确失败）"); return false; }
			int framed = proto.ToByteArray().Length;
			if (framed > MaxStatePayloadBytes)
			{
				m_designSendFailed++;
				LogProblem("state-too-large:" + framed, "FurnitureDesignState 编码后 " + framed + " 字节 > 上限 " + MaxStatePayloadBytes + " → 本批不发送（明确失败）");
				return false;
			}
			if (!m_transport.TrySendTo(clientId, MessageType.FurnitureDesignState, MessageExtensions.ToByteArray(proto)))
				{ m_designSendFailed++; LogProblem("state-send:" + clientId, "FurnitureDesignState 发送失败（clientId=" + clientId + " designs=" + designs.Count + " removed=" + (removed == null ? 0 : removed.Count) + "）"); return false; }
			m_designSent += designs.Count;
			return true;
		}

		/// <summary>发一条家具内容表（`FurnitureContentState(81)`，内容 = 最近一次主机设计表记录的索引与内容哈希 + 集合表）。空表的全量一样要发——客户端据此删除本地残留副本。</summary>
		private bool SendContentTo(int clientId, bool full, string reason)
		{
			// The index and hash lists come from m_lastHostRecords, the published view, sorted by
			// index, not from a fresh capture. The set list is captured fresh. After a failed set
			// capture, the list stays empty and is sent that way.
			if (m_transport == null) return false;
			m_contentIndices.Clear();
			m_contentHashes.Clear();
			List<FurnitureDesignRecord> recs = new List<FurnitureDesignRecord>(m_lastHostRecords.Values);
			recs.Sort(delegate(FurnitureDesignRecord a, FurnitureDesignRecord b) { return a.Index.CompareTo(b.Index); });
			for (int i = 0; i < recs.Count; i++)
			{
				m_contentIndices.Add(recs[i].Index);
				m_contentHashes.Add(recs[i].ContentHash);
			}
			m_hostSetCapture.Clear();
			string setReason;
			if (!m_port.CaptureHostSets(m_hostSetCapture, out setReason))
				LogProblem("host-sets:" + ReasonCode(setReason), "主机抓取家具集合失败（" + setReason + "）→ 本次内容表只发设计");
			FurnitureContentState proto;
			string encodeReason;
			if (!FurnitureDesignCodec.TryEncodeContent(new FurnitureContentData(m_hostRevision, full, reason, m_contentIndices, m_contentHashes, m_hostSetCapture), out proto, out encodeReason))
				{ m_contentSendFailed++; LogProblem("content-encode:" + encodeReason, "FurnitureContentState 编码失败（" + encodeReason + "）→ 不发送（明确失败）"); return false; }
			if (!m_transport.TrySendTo(clientId, MessageType.FurnitureContentState, MessageExtensions.ToByteArray(proto)))
				{ m_contentSendFailed++; LogProblem("content-send:" + clientId, "FurnitureContentState 发送失败（clientId=" + clientId + " designs=" + m_contentIndices.Count + "）"); return false; }
			m_contentSent++;
			return true;
		}

		/// <summary>
		/// Expired keys are collected first and removed afterwards, because the dictionary cannot
		/// change while it is being enumerated. One client message covers the whole pass, however
		/// many requests expired.
		/// </summary>
		private void ExpirePendingRequests(long nowMs)
		{
			if (m_pending.Count == 0) return;
			m_expiredPending.Clear();
			foreach (KeyValuePair<long, PendingDesignRequest> kv in m_pending)
				if (nowMs - kv.Value.SentMs >= RequestTimeoutMs) m_expiredPending.Add(kv.Key);
			if (m_expiredPending.Count == 0) return;
			for (int i = 0; i < m_expiredPending.Count; i++)
			{
				m_pending.Remove(m_expiredPending[i]);
				m_designTimeout++;
				LogProblem("request-timeout", "家具设计请求超时 seq=" + m_expiredPending[i] + "（" + RequestTimeoutMs + "ms 没有回执）→ 客户端没有新增任何本地设计；累计超时 " + m_designTimeout);
			}
			m_port.TryShowClientMessage("家具设计请求超时：主机没有回执，本次没有创建设计");
		}

		/// <summary>
		/// Clears the pending requests, the sync state and the upload wait, so the next ClientTick
		/// requests a full sync at once. It also calls the store's ResetRevision; the store's
		/// Revision is what OnDesignState and RequestFullSync read.
		/// </summary>
		private void ResetClientRequests(string reason)
		{
			if (m_pending.Count > 0)
			{
				Log("作废在途家具请求 " + m_pending.Count + " 条（" + reason + "）");
				m_pending.Clear();
			}
			m_clientSynced = false;
			m_libraryUploadPending = false;
			m_clientSyncFirstRequestMs = 0L;
			m_nextSyncRequestMs = 0L;
			m_store.ResetRevision();
		}

		/// <summary>
		/// Without a control port, the module treats itself as a client.
		/// </summary>
		private bool IsHosting { get { return m_control != null ? m_control.IsHosting : false; } }

		private void AddReason(string reason)
		{
			string key = ReasonCode(reason);
			long current;
			m_rejectedByReason.TryGetValue(key, out current);
			m_rejectedByReason[key] = current + 1L;
		}

		/// <summary>
		/// Reduces a reason to its prefix before the first colon, trimmed and at most 48 chars.
		/// Examples: "malformed:bad-index" gives "malformed", ":x" gives ":x" because the colon is
		/// at position 0, and null or blank gives "none".
		/// </summary>
		private static string ReasonCode(string reason)
		{
			if (string.IsNullOrEmpty(reason)) return "none";
			int split = reason.IndexOf(':');
			string code = split > 0 ? reason.Substring(0, split) : reason;
			code = code.Trim();
			if (code.Length == 0) return "none";
			return code.Length <= 48 ? code : code.Substring(0, 48);
		}

		private string RejectedReasons()
		{
			if (m_rejectedByReason.Count == 0) return "none";
			m_builder.Clear();
			foreach (KeyValuePair<string, long> kv in m_rejectedByReason)
			{
				if (m_builder.Length > 0) m_builder.Append(',');
				m_builder.Append(kv.Key).Append('=').Append(kv.Value);
			}
			return m_builder.ToString();
		}

		/// <summary>
		/// The final rev field shows the host revision on the host and the replica store's revision
		/// on a client.
		/// </summary>
		private string Summary()
		{
			return "furnitureDesignSent=" + m_designSent
				+ " furnitureDesignRecv=" + m_designRecv
				+ " furnitureDesignApplied=" + m_designApplied
				+ " furnitureDesignAccepted=" + m_designAccepted
				+ " furnitureDesignRejected=" + m_designRejected
				+ " furnitureDesignRejectedReasons=[" + RejectedReasons() + "]"
				+ " furnitureDesignMalformed=" + m_designMalformed
				+ " furnitureDesignDuplicate=" + m_designDuplicate
				+ " furnitureDesignRemoved=" + m_designRemoved
				+ " furnitureDesignTimeout=" + m_designTimeout
				+ " furnitureDesignSendFailed=" + m_designSendFailed
				+ " furnitureDesignDirErr=" + m_designDirectionErrors
				+ " furnitureDesignStateStale=" + m_designStateStale
				+ " furnitureDesignStateConflict=" + m_designStateConflict
				+ " furnitureDesignStateMissing=" + m_designStateMissing
				+ " furnitureDesignSyncRequests=" + m_designSyncRequests
				+ " furnitureDesignSyncTimeout=" + m_designSyncTimeout
				+ " furnitureDesignResultUnknown=" + m_designResultUnknown
				+ " furnitureDesignPickableMissing=" + m_designPickableMissing
				+ " · furnitureContentSyncSent=" + m_contentSent
				+ " furnitureContentSyncRecv=" + m_contentRecv
				+ " furnitureContentSyncApplied=" + m_contentApplied
				+ " furnitureContentSyncRejected=" + m_contentRejected
				+ " furnitureContentSyncStale=" + m_contentStale
				+ " furnitureContentSyncMalformed=" + m_contentMalformed
				+ " furnitureContentSyncRolledBack=" + m_contentRolledBack
				+ " furnitureContentSyncPut=" + m_contentPut
				+ " furnitureContentSyncTaken=" + m_contentTaken
				+ " furnitureContentSyncMissing=" + m_contentMissing
				+ " furnitureContentSyncSendFailed=" + m_contentSendFailed
				+ " furnitureContentSyncDirErr=" + m_contentDirectionErrors
				+ " furnitureContentSyncRefreshed=" + m_contentRefreshed
				+ " furnitureContentSyncRefreshFailed=" + m_contentRefreshFailed
				+ " · clientLibraryReplicaDesigns=" + m_store.Count
				+ " clientLibraryAdopted=" + m_clientAdopted
				+ " clientLibrarySynced=" + m_clientSynced
				+ " clientLibraryRejected=" + m_clientLibraryRejected
				+ " clientLibraryLeaks=" + m_clientLibraryLeaks
				+ " clientLibrarySweeps=" + m_clientLibrarySweeps
				+ " clientLibraryReinstalled=" + m_clientLibraryReinstalled
			+ " · rev=" + (IsHosting ? m_hostRevision : m_store.Revision);
		}

		private void Log(string message)
		{
			// Does nothing before Attach has set the context.
			if (m_context != null) m_context.Diagnostics.Info(ModuleId, message);
		}

		/// <summary>
		/// Throttles per exact key, and keys often embed ids or counts, so each variant throttles
		/// on its own. Example: one key logged at 0 s, 4 s and 11 s is written at 0 s and 11 s.
		/// </summary>
		private void LogProblem(string key, string message)
		{
			long now = (long)(m_clock() * 1000.0);
			long last;
			if (m_lastProblemMs.TryGetValue(key, out last) && now - last < ProblemLogMs) return;
			m_lastProblemMs[key] = now;
			if (m_context != null) m_context.Diagnostics.Warn(ModuleId, message);
		}

		/// <summary>
		/// Explicit interface members that forward to the public methods above.
		/// </summary>
		void IMultiplayerModule.Tick(in ModuleTickContext tick) { Tick(in tick); }
		bool IFurnitureDesignRequestSink.TrySubmitDesignRequest(in FurnitureDesignRequestData request, out string reason) { return TrySubmitDesignRequest(in request, out reason); }

		/// <summary>
		/// Data recorded when a design request is sent. SentMs drives expiry in
		/// ExpirePendingRequests, and Sequence matches the host's result.
		/// </summary>
		private sealed class PendingDesignRequest
		{
			public long Sequence;
			public long SentMs;
			public int Op;
			public string Name;
		}
	}
}
