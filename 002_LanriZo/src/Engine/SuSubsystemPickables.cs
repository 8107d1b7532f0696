/*
 * Replaces the pickables subsystem's per-frame update so that pickup runs against a temporarily
 * edited player list. On a client it empties the SubsystemPlayers list, marks every pickable as
 * already splashed, runs the base update, culls foreign pickables, then puts the players back at
 * their old indices. On the host it appends avatar players from the provider for the frame and
 * removes them afterward, running the base update between splash-capture and pickup-window calls.
 * The player list is reached once by reflection and cached.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using SuAPI;
using LanriZo.Modules;

namespace LanriZo.Engine;

/// <summary>
/// Pickables 替换系统（替代原版 SubsystemPickables，与 <see cref="SuSubsystemProjectiles"/> 同型）。
///
/// <b>主机侧：</b>base.Update 期间把化身玩家（<see cref="AvatarPlayersProvider"/>）临时追加到
/// <c>SubsystemPlayers.m_componentPlayers</c> 驱动拾取，finally 里按引用逐个移除。
///
/// <b>客户端侧：</b>base.Update 期间把玩家表整体抽空（finally 原位归还），并预设全部拾取物的
/// SplashGenerated，避免客户端本地拾取主机物品；随后清理外来拾取物。
/// </summary>
public sealed class SuSubsystemPickables : SubsystemPickables, IUpdateable
{
    /// <summary>放行全部的回调（构造一次、复用）。</summary>
    private readonly System.Func<Game.ComponentPlayer, bool> m_suppressAll;

    /// <summary>
    /// Cached reference to the live list inside SubsystemPlayers, so edits here change which
    /// players base.Update sees; null until EnsurePlayersBound succeeds.
    /// </summary>
    private List<ComponentPlayer>? m_componentPlayers;
    /// <summary>
    /// Shared by the client and host bind-failure paths, so only the first failure on either side
    /// is logged.
    /// </summary>
    private bool m_bindFailureLogged;
    private bool m_phantomFaultLogged;
    /// <summary>
    /// Counts every frame, on either side, in which the player list could not be bound; exposed as
    /// PickupFilterFailures.
    /// </summary>
    private long m_filterFailures;
    /// <summary>
    /// Parallel to m_removedIndices: entry k here is the player that was taken out at the index
    /// stored in entry k of that list.
    /// </summary>
    private readonly List<ComponentPlayer> m_removedPlayers = new List<ComponentPlayer>();
    private readonly List<int> m_removedIndices = new List<int>();
    /// <summary>
    /// Holds only the avatars added this frame, so the finally block removes these and leaves alone
    /// any player that was already present.
    /// </summary>
    private readonly List<ComponentPlayer> m_injectedPlayers = new List<ComponentPlayer>();

    public SuSubsystemPickables()
    {
        m_suppressAll = static (a) => true;
        // Subscribed for the object's lifetime, so every local addition is routed through Replica.
        PickableAdded += OnPickableAdded;
    }

    /// <summary>本地加入的拾取物交给 <see cref="PickableReplicaEngine.TryHandleLocalPickableAdded"/>
    /// 统一分流；异常只记录一次。</summary>
    private void OnPickableAdded(Pickable pickable)
    {
        // With no Replica set, additions pass through untouched.
        try { Replica?.TryHandleLocalPickableAdded(pickable); }
        catch (Exception ex)
        {
            if (!m_phantomFaultLogged) {
                m_phantomFaultLogged = true;
                global::Engine.Log.Error("[ZalneRex] UI 拖出安全网异常：" + ex.GetType().Name + " " + ex.Message
                    + " → 本帧不接管（该拾取物会按既有外来清理处理；只记录一次）");
            }
        }
    }

    /// <summary>主机侧化身收集（由外部注入）。</summary>
    public Func<IEnumerable<ComponentPlayer>>? AvatarPlayersProvider { get; set; }

    /// <summary>SuAPI 反射入口，用于取得 <c>SubsystemPlayers.m_componentPlayers</c>。</summary>
    public IModParentField? ParentField { get; set; }

    /// <summary>联机拾取复制引擎。</summary>
    public PickableReplicaEngine? Replica { get; set; }

    /// <summary>主机水花侧信道：包住主机 base.Update。</summary>
    internal IWaterSplashHostSink? SplashSink { get; set; }

    /// <summary>主机拾取窗口：包住主机 base.Update。</summary>
    internal IPickupHostWindowSink? PickupWindowSink { get; set; }

    public long PickupFilterFailures => m_filterFailures;

    void IUpdateable.Update(float dt)
    {
        // The client branch always returns before the host code below.
        if (ReplicaGates.IsClient(Project?.FindSubsystem<SubsystemTerrain>(false)))
        {
            // ---- 客户端：玩家表绑定失败则 fail-closed，本帧不跑 base.Update ----
            if (ParentField == null || !EnsurePlayersBound())
            {
                m_filterFailures++;
                if (!m_bindFailureLogged)
                {
                    m_bindFailureLogged = true;
                    ModLog.Warn("[ZalneRex] SuSubsystemPickables: client cannot get SubsystemPlayers.m_componentPlayers（反射失败 / ParentField 未注入）→ 本帧不跑 base.Update（宁可副本不动，也不让客户端本地拾取主机物品）");
                }
                // Skipping base.Update leaves pickables unmoved for this frame rather than letting
                // pickup run against the real players.
                return;
            }
            m_removedPlayers.Clear();
            m_removedIndices.Clear();
            // Walking backward keeps the remaining indices valid while removing, and records
            // indices in descending order; null entries stay in the list. Example: [A, null, B]
            // records players [B, A] and indices [2, 0], leaving [null].
            for (int i = m_componentPlayers!.Count - 1; i >= 0; i--)
            {
                ComponentPlayer? cp = m_componentPlayers[i];
                if (cp != null)
                {
                    m_removedPlayers.Add(cp);
                    m_removedIndices.Add(i);
                    m_componentPlayers.RemoveAt(i);
                }
            }
            try
            {
                // 全部拾取物预设 SplashGenerated
                ReadOnlyList<Pickable> clientPickables = Pickables;
                for (int i = 0; i < clientPickables.Count; i++)
                {
                    if (clientPickables[i] != null)
                    {
                        // Set before base.Update so the native code treats each pickable as
                        // already splashed.
                        clientPickables[i].SplashGenerated = true;
                    }
                }
                base.Update(dt);
                // Runs only if base.Update did not throw.
                Replica?.CullForeignClientPickables();
            }
            finally
            {
                // Reinserting from the last recorded (lowest) index upward rebuilds the original
                // order: with the example above, A goes to index 0 giving [A, null], then B to
                // index 2 giving [A, null, B].
                for (int i = m_removedIndices.Count - 1; i >= 0; i--)
                {
                    int removedAt = m_removedIndices[i];
                    // 插入位置夹在列表范围内，避免越界
                    if (removedAt > m_componentPlayers!.Count)
                    {
                        // If the list shrank during the update, the player is appended at the end
                        // instead of going back to its old slot.
                        removedAt = m_componentPlayers.Count;
                    }
                    m_componentPlayers.Insert(removedAt, m_removedPlayers[i]);
                }
                m_removedPlayers.Clear();
                m_removedIndices.Clear();
            }
            return;
        }
        // Without a provider there are no avatars, so the player list is neither bound nor
        // touched.
        if (AvatarPlayersProvider == null) { RunHostBaseUpdate(dt); return; }

        // 主机：绑不住玩家表时按原生行为跑 base.Update（化身不参与拾取）。
        if (ParentField == null || !EnsurePlayersBound())
        {
            m_filterFailures++;
            if (!m_bindFailureLogged)
            {
                m_bindFailureLogged = true;
                ModLog.Warn("[ZalneRex] SuSubsystemPickables: host cannot get SubsystemPlayers.m_componentPlayers（反射失败 / ParentField 未注入）→ 本帧按原生行为跑 base.Update（化身不在玩家表里，拾取不会替它们发生）");
            }
            RunHostBaseUpdate(dt);
            return;
        }
        m_injectedPlayers.Clear();
        try
        {
            // The Contains check skips avatars already in the list, so they are neither duplicated
            // nor removed afterward.
            foreach (ComponentPlayer cp in AvatarPlayersProvider.Invoke())
            {
                if (cp != null && !m_componentPlayers!.Contains(cp))
                {
                    m_componentPlayers.Add(cp);
                    m_injectedPlayers.Add(cp);
                }
            }
            RunHostBaseUpdate(dt);
        }
        finally
        {
            // 按引用逐个移除本帧注入的化身
            for (int i = 0; i < m_injectedPlayers.Count; i++) { m_componentPlayers!.Remove(m_injectedPlayers[i]); }
            m_injectedPlayers.Clear();
        }
    }

    /// <summary>
    /// 主机 base.Update，外面包水花捕获与拾取窗口；两者在 finally 里成对还原。
    /// </summary>
    private void RunHostBaseUpdate(float dt)
    {
        // Sinks are read once into locals so the End calls pair with the same instances as the
        // Begin calls, even if the properties change during the update.
        IWaterSplashHostSink? sink = SplashSink;
        bool bound = sink != null && sink.BeginSplashCapture(out string bindFailure);
        IPickupHostWindowSink? pickupWindow = PickupWindowSink;
        if (pickupWindow != null) { pickupWindow.BeginPickupWindow(); }
        try
        {
            base.Update(dt);
        }
        finally
        {
            // Splash capture is ended only if it actually began; the pickup window is ended
            // whenever a sink was present to begin it.
            if (bound) { sink!.EndSplashCapture(); }
            if (pickupWindow != null) { pickupWindow.EndPickupWindow(); }
        }
    }

    /// <summary>绑定 <c>SubsystemPlayers.m_componentPlayers</c>（反射，惰性，缓存）。</summary>
    private bool EnsurePlayersBound()
    {
        // Success is cached for good; a failure leaves the field null so binding is retried on the
        // next frame.
        if (m_componentPlayers != null) { return true; }
        if (ParentField == null) { return false; }
        try
        {
            SubsystemPlayers? players = Project?.FindSubsystem<SubsystemPlayers>(false);
            if (players == null) { return false; }
            m_componentPlayers = ParentField.GetParentField<System.Collections.Generic.List<ComponentPlayer>>(players, nameof(m_componentPlayers), typeof(SubsystemPlayers));
        }
        catch (Exception) { m_componentPlayers = null; }
        return m_componentPlayers != null;
    }
}
