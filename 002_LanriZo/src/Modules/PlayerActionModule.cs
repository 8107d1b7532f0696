/*
 * Keeps each player's actions, held item, aim pose and inventory in step across a session in which
 * the host holds authority. Every Tick samples the local player through the action port and reacts
 * by role. The host broadcasts its own edges and state. A client uploads its own, and withholds
 * held-item and inventory uploads until the host's full inventory keyframe arrives. Inbound
 * messages pass through the four registered handlers: the host checks the sender, applies the
 * change, reads the result back, persists it and rebroadcasts it, while a client applies what the
 * host sends to remote avatars. Per-client tables of revisions, versions, snapshots and keyframe
 * flags are shared between the tick path, the message handlers and the join/leave events. Attach
 * must succeed first, because every path checks m_attached.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Action;

namespace LanriZo.Modules
{
    /// <summary>
    /// 角色动作 / 手持物 / 背包同步模块（模块体系 v2.0，主机权威）。
    ///
    /// 三条通道同构于一条原则"客户端上报 → 主机即时应用 + 落盘 + 广播"：
    ///   * PlayerAction（msg 30）—— 攻击 / 推 的边沿；
    ///   * PlayerEquipment（msg 31）—— 手持物 + 瞄准姿态；
    ///   * PlayerInventory（msg 32）—— 指纹检测的背包变化 + 重连关键帧。
    /// 本地权威（主机自己的玩家）直接从动作端口采样，不走网络自回环。
    /// 受限情形明确记录：远端表现写不进化身时动作只更新状态；
    /// 重连时按角色记录的权威背包下发关键帧。
    /// </summary>
    public sealed class PlayerActionModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>本地玩家槽位（对测试暴露）。线上与背包世界存储共用常量 0。</summary>
        public const int HostSlotKey = 0;

        /// <summary>状态脉冲周期（秒）：32Hz，同位置同步。</summary>
        public const float PulseDuration = 1f / 32f;
        /// <summary>单帧最多补偿拍数（同位置同步口径）。</summary>
        private const int MaxPulsesPerFrame = 4;
        /// <summary>调试摘要节流（毫秒）。</summary>
        private const int SummaryLogMs = 10000;

        /// <summary>背包变化期待关键帧时，客户端周期性显式请求的间隔。</summary>
        private const double KeyframeRequestIntervalSeconds = 2.0;
        /// <summary>同一条失败原因写进编辑器日志的最小间隔（毫秒）：同一原因最多每 5 秒记一次；摘要里的计数口径不变。</summary>
        private const int ProblemLogMs = 5000;

        /// <summary>远端实体消失后才丢弃它的动作表现状态的宽限期（秒）：
        /// 化身实体建好/重建的那一拍窗口里短暂找不到属于正常情况，不能当成"消失"立刻丢状态。</summary>
        private const double AvatarMissingGraceSeconds = 2.0;
        /// <summary>
        /// Built once in the constructor. Its Id is also the owner key used to register handlers,
        /// unregister them and tag diagnostics.
        /// </summary>
        private readonly ModuleDescriptor m_descriptor;
        /// <summary>
        /// Engine-facing port that captures local signals and inventories, tests whether an avatar
        /// exists and applies state to avatars. It is required, and the constructor throws on null.
        /// </summary>
        private readonly IPlayerActionPort m_port;
        /// <summary>
        /// Optional. When null, host-side inventory changes are applied but not persisted, and
        /// SendKeyframeTo falls back to the avatar's current inventory.
        /// </summary>
        private readonly IPlayerInventoryStore m_store;
        /// <summary>
        /// Time source in seconds. It feeds handler timestamps and the log throttles, and the
        /// animation adapter is built on the same clock.
        /// </summary>
        private readonly Func<double> m_clock;
        /// <summary>
        /// Owned by this module and cleared on Detach. AnimationAdapter exposes the same instance.
        /// </summary>
        private readonly RemoteAnimationAdapter m_adapter;

        /// <summary>
        /// Kept even when Attach bails out early, so Log can still report why the module stayed
        /// off.
        /// </summary>
        private IModuleContext m_context;
        /// <summary>
        /// Required. It supplies connection state, the local channel id, point-to-point sends and
        /// the join/leave events.
        /// </summary>
        private ITransportPort m_transport;
        /// <summary>
        /// Required. Its IsHosting decides the host or client branch in Tick and in every inbound
        /// handler.
        /// </summary>
        private ITransportControlPort m_control;      // 判定主机/客户端
        /// <summary>
        /// Optional. When null, host broadcasts of action, motion and held item send nothing, and
        /// ValidatePeer skips its player-client check.
        /// </summary>
        private IPeerBroadcastPort m_broadcast;       // 主机 → 所有玩家端
        /// <summary>
        /// Only BroadcastInventory uses this. When it is null, each inventory broadcast is counted
        /// as a send failure and nothing is sent.
        /// </summary>
        private IWindowBroadcastPort m_window;        // 背包按所有者兴趣窗口投递（缺失不许退回所有人广播）
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// Set only after both required ports are found and the join/leave events are wired. Tick
        /// and every handler return immediately while it is false.
        /// </summary>
        private bool m_attached;

        // 本地采样
        private readonly PlayerActionDetector m_detector = new PlayerActionDetector();
        /// <summary>
        /// Reusable id list. Both PumpPendingHeldItems and AdvancePresentations clear and refill it
        /// first, so the dictionaries they walk can be changed inside the loop. Both run one after
        /// the other within a Tick, so they never overlap.
        /// </summary>
        private readonly List<int> m_presentationScratch = new List<int>();

        /// <summary>远端表现层适配器（对测试暴露：枚举每个客户端的表现状态）。</summary>
        public RemoteAnimationAdapter AnimationAdapter { get; private set; }
        /// <summary>
        /// Latest successful capture. m_hasLocalSignals says whether it is current, and it is
        /// cleared when capture stops working or the session goes standalone.
        /// </summary>
        private LocalPlayerSignals m_localSignals;
        private bool m_hasLocalSignals;
        /// <summary>
        /// Last motion snapshot sent or broadcast. PushLocalState compares against it to send only
        /// on change, and the host replays it to joining clients.
        /// </summary>
        private PlayerMotionSnapshot m_sentMotion;
        private bool m_hasSentMotion;
        /// <summary>
        /// Last held-item event sent, with its revision. It serves the same change test and
        /// catch-up replay as m_sentMotion.
        /// </summary>
        private PlayerHeldItemSnapshot m_sentHeldItem;
        private bool m_hasSentHeldItem;

        // 客户端背包发送侧基线（客户端自己每拍采样这份，发送侧不保留远端镜像；服务器镜像是应用层的事）。
        // 注意：服务器应用客户端的背包变更时不直接拿本次请求值当权威镜像；它先回读自己落地后的背包再镜像/广播。
        private int[] m_sentInventoryValues;
        /// <summary>
        /// Paired with m_sentInventoryValues. A null pair means no baseline, and it is reset on
        /// reconnect, on Detach and when an authoritative keyframe is applied.
        /// </summary>
        private int[] m_sentInventoryCounts;
        /// <summary>
        /// -1 means no baseline active slot.
        /// </summary>
        private int m_sentInventoryActiveSlot = -1;

        // 上行序号：必须从 Attach/Detach 边界清零，不能跨断线/重连累积。
        private int m_localInventoryRevision;
        // 上行客户端版本号：只用于诊断，不参与主机总线顺序。
        private int m_localInventoryVersion;

        // 下行水位：与上行分开；主机重连后会用新的客户端权威水位继续推进。
        private int m_localAuthorityInventoryRevision;
        /// <summary>
        /// Client-side held-item revision counter, advanced through NextClientRevision. Unlike the
        /// inventory counters, the channel-id change block does not zero it.
        /// </summary>
        private int m_localEquipmentRevision;

        // 客户端重连时用于识别“新通道编号”，避免旧通道水位压住主机重启后的关键帧。
        private int m_lastLocalClientId = int.MinValue;
        /// <summary>
        /// Host-side held-item revision per client id. The host's own entry is under HostSlotKey.
        /// </summary>
        private readonly Dictionary<int, int> m_clientHeldRevisions = new Dictionary<int, int>();
        /// <summary>
        /// Host-side inventory revision per client id. It serves both as the high-water mark for
        /// client uploads and as the counter for keyframes and catch-up fulls, so any of these
        /// advances the mark the next upload must beat.
        /// </summary>
        private readonly Dictionary<int, int> m_clientInventoryRevisions = new Dictionary<int, int>();
        /// <summary>
        /// Host-side inventory version per client id. Each applied upload, keyframe and catch-up
        /// full bumps it, and it wraps from int.MaxValue to 1.
        /// </summary>
        private readonly Dictionary<int, int> m_clientInventoryVersions = new Dictionary<int, int>();
        /// <summary>
        /// Its use depends on the role. On the host it holds the authoritative held item last
        /// broadcast per client, which is replayed to joiners. On a client it holds only items that
        /// arrived before the avatar existed, waiting for PumpPendingHeldItems.
        /// </summary>
        private readonly Dictionary<int, PlayerHeldItemSnapshot> m_clientHeldItems = new Dictionary<int, PlayerHeldItemSnapshot>();
        /// <summary>
        /// Host-side last applied motion per client, replayed to newly joined clients.
        /// </summary>
        private readonly Dictionary<int, PlayerMotionSnapshot> m_clientMotions = new Dictionary<int, PlayerMotionSnapshot>();

        /// <summary>
        /// Pulse counter stamped into detected actions and motion snapshots. PulseDue advances it
        /// once per frame that has a pulse due.
        /// </summary>
        private int m_serverTick;
        /// <summary>
        /// Clock value at the previous PulseDue call. 0 means no call yet.
        /// </summary>
        private double m_lastPulseTime;
        /// <summary>
        /// Seconds carried toward the next 1/32 s pulse. PulseDue caps it.
        /// </summary>
        private float m_pulseAccumulator;

        // 统计（对测试暴露）
        private long m_actionsSent, m_actionsReceived, m_actionsApplied, m_actionsRejected, m_actionsDropped;
        private long m_motionSent, m_motionReceived, m_motionApplied, m_motionDropped;
        private long m_equipmentSent, m_equipmentReceived, m_equipmentApplied, m_equipmentRejected, m_equipmentDropped;
        private long m_inventorySent, m_inventoryAvatarCellUnknown, m_inventoryNoWindowObservers, m_inventorySendFailures, m_inventoryLocalHostObservers, m_inventoryReceived, m_inventoryApplied, m_inventoryRejected, m_inventoryDropped;
        private long m_inventoryKeyframesSent, m_inventoryPersisted, m_inventoryPersistFailures, m_inventoryUploadsGated;
        private long m_presentationsApplied, m_presentationsRejected;
        private long m_ownEchoSkipped, m_captureFailures, m_peerRejected;
        /// <summary>
        /// Time of the last periodic summary, in milliseconds of the module clock.
        /// </summary>
        private long m_lastSummaryMs;

        /// <summary>
        /// Host-side table filled on join and emptied on leave. Its keys are the set of known
        /// player clients walked by PumpClientKeyframes and the catch-up loop, and its values are
        /// the identity passed to the record store.
        /// </summary>
        private readonly Dictionary<int, string> m_peerIdentities = new Dictionary<int, string>();
        private readonly Dictionary<int, string> m_peerNames = new Dictionary<int, string>();
        /// <summary>每个玩家端（clientId，统一编号）建好角色后是否已下发关键帧（每个客户端只由它自己推进状态）。</summary>
        private readonly HashSet<int> m_clientKeyframesSent = new HashSet<int>();
        /// <summary>客户端收到关键帧之前不上传本地背包，避免把下载世界里的临时背包覆盖到主机角色记录上。</summary>
        private bool m_localInventorySynchronized;
        /// <summary>
        /// Client-side throttle stamp for keyframe requests. Starting at 0, the first request waits
        /// until the clock reads at least 2 s.
        /// </summary>
        private double m_lastKeyframeRequestSeconds;
        private long m_keyframeRequests;
        /// <summary>远端化身消失的时间（秒）：宽限超时后才丢掉它的动作表现状态（避免化身重建那一拍误删）。</summary>
        private readonly Dictionary<int, double> m_avatarMissingSince = new Dictionary<int, double>();
        /// <summary>
        /// Last log time per throttle key, shared by NoteProblem (keyed by message text) and
        /// LogRateLimited (keyed by tag).
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already logged by LogOnce. Nothing in this class clears it, so each key logs once
        /// for the life of the instance, across Attach and Detach.
        /// </summary>
        private readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The port and clock are required. The store may be null.
        /// </summary>
        public PlayerActionModule(IPlayerActionPort port, IPlayerInventoryStore store, Func<double> clock)
        {
            m_port = port ?? throw new ArgumentNullException(nameof(port));
            m_store = store; // null → 客户端变化只应用不落盘，明确记录（推荐注入 IPlayerInventoryStore）
            m_clock = clock ?? throw new ArgumentNullException(nameof(clock));
            m_adapter = new RemoteAnimationAdapter(clock);
            // Exposes the same adapter instance to tests, so tests see exactly the state the
            // module drives.
            AnimationAdapter = m_adapter;

            // Needs the transport and avatar capabilities, offers player.actions, and may be
            // plugged in or out while running.
            m_descriptor = new ModuleDescriptor("player-action", "角色动作 / 手持物 / 背包")
            {
                RequiresCapabilities = new[] { "transport", "player.avatars" },
                ProvidesCapabilities = new[] { "player.actions" },
                HotPluggable = true,
            };
        }

        public ModuleDescriptor Descriptor => m_descriptor;
        public string ModuleId => m_descriptor.Id;

        /// <summary>
        /// Looks up ports in a fixed order. A missing transport or control port leaves the module
        /// detached and silent. Missing broadcast, window or registry ports only limit it and log a
        /// warning. The events are wired last so handlers never see half-initialized ports.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;
            if (!context.TryGetPort(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 动作/背包同步不启用");
                return;
            }
            if (!context.TryGetPort(out m_control) || m_control == null)
            {
                // 没有控制端口就无法判断本机是主机还是客户端 → 保持关闭，绝不猜方向。
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，动作/背包同步不启用（不猜方向）");
                return;
            }
            // 广播端口属主机扩展；客户端侧没有它也能工作（客户端只发往主机、只收主机广播）。
            if (!context.TryGetPort(out m_broadcast) || m_broadcast == null)
            {
                Log("警告：没有拿到广播端口（IPeerBroadcastPort）→ 主机无法把客户端动作/背包广播给所有人");
            }
            // 背包按所有者 + 观察者兴趣窗口投递：没有窗口口就计入失败，绝不退回发给所有人，明确记录。
            if (!context.TryGetPort(out m_window) || m_window == null)
            {
                Log("警告：没有拿到窗口投递端口（IWindowBroadcastPort）→ 主机无法把背包按所有者 + 观察者兴趣窗口投递（每次广播计入失败，绝不退回发给所有人）");
            }
            if (context.TryGetPort(out m_messages) && m_messages != null)
            {
                // Registration calls back into Register below, which installs the four message
                // handlers.
                m_messages.Registry.RegisterModule(this);
            }
            else
            {
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到动作/动画/手持物/背包消息");
            }
            // Host-side join and leave handlers. Both return at once when not hosting.
            m_transport.ClientJoined += HandleClientJoined;
            m_transport.ClientLeft += HandleClientLeft;
            m_attached = true;
            Log("角色动作/手持物/背包模块就绪：主机权威（客户端上报 → 主机应用+落盘+广播），客户端只把状态写进远端化身；32Hz 脉冲 + 变化驱动");
        }

        /// <summary>
        /// Can be called more than once. It removes earlier handlers owned by this module first, so
        /// a second registration replaces rather than duplicates them.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }
            // Clears any handlers this module registered before, so none are installed twice.
            registry.UnregisterOwner(ModuleId);
            // 动作（30）/动画状态（33）/手持物（31）/背包（32）。
            registry.Register(MessageType.PlayerAction, PlayerAction.Parser,
                new DelegateMessageHandler<PlayerAction>((ctx, m) => OnPlayerAction(ctx, m)), ModuleId);
            registry.Register(MessageType.PlayerMotionState, PlayerMotionState.Parser,
                new DelegateMessageHandler<PlayerMotionState>((ctx, m) => OnPlayerMotionState(ctx, m)), ModuleId);
            registry.Register(MessageType.PlayerEquipment, PlayerEquipment.Parser,
                new DelegateMessageHandler<PlayerEquipment>((ctx, m) => OnPlayerEquipment(ctx, m)), ModuleId);
            registry.Register(MessageType.PlayerInventory, PlayerInventory.Parser,
                new DelegateMessageHandler<PlayerInventory>((ctx, m) => OnPlayerInventory(ctx, m)), ModuleId);
        }

        /// <summary>
        /// Takes the status line before clearing anything, so the offline log shows the final
        /// counters. Unsubscribing is wrapped so a failing transport cannot stop the reset that
        /// follows. Per-client tables and send baselines are emptied, but the lifetime counters,
        /// the log-once keys and m_lastLocalClientId are kept.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            string summary = StatusLine();
            if (m_transport != null)
            {
                try { m_transport.ClientJoined -= HandleClientJoined; } catch (Exception) { }
                try { m_transport.ClientLeft -= HandleClientLeft; } catch (Exception) { }
            }
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
                m_messages = null;
            }
            // Drops all remote presentation state. Nothing from this session keeps animating after
            // a later Attach.
            m_adapter.Clear();
            m_detector.Reset();
            m_clientHeldRevisions.Clear();
            m_clientInventoryRevisions.Clear();
            m_clientInventoryVersions.Clear();
            m_clientHeldItems.Clear();
            m_clientMotions.Clear();
            m_peerIdentities.Clear();
            m_peerNames.Clear();
            m_avatarMissingSince.Clear();
            m_clientKeyframesSent.Clear();
            m_hasLocalSignals = false;
            m_hasSentMotion = false;
            m_hasSentHeldItem = false;
            m_sentInventoryValues = null;
            m_sentInventoryCounts = null;
            m_sentInventoryActiveSlot = -1;
            m_localInventorySynchronized = false;
            m_control = null;
            m_broadcast = null;
            m_window = null;
            m_transport = null;
            m_attached = false;
            Log("角色动作/手持物/背包模块下线（" + reason + "）：" + summary);
        }

        /// <summary>
        /// Runs each frame. The host path runs only while a session is connected. The client path
        /// resets its upload state whenever the channel id changes, then samples and uploads. A
        /// client with no connection throws away its baseline so the next session starts fresh.
        /// Presentations advance in every case.
        /// </summary>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }
            // A missing control port counts as not hosting. A host without a connection falls into
            // no branch at all and sends nothing.
            bool hosting = m_control != null && m_control.IsHosting;
            bool connected = m_transport != null && m_transport.IsConnected;

            if (hosting)
            {
                // 独立世界里跳过所有状态发送；连接建立后从下一拍重新同步。
                if (connected)
                {
                    // 本地权威：主机按上游时钟采样自己的玩家，再广播给所有玩家端。
                    CaptureLocal();
                    // Action edges are checked every frame, not only on pulses. The tick stamped
                    // is the one from the most recent pulse, because PulseDue runs after this
                    // check.
                    if (m_hasLocalSignals && m_detector.TryDetect(in m_localSignals, CurrentServerTick(), out PlayerActionSnapshot hostAction))
                    {
                        // The host's own action goes out under HostSlotKey (0).
                        BroadcastAction(HostSlotKey, in hostAction);
                    }
                    // Motion, held item and inventory go out at most once per due frame, and
                    // keyframes are retried on that same cadence.
                    if (PulseDue(tick.Now))
                    {
                        PushLocalState(hosting: true);
                        // 化身建好后若还没下发过关键帧，这里补下发。
                        PumpClientKeyframes();
                    }
                }
            }
            else if (connected)
            {
                // 客户端：采样本机玩家 → 变化即时上报（边沿）+ 状态脉冲/背包指纹变化上报。
                // 重连后通道编号会变：清空发送侧背包基线，强制重同步。
                int localId = m_transport.LocalClientId;
                // m_lastLocalClientId starts at int.MinValue, so the first connected frame also
                // enters this block. It only logs when a real previous id existed.
                if (localId != m_lastLocalClientId)
                {
                    if (m_lastLocalClientId != int.MinValue)
                    {
                        Log("本机通道编号变化（" + m_lastLocalClientId + " → " + localId + "）→ 背包/手持物上传暂停，等主机重新下发权威背包关键帧");
                    }
                    // Clearing this flag stops held-item and inventory uploads until
                    // OnPlayerInventory applies the host's next full keyframe for the local slot.
                    m_localInventorySynchronized = false;
                    // 先暂停上传并清空发送侧基线；关键帧到达后才重新采样基线，避免回连时整包背包立刻覆盖角色记录。
                    m_hasSentMotion = false;
                    m_hasSentHeldItem = false;
                    m_sentInventoryValues = null;
                    m_sentInventoryCounts = null;
                    m_sentInventoryActiveSlot = -1;
                    // The upload and download counters restart from 0. The host also drops this
                    // client's revision tables on rejoin, so its next keyframe at revision 1 is
                    // accepted, being greater than 0.
                    m_localInventoryRevision = 0;
                    m_localInventoryVersion = 0;
                    m_localAuthorityInventoryRevision = 0;
                    m_lastLocalClientId = localId;
                }
                CaptureLocal();
                if (m_hasLocalSignals && m_detector.TryDetect(in m_localSignals, CurrentServerTick(), out PlayerActionSnapshot action))
                {
                    SendAction(in action);
                }
                // Keyframe requests ride the pulse cadence, and PumpKeyframeRequest adds its own 2
                // s throttle.
                if (PulseDue(tick.Now))
                {
                    PushLocalState(hosting: false);
                    if (!m_localInventorySynchronized)
                    {
                        // Runs only until the first authoritative keyframe is applied. After that
                        // the flag stays true until the channel id changes or the client
                        // disconnects.
                        PumpKeyframeRequest(tick.Now);
                    }
                }
                // 化身建好之前到达的手持物（加入/重连时主机的追帧）在化身建好后补应用。
                PumpPendingHeldItems();
            }
            else
            {
                // 独立世界：没有权威镜像可比 → 下一个判定拍当基线，不产生任何发送。
                if (m_hasLocalSignals)
                {
                    // Leaving a session drops the signals and the last-sent snapshots. The first
                    // frame of the next session then acts as a fresh baseline instead of a diff
                    // against stale state.
                    m_hasLocalSignals = false;
                    m_hasSentMotion = false;
                    m_hasSentHeldItem = false;
                    m_detector.Reset();
                }
                // Back to int.MinValue, so the next connected frame takes the reset path again
                // without logging an id change.
                m_lastLocalClientId = int.MinValue;
                m_localInventorySynchronized = false;
            }

            // Runs whatever the role or connection state, so remote avatars keep animating and
            // missing avatars are aged out.
            AdvancePresentations(tick.DeltaTime, tick.Now);
            ReportSummary(tick.Now);
        }

        /// <summary>
        /// Three outcomes. A capture success refreshes the signals. The first failure after a
        /// success drops them and resets the detector, so no last-known state is resent as if it
        /// were live; that note logs once. Any later failure is only counted and logged under a
        /// throttle.
        /// </summary>
        private void CaptureLocal()
        {
            if (m_port.TryCaptureLocalSignals(out LocalPlayerSignals signals, out string reason))
            {
                m_localSignals = signals;
                m_hasLocalSignals = true;
            }
            else if (m_hasLocalSignals)
            {
                // 曾经采到过真实事实、现在采不到了（本机角色被卸等）→ 停止把最后一份状态当成真的反复上报。
                m_hasLocalSignals = false;
                m_detector.Reset();
                LogOnce("capture-lost", "本机玩家的动作事实取不到了（" + reason + "）→ 停止上报动作/动画状态（本机角色就绪后自动恢复；不拿默认值顶替）");
            }
            else
            {
                m_captureFailures++;
                LogRateLimited("capture-fail", "本机玩家的动作事实取不到（" + reason + "）→ 本帧不上报");
            }
        }

        /// <summary>
        /// 客户端还没拿到关键帧时，限速显式请求。
        /// 用"客户端从未被同步过"而不是"权威水位是否为 0"判定：主机重启、客户端保留旧水位的场景下，
        /// 水位非零但会话没有关键帧：此时 LocalInventorySynchronized=false → 会走这条请求路径。
        /// </summary>
        private void PumpKeyframeRequest(double now)
        {
            // Called only from the client branch of Tick, which has already checked the
            // connection. This check keeps the method correct on its own.
            if (m_transport == null || !m_transport.IsConnected)
            {
                // 未连接：不主动请求。
                return;
            }
            // Example: a request at now=10.0 blocks every call until now reaches 12.0.
            if (now - m_lastKeyframeRequestSeconds < KeyframeRequestIntervalSeconds)
            {
                return;
            }
            // 拿不到快照（化身未就绪/已退出上下文）时也不发请求：下一拍快照就绪再请求。
            if (!m_port.TryCaptureLocalInventory(out int[] values, out int[] counts, out int activeSlot, out string captureReason))
            {
                // No request is sent while the local inventory can't be read, which is also the
                // point at which a keyframe could not yet be applied.
                return;
            }
            // The stamp is set before sending, so a failed send is throttled too: the next try
            // waits the full interval.
            m_lastKeyframeRequestSeconds = now;
            m_keyframeRequests++;
            // Carries the current upload revision. The host handles RequestKeyframe before its
            // high-water check, so this value never causes a drop.
            PlayerInventoryDelta request = PlayerInventoryDelta.CreateKeyframeRequest(HostSlotKey, m_localInventoryRevision);
            if (!m_transport.TrySend(MessageType.PlayerInventory, PlayerInventoryCodec.Encode(request)))
            {
                NoteProblem("请求背包关键帧发送失败（通道背压/未连接）→ 下一拍重试");
                return;
            }
            LogRateLimited("keyframe-request", "本机背包还没收到主机的权威关键帧 → 已显式请求（第 " + m_keyframeRequests + " 次；主机回 full=true 后开始同步）");
        }

        /// <summary>手持物/瞄准姿态状态脉冲 + 背包指纹变化（每拍最多各发一份）。</summary>
        private void PushLocalState(bool hosting)
        {
            // Without fresh signals, nothing is sent this pulse: no motion, held item or
            // inventory.
            if (!m_hasLocalSignals)
            {
                return;
            }
            // Both roles file their own player under HostSlotKey (0). On a client the host later
            // replaces it with the transport's sender id.
            int localClientId = hosting ? HostSlotKey : HostSlotKey;
            PlayerMotionSnapshot motion = PlayerActionDetector.BuildMotion(in m_localSignals, CurrentServerTick());
            // Motion is sent before the inventory gate below, so a client's animation reaches the
            // host even before its inventory is synchronized.
            if (!m_hasSentMotion || !motion.EqualsState(in m_sentMotion))
            {
                if (hosting)
                {
                    BroadcastMotion(localClientId, in motion);
                }
                else
                {
                    SendMotion(in motion);
                }
                m_sentMotion = motion;
                m_hasSentMotion = true;
            }

            // 背包和手持物同步只在权威水位就绪后开始：客户端必须先显式收到主机关键帧（full=true）。
            if (!hosting && !m_localInventorySynchronized)
            {
                // Counted on every gated pulse. The log line appears only once per instance.
                m_inventoryUploadsGated++;
                LogOnce("inventory-gated", "本机背包还没收到主机的权威关键帧 → 暂停上传背包/手持物（避免把下载世界里的临时背包覆盖到主机角色记录上；关键帧到达后自动开始同步）");
                return;
            }

            // Built only for the change test. A revision and version are drawn only when it
            // differs from the last event sent.
            PlayerHeldItemSnapshot held = new PlayerHeldItemSnapshot(
                revision: 0,
                inventoryVersion: 0,
                activeSlotIndex: m_localSignals.ActiveSlotIndex,
                slotIndex: m_localSignals.ActiveSlotIndex,
                itemValue: m_localSignals.HeldItemValue,
                itemCount: m_localSignals.HeldItemCount,
                aimKind: m_localSignals.HeldAimKind,
                aiming: m_localSignals.Aiming);
            if (!m_hasSentHeldItem || !held.EqualsState(in m_sentHeldItem))
            {
                // The host draws from its per-client table under HostSlotKey, and a client from
                // its own counter. Both wrap from int.MaxValue to 1.
                int equipmentRevision = hosting ? NextHostRevision(m_clientHeldRevisions, HostSlotKey) : NextClientRevision(ref m_localEquipmentRevision);
                // The host stamps its current inventory version without bumping it. A client
                // stamps its latest upload version, which may have been raised by a keyframe.
                int equipmentVersion = hosting ? CurrentInventoryVersion(HostSlotKey) : m_localInventoryVersion;
                PlayerHeldItemSnapshot heldEvent = new PlayerHeldItemSnapshot(
                    equipmentRevision,
                    equipmentVersion,
                    m_localSignals.ActiveSlotIndex,
                    m_localSignals.ActiveSlotIndex,
                    m_localSignals.HeldItemValue,
                    m_localSignals.HeldItemCount,
                    m_localSignals.HeldAimKind,
                    m_localSignals.Aiming);
                if (hosting)
                {
                    BroadcastHeldItem(HostSlotKey, in heldEvent);
                }
                else
                {
                    SendHeldItem(in heldEvent);
                }
                // The stored event carries the real revision. SendCatchUpState replays it to
                // clients who join later.
                m_sentHeldItem = heldEvent;
                m_hasSentHeldItem = true;
            }

            // 背包指纹：客户端和主机都把 HostSlotKey（=0）当本机槽采样；主机是直写，客户端是上传主机。
            if (!m_port.TryCaptureLocalInventory(out int[] values, out int[] counts, out int activeSlot, out string captureReason))
            {
                // The held item has already been sent this pulse. Only the inventory part is
                // skipped.
                m_captureFailures++;
                LogRateLimited("capture-inventory", "本机玩家的背包取不到（" + captureReason + "）→ 本拍不上报背包");
                return;
            }
            // Both counters advance before BuildDelta runs. A pulse with no inventory change still
            // uses one revision and one version, so revisions increase but need not be
            // consecutive.
            int revision = hosting ? NextHostRevision(m_clientInventoryRevisions, localClientId) : NextClientRevision(ref m_localInventoryRevision);
            int version = hosting ? NextHostInventoryVersion(localClientId) : ++m_localInventoryVersion;
            // Compares the captured arrays with the last-sent baseline. A null baseline, after a
            // reset, is what it compares against then.
            PlayerInventoryDelta delta = PlayerInventoryMath.BuildDelta(
                localClientId, revision, version, activeSlot,
                m_sentInventoryValues, m_sentInventoryCounts, m_sentInventoryActiveSlot,
                values, counts);
            if (delta == null)
            {
                return; // 指纹未变
            }
            // The baseline only moves when a delta was produced. The captured arrays are kept as
            // they are and become the new baseline.
            m_sentInventoryValues = values;
            m_sentInventoryCounts = counts;
            m_sentInventoryActiveSlot = activeSlot;
            if (hosting)
            {
                BroadcastInventory(delta);
            }
            else
            {
                SendInventory(delta);
            }
        }

        /// <summary>化身在 ClientJoined 之后才建好 → 那一刻补发关键帧（幂等：每个客户端最多一次）。</summary>
        private void PumpClientKeyframes()
        {
            // Host only. Called each pulse, and it walks every known peer that has not yet had a
            // keyframe and now has an avatar.
            if (m_peerIdentities.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<int, string> peer in m_peerIdentities)
            {
                // A peer stays out of m_clientKeyframesSent until SendKeyframeTo actually queues a
                // message. A failed send is retried on the next pulse.
                if (!m_clientKeyframesSent.Contains(peer.Key) && m_port.HasAvatar(peer.Key))
                {
                    SendKeyframeTo(peer.Key, "化身已建好");
                }
            }
        }

        /// <summary>客户端：化身建好之前存下的手持物，化身建好的那一拍补应用（每个化身最多一次）。</summary>
        private void PumpPendingHeldItems()
        {
            // Client only. Items wait here when their avatar did not exist on arrival. A held item
            // is sent only on change, so no later message would bring it again.
            if (m_clientHeldItems.Count == 0)
            {
                return;
            }
            m_presentationScratch.Clear();
            m_presentationScratch.AddRange(m_clientHeldItems.Keys);
            foreach (int clientId in m_presentationScratch)
            {
                if (!m_port.HasAvatar(clientId))
                {
                    continue;
                }
                PlayerHeldItemSnapshot item = m_clientHeldItems[clientId];
                // Taken out before applying, so a failed apply is logged and not retried.
                m_clientHeldItems.Remove(clientId);
                if (!m_port.TryApplyHeldItem(clientId, in item, out string applyError))
                {
                    NoteProblem("应用 clientId=" + clientId + " 的手持物失败：" + applyError);
                    continue;
                }
                // The adapter is told after the port accepted the item, so the pose logic follows
                // only items that were applied.
                m_adapter.ApplyHeldItem(clientId, in item, out _);
                m_equipmentApplied++;
            }
        }

        private void BroadcastAction(int clientId, in PlayerActionSnapshot action)
        {
            if (m_broadcast == null)
            {
                LogOnce("no-broadcast-action", "没有广播端口 → 动作无法发给其他客户端（主机自己的动作只在本地播）");
                return;
            }
            // The payload names the owning client, so receivers can look up the right avatar.
            byte[] payload = PlayerActionCodec.Encode(clientId, in action);
            int sent = m_broadcast.BroadcastToPlayers(MessageType.PlayerAction, payload);
            m_actionsSent += sent;
            // Only counts as a problem when there were player peers to reach. With no peers, 0
            // sent is normal.
            if (sent == 0 && m_broadcast.PlayerPeerCount > 0)
            {
                NoteProblem("动作广播没有入队（玩家端 " + m_broadcast.PlayerPeerCount + " 个，可能背压）：kind=" + action.Kind + " seq=" + action.Sequence);
            }
        }

        private void BroadcastMotion(int clientId, in PlayerMotionSnapshot motion)
        {
            byte[] payload = PlayerMotionCodec.Encode(clientId, in motion);
            // A missing broadcast port sends nothing here and counts nothing, with no log.
            int sent = m_broadcast?.BroadcastToPlayers(MessageType.PlayerMotionState, payload) ?? 0;
            m_motionSent += sent;
        }

        private void BroadcastHeldItem(int clientId, in PlayerHeldItemSnapshot item)
        {
            byte[] payload = PlayerEquipmentCodec.Encode(clientId, in item);
            int sent = m_broadcast?.BroadcastToPlayers(MessageType.PlayerEquipment, payload) ?? 0;
            m_equipmentSent += sent;
        }

        /// <summary>
        /// 背包变化只按"所有者 + 观察者兴趣窗口"投递，绝不退回发给所有人。
        /// 缺少 client_id、没有窗口投递口、或非主机本机的背包入队 0 个端时计入发送失败并明确记录；
        /// 化身位置未知时只发它自己的端，观察者端本次不发。
        /// </summary>
        private void BroadcastInventory(PlayerInventoryDelta delta)
        {
            // A negative id has no owner to address. The broadcast is refused rather than sent to
            // everyone.
            if (delta.ClientId < 0)
            {
                m_inventorySendFailures++;
                NoteProblem("背包广播缺少 client_id（clientId=" + delta.ClientId + "）→ 不入队（不发给所有人）");
                return;
            }
            if (m_window == null)
            {
                m_inventorySendFailures++;
                NoteProblem("没有窗口投递端口（IWindowBroadcastPort）→ clientId=" + delta.ClientId + " 的背包无法投递（计入失败，绝不改发所有人）");
                return;
            }
            byte[] payload = PlayerInventoryCodec.Encode(delta);
            // Delivery is scoped by the owner's id, and the window port reports the observer
            // candidates and whether the owner's avatar cell was known.
            int sent = m_window.BroadcastToPlayersAtAvatar(MessageType.PlayerInventory, payload,
                delta.ClientId, HostSlotKey, out int candidates, out bool hasAvatarCell);
            m_inventorySent += sent;
            if (!hasAvatarCell)
            {
                m_inventoryAvatarCellUnknown++;
                NoteProblem("背包投递时 clientId=" + delta.ClientId + " 的化身位置未知（主机还没有它的实体）→ 只发它自己的端，观察者端本次不发（绝不改发所有人）");
            }
            // When the avatar cell is unknown the first warning already covers it, so the
            // no-observers warning is only logged for a known cell.
            if (candidates == 0)
            {
                m_inventoryNoWindowObservers++;
                if (hasAvatarCell)
                {
                    NoteProblem("背包投递时没有任何观察者端上报兴趣窗口（candidates=0，clientId=" + delta.ClientId + "）→ 观察者端本次不发（等它们上报窗口后自然收到）");
                }
            }
            // The host's own inventory has no remote owner peer. Only observer copies count, and 0
            // sent is not a failure here.
            if (delta.ClientId == HostSlotKey)
            {
                m_inventoryLocalHostObservers += sent;
                if (sent == 0 && candidates == 0)
                {
                    NoteProblem("主机本机背包没有需要镜像的观察者端（candidates=0）→ 本次不入队（本地已应用，不发给所有人）");
                }
                return;
            }
            // For a remote owner, queuing nothing at all is a send failure. The owner should have
            // got at least its own copy.
            if (sent == 0)
            {
                m_inventorySendFailures++;
                NoteProblem("背包投递入队 0 个端（clientId=" + delta.ClientId + "，candidates=" + candidates + "，化身位置已知=" + hasAvatarCell + "）→ 所有者端不在线/背压，计入失败（绝不改发所有人）");
            }
        }

        private void SendAction(in PlayerActionSnapshot action)
        {
            int sequence = action.Sequence;
            byte[] payload = PlayerActionCodec.Encode(HostSlotKey, in action);
            // Clients always encode HostSlotKey as their own id. The host replaces it with the
            // transport's source id in ValidatePeer.
            if (!m_transport.TrySend(MessageType.PlayerAction, payload))
            {
                // 动作是边沿事件不是状态：丢了也不补发（补发一个陈旧边沿更糟），明确记录；下一拍的新动作会覆盖。
                NoteProblem("动作上报失败（通道背压/未连接）：kind=" + action.Kind + " seq=" + sequence + " → 下一拍的新动作会覆盖，不重发陈旧边沿");
                return;
            }
            m_actionsSent++;
        }

        private void SendMotion(in PlayerMotionSnapshot motion)
        {
            byte[] payload = PlayerMotionCodec.Encode(HostSlotKey, in motion);
            if (m_transport.TrySend(MessageType.PlayerMotionState, payload))
            {
                m_motionSent++;
            }
            else
            {
                NoteProblem("动画状态上报失败（通道背压/未连接）");
            }
        }

        private void SendHeldItem(in PlayerHeldItemSnapshot item)
        {
            byte[] payload = PlayerEquipmentCodec.Encode(HostSlotKey, in item);
            if (m_transport.TrySend(MessageType.PlayerEquipment, payload))
            {
                m_equipmentSent++;
            }
            else
            {
                NoteProblem("手持物上报失败（通道背压/未连接）");
            }
        }

        private void SendInventory(PlayerInventoryDelta delta)
        {
            byte[] payload = PlayerInventoryCodec.Encode(delta);
            if (m_transport.TrySend(MessageType.PlayerInventory, payload))
            {
                m_inventorySent++;
            }
            else
            {
                NoteProblem("背包上报失败（通道背压/未连接）：" + delta.Describe());
            }
        }

        /// <summary>
        /// Point-to-point send. It returns false, and sends nothing, while the transport is
        /// missing.
        /// </summary>
        private bool SendTo(int clientId, MessageType type, byte[] payload)
        {
            return m_transport != null && m_transport.TrySendTo(clientId, type, payload);
        }

        // ---------------- 入站：主机侧 ----------------

        private void OnPlayerAction(MessageContext context, PlayerAction message)
        {
            if (!m_attached)
            {
                return;
            }
            // Malformed payloads are rejected before any role logic runs, and are counted even on
            // clients.
            if (!PlayerActionCodec.TryConvert(message, out int claimedClientId, out PlayerActionSnapshot action, out string reason))
            {
                m_actionsRejected++;
                NoteProblem("PlayerAction 载荷非法：" + reason + " → 丢弃（clientId=" + context.ClientId + "）");
                return;
            }
            m_actionsReceived++;

            // Host branch: check the sender, apply to that client's remote presentation, then
            // rebroadcast under the checked id, never the claimed one.
            if (m_control != null && m_control.IsHosting)
            {
                // 主机侧玩家端来的：权威身份 = 传输层来源，不能相信载荷自报；
                // 出现不一致就丢弃记录（攻击者/坏包防护）。
                // 应用到远端表现；再广播给所有玩家端。
                if (!ValidatePeer(context, claimedClientId, "PlayerAction", out int hostClientId))
                {
                    return;
                }
                // The adapter may refuse an action, for example on a sequence or time rule of its
                // own. Refused actions are neither counted as applied nor rebroadcast.
                if (!m_adapter.ApplyAction(hostClientId, in action, m_clock(), out string dropReason))
                {
                    m_actionsDropped++;
                    NoteProblem("丢弃 clientId=" + hostClientId + " 的动作：" + dropReason);
                    return;
                }
                m_actionsApplied++;
                BroadcastAction(hostClientId, in action);
                return;
            }
            // 客户端：只接受主机的广播；自己的编号不应用。
            if (claimedClientId < 0)
            {
                // Host broadcasts must name an owner. Without one, the client cannot tell which
                // avatar to drive.
                m_actionsRejected++;
                NoteProblem("主机广播的动作缺少 client_id → 丢弃");
                return;
            }
            // Skips the local player's own state coming back from the host, so local animation is
            // never overwritten.
            if (m_port.IsLocalSlot(claimedClientId))
            {
                m_ownEchoSkipped++;
                return;
            }
            if (!m_adapter.ApplyAction(claimedClientId, in action, m_clock(), out string reasonDrop))
            {
                m_actionsDropped++;
                NoteProblem("丢弃 clientId=" + claimedClientId + " 的动作：" + reasonDrop);
                return;
            }
            m_actionsApplied++;
        }

        private void OnPlayerMotionState(MessageContext context, PlayerMotionState message)
        {
            if (!m_attached)
            {
                return;
            }
            if (!PlayerMotionCodec.TryConvert(message, out int claimedClientId, out PlayerMotionSnapshot motion, out string reason))
            {
                m_motionDropped++;
                NoteProblem("PlayerMotionState 载荷非法：" + reason + " → 丢弃");
                return;
            }
            m_motionReceived++;
            if (m_control != null && m_control.IsHosting)
            {
                if (!ValidatePeer(context, claimedClientId, "PlayerMotionState", out int hostClientId))
                {
                    return;
                }
                if (!m_adapter.ApplyMotion(hostClientId, in motion, m_clock(), out string dropReason))
                {
                    m_motionDropped++;
                    NoteProblem("丢弃 clientId=" + hostClientId + " 的动画状态：" + dropReason);
                    return;
                }
                m_motionApplied++;
                // Kept only after a successful apply, so joiners replay the last accepted motion
                // of this client.
                m_clientMotions[hostClientId] = motion;
                BroadcastMotion(hostClientId, in motion);
                return;
            }
            if (claimedClientId < 0)
            {
                m_motionDropped++;
                NoteProblem("主机广播的动画状态缺少 client_id → 丢弃");
                return;
            }
            if (m_port.IsLocalSlot(claimedClientId))
            {
                m_ownEchoSkipped++;
                return;
            }
            if (!m_adapter.ApplyMotion(claimedClientId, in motion, m_clock(), out string reasonDrop))
            {
                m_motionDropped++;
                NoteProblem("丢弃 clientId=" + claimedClientId + " 的动画状态：" + reasonDrop);
                return;
            }
            m_motionApplied++;
        }

        private void OnPlayerEquipment(MessageContext context, PlayerEquipment message)
        {
            if (!m_attached)
            {
                return;
            }
            if (!PlayerEquipmentCodec.TryConvert(message, out int claimedClientId, out PlayerHeldItemSnapshot item, out string reason))
            {
                m_equipmentRejected++;
                NoteProblem("PlayerEquipment 载荷非法：" + reason + " → 丢弃");
                return;
            }
            m_equipmentReceived++;
            if (m_control != null && m_control.IsHosting)
            {
                if (!ValidatePeer(context, claimedClientId, "PlayerEquipment", out int hostClientId))
                {
                    return;
                }
                // Dropped with no pending queue on the host side. The client only resends on its
                // next change.
                if (!m_port.HasAvatar(hostClientId))
                {
                    m_equipmentDropped++;
                    LogRateLimited("equipment-no-avatar:" + hostClientId, "收到 clientId=" + hostClientId + " 的手持物，但它的联机角色还没建好 → 本次不应用（不写进任何别的角色；下一次变化会重新上报）");
                    return;
                }
                if (!m_port.TryApplyHeldItem(hostClientId, in item, out string error))
                {
                    m_equipmentDropped++;
                    NoteProblem("应用 clientId=" + hostClientId + " 的手持物失败：" + error);
                    return;
                }
                m_equipmentApplied++;
                m_adapter.ApplyHeldItem(hostClientId, in item, out _);
                // The rebroadcast is rebuilt from the host's readback of the inventory, not from
                // the claimed fields. It gets a fresh host revision.
                PlayerHeldItemSnapshot authoritative = CaptureAuthoritativeHeldItem(hostClientId, in item);
                // Recorded for catch-up replay to clients who join later.
                m_clientHeldItems[hostClientId] = authoritative;
                BroadcastHeldItem(hostClientId, in authoritative);
            }
            else
            {
                if (claimedClientId < 0)
                {
                    m_equipmentRejected++;
                    NoteProblem("主机广播的手持物缺少 client_id → 丢弃");
                    return;
                }
                if (m_port.IsLocalSlot(claimedClientId))
                {
                    m_ownEchoSkipped++;
                    return;
                }
                // Kept as pending, because the host's catch-up held item arrives only once.
                // PumpPendingHeldItems applies it once the avatar exists.
                if (!m_port.HasAvatar(claimedClientId))
                {
                    m_equipmentDropped++;
                    // 客户端侧这张表只存化身还没建好时到达的手持物：追帧只发一次，手持物不变就没有"下一次变化"。
                    m_clientHeldItems[claimedClientId] = item;
                    LogRateLimited("equipment-no-avatar:" + claimedClientId, "收到 clientId=" + claimedClientId + " 的手持物，但本机还没有它的化身 → 本次不应用（化身建好后的下一次变化会重新到达）");
                    return;
                }
                // A live avatar makes any pending item for it stale, so the newer message replaces
                // it.
                m_clientHeldItems.Remove(claimedClientId);
                if (!m_port.TryApplyHeldItem(claimedClientId, in item, out string applyError))
                {
                    m_equipmentDropped++;
                    NoteProblem("应用 clientId=" + claimedClientId + " 的手持物失败：" + applyError);
                    return;
                }
                // 姿态仍驱动远端表现适配器。
                m_adapter.ApplyHeldItem(claimedClientId, in item, out _);
                m_equipmentApplied++;
            }
        }

        private void OnPlayerInventory(MessageContext context, PlayerInventory message)
        {
            if (!m_attached)
            {
                return;
            }
            if (!PlayerInventoryCodec.TryConvert(message, out PlayerInventoryDelta delta, out string reason))
            {
                m_inventoryRejected++;
                NoteProblem("PlayerInventory 载荷非法：" + reason + " → 丢弃");
                return;
            }
            m_inventoryReceived++;
            if (m_control != null && m_control.IsHosting)
            {
                // The checked sender id replaces delta.ClientId for everything below.
                if (!ValidatePeer(context, delta.ClientId, "PlayerInventory", out int hostClientId))
                {
                    return;
                }
                // 重连关键帧请求：不参与 revision 水位（否则会被自己挡掉），给它发全量（权威来源：角色记录，否则化身当前背包）。
                if (delta.RequestKeyframe)
                {
                    // A keyframe request is not an inventory change, so it bypasses the high-water
                    // check and revision recording.
                    SendKeyframeTo(hostClientId, "客户端请求");
                    return;
                }
                // Example: with a recorded high-water of 5, a delta at rev 5 or lower is dropped
                // as a duplicate or out of order, and rev 6 or higher goes on.
                if (m_clientInventoryRevisions.TryGetValue(hostClientId, out int highWater) && delta.Revision <= highWater)
                {
                    m_inventoryDropped++;
                    NoteProblem("丢弃 clientId=" + hostClientId + " 的背包变更：序号不新（收到 " + delta.Revision + "，已应用 " + highWater + "）");
                    return;
                }
                if (!m_port.HasAvatar(hostClientId))
                {
                    m_inventoryDropped++;
                    LogRateLimited("inventory-no-avatar:" + hostClientId, "收到 clientId=" + hostClientId + " 的背包变更，但它的联机角色还没建好 → 本次不应用（角色建好时按角色记录恢复；关键帧之后的变化会继续上报）");
                    return;
                }
                // 先落地到这个成员自己的后端；权威镜像只能取落地后回读的值。
                if (!m_port.TryApplyInventory(hostClientId, in delta, out string error))
                {
                    // A failed apply leaves the high-water untouched, so a resend with the same
                    // revision is still accepted.
                    m_inventoryRejected++;
                    NoteProblem("应用 clientId=" + hostClientId + " 的背包变更失败：" + error);
                    return;
                }
                m_inventoryApplied++;
                // Recorded right after the apply succeeds and before the readback. A readback
                // failure below therefore still blocks replays of this revision.
                m_clientInventoryRevisions[hostClientId] = delta.Revision;
                // The version is bumped once per applied upload. The same value goes to the record
                // store and the echo.
                int version = NextHostInventoryVersion(hostClientId);
                // 把客户端请求真正写进账本，再回读一次其成员后端的权威状态。
                // 这样主机广播/角色记录使用的是主机真实落地结果；如果写入后读不回来，就明确记录且不发伪权威包。
                if (!m_port.TryCaptureInventory(hostClientId, out int[] authoritativeValues, out int[] authoritativeCounts, out int authoritativeActive, out string capReason))
                {
                    m_inventoryPersistFailures++;
                    NoteProblem("clientId=" + hostClientId + " 的背包落地后读不回来（" + capReason + "）→ 本次不落盘也不广播（不拿请求值假冒权威值）");
                    return;
                }
                // Persisted before broadcasting, using the readback. A failure to persist is
                // logged but does not stop the echo.
                PersistInventory(hostClientId, authoritativeValues, authoritativeCounts, authoritativeActive, version);
                PlayerInventoryDelta authoritativeDelta = BuildAuthoritativeInventory(
                    hostClientId, authoritativeValues, authoritativeCounts, authoritativeActive, version, delta);
                // Null means none of the requested slots could be read back. The change is applied
                // and persisted but not echoed.
                if (authoritativeDelta != null)
                {
                    BroadcastInventory(authoritativeDelta);
                }
            }
            else
            {
                // On a client, every inventory message comes from the host and names the avatar it
                // belongs to.
                int clientId = delta.ClientId; // 主机把其它玩家端的变更转发下来 → 应用到那个化身
                if (clientId < 0)
                {
                    m_inventoryRejected++;
                    NoteProblem("主机广播的背包缺少 client_id → 丢弃");
                    return;
                }
                // The local slot is downlink-authoritative. It is checked only against
                // m_localAuthorityInventoryRevision, never against the upload counter.
                if (m_port.IsLocalSlot(clientId))
                {
                    // 主机对客户端自己的背包是权威源（这里只按权威下行水位判重）→ 应用到本机玩家。
                    if (delta.Revision <= m_localAuthorityInventoryRevision)
                    {
                        // Stale or repeated downlink deltas are dropped silently. Only stale full
                        // keyframes are logged.
                        m_inventoryDropped++;
                        if (delta.Full)
                        {
                            LogRateLimited("inventory-local-stale", "丢弃主机本机背包关键帧：rev=" + delta.Revision + " 不大于已应用权威 rev=" + m_localAuthorityInventoryRevision + "（只按下行权威水位判断，不是上行发送序号 " + m_localInventoryRevision + "）");
                        }
                        return;
                    }
                    if (!m_port.TryApplyInventory(clientId, in delta, out string localError))
                    {
                        m_inventoryRejected++;
                        NoteProblem("把主机的权威背包应用到本机玩家失败：" + localError);
                        return;
                    }
                    // The upload counters are raised to at least the host's values. Example: the
                    // host sends a keyframe at rev 6 while the local upload counter is 4. The
                    // counter becomes 6, so the next upload carries 7 and clears the host's
                    // high-water of 6.
                    m_localAuthorityInventoryRevision = delta.Revision;
                    if (delta.Revision > m_localInventoryRevision)
                    {
                        m_localInventoryRevision = delta.Revision;
                    }
                    if (delta.InventoryVersion > m_localInventoryVersion)
                    {
                        m_localInventoryVersion = delta.InventoryVersion;
                    }
                    m_inventoryApplied++;
                    // The first accepted downlink delta lifts the upload gate, whether or not it
                    // is marked Full.
                    if (!m_localInventorySynchronized)
                    {
                        m_localInventorySynchronized = true;
                        Log("已收到主机的权威背包关键帧（rev=" + delta.Revision + " · " + delta.Indices.Length + " 槽）→ 本机背包对账完成，开始上传后续变化");
                    }
                    // 按本次已应用的权威背包重置发送基线。
                    m_sentInventoryValues = null;
                    // The baseline is recaptured after applying, so the next pulse diffs against
                    // the authoritative state and does not re-upload what the host just sent.
                    m_sentInventoryCounts = null;
                    m_sentInventoryActiveSlot = -1;
                    if (m_port.TryCaptureLocalInventory(out int[] baseValues, out int[] baseCounts, out int baseActive, out string baselineReason))
                    {
                        m_sentInventoryValues = baseValues;
                        m_sentInventoryCounts = baseCounts;
                        m_sentInventoryActiveSlot = baseActive;
                    }
                    else
                    {
                        // The baseline stays null. The next pulse's BuildDelta then compares
                        // against no baseline.
                        LogRateLimited("baseline-capture", "本机背包对账后取不回基线（" + baselineReason + "）→ 下一拍会重新采样");
                    }
                    return;
                }
                // A remote avatar that doesn't exist yet simply misses this delta, with no pending
                // queue. Catch-up or a later change fills it in.
                if (!m_port.HasAvatar(clientId))
                {
                    m_inventoryDropped++;
                    LogRateLimited("inventory-no-avatar:" + clientId, "收到 clientId=" + clientId + " 的背包，但本机还没有它的化身 → 本次不应用");
                    return;
                }
                if (!m_port.TryApplyInventory(clientId, in delta, out string error))
                {
                    m_inventoryRejected++;
                    NoteProblem("应用 clientId=" + clientId + " 的背包失败：" + error);
                    return;
                }
                m_inventoryApplied++;
            }
        }

        /// <summary>
        /// The transport's sender id is always the result. A payload may claim 0, which is how
        /// clients encode themselves, or its own real id. Any other claim is rejected, as are
        /// non-positive sources and, when the broadcast port exists, non-player peers. Example: a
        /// message from source 7 that claims 3 is dropped, while one claiming 0 or 7 is accepted as
        /// client 7.
        /// </summary>
        private bool ValidatePeer(in MessageContext context, int claimedClientId, string kind, out int clientId)
        {
            clientId = context.ClientId;
            // Positive ids only. 0 is HostSlotKey, so no inbound message can act as the host's own
            // player.
            if (context.ClientId <= 0)
            {
                m_peerRejected++;
                NoteProblem(kind + " 来源非法（clientId=" + context.ClientId + "）→ 丢弃（主机不接受非连接来源的动作/状态）");
                return false;
            }
            // 主机侧只认玩家端（非玩家端不可冒充远端玩家角色）。
            if (m_broadcast != null && !m_broadcast.IsPlayerClient(context.ClientId))
            {
                m_peerRejected++;
                NoteProblem(kind + " 来源 clientId=" + context.ClientId + " 不是玩家端（调试端只读）→ 丢弃");
                return false;
            }
            // clientId 是主机分配的身份：载荷自报的编号不能冒领另一个 peer 的动作/背包。
            if (claimedClientId != 0 && claimedClientId != context.ClientId)
            {
                m_peerRejected++;
                NoteProblem(kind + " 自称 clientId=" + claimedClientId + "，实际来源 " + context.ClientId + " → 丢弃（不允许冒领另一个玩家端的动作/背包）");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Host only. Ids can be reused after a leave, so all per-client state for this id is
        /// cleared before the new member gets its keyframe and catch-up, and no state carries over
        /// from a previous holder.
        /// </summary>
        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            if (!m_attached || m_control == null || !m_control.IsHosting)
            {
                return;
            }
            // The identity and name are kept as given, with null stored as empty. They are the
            // lookup key for the record store in SendKeyframeTo.
            m_peerIdentities[clientId] = identity ?? string.Empty;
            m_peerNames[clientId] = name ?? string.Empty;
            // 编号可能被复用；旧表现状态绝不能跨成员续播。
            m_adapter.Remove(clientId);
            // Dropping the high-water mark lets the new member's counters, which restart at 0 on a
            // channel change, be accepted again.
            m_clientHeldRevisions.Remove(clientId);
            m_clientInventoryRevisions.Remove(clientId);
            m_clientInventoryVersions.Remove(clientId);
            m_clientHeldItems.Remove(clientId);
            m_clientMotions.Remove(clientId);
            m_avatarMissingSince.Remove(clientId);
            m_clientKeyframesSent.Remove(clientId);
            // 背包关键帧：优先角色记录，化身还没建好时等下一拍补发。
            SendKeyframeTo(clientId, rejoin ? "重连" : "加入");
            // Sent right after the keyframe attempt. Catch-up does not depend on that keyframe
            // having gone out.
            SendCatchUpState(clientId, rejoin);
        }

        /// <summary>
        /// 权威背包关键帧发给单个客户端：角色记录优先，其次化身当前背包；都没有就记原因等下次。
        /// </summary>
        private void SendKeyframeTo(int clientId, string why)
        {
            // values and counts stay null unless a source fills them. The early return below keeps
            // a null array from being sent.
            int[] values = null, counts = null;
            int active = -1;
            string source = null;
            string lastGap = null;
            if (m_store != null)
            {
                // A missing identity or name is passed as an empty string. What the store does
                // with that is up to the store.
                m_peerIdentities.TryGetValue(clientId, out string identity);
                m_peerNames.TryGetValue(clientId, out string name);
                if (m_store.TryLoadInventory(identity ?? string.Empty, name ?? string.Empty, out values, out counts, out active, out string loadGap))
                {
                    source = "角色记录";
                }
                else
                {
                    lastGap = loadGap;
                }
            }
            else
            {
                lastGap = "没有角色记录存储端口";
            }
            // The avatar's inventory is used only when the record store gave nothing. The record
            // wins, because an avatar that was just rebuilt may not yet hold the player's real
            // items.
            if (source == null && m_port.HasAvatar(clientId) && m_port.TryCaptureInventory(clientId, out values, out counts, out active, out string reason))
            {
                source = "化身当前背包";
            }
            else if (source == null && lastGap == null)
            {
                lastGap = "化身还没建好";
            }
            // With no source, nothing is sent and the client stays gated. PumpClientKeyframes
            // tries again on each pulse once the avatar exists.
            if (source == null)
            {
                // 两个来源都没有 → 这条缺口只记一次；角色就绪后那一拍自然发出。
                LogOnce("keyframe-source:" + clientId,
                    "clientId=" + clientId + " 的背包关键帧暂时没有来源（" + (lastGap ?? "未知") + "）→ 化身建好后的下一拍再发（不拿空背包当已同步）");
                return;
            }
            // The revision and version are drawn before sending. A failed send still uses them,
            // and later keyframes simply get higher numbers.
            int revision = NextHostRevision(m_clientInventoryRevisions, clientId);
            int version = NextHostInventoryVersion(clientId);
            PlayerInventoryDelta keyframe = PlayerInventoryDelta.CreateFull(clientId, revision, version, active, values, counts);
            // Only a queued send marks the client as done. Otherwise PumpClientKeyframes or the
            // client's own request brings a retry.
            if (SendTo(clientId, MessageType.PlayerInventory, PlayerInventoryCodec.Encode(keyframe)))
            {
                m_clientKeyframesSent.Add(clientId);
                m_inventoryKeyframesSent++;
                m_inventorySent++;
                Log("已给 clientId=" + clientId + " 发权威背包关键帧（" + why + " · 来源 " + source + " · " + values.Length + " 槽 · 活跃槽 " + active + "）");
                return;
            }
            // The client's periodic request or the next host pulse will try again.
            NoteProblem("给 clientId=" + clientId + " 的背包关键帧没有入队（背压）→ 下一拍/下次请求重试");
        }

        /// <summary>
        /// 新成员追帧状态：
        /// ① 主机自己最近一次发出的动画状态与手持物（clientId=HostSlotKey）；
        /// ② 其它已知玩家端的动画状态与手持物 + 它们化身的当前背包（owner 自己的那份由关键帧发）。
        /// </summary>
        private void SendCatchUpState(int newClientId, bool rejoin)
        {
            // Counts queued messages only, for the log line. Failed sends are not retried here.
            int sent = 0;
            // 主机自己的状态按 clientId=HostSlotKey 发出。
            if (m_hasSentMotion && SendTo(newClientId, MessageType.PlayerMotionState, PlayerMotionCodec.Encode(HostSlotKey, in m_sentMotion)))
            {
                sent++;
            }
            if (m_hasSentHeldItem && SendTo(newClientId, MessageType.PlayerEquipment, PlayerEquipmentCodec.Encode(HostSlotKey, in m_sentHeldItem)))
            {
                sent++;
            }
            // Skips the new client's own entry, which HandleClientJoined has just cleared anyway.
            foreach (KeyValuePair<int, PlayerMotionSnapshot> entry in m_clientMotions)
            {
                if (entry.Key == newClientId)
                {
                    continue;
                }
                PlayerMotionSnapshot motion = entry.Value;
                if (SendTo(newClientId, MessageType.PlayerMotionState, PlayerMotionCodec.Encode(entry.Key, in motion)))
                {
                    sent++;
                }
            }
            foreach (KeyValuePair<int, PlayerHeldItemSnapshot> entry in m_clientHeldItems)
            {
                if (entry.Key == newClientId)
                {
                    continue;
                }
                PlayerHeldItemSnapshot held = entry.Value;
                if (SendTo(newClientId, MessageType.PlayerEquipment, PlayerEquipmentCodec.Encode(entry.Key, in held)))
                {
                    sent++;
                }
            }
            // 其它成员的背包：取它们化身的当前背包作全量下发；化身还没建好的成员等它的下一次变化。
            foreach (KeyValuePair<int, string> other in m_peerIdentities)
            {
                int otherClientId = other.Key;
                // Peers without an avatar are skipped. Their inventory reaches the new client with
                // their next change.
                if (otherClientId == newClientId || !m_port.HasAvatar(otherClientId))
                {
                    continue;
                }
                if (!m_port.TryCaptureInventory(otherClientId, out int[] values, out int[] counts, out int activeSlot, out string reason))
                {
                    LogRateLimited("catchup-peer-inventory:" + otherClientId, "追帧时读不到 clientId=" + otherClientId + " 的背包（" + reason + "）→ 它的手持物要等下一次变化才到达新客户端");
                    continue;
                }
                // Each catch-up full uses a revision from the other client's entry in the same
                // table that gates its uploads, so that peer's high-water mark moves forward too.
                int revision = NextHostRevision(m_clientInventoryRevisions, otherClientId);
                int version = NextHostInventoryVersion(otherClientId);
                PlayerInventoryDelta peerInventory = PlayerInventoryDelta.CreateFull(otherClientId, revision, version, activeSlot, values, counts);
                if (SendTo(newClientId, MessageType.PlayerInventory, PlayerInventoryCodec.Encode(peerInventory)))
                {
                    sent++;
                    m_inventorySent++;
                }
            }
            Log("已给 clientId=" + newClientId + (rejoin ? "（重连）" : "（首次加入）") + " 发追帧状态 " + sent + " 条（主机/其他玩家端的动画状态与手持物 + 其他玩家端背包）");
        }

        private void HandleClientLeft(int clientId, string reason)
        {
            // Host only. Clears the same per-client state as a join, and also drops the identity
            // and name, which ends keyframe retries and catch-up for this id.
            if (!m_attached || m_control == null || !m_control.IsHosting)
            {
                return;
            }
            // 玩家端离开 → 丢掉它的表现/姿态/背包基线状态（这里只是运行时状态）。
            m_adapter.Remove(clientId);
            m_clientHeldRevisions.Remove(clientId);
            m_clientInventoryRevisions.Remove(clientId);
            m_clientInventoryVersions.Remove(clientId);
            m_clientHeldItems.Remove(clientId);
            m_clientMotions.Remove(clientId);
            m_avatarMissingSince.Remove(clientId);
            m_clientKeyframesSent.Remove(clientId);
            m_peerIdentities.Remove(clientId);
            m_peerNames.Remove(clientId);
            Log("玩家端 clientId=" + clientId + " 离开（" + (reason ?? string.Empty) + "）→ 已丢掉它的动作/动画/背包同步状态（背包已在离开时由角色记录落盘）");
        }

        private void AdvancePresentations(float deltaTime, double now)
        {
            // The adapter advances its timers before they are read, so this frame's presentations
            // reflect the current time.
            m_adapter.Advance(deltaTime, now);
            if (m_adapter.Count == 0)
            {
                return;
            }
            // Ids are copied first because the loop may remove entries from the adapter.
            m_presentationScratch.Clear();
            foreach (int clientId in m_adapter.ClientIds)
            {
                m_presentationScratch.Add(clientId);
            }
            for (int i = 0; i < m_presentationScratch.Count; i++)
            {
                int clientId = m_presentationScratch[i];
                if (m_port.IsLocalSlot(clientId))
                {
                    // 保险：本地槽位不受本地角色状态影响（适配器里本来就不会有它，防御式）。
                    continue;
                }
                // Example: an avatar first missing at now=10.0 is kept at 11.5 and dropped at
                // 12.0, once 2.0 s of grace has passed. If it reappears first, the missing entry
                // is cleared and the timer starts over next time.
                if (!m_port.HasAvatar(clientId))
                {
                    // 化身实体短暂找不到的情况：宽限期内先等（重建中可能马上有）；到期仍没有 → 丢掉它的动作表现状态。
                    if (!m_avatarMissingSince.TryGetValue(clientId, out double firstMissing))
                    {
                        m_avatarMissingSince[clientId] = now;
                        continue;
                    }
                    if (now - firstMissing >= AvatarMissingGraceSeconds)
                    {
                        m_adapter.Remove(clientId);
                        m_avatarMissingSince.Remove(clientId);
                        LogRateLimited("present-drop:" + clientId, "clientId=" + clientId + " 的化身已不存在超过 " + AvatarMissingGraceSeconds + " 秒 → 丢掉它的动画状态（避免 clientId 复用时把旧动作演到新化身身上）");
                    }
                    continue;
                }
                // The avatar is present again, so any earlier missing timestamp no longer counts.
                m_avatarMissingSince.Remove(clientId);
                if (!m_adapter.TryGetPresentation(clientId, out RemoteAvatarPresentation presentation))
                {
                    continue;
                }
                // A failed write leaves the adapter state in place and is retried on every later
                // frame.
                if (!m_port.TryApplyPresentation(clientId, in presentation, out string reason))
                {
                    // 表现层写不进化身：姿态逻辑照常推进，仅记录；
                    // 逐次上报会刷爆日志，这里按原因限速。
                    m_presentationsRejected++;
                    LogRateLimited("present-fail:" + clientId, "把动画表现写进 clientId=" + clientId + " 的化身失败：" + reason);
                    continue;
                }
                m_presentationsApplied++;
            }
        }

        /// <summary>
        /// Advances once per frame in which PulseDue found at least one pulse, not once per pulse.
        /// </summary>
        private int CurrentServerTick()
        {
            // ActionSequence：32Hz 状态脉冲的计数（由 PulseDue 每拍推进）。
            return m_serverTick;
        }
        /// <summary>
        /// Example: 4 becomes 5, and int.MaxValue becomes 1. The value 0 is never returned, so 0
        /// can stand for nothing applied on the receiving side.
        /// </summary>
        private static int NextClientRevision(ref int counter)
        {
            counter = counter == int.MaxValue ? 1 : counter + 1;
            return counter;
        }

        /// <summary>
        /// A missing entry reads as 0, so the first revision for a client is 1. Wrapping matches
        /// NextClientRevision.
        /// </summary>
        private static int NextHostRevision(Dictionary<int, int> table, int clientId)
        {
            table.TryGetValue(clientId, out int previous);
            int next = previous == int.MaxValue ? 1 : previous + 1;
            table[clientId] = next;
            return next;
        }

        /// <summary>
        /// Read-only. A client with no entry reports version 0.
        /// </summary>
        private int CurrentInventoryVersion(int clientId)
        {
            return m_clientInventoryVersions.TryGetValue(clientId, out int version) ? version : 0;
        }

        /// <summary>
        /// Same wrap rule as NextHostRevision, applied to the version table.
        /// </summary>
        private int NextHostInventoryVersion(int clientId)
        {
            m_clientInventoryVersions.TryGetValue(clientId, out int previous);
            int next = previous == int.MaxValue ? 1 : previous + 1;
            m_clientInventoryVersions[clientId] = next;
            return next;
        }

        /// <summary>按 32Hz 相位判定本帧是否到了状态脉冲；单帧最多补偿 MaxPulsesPerFrame 拍，积压更多时丢弃相位。</summary>
        private bool PulseDue(double now)
        {
            // The first call only seeds the time, so the elapsed time is 0 and no pulse is due
            // yet.
            if (m_lastPulseTime <= 0.0)
            {
                m_lastPulseTime = now;
            }
            double elapsed = now - m_lastPulseTime;
            m_lastPulseTime = now;
            // Guards against a clock that goes backwards, which would otherwise drain the
            // accumulator below zero.
            if (elapsed < 0.0)
            {
                elapsed = 0.0;
            }
            m_pulseAccumulator += (float)elapsed;
            int pulses = 0;
            // Example: 0.1 s elapsed gives 3 pulses of 0.03125 s and leaves 0.00625 s. At most 4
            // are consumed in one call.
            while (m_pulseAccumulator >= PulseDuration && pulses < MaxPulsesPerFrame)
            {
                m_pulseAccumulator -= PulseDuration;
                pulses++;
            }
            // Example: 1.0 s elapsed after a stall leaves 0.875 s after 4 pulses. That exceeds
            // 0.125 s, so the backlog is thrown away and not replayed over later frames.
            if (m_pulseAccumulator > PulseDuration * MaxPulsesPerFrame)
            {
                m_pulseAccumulator = 0f;
                LogOnce("pulse-behind", "动作同步相位落后超过 " + MaxPulsesPerFrame + " 拍（单帧卡顿）→ 丢弃积压相位，不补发陈旧状态（与位置同步同一口径）");
            }
            if (pulses == 0)
            {
                return false;
            }
            // Counts frames with a pulse, not pulses. Wraps to 1 like the revision counters.
            m_serverTick = m_serverTick == int.MaxValue ? 1 : m_serverTick + 1;
            return true;
        }

        /// <summary>
        /// 把主机回读的权威背包写进角色记录；写失败明确记录。
        /// </summary>
        private void PersistInventory(int clientId, int[] values, int[] counts, int activeSlot, int version)
        {
            // A missing store counts as a persist failure on every call, but logs only once.
            if (m_store == null)
            {
                m_inventoryPersistFailures++;
                LogOnce("no-inventory-store", "没有角色记录存储端口（主机侧 IPlayerInventoryStore 未注入）→ 客户端背包变化只应用不落盘；重连恢复会依赖主机 5 秒周期的角色记录抓取（明确记录，不假装已落盘）");
                return;
            }
            // The version stored is the one just drawn in OnPlayerInventory, so the record and the
            // echo agree.
            if (!m_store.StoreInventory(clientId, values, counts, activeSlot, version, out string error))
            {
                m_inventoryPersistFailures++;
                NoteProblem("clientId=" + clientId + " 的背包落盘失败：" + error);
                return;
            }
            m_inventoryPersisted++;
        }

        // ---------------- 对测试暴露 ----------------

        /// <summary>
        /// 主机按化身当前背包的活跃槽广播它的手持物；没有任何玩家端入队时返回 false 并给出原因。
        /// </summary>
        public bool TryBroadcastHeldItem(int clientId, LanriZo.Net.HeldItemAimKind aimKind, out string reason)
        {
            // Test hook. It fails fast on each precondition and names the first one that is unmet.
            reason = null;
            if (!m_attached) { reason = "not-attached"; return false; }
            if (m_control == null || !m_control.IsHosting) { reason = "not-host"; return false; }
            if (!m_port.HasAvatar(clientId)) { reason = "no-avatar"; return false; }
            if (m_broadcast == null) { reason = "no-broadcast"; return false; }
            if (!m_port.TryCaptureInventory(clientId, out int[] values, out int[] counts, out int activeSlot, out reason))
            {
                return false;
            }
            // An out-of-range active slot holds nothing. Example: activeSlot 9 with 9 slots gives
            // a resolved slot of -1 and a value and count of 0.
            int resolvedSlot = (activeSlot >= 0 && activeSlot < values.Length) ? activeSlot : -1;
            int itemValue = resolvedSlot >= 0 ? values[resolvedSlot] : 0;
            int itemCount = resolvedSlot >= 0 ? counts[resolvedSlot] : 0;
            // Draws a fresh revision and version even though nothing about the inventory changed.
            int revision = NextHostRevision(m_clientHeldRevisions, clientId);
            int version = NextHostInventoryVersion(clientId);
            PlayerHeldItemSnapshot heldItem = new PlayerHeldItemSnapshot(
                revision, version, activeSlot, resolvedSlot, itemValue, itemCount, aimKind, aiming: false);
            int sent = m_broadcast.BroadcastToPlayers(MessageType.PlayerEquipment,
                PlayerEquipmentCodec.Encode(clientId, in heldItem));
            // The revision and version already drawn stay used even when nobody received the
            // message.
            if (sent <= 0)
            {
                reason = "no-recipients";
                return false;
            }
            m_equipmentSent += sent;
            // Stored as the authoritative held item, so later joiners also get it in catch-up.
            m_clientHeldItems[clientId] = heldItem;
            return true;
        }

        /// <summary>返回客户端可执行回执的手持物：下行 revision 取自主机总序，并用应用后的权威背包快照覆盖客户端参考字段。</summary>
        private PlayerHeldItemSnapshot CaptureAuthoritativeHeldItem(int clientId, in PlayerHeldItemSnapshot claimed)
        {
            // The revision comes from the host's per-client sequence, not the client's claimed
            // one.
            int revision = NextHostRevision(m_clientHeldRevisions, clientId);
            // When the readback fails, the client's own fields are echoed with the new revision.
            // That case is logged as not being a readback.
            if (!m_port.TryCaptureInventory(clientId, out int[] values, out int[] counts, out int activeSlot, out string reason))
            {
                LogRateLimited("equipment-capture:" + clientId, "clientId=" + clientId + " 的手持物落地后读不回背包（" + reason + "）→ 回执按客户端上报值广播（明确记录：这不是权威回读）");
                return new PlayerHeldItemSnapshot(revision, claimed.InventoryVersion, claimed.ActiveSlotIndex,
                    claimed.SlotIndex, claimed.ItemValue, claimed.ItemCount, claimed.AimKind, claimed.Aiming);
            }
            // The slot, value and count come from the readback. The version, aim kind and aiming
            // flag stay as the client claimed them.
            int slot = activeSlot >= 0 && activeSlot < values.Length ? activeSlot : -1;
            int itemValue = slot >= 0 ? values[slot] : 0;
            int itemCount = slot >= 0 ? counts[slot] : 0;
            return new PlayerHeldItemSnapshot(revision, claimed.InventoryVersion, activeSlot, slot,
                itemValue, itemCount, claimed.AimKind, claimed.Aiming);
        }

        private PlayerInventoryDelta BuildAuthoritativeInventory(
            int clientId, int[] values, int[] counts, int activeSlot, int version, PlayerInventoryDelta requested)
        {
            // The echo reuses the revision just recorded as the client's high-water mark.
            // Example: the client sends rev 5, the host stores 5, then the echo goes out as rev 5.
            // The client's next upload must therefore beat 5.
            int revision = requested.Revision;
            // A full request is echoed as a full copy of everything read back.
            if (requested.Full)
            {
                return PlayerInventoryDelta.CreateFull(clientId, revision, version, activeSlot, values, counts);
            }
            List<int> indices = new List<int>(requested.Indices.Length);
            List<int> deltaValues = new List<int>(requested.Indices.Length);
            List<int> deltaCounts = new List<int>(requested.Indices.Length);
            // Keeps only requested slots that exist in the readback. Example: requested slots [2,
            // 40] against a 36-slot inventory echo only slot 2, with the host's value and count.
            for (int i = 0; i < requested.Indices.Length; i++)
            {
                int requestedIndex = requested.Indices[i];
                if (requestedIndex >= 0 && requestedIndex < values.Length)
                {
                    indices.Add(requestedIndex);
                    deltaValues.Add(values[requestedIndex]);
                    deltaCounts.Add(counts[requestedIndex]);
                }
            }
            // Nothing readable means no echo. OnPlayerInventory then skips the broadcast.
            if (indices.Count == 0)
            {
                NoteProblem("clientId=" + clientId + " 的背包回执没有任何可回读的槽位（请求 " + requested.Indices.Length + " 槽，本端同步范围 " + values.Length + " 槽）→ 不回执（不拿空结果当已同步）");
                return null;
            }
            return PlayerInventoryDelta.CreateDelta(clientId, revision, version, activeSlot, indices.ToArray(), deltaValues.ToArray(), deltaCounts.ToArray());
        }

        /// <summary>远端玩家角色当前动作表现（对测试暴露：枚举客户端的表现状态）。</summary>
        public bool TryGetRemoteActionState(int clientId, out LanriZo.Net.PlayerActionKind kind, out float phase)
        {
            // Test hook. It reads the adapter's last action state for a remote client.
            return m_adapter.TryGetLastAction(clientId, out kind, out phase);
        }

        public bool TryGetRemoteMotion(int clientId, out PlayerMotionSnapshot motion)
        {
            return m_adapter.TryGetMotion(clientId, out motion);
        }

        public long ActionsSent => m_actionsSent;
        public long MotionSent => m_motionSent;
        public long EquipmentSent => m_equipmentSent;
        public long InventorySent => m_inventorySent;
        public long PresentationsApplied => m_presentationsApplied;
        public long ActionsDropped => m_actionsDropped;
        public long ActionsReceived => m_actionsReceived;
        public long PeerRejected => m_peerRejected;
        public long InventoryReceived => m_inventoryReceived;
        public long InventoryRejected => m_inventoryRejected;
        public long EquipmentDropped => m_equipmentDropped;
        public long InventoryDropped => m_inventoryDropped;
        public long InventoryApplied => m_inventoryApplied;
        public long InventoryPersisted => m_inventoryPersisted;
        public long OwnEchoSkipped => m_ownEchoSkipped;
        public long InventoryUploadsGated => m_inventoryUploadsGated;
        public bool LocalInventorySynchronized => m_localInventorySynchronized;
        /// <summary>
        /// One line with every counter, the adapter's description and the port's, if any. It serves
        /// the periodic summary and the Detach log.
        /// </summary>
        public string StatusLine()
        {
            return "player-action: action(sent=" + m_actionsSent + " recv=" + m_actionsReceived + " applied=" + m_actionsApplied +
                " rejected=" + m_actionsRejected + " dropped=" + m_actionsDropped + ") motion(sent=" + m_motionSent +
                " recv=" + m_motionReceived + " applied=" + m_motionApplied + " dropped=" + m_motionDropped +
                ") equipment(sent=" + m_equipmentSent + " recv=" + m_equipmentReceived + " applied=" + m_equipmentApplied +
                " rejected=" + m_equipmentRejected + " dropped=" + m_equipmentDropped +
                ") inventory(sent=" + m_inventorySent + " recv=" + m_inventoryReceived + " applied=" + m_inventoryApplied +
                " rejected=" + m_inventoryRejected + " dropped=" + m_inventoryDropped + " keyframes=" + m_inventoryKeyframesSent +
                " avatarCellUnknown=" + m_inventoryAvatarCellUnknown + " noWindowObservers=" + m_inventoryNoWindowObservers + " sendFailures=" + m_inventorySendFailures +
                " localHostObservers=" + m_inventoryLocalHostObservers +
                " persisted=" + m_inventoryPersisted + " persistFailures=" + m_inventoryPersistFailures + " gated=" + m_inventoryUploadsGated +
                " keyframeRequests=" + m_keyframeRequests + ") presentations=" + m_presentationsApplied + "/" + m_presentationsRejected +
                " ownEchoSkipped=" + m_ownEchoSkipped + " captureFailures=" + m_captureFailures + " peerRejected=" + m_peerRejected +
                " " + m_adapter.Describe() + " " + (m_port?.Describe() ?? "port=none");
        }

        private void ReportSummary(double now)
        {
            // m_lastSummaryMs starts at 0, so the first summary comes once the clock reaches 10 s,
            // and then every 10 s after.
            long nowMs = (long)(now * 1000.0);
            if (nowMs - m_lastSummaryMs < SummaryLogMs)
            {
                return;
            }
            m_lastSummaryMs = nowMs;
            Log(StatusLine());
        }

        /// <summary>
        /// Silently does nothing without a context or diagnostics sink.
        /// </summary>
        private void Log(string message)
        {
            m_context?.Diagnostics?.Info(m_descriptor.Id, message);
        }

        /// <summary>会反复发生但原因不变的问题：5 秒内同原因最多记一次（不静默吞错也不刷爆日志）。</summary>
        private void NoteProblem(string message)
        {
            // Throttled by message text, so the same failure with the same details logs at most
            // once per 5 s. Different ids or values make different keys.
            long nowMs = (long)(m_clock() * 1000.0);
            // Only the first 96 characters form the key. Messages that match up to there share one
            // throttle.
            string key = message.Length > 96 ? message.Substring(0, 96) : message;
            if (m_lastProblemMs.TryGetValue(key, out long last) && nowMs - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics?.Warn(m_descriptor.Id, message);
        }

        /// <summary>永久性缺口：整会话只记一次。</summary>
        private void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, which stops the repeat.
            if (!m_loggedOnce.Add(key))
            {
                return;
            }
            Log(message);
        }

        /// <summary>反复发生且原因可能变化的诊断：按原因 5 秒限速（同 NoteProblem 的口径，但不算作发送失败）。</summary>
        private void LogRateLimited(string key, string message)
        {
            // Shares its timestamp table with NoteProblem but uses caller-chosen tags, so messages
            // whose details change still fall under one 5 s throttle.
            long nowMs = (long)(m_clock() * 1000.0);
            if (m_lastProblemMs.TryGetValue(key, out long last) && nowMs - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            Log(message);
        }
    }
}
