/*
 * Hosts a set of pluggable modules, each registered with a descriptor of required, preferred and
 * provided capability strings, and decides which of them run. Resolve repeatedly selects enabled
 * modules whose hard requirements are met by host capabilities plus those of modules already
 * selected. It then detaches modules that dropped out in reverse registration order, publishes the
 * resulting capability set and attaches the newcomers. Tick forwards each frame to Active modules,
 * isolates their exceptions, samples timing on every fourth call, and after repeated failures
 * faults a module and resolves again so its dependents follow. The active capability HashSet is
 * shared by reference with CapabilityRegistry, which modules read through the context given to
 * Attach, and state changes go out through StatusChanged and the diagnostics sink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LanriZo.Protocol.Telemetry;

namespace LanriZo.Modules;

/// <summary>模块声明：依赖三段 + 默认开关 + 是否可热插拔。</summary>
public sealed class ModuleDescriptor
{
    /// <summary>硬依赖：缺失则模块保持 Unavailable（不崩）。</summary>
    public string[] RequiresCapabilities { get; set; } = Array.Empty<string>();
    /// <summary>软依赖：缺失仅降级运行。</summary>
    public string[] PreferredCapabilities { get; set; } = Array.Empty<string>();
    /// <summary>本模块装配后提供的能力。</summary>
    public string[] ProvidesCapabilities { get; set; } = Array.Empty<string>();

    /// <summary>是否允许热插拔运行期下线；默认是。</summary>
    public bool HotPluggable { get; set; } = true;
    /// <summary>默认开关（用户配置可覆盖）。</summary>
    public bool EnabledByDefault { get; set; } = true;

    /// <summary>
    /// Rejects null, empty or whitespace ids; a missing display name falls back to the id, so
    /// DisplayName is never null.
    /// </summary>
    public ModuleDescriptor(string id, string? displayName = null)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("模块 id 不能为空", nameof(id));
        }
        Id = id;
        DisplayName = displayName ?? id;
    }

    public string Id { get; }
    public string DisplayName { get; }
    /// <summary>是否核心业务模块。</summary>
    public bool Essential { get; set; }
}

/// <summary>
/// 单模块的运行时配置；在 <see cref="ModuleHost.Register"/> 时下发。
/// </summary>
public sealed class ModuleOptions
{
    /// <summary>开关；关闭则下一次解析时下线。</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>连续 Tick 异常达阈值熔断下线；0 表示不限次。</summary>
    public int FaultThreshold { get; set; } = 3;
    /// <summary>熔断后再次尝试装配前的冷却（毫秒）；0 表示不再自动恢复。</summary>
    public int RetryCooldownMs { get; set; }
}

/// <summary>主循环每帧下发给模块的上下文（IsHost / IsConnected / 帧与时间）。</summary>
public readonly struct ModuleTickContext
{
    public ModuleTickContext(long frameIndex, double now, float deltaTime, bool isHost, bool isConnected)
    { FrameIndex = frameIndex; Now = now; DeltaTime = deltaTime; IsHost = isHost; IsConnected = isConnected; }
    public long FrameIndex { get; }
    public double Now { get; }
    public float DeltaTime { get; }
    public bool IsHost { get; }
    public bool IsConnected { get; }
}

/// <summary>单模块的运行时快照；供设置页/日志/可观测层读取，不暴露模块内部。</summary>
public readonly struct ModuleStatus
{
    /// <summary>
    /// Built by ModuleHost.Statuses; Provides is the descriptor's own array, not a copy.
    /// </summary>
    public ModuleStatus(string id, string displayName, ModuleState state, bool degraded, string reason, int consecutiveFaults, string[] provides)
    {
        Id = id; DisplayName = displayName; State = state; Degraded = degraded;
        Reason = reason; ConsecutiveFaults = consecutiveFaults; Provides = provides;
    }
    public string Id { get; }
    public string DisplayName { get; }
    public ModuleState State { get; }
    /// <summary>软依赖降级标记（仅在 State=Active 时有意义）。</summary>
    public bool Degraded { get; }
    public string Reason { get; }
    public int ConsecutiveFaults { get; }
    public string[] Provides { get; }
}

/// <summary>单模块状态变更事件。</summary>
public readonly struct ModuleStatusChange
{
    public ModuleStatusChange(string moduleId, ModuleState from, ModuleState to, string reason)
    { ModuleId = moduleId; From = from; To = to; Reason = reason; }
    public string ModuleId { get; }
    public ModuleState From { get; }
    public ModuleState To { get; }
    public string Reason { get; }
}

/// <summary>一次 <see cref="ModuleHost.Resolve"/> 的统计结果，供日志/滑窗。</summary>
public readonly struct ModuleResolution
{
    public ModuleResolution(int active, int disabled, int unavailable, int faulted, int attached, int detached, string[] essentialMissing)
    {
        Active = active; Disabled = disabled; Unavailable = unavailable;
        Faulted = faulted; Attached = attached; Detached = detached; EssentialMissing = essentialMissing;
    }
    public int Active { get; }
    public int Disabled { get; }
    public int Unavailable { get; }
    public int Faulted { get; }
    /// <summary>本次解析新装配（解析前未 Active 的模块）。</summary>
    public int Attached { get; }
    /// <summary>本次解析卸载数。</summary>
    public int Detached { get; }
    /// <summary>核心业务模块缺失能力。</summary>
    public string[] EssentialMissing { get; }
    /// <summary>
    /// True when every capability passed to RequireEssential is in the capability set computed by
    /// the resolution; with no essentials declared it is always true.
    /// </summary>
    public bool EssentialComplete => EssentialMissing.Length == 0;
}

/// <summary>
/// 模块宿主：按依赖解析决定装配，Tick 分发与故障隔离，热插拔。
/// </summary>
public sealed class ModuleHost : IDisposable
{
    /// <summary>每多少次 Tick 采样一次模块耗时。</summary>
    private const int ModuleTickSampleEvery = 4;

    /// <summary>
    /// Kept in registration order; Tick, Statuses and Compute walk it forward and Dispose walks it
    /// backward, so it fixes dispatch order.
    /// </summary>
    private readonly List<Entry> m_entries = new();
    /// <summary>
    /// Port instances keyed by the full name of the type argument used at RegisterPort; every
    /// ModuleContext reads this same dictionary, so ports added or removed later are visible to
    /// modules that are already attached.
    /// </summary>
    private readonly Dictionary<string, object> m_ports = new();
    private readonly IModuleDiagnostics m_diagnostics;
    private readonly CapabilityRegistry m_capabilities;
    /// <summary>
    /// Capabilities supplied by the host itself; they seed every resolution and are what stays
    /// published after Dispose.
    /// </summary>
    private readonly HashSet<string> m_infrastructureCapabilities = new(StringComparer.Ordinal);
    /// <summary>
    /// The published capability set; the same instance is wrapped by m_capabilities, and only
    /// ReplaceActiveCapabilities changes it.
    /// </summary>
    private readonly HashSet<string> m_activeCapabilities = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Entry> m_byId = new(StringComparer.Ordinal);
    /// <summary>
    /// A list with a Contains check, so declaration order is kept and duplicates are dropped.
    /// </summary>
    private readonly List<string> m_requiredEssentials = new();

    /// <summary>
    /// Incremented on each Register; the resulting Order is the sort key for reverse-registration
    /// detaching.
    /// </summary>
    private int m_orderCounter;
    /// <summary>
    /// Counts Tick calls over the host's lifetime and is never reset.
    /// </summary>
    private long m_tickSampleIndex;
    private bool m_disposed;

    /// <summary>
    /// 模块 Tick 过滤器（为 null 则放行）：返回 false 的模块本帧不跑 Tick。
    /// 宿主不认识任何具体模块。
    /// </summary>
    public Func<string, bool>? TickFilter { get; set; }

    public ModuleHost(IModuleDiagnostics diagnostics)
    {
        // A null sink is replaced by a no-op one, so later diagnostics calls need no null checks.
        m_diagnostics = diagnostics ?? new NullModuleDiagnostics();
        m_capabilities = new CapabilityRegistry(m_activeCapabilities);
        // Re-raises registry change events as the host's CapabilityChanged, so subscribers can
        // listen on either object.
        m_capabilities.CapabilityChanged += (capability, added) => CapabilityChanged?.Invoke(capability, added);
    }

    public ICapabilityRegistry Capabilities => m_capabilities;

    /// <summary>注入可选端口（按类型登记）。</summary>
    public void RegisterPort<T>(T port) where T : class
    {
        if (port is null)
        {
            throw new ArgumentNullException(nameof(port));
        }
        // Keyed by typeof(T).FullName, so calling RegisterPort<Impl> and then TryGetPort<IPort>
        // misses because the keys differ; a second registration with the same T replaces the
        // first.
        m_ports[typeof(T).FullName!] = port;
    }

    /// <summary>移除端口（指同一类型的端口）。</summary>
    public void RemovePort<T>() where T : class
    {
        // Follows the same key rule as RegisterPort; removing a type that is not present does
        // nothing.
        m_ports.Remove(typeof(T).FullName!);
    }

    /// <summary>
    /// 提供一个宿主基础设施能力；重复能力自动去重。
    /// </summary>
    public void ProvideCapability(string capability)
    {
        if (string.IsNullOrWhiteSpace(capability))
        {
            return;
        }
        // Only a newly added capability triggers a full Resolve; adding one that is already
        // present is a no-op. After Dispose, a new capability reaches Resolve and throws.
        if (m_infrastructureCapabilities.Add(capability))
        {
            RefreshCapabilities();
        }
    }

    /// <summary>
    /// 撤销一个宿主基础设施能力。
    /// </summary>
    public void WithdrawCapability(string capability)
    {
        // Withdrawing a capability the host did not supply, including one that a module provides,
        // changes nothing.
        if (m_infrastructureCapabilities.Remove(capability))
        {
            RefreshCapabilities();
        }
    }

    /// <summary>当前是否具备某能力。</summary>
    public bool HasCapability(string capability) => m_activeCapabilities.Contains(capability);

    /// <summary>登记一个模块，不立即装配。</summary>
    public void Register(IMultiplayerModule module, ModuleOptions? options = null)
    {
        if (module is null)
        {
            throw new ArgumentNullException(nameof(module));
        }
        // A null Descriptor throws, and a duplicate id throws before any state changes, so the
        // first module with that id is kept.
        ModuleDescriptor descriptor = module.Descriptor ?? throw new InvalidOperationException("模块缺少 Descriptor");
        if (m_byId.ContainsKey(descriptor.Id))
        {
            throw new InvalidOperationException($"模块 id 重复：{descriptor.Id}");
        }

        // When options are omitted, Enabled comes from EnabledByDefault; when options are given,
        // the caller's object is stored as is, so its Enabled wins and SetEnabled later writes
        // into that same object.
        var entry = new Entry
        {
            Module = module,
            Descriptor = descriptor,
            Options = options ?? new ModuleOptions { Enabled = descriptor.EnabledByDefault },
            Order = m_orderCounter++,
        };
        // The entry is not attached here; nothing runs until the next Resolve.
        m_entries.Add(entry);
        m_byId[descriptor.Id] = entry;
    }

    /// <summary>模块状态变更事件。</summary>
    public event Action<ModuleStatusChange>? StatusChanged;

    /// <summary>能力上下线事件。</summary>
    public event Action<string, bool>? CapabilityChanged;

    /// <summary>
    /// 重建解析：按配置开关、再逐轮按硬依赖装配。
    /// 卸载按登记顺序的逆序进行。
    /// </summary>
    public ModuleResolution Resolve(string reason = "resolve")
    {
        ThrowIfDisposed();
        ModuleResolution resolution = Compute();
        // A pass with no attach or detach writes no summary line, though individual state changes
        // are still logged by SetState.
        if (resolution.Attached > 0 || resolution.Detached > 0)
        {
            m_diagnostics.Info(
                "module-host",
                $"解析({reason})：Active={resolution.Active} 装配={resolution.Attached} 卸载={resolution.Detached} "
                + $"Unavailable={resolution.Unavailable} Disabled={resolution.Disabled} Faulted={resolution.Faulted}"
                + (resolution.EssentialComplete ? string.Empty : $" 必需能力缺失={string.Join(",", resolution.EssentialMissing)}"));
        }
        return resolution;
    }

    private ModuleResolution Compute()
    {
        // Read once so that every cooldown check in this pass uses the same instant.
        long now = Environment.TickCount64;
        // 解析前装载集合。
        var loadedBefore = new HashSet<Entry>();
        // Snapshot of what was running before this pass; it decides which entries are kept,
        // detached or newly attached.
        foreach (Entry entry in m_entries)
        {
            if (entry.State == ModuleState.Active)
            {
                loadedBefore.Add(entry);
            }
        }

        var enabled = new List<Entry>();
        var disabled = new List<Entry>();
        var faultedHeld = new List<Entry>();
        foreach (Entry entry in m_entries)
        {
            // The Enabled check comes first, so a disabled entry is set aside even if it is
            // Faulted, and a Faulted entry that is re-enabled still has to wait out its cooldown.
            if (!entry.Options.Enabled)
            {
                disabled.Add(entry);
                continue;
            }
            if (entry.State == ModuleState.Faulted)
            {
                // A Faulted entry rejoins the candidates only once a positive cooldown has elapsed
                // since its last fault, and its fault count restarts at zero; with RetryCooldownMs
                // 0 it stays held. Example: with cooldown 5000 and the last fault at 10000 ms, now
                // 14000 keeps it held and now 15000 retries it.
                if (entry.Options.RetryCooldownMs > 0 && now - entry.LastFaultMs >= entry.Options.RetryCooldownMs)
                {
                    entry.ConsecutiveFaults = 0;
                    enabled.Add(entry);
                }
                else
                {
                    faultedHeld.Add(entry);
                }
                continue;
            }
            enabled.Add(entry);
        }

        // 候选能力集合 = 宿主静态能力 + 每轮装配模块提供的能力。
        var candidate = new HashSet<string>(m_infrastructureCapabilities, StringComparer.Ordinal);
        var selectedLoadable = new HashSet<Entry>();
        bool progressed = true;
        // Fixed-point pass: each round selects every remaining enabled entry whose hard
        // requirements are in candidate and adds its provided capabilities, until a round selects
        // nothing. Example with registration order C, B, A, where A needs nothing and provides
        // net, B needs net and provides sync, and C needs sync: round 1 picks A, round 2 picks B,
        // round 3 picks C and round 4 ends. Entries that require each other, with no other
        // provider, are never selected.
        while (progressed)
        {
            progressed = false;
            foreach (Entry entry in enabled)
            {
                if (selectedLoadable.Contains(entry) || !HardRequiresSatisfied(entry, candidate))
                {
                    continue;
                }
                selectedLoadable.Add(entry);
                foreach (string provided in entry.Descriptor.ProvidesCapabilities)
                {
                    candidate.Add(provided);
                }
                progressed = true;
            }
        }

        // Entries that are enabled but were never selected; their reason is filled in later
        // against the final capability set.
        var unavailable = new List<Entry>();
        foreach (Entry entry in enabled)
        {
            if (!selectedLoadable.Contains(entry))
            {
                unavailable.Add(entry);
            }
        }

        // 目标集合：已装载的在前，新装配的在后。
        var target = new List<Entry>(selectedLoadable.Count);
        // Kept modules come first and new ones after, each group in registration order; new
        // modules are attached in this order, not in the order the fixed-point pass found them.
        foreach (Entry entry in m_entries)
        {
            if (loadedBefore.Contains(entry) && selectedLoadable.Contains(entry))
            {
                target.Add(entry);
            }
        }
        foreach (Entry entry in m_entries)
        {
            if (!loadedBefore.Contains(entry) && selectedLoadable.Contains(entry))
            {
                target.Add(entry);
            }
        }

        var detachPlan = new List<Entry>();
        foreach (Entry entry in m_entries)
        {
            if (loadedBefore.Contains(entry) && !selectedLoadable.Contains(entry))
            {
                detachPlan.Add(entry);
            }
        }
        // Detaches in reverse registration order; for example, Orders 0, 2 and 5 detach as 5, 2,
        // 0.
        detachPlan.Sort((a, b) => b.Order.CompareTo(a.Order));

        var targetCapabilities = new HashSet<string>(m_infrastructureCapabilities, StringComparer.Ordinal);
        foreach (Entry entry in target)
        {
            foreach (string provided in entry.Descriptor.ProvidesCapabilities)
            {
                targetCapabilities.Add(provided);
            }
        }

        int detached = 0;
        foreach (Entry entry in detachPlan)
        {
            // Entries that are still enabled lost a hard dependency; the others were switched off
            // by configuration.
            DetachEntry(entry, entry.Options.Enabled ? ModuleDetachReason.DependencyLost : ModuleDetachReason.DisabledByUser);
            detached++;
        }

        // Capabilities are published after detaching and before attaching. Detaching modules
        // therefore still see the old set, and each new module's Attach already sees its
        // dependencies' capabilities even when the provider is attached later in this loop.
        ReplaceActiveCapabilities(targetCapabilities);

        int attached = 0;
        foreach (Entry entry in target)
        {
            // Degraded is recomputed on every pass against the final set, for kept and new modules
            // alike.
            entry.Degraded = MissingPreferred(entry, targetCapabilities).Length != 0;
            if (!loadedBefore.Contains(entry))
            {
                AttachEntry(entry);
                // The failed entry is now Faulted, so the nested pass holds it unless its cooldown
                // has already passed. That pass sees modules attached earlier in this loop as
                // Active and keeps them rather than re-attaching them, attaches the remaining new
                // entries itself, and its counts are added to this pass's.
                if (entry.State == ModuleState.Faulted)
                {
                    // A failed Attach must not keep providing capabilities; resolve again so the
                    // held module's dependents and the counts follow the reduced set.
                    ModuleResolution rest = Compute();
                    return new ModuleResolution(rest.Active, rest.Disabled, rest.Unavailable, rest.Faulted, rest.Attached + attached, rest.Detached + detached, rest.EssentialMissing);
                }
                attached++;
            }
            else if (entry.Degraded)
            {
                // Warns only for kept modules, and the warning repeats on every pass while the
                // preferred capability stays missing.
                m_diagnostics.Warn(entry.Descriptor.Id, "软依赖缺失，已降级运行：" + string.Join(", ", MissingPreferred(entry, targetCapabilities)));
            }
        }

        foreach (Entry entry in disabled)
        {
            if (!selectedLoadable.Contains(entry))
            {
                SetState(entry, ModuleState.Disabled, "配置关闭", "disabled");
            }
        }
        foreach (Entry entry in faultedHeld)
        {
            // Keeps the existing fault reason when there is one; the state is already Faulted, so
            // no event fires and only the reason text may change.
            SetState(entry, ModuleState.Faulted, entry.Reason.Length > 0 ? entry.Reason : "已熔断，等待冷却或人工恢复", "faulted-held");
        }
        foreach (Entry entry in unavailable)
        {
            // Missing capabilities are measured against the final set, so the reason lists what is
            // still absent after all selections.
            string[] missing = MissingHardRequires(entry, targetCapabilities);
            SetState(entry, ModuleState.Unavailable, "缺少能力：" + string.Join(", ", missing), "unavailable");
        }

        var essentialMissing = new List<string>();
        // Checked against the published capability set, so any provider, host or module, satisfies
        // an essential.
        foreach (string required in m_requiredEssentials)
        {
            if (!targetCapabilities.Contains(required))
            {
                essentialMissing.Add(required);
            }
        }

        // Faulted is counted after all state changes, so it includes held entries as well as those
        // that just failed Attach.
        return new ModuleResolution(target.Count, disabled.Count, unavailable.Count, CountState(ModuleState.Faulted), attached, detached, essentialMissing.ToArray());
    }

    /// <summary>声明核心业务模块需要的能力（缺失会让 ModuleResolution.EssentialComplete 为 false）。</summary>
    public void RequireEssential(string capability)
    {
        // Blank names are ignored and duplicates skipped; declaring an essential does not resolve,
        // so it first shows up in the next resolution.
        if (!string.IsNullOrWhiteSpace(capability) && !m_requiredEssentials.Contains(capability))
        {
            m_requiredEssentials.Add(capability);
        }
    }

    /// <summary>
    /// An empty RequiresCapabilities list is always satisfied, so such modules are picked in the
    /// first round.
    /// </summary>
    private static bool HardRequiresSatisfied(Entry entry, HashSet<string> available)
    {
        foreach (string required in entry.Descriptor.RequiresCapabilities)
        {
            if (!available.Contains(required))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walks the same list as HardRequiresSatisfied but collects every missing name for the
    /// Unavailable reason.
    /// </summary>
    private static string[] MissingHardRequires(Entry entry, HashSet<string> available)
    {
        var missing = new List<string>();
        foreach (string required in entry.Descriptor.RequiresCapabilities)
        {
            if (!available.Contains(required))
            {
                missing.Add(required);
            }
        }
        return missing.ToArray();
    }

    /// <summary>
    /// Preferred capabilities never block selection; this result only sets Degraded and feeds
    /// warnings.
    /// </summary>
    private static string[] MissingPreferred(Entry entry, HashSet<string> available)
    {
        var missing = new List<string>();
        foreach (string preferred in entry.Descriptor.PreferredCapabilities)
        {
            if (!available.Contains(preferred))
            {
                missing.Add(preferred);
            }
        }
        return missing.ToArray();
    }

    private int CountState(ModuleState state)
    {
        int count = 0;
        foreach (Entry entry in m_entries)
        {
            if (entry.State == state)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>装配一个模块：调用 Attach；异常仅隔离本模块。</summary>
    private void AttachEntry(Entry entry)
    {
        // A fresh context per attach that shares the host's capability registry, diagnostics and
        // live port dictionary.
        var context = new ModuleContext(entry.Descriptor.Id, m_capabilities, m_diagnostics, m_ports);
        try
        {
            entry.Module.Attach(context);
            // Becoming Active keeps the previous reason text.
            SetState(entry, ModuleState.Active, entry.Reason, "attach");
        }
        catch (Exception exception)
        {
            // The fault time starts the retry cooldown checked in Compute; the fault count adds to
            // whatever Compute left, which is zero after a cooldown retry.
            entry.LastFaultMs = Environment.TickCount64;
            entry.ConsecutiveFaults += 1;
            m_diagnostics.Error(entry.Descriptor.Id, "装配失败，模块已被隔离", exception);
            SetState(entry, ModuleState.Faulted, $"Attach 抛异常：{exception.GetType().Name}", "faulted");
        }
    }

    private void DetachEntry(Entry entry, ModuleDetachReason reason)
    {
        // Detach exceptions are logged and swallowed, and the state is set regardless, so one
        // failing module cannot stop the rest of a detach plan or Dispose.
        try
        {
            entry.Module.Detach(reason);
        }
        catch (Exception exception)
        {
            // 卸载异常按限定范围记录，其它模块继续。
            m_diagnostics.Error(entry.Descriptor.Id, "卸载时抛异常（已忽略）", exception);
        }
        // Only the Faulted reason keeps the entry Faulted; every other reason ends in Detached,
        // with the enum name as the reason text.
        SetState(entry, reason == ModuleDetachReason.Faulted ? ModuleState.Faulted : ModuleState.Detached, reason.ToString(), "detach");
    }

    private void SetState(Entry entry, ModuleState state, string reason, string reasonKind)
    {
        ModuleState old = entry.State;
        entry.State = state;
        // The reason is updated even when the state is unchanged, and a null reason is stored as
        // empty.
        entry.Reason = reason ?? string.Empty;
        // Same-state calls stop here without a log line or event, which lets Compute re-assert
        // states on every pass quietly.
        if (old == state)
        {
            return;
        }
        m_diagnostics.Info(entry.Descriptor.Id, $"模块状态 {old} → {state}（{reasonKind}）");
        // Handlers run synchronously inside whichever call changed the state, such as Resolve or
        // Tick.
        StatusChanged?.Invoke(new ModuleStatusChange(entry.Descriptor.Id, old, state, reason));
    }

    private void ReplaceActiveCapabilities(HashSet<string> target)
    {
        // Both differences are taken first and the set is fully updated before any event is
        // raised, so every handler sees the final set; removals are announced before additions.
        var remove = new List<string>();
        foreach (string capability in m_activeCapabilities)
        {
            if (!target.Contains(capability))
            {
                remove.Add(capability);
            }
        }
        var add = new List<string>();
        foreach (string capability in target)
        {
            if (!m_activeCapabilities.Contains(capability))
            {
                add.Add(capability);
            }
        }
        foreach (string capability in remove)
        {
            m_activeCapabilities.Remove(capability);
        }
        foreach (string capability in add)
        {
            m_activeCapabilities.Add(capability);
        }
        foreach (string capability in remove)
        {
            m_capabilities.RaiseChanged(capability, false);
        }
        foreach (string capability in add)
        {
            m_capabilities.RaiseChanged(capability, true);
        }
    }

    /// <summary>宿主能力变化时重算。</summary>
    private void RefreshCapabilities()
    {
        // Goes through Resolve, so it logs with reason capability-change and throws once the host
        // is disposed.
        Resolve("capability-change");
    }

    /// <summary>
    /// 分发一帧 Tick：只给装配为 Active（或降级 Active）的模块，逐个 try/catch 隔离异常。
    /// 连续失败达阈值熔断下线。
    /// 宿主本身不认识任何具体模块；某些模块是否本帧跑 Tick 的判定由 <see cref="TickFilter"/>
    /// 以委托形式传入，宿主保持无模块类型硬依赖。
    /// </summary>
    public void Tick(in ModuleTickContext tick)
    {
        // Timing is sampled on the 4th, 8th and later multiples of four calls because the counter
        // is incremented before the modulo; in a sampled call every dispatched module is timed.
        ThrowIfDisposed();

        // 按本次分发序号决定是否采样耗时。
        bool sampleTiming = (++m_tickSampleIndex % ModuleTickSampleEvery) == 0;

        // Modules that reach their threshold are collected and handled after the loop, so the rest
        // of the frame still dispatches normally.
        List<Entry>? faulted = null;
        foreach (Entry entry in m_entries)
        {
            // Only Active modules run; degraded modules are Active too.
            if (entry.State != ModuleState.Active)
            {
                continue;
            }
            // A null filter lets every module run; a filtered module is skipped without being
            // timed or counted.
            if (TickFilter is not null && !TickFilter(entry.Descriptor.Id))
            {
                continue;
            }
            long startTicks = sampleTiming ? Stopwatch.GetTimestamp() : 0L;
            try
            {
                entry.Module.Tick(in tick);
                // Any successful Tick clears the streak, so the threshold counts only consecutive
                // failures; with threshold 3, the sequence fail, fail, ok, fail leaves the count
                // at 1.
                entry.ConsecutiveFaults = 0;
            }
            catch (Exception exception)
            {
                entry.ConsecutiveFaults += 1;
                entry.LastFaultMs = Environment.TickCount64;
                m_diagnostics.Error(entry.Descriptor.Id, $"Tick 抛异常（第 {entry.ConsecutiveFaults} 次）", exception);
                // A FaultThreshold of 0 or below never trips; the module keeps running and each
                // failure is logged.
                if (entry.Options.FaultThreshold > 0 && entry.ConsecutiveFaults >= entry.Options.FaultThreshold)
                {
                    (faulted ??= new List<Entry>()).Add(entry);
                }
            }
            finally
            {
                // Also runs for calls that threw, so sampled time includes failing Ticks.
                if (sampleTiming)
                {
                    // 累计采样到的模块耗时。
                    long elapsed = Stopwatch.GetTimestamp() - startTicks;
                    entry.TickSampledCalls++;
                    entry.TickSampledElapsed += elapsed;
                    if (elapsed > entry.TickSampledMax)
                    {
                        entry.TickSampledMax = elapsed;
                    }
                }
            }
        }

        if (faulted is null)
        {
            return;
        }
        foreach (Entry entry in faulted)
        {
            // Setting Faulted before DetachEntry makes the single state event read Active to
            // Faulted with the failure count; the state write inside DetachEntry keeps Faulted and
            // raises no second event.
            SetState(entry, ModuleState.Faulted, $"连续失败 {entry.ConsecutiveFaults} 次，已熔断下线", "faulted");
            DetachEntry(entry, ModuleDetachReason.Faulted);
        }
        // The faulted modules are no longer Active, so this pass drops their capabilities and
        // detaches their dependents with DependencyLost; with a positive cooldown they can return
        // in a later Resolve once it has elapsed.
        Resolve("fault-cascade");
    }

    /// <summary>
    /// 每个模块采样到的 Tick 累计/最大耗时（调用次数与累计耗时已按采样周期还原为全量），
    /// 按总耗时降序。从未被采中的模块不出现。
    /// </summary>
    public List<ModuleTickSample> SnapshotTickMetrics()
    {
        var result = new List<ModuleTickSample>();
        // Scales sampled totals to the full run by multiplying by the sample period. Example: with
        // Frequency 10,000,000 and 2,000,000 summed ticks, 2,000,000 × 1000 / 10,000,000 × 4 gives
        // 800 ms, and 25 sampled calls report as 100.
        double toMs = 1000.0 / Stopwatch.Frequency * ModuleTickSampleEvery;
        foreach (Entry entry in m_entries)
        {
            long calls = entry.TickSampledCalls;
            // Modules that were never timed, such as filtered ones or ones never Active, are left
            // out.
            if (calls <= 0)
            {
                continue;
            }
            // MaxMs is the largest single sample and is not scaled; all figures are cumulative
            // since construction because nothing resets them.
            result.Add(new ModuleTickSample
            {
                Id = entry.Descriptor.Id,
                Calls = (ulong)(calls * ModuleTickSampleEvery),
                TotalMs = (float)(entry.TickSampledElapsed * toMs),
                MaxMs = (float)(entry.TickSampledMax * 1000.0 / Stopwatch.Frequency),
            });
        }
        result.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
        return result;
    }

    /// <summary>运行期热插拔开关；变更后立即重新解析。</summary>
    public bool SetEnabled(string moduleId, bool enabled)
    {
        // Unknown ids return false without resolving.
        if (!m_byId.TryGetValue(moduleId, out Entry? entry))
        {
            return false;
        }
        // Only disabling is refused for modules that are not hot-pluggable; enabling them is
        // allowed.
        if (!entry.Descriptor.HotPluggable && !enabled)
        {
            m_diagnostics.Warn(moduleId, "该模块不支持热插拔下线");
            return false;
        }
        // Writes into the stored options object and then resolves at once; a module detached here
        // gets DisabledByUser because Enabled is already false.
        entry.Options.Enabled = enabled;
        Resolve(enabled ? "hot-enable" : "hot-disable");
        return true;
    }

    /// <summary>所有模块的当前快照（供设置页/日志/状态栏读取）。</summary>
    public IReadOnlyList<ModuleStatus> Statuses
    {
        get
        {
            // Builds a new list on each read, so later resolutions do not change it, though
            // Provides is still the descriptor's array.
            var result = new List<ModuleStatus>(m_entries.Count);
            foreach (Entry entry in m_entries)
            {
                result.Add(new ModuleStatus(
                    entry.Descriptor.Id,
                    entry.Descriptor.DisplayName,
                    entry.State,
                    entry.Degraded,
                    entry.Reason,
                    entry.ConsecutiveFaults,
                    entry.Descriptor.ProvidesCapabilities));
            }
            return result;
        }
    }

    /// <summary>
    /// Unknown ids report Registered instead of throwing.
    /// </summary>
    public ModuleState GetState(string moduleId) => m_byId.TryGetValue(moduleId, out Entry? entry) ? entry.State : ModuleState.Registered;

    /// <summary>按登记逆序卸载仍 Active 的模块，能力集合回退为宿主基础设施能力。</summary>
    public void Dispose()
    {
        // Second and later calls do nothing.
        if (m_disposed)
        {
            return;
        }
        m_disposed = true;
        // The reverse index order mirrors the detach order in Compute; only Active entries are
        // detached, and HostShutdown leaves them Detached.
        for (int i = m_entries.Count - 1; i >= 0; i -= 1)
        {
            Entry entry = m_entries[i];
            if (entry.State == ModuleState.Active)
            {
                DetachEntry(entry, ModuleDetachReason.HostShutdown);
            }
        }
        // Module capabilities are withdrawn with change events, while host capabilities stay
        // published.
        ReplaceActiveCapabilities(new HashSet<string>(m_infrastructureCapabilities, StringComparer.Ordinal));
    }

    private void ThrowIfDisposed()
    {
        if (m_disposed)
        {
            throw new ObjectDisposedException(nameof(ModuleHost));
        }
    }

    // ----- 内部条目 -----

    private sealed class Entry
    {
        public IMultiplayerModule Module = null!;
        public ModuleDescriptor Descriptor = null!;
        public ModuleOptions Options = null!;
        public ModuleState State;
        public bool Degraded;
        public int ConsecutiveFaults;
        /// <summary>
        /// Environment.TickCount64 milliseconds at the last Attach or Tick failure, compared with
        /// RetryCooldownMs in Compute.
        /// </summary>
        public long LastFaultMs;
        /// <summary>
        /// Registration sequence number from m_orderCounter; unique and increasing.
        /// </summary>
        public int Order;
        public string Reason = string.Empty;

        /// <summary>本模块已被采中的 Tick 调用次数。</summary>
        public long TickSampledCalls;
        /// <summary>本模块采样到的总耗时（Stopwatch tick）。</summary>
        public long TickSampledElapsed;
        /// <summary>本模块采样到的最大耗时（Stopwatch tick）。</summary>
        public long TickSampledMax;
    }

    private sealed class ModuleContext : IModuleContext
    {
        private readonly Dictionary<string, object> m_ports;

        public ModuleContext(string moduleId, ICapabilityRegistry capabilities, IModuleDiagnostics diagnostics, Dictionary<string, object> ports)
        {
            ModuleId = moduleId;
            Capabilities = capabilities;
            Diagnostics = diagnostics;
            m_ports = ports;
        }

        public string ModuleId { get; }
        public ICapabilityRegistry Capabilities { get; }
        public IModuleDiagnostics Diagnostics { get; }

        public bool TryGetPort<T>(out T port) where T : class
        {
            // Looks up by the requested type's full name and also checks that the stored object is
            // a T, so a mismatch under the same name returns false.
            if (m_ports.TryGetValue(typeof(T).FullName!, out object? raw) && raw is T typed)
            {
                port = typed;
                return true;
            }
            port = null!;
            return false;
        }
    }
}

/// <summary>
/// Read-only view over the host's active set; it never changes the set, and the host calls
/// RaiseChanged only after updating it.
/// </summary>
internal sealed class CapabilityRegistry : ICapabilityRegistry
{
    private readonly HashSet<string> m_active;

    public CapabilityRegistry(HashSet<string> active)
    {
        m_active = active;
    }

    public event Action<string, bool>? CapabilityChanged;

    /// <summary>
    /// A null capability returns false instead of throwing.
    /// </summary>
    public bool Has(string capability) => capability is not null && m_active.Contains(capability);

    /// <summary>
    /// Returns the live set, not a copy, so its contents follow later resolutions.
    /// </summary>
    public IReadOnlyCollection<string> Active => m_active;

    public void RaiseChanged(string capability, bool added) => CapabilityChanged?.Invoke(capability, added);
}

/// <summary>
/// Discards every message; used when the host is constructed with null diagnostics.
/// </summary>
internal sealed class NullModuleDiagnostics : IModuleDiagnostics
{
    public void Info(string moduleId, string message) { }
    public void Warn(string moduleId, string message) { }
    public void Error(string moduleId, string message, Exception exception) { }
}

/// <summary>把模块日志写入 <see cref="LanriZo.Engine.ModLog"/>（组合根传给 ModuleHost 与各引擎）。</summary>
public sealed class ModLogModuleDiagnostics : IModuleDiagnostics
{
    /// <summary>
    /// Prefixes each message with the module id in square brackets before passing it on.
    /// </summary>
    public void Info(string moduleId, string message) => LanriZo.Engine.ModLog.Info("[" + moduleId + "] " + message);
    public void Warn(string moduleId, string message) => LanriZo.Engine.ModLog.Warn("[" + moduleId + "] " + message);
    public void Error(string moduleId, string message, Exception exception) => LanriZo.Engine.ModLog.Error("[" + moduleId + "] " + message, exception);
}
