/*
 * Turns the four creative world shortcuts into request/result messages between a client and the
 * authoritative host. The port calls TrySubmit through the sink set in Attach, and on a client
 * that sends a WorldControlRequest (type 112) and tracks it as the single in-flight request. The
 * host runs it through the port's ExecuteHost in OnWorldControlRequest and replies with a
 * WorldControlResult (type 113) echoing the request id. The client matches that id in
 * OnWorldControlResult and shows the outcome, while Tick fails an unanswered request after 5
 * seconds without resending. All timing uses Environment.TickCount64 milliseconds.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Protocol.WorldControl;

namespace LanriZo.Modules;

/// <summary>
/// 创意世界控制模块：客户端四个快捷键（降水/雾/闪电/时间）改成"发请求"（WORLD_CONTROL_REQUEST 112），
/// 主机在自己的权威世界上执行与引擎单机相同的调用 → 状态由 WorldInfo 快照带下来。
/// 回执（113）带执行后状态 + 时间档位，让按键立刻得到与引擎一致的提示。
/// 客户端一次只挂 1 个在途请求；回执超时明确报失败，不自动重发。
/// </summary>
public sealed class WorldControlModule
    : IMultiplayerModule, IZalneRexMessageModule, IWorldControlRequestSink
{
    /// <summary>
    /// Tick logs the summary at most once per this interval.
    /// </summary>
    private const int SummaryLogMs = 10000;
    /// <summary>
    /// This is the minimum gap per problem key between two warnings.
    /// </summary>
    private const int ProblemLogMs = 10000;
    /// <summary>
    /// Tick fails an in-flight request that has had no result for longer than this.
    /// </summary>
    private const int PendingTimeoutMs = 5000;
    /// <summary>玩家改动的合并节拍（ms）：按住快捷键的按键重复不逐帧发包。</summary>
    private const int MinSubmitIntervalMs = 200;

    private readonly ModuleDescriptor m_descriptor;
    private readonly IWorldControlPort m_port;
    private IModuleContext m_context;
    private ITransportPort m_transport;
    private ITransportControlPort m_control;
    private IMessageRegistryPort m_messages;
    /// <summary>
    /// This is true only after Attach found all three ports.
    /// </summary>
    private bool m_attached;

    // 客户端：一次只挂 1 个在途请求（四个按钮共用一条快照通道，抢着发只会互相覆盖）。
    private long m_pendingRequestId;
    private long m_pendingSentMs;
    private WorldControlActions m_pendingActions;
    /// <summary>
    /// Holds the time of the last successful send, or 0 after a reset.
    /// </summary>
    private long m_lastSubmitMs;
    /// <summary>
    /// The counter is incremented before use, so the first request after a reset gets id 1. Because
    /// it restarts on every Attach, ids repeat across attach cycles.
    /// </summary>
    private long m_nextSequence;

    // 客户端计数：submit→request→result 生命周期。
    private long m_submitted, m_rateLimited, m_sendFailed, m_timeouts;
    private long m_results, m_unknownResults;

    // 主机计数：request→执行→result 生命周期。
    private long m_hostRecv, m_hostApplied, m_hostRejected, m_hostResultFailed;

    /// <summary>
    /// Counts traffic on the wrong side: a submit or a result on the host, or a request on a
    /// client.
    /// </summary>
    private long m_wrongDirection;
    private long m_lastSummaryMs;
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);

    public WorldControlModule(IWorldControlPort port)
    {
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_descriptor = new ModuleDescriptor("world-control", "世界控制（创意四按钮：降水/雾/闪电/时间，主机权威）");
    }

    public ModuleDescriptor Descriptor => m_descriptor;

    public string ModuleId => m_descriptor.Id;

    /// <summary>
    /// This is false when the control port is missing, so every host check treats that case as a
    /// client.
    /// </summary>
    private bool IsHosting => m_control != null && m_control.IsHosting;

    private void Log(string message) => m_context?.Diagnostics.Info(m_descriptor.Id, message);

    private void LogProblem(string key, string message)
    {
        var now = Environment.TickCount64;
        if (m_lastProblemMs.TryGetValue(key, out var last) && now - last < ProblemLogMs)
            return;
        m_lastProblemMs[key] = now;
        m_context?.Diagnostics.Warn(m_descriptor.Id, message);
    }

    public void Attach(IModuleContext context)
    {
        m_context = context;
        // Unlike the splash module, this module requires all three ports. If any is missing,
        // Attach stops before registering handlers or setting the sink.
        if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 世界控制不启用");
            return;
        }
        if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
        {
            Log("没有拿到通道控制端口（ITransportControlPort）→ 无法判断主机/客户端，世界控制不启用（不猜方向）");
            return;
        }
        if (!context.TryGetPort<IMessageRegistryPort>(out m_messages) || m_messages == null)
        {
            Log("没有拿到消息注册表（IMessageRegistryPort）→ 收发都不成立，世界控制不启用");
            return;
        }

        m_messages.Registry.RegisterModule(this);
        m_port.SetRequestSink(this);
        // Transient state is reset before m_attached is set, so the first TrySubmit starts with no
        // request in flight and an empty pacing window.
        ResetTransientState();
        m_attached = true;
        Log("世界控制就绪：客户端创意四按钮（降水/雾/闪电/时间）只发请求；主机在权威世界执行（引擎同款调用），" +
            "状态由 WorldInfo 快照广播生效；回执带最新状态与时间档位，客户端显示与引擎一致的提示");
    }

    public void Register(MessageRegistry registry)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        // This drops handlers registered earlier under this id, so calling Register again leaves
        // one binding per message type.
        registry.UnregisterOwner(m_descriptor.Id);
        registry.Register(
            112,
            WorldControlRequest.Parser,
            new DelegateMessageHandler<WorldControlRequest>(OnWorldControlRequest),
            m_descriptor.Id);
        registry.Register(
            113,
            WorldControlResult.Parser,
            new DelegateMessageHandler<WorldControlResult>(OnWorldControlResult),
            m_descriptor.Id);
    }

    public void Detach(ModuleDetachReason reason)
    {
        // The sink handed over in Attach is withdrawn before the registry is unregistered.
        m_port.SetRequestSink(null);
        if (m_messages != null)
        {
            // Any exception from unregistering is swallowed, so the resets below still run.
            try { m_messages.Registry.UnregisterOwner(m_descriptor.Id); }
            catch (Exception) { }
            m_messages = null;
        }
        // A request still in flight is dropped here without counting as a timeout.
        ResetTransientState();
        m_lastProblemMs.Clear();
        m_attached = false;
        Log("世界控制下线（" + reason + "）：" + Summary());
    }

    /// <summary>
    /// Clears only the in-flight and pacing state. Counters survive, so Summary covers the module's
    /// whole life.
    /// </summary>
    private void ResetTransientState()
    {
        m_pendingRequestId = 0;
        m_pendingActions = WorldControlActions.None;
        m_lastSubmitMs = 0;
        m_nextSequence = 0;
    }

    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(tick);

    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
            return;
        m_port.Pump();

        var now = Environment.TickCount64;
        // 客户端在途超时：5 秒没回执就明确报失败、解除在途位。
        if (m_pendingRequestId != 0 && unchecked(now - m_pendingSentMs) > PendingTimeoutMs)
        {
            m_timeouts++;
            LogProblem("client-timeout",
                "世界控制请求超时未回执（request=" + m_pendingRequestId + " actions=" + m_pendingActions +
                "，" + PendingTimeoutMs + " ms）→ 本次明确失败，不自动重发");
            m_pendingRequestId = 0;
            m_pendingActions = WorldControlActions.None;
        }

        if (unchecked(now - m_lastSummaryMs) >= SummaryLogMs)
        {
            m_lastSummaryMs = now;
            Log(Summary());
        }
    }

    public string StatusLine() => "world-control: " + Summary();

    private string Summary() =>
        "client(submitted=" + m_submitted +
        " rateLimited=" + m_rateLimited +
        " sendFailed=" + m_sendFailed +
        " timeouts=" + m_timeouts +
        " results=" + m_results +
        " unknownResults=" + m_unknownResults + ") · " +
        "host(recv=" + m_hostRecv +
        " applied=" + m_hostApplied +
        " rejected=" + m_hostRejected +
        " resultFailed=" + m_hostResultFailed + ") · " +
        "wrongDirection=" + m_wrongDirection;

    /// <summary>
    /// 四按钮输入桥接调用的唯一入口。返回 true = 输入已被请求化，
    /// 调用方必须抑制原生行为（本功能的反馈只靠权威回执）。
    /// 返回 false = 没放行，调用方继续跑原生分支（断线 / 发送失败 / 本机就是权威主机）——绝不静默吞键。
    /// </summary>
    bool IWorldControlRequestSink.TrySubmit(
        WorldControlActions actions, bool hasAim,
        float aimX, float aimY, float aimZ, float dirX, float dirY, float dirZ)
    {
        // A false return lets the caller run the native behavior. A true return means the key is
        // consumed, either by a send or by coalescing.
        if (!m_attached || m_messages == null || m_transport == null)
        {
            m_sendFailed++;
            return false;
        }
        if (IsHosting)
        {
            m_wrongDirection++;
            LogProblem("submit-on-host",
                "主机本机提交了世界控制请求（应走引擎原生路径）→ 放行本地行为");
            return false;
        }
        if (actions == WorldControlActions.None)
        {
            m_sendFailed++;
            return false;
        }
        // A request that includes lightning without an aim is refused whole, including any other
        // flags set with it.
        if ((actions & WorldControlActions.Lightning) != 0 && !hasAim)
        {
            // 闪电缺少瞄准参数 ⇒ 整条请求不发。
            LogProblem("lightning-no-aim", "闪电请求缺少瞄准参数（无 ComponentCreatureModel）→ 整条请求不发");
            m_sendFailed++;
            return false;
        }
        var now = Environment.TickCount64;
        // For example, a submit at 1000 ms followed by one at 1150 ms returns true without
        // sending, while one at 1200 ms goes through. This check runs before the connection check.
        if (unchecked(now - m_lastSubmitMs) < MinSubmitIntervalMs)
        {
            // 按键重复合并：节拍内的后续请求归并丢弃（记量），原生行为仍被抑制。
            m_rateLimited++;
            return true;
        }
        if (!m_transport.IsConnected)
        {
            m_sendFailed++;
            LogProblem("not-connected", "未连接主机 → 世界控制请求不发（按钮走原生行为）");
            return false;
        }

        // The id is consumed even if the send below fails.
        var rid = ++m_nextSequence;
        var request = new WorldControlRequest
        {
            RequestId = rid,
            Precipitation = (actions & WorldControlActions.Precipitation) != 0,
            Fog = (actions & WorldControlActions.Fog) != 0,
            Lightning = (actions & WorldControlActions.Lightning) != 0,
            TimeOfDay = (actions & WorldControlActions.TimeOfDay) != 0,
        };
        // Aim fields are filled only for lightning and otherwise keep protobuf defaults.
        if (request.Lightning)
        {
            request.LightningX = aimX;
            request.LightningY = aimY;
            request.LightningZ = aimZ;
            request.DirX = dirX;
            request.DirY = dirY;
            request.DirZ = dirZ;
        }
        if (!m_messages.Sender.Send(0, request))
        {
            m_sendFailed++;
            LogProblem("send-failed", "世界控制请求发送失败（request=" + rid + " 通道 " + m_transport.StateText + "）→ 本次放行原生行为（本地改动会被下次快照纠正）");
            return false;
        }
        // Bookkeeping happens only after a successful send, so failed sends do not start the
        // pacing window. A new send replaces any in-flight id, and a late result for the older
        // request then counts as unknown.
        m_submitted++;
        m_lastSubmitMs = now;
        m_pendingRequestId = rid;
        m_pendingSentMs = now;
        m_pendingActions = actions;
        return true;
    }

    // ----- 主机执行 -----

    private void OnWorldControlRequest(MessageContext context, WorldControlRequest message)
    {
        if (!IsHosting)
        {
            m_wrongDirection++;
            LogProblem("request-on-client", "客户端收到 WORLD_CONTROL_REQUEST（方向错误）→ 忽略");
            return;
        }
        m_hostRecv++;

        // The flags are rebuilt from the message's booleans. A request with none set is rejected
        // below without calling the port.
        var actions = WorldControlActions.None;
        if (message.Precipitation) actions |= WorldControlActions.Precipitation;
        if (message.Fog) actions |= WorldControlActions.Fog;
        if (message.Lightning) actions |= WorldControlActions.Lightning;
        if (message.TimeOfDay) actions |= WorldControlActions.TimeOfDay;

        // 闪电带的瞄准参数来自客户端，必须全部是有限值才可用。
        var lightningAimUsable = message.Lightning
            && IsFinite(message.LightningX) && IsFinite(message.LightningY) && IsFinite(message.LightningZ)
            && IsFinite(message.DirX) && IsFinite(message.DirY) && IsFinite(message.DirZ);

        var outcome = actions == WorldControlActions.None
            ? new WorldControlOutcome { Accepted = false, RejectReason = "empty request (no action flags)" }
            : m_port.ExecuteHost(
                actions,
                lightningAimUsable,
                message.LightningX, message.LightningY, message.LightningZ,
                message.DirX, message.DirY, message.DirZ,
                context.ClientId);

        if (outcome.Accepted) m_hostApplied++; else m_hostRejected++;

        // The reject reason is coalesced because Google.Protobuf string setters throw on null.
        var result = new WorldControlResult
        {
            RequestId = message.RequestId,
            Accepted = outcome.Accepted,
            RejectReason = outcome.RejectReason ?? string.Empty,
            PrecipitationStarted = outcome.PrecipitationStarted,
            FogStarted = outcome.FogStarted,
            TimeResult = (int)outcome.TimeResult,
            Applied = (int)outcome.Applied,
        };
        // If the result cannot be sent, it is not retried, and the client's 5-second timeout
        // covers the failure.
        if (!m_messages.Sender.Send(context.ClientId, result))
        {
            m_hostResultFailed++;
            LogProblem("result-send-failed", "世界控制回执发送失败（client=" + context.ClientId +
                " request=" + message.RequestId + "）→ 客户端会按超时明确失败");
        }
    }

    // ----- 客户端回执 -----

    private void OnWorldControlResult(MessageContext context, WorldControlResult message)
    {
        if (IsHosting)
        {
            m_wrongDirection++;
            LogProblem("result-on-host", "主机收到 WORLD_CONTROL_RESULT（方向错误）→ 忽略");
            return;
        }
        m_results++;
        // This also catches any result arriving while nothing is pending, because
        // m_pendingRequestId is then 0 and real ids start at 1.
        if (message.RequestId != m_pendingRequestId)
        {
            // 迟到的旧回执 / 重复回执：只记量，不应用。
            m_unknownResults++;
            LogProblem("unknown-result", "世界控制回执对不上在途请求（recv=" + message.RequestId +
                " pending=" + m_pendingRequestId + "，迟到 / 重复 / 超时后到达）→ 丢弃");
            return;
        }
        // The in-flight slot is cleared before the outcome is shown, so the next submit is not
        // blocked by this request.
        m_pendingRequestId = 0;
        m_pendingActions = WorldControlActions.None;
        m_port.ShowClientResult(message.Accepted, message.RejectReason,
            (WorldControlActions)message.Applied,
            message.PrecipitationStarted, message.FogStarted,
            (WorldControlTimeResult)message.TimeResult);
    }

    /// <summary>
    /// This rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
