/*
 * Runs the engine's queued explosions itself in place of the base explosion update, so that each
 * explosion can be recorded and passed on. TryUpdate reads the private queue and its entry fields
 * by reflection and takes the entries inside a cube around the first entry. For each one it reads
 * the target block, calls SimulateExplosion, and turns the entry into a HostExplosionRecord for
 * the owner; PostprocessExplosions runs once at the end of the batch. Entries that a simulation
 * appends to the queue are counted in a pending-chain table that is kept across frames, so they
 * are classed as chain explosions when they are reached. Player health is captured before the
 * batch and compared afterwards to emit HostDamageRecords.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Net;
using SuAPI;

namespace LanriZo.Engine;

/// <summary>
/// 主机侧一条已经真实执行的爆炸记录。
/// Kind 是模拟前从爆炸格读到的方块种类。
/// </summary>
internal readonly struct HostExplosionRecord
{
    public HostExplosionRecord(Vector3 position, int kind, float radius, uint blockValue,
        bool cosmeticOnly, float pressure, bool incendiary)
    {
        Position = position;
        Kind = kind;
        Radius = radius;
        BlockValue = blockValue;
        CosmeticOnly = cosmeticOnly;
        Pressure = pressure;
        Incendiary = incendiary;
    }

    public Vector3 Position { get; }
    public int Kind { get; }
    public float Radius { get; }
    public uint BlockValue { get; }
    public bool CosmeticOnly { get; }
    public float Pressure { get; }
    public bool Incendiary { get; }
}

/// <summary>
/// 主机侧生命值差分：一名玩家在一次爆炸处理中的受伤量。
/// </summary>
internal readonly struct HostDamageRecord
{
    /// <summary>
    /// Null identity or name become empty strings, so consumers of the record never see null text.
    /// </summary>
    public HostDamageRecord(int clientId, string identity, string name, Vector3 position,
        float damage, float healthAfter)
    {
        ClientId = clientId;
        Identity = identity ?? string.Empty;
        Name = name ?? string.Empty;
        Position = position;
        Damage = damage;
        HealthAfter = healthAfter;
    }

    public int ClientId { get; }
    public string Identity { get; }
    public string Name { get; }
    public Vector3 Position { get; }
    public float Damage { get; }
    public float HealthAfter { get; }
}

/// <summary>
/// 爆炸复刻的**主机侧**：把一帧真实发生的爆炸登记成 <see cref="HostExplosionRecord"/>。
///
/// 本类**自己就是调用引擎 `SimulateExplosion` 的那一侧**：
/// 队列扫描、连锁去重、伤害差分与方块种类判定都在同一次处理流里发生。
/// 没有爆炸和新伤害时几乎什么都不做。
/// </summary>
internal sealed class ExplosionReplicaHost
{
    /// <summary>
    /// Half-width of the batch cube in cells per axis. An entry joins the batch when no axis
    /// differs from the first entry by more than 4. For example, with the first entry at (10,5,10),
    /// (14,9,6) is taken and (15,5,10) stays queued.
    /// </summary>
    private const int BatchRadius = 4;

    private readonly SuAPI.IModParentField m_parentField;
    private readonly IModParentMethod m_parentMethod;
    private readonly ExplosionReplicaEngine m_owner;

    /// <summary>
    /// Filled once by EnsureReflection. The declared types of the two pressure fields decide which
    /// map type CreateSparseMap builds.
    /// </summary>
    private System.Reflection.FieldInfo m_pressureField;
    private System.Reflection.FieldInfo m_surroundingField;
    private System.Reflection.FieldInfo m_projectilesCountField;
    private System.Reflection.FieldInfo m_generatedProjectilesField;
    private System.Reflection.MethodInfo m_simulateMethod;
    private System.Reflection.MethodInfo m_postprocessMethod;

    // 队列条目是引擎内部私有类型，按名字反射读字段。
    private System.Reflection.FieldInfo m_xField;
    private System.Reflection.FieldInfo m_yField;
    private System.Reflection.FieldInfo m_zField;
    private System.Reflection.FieldInfo m_pressureValueField;
    private System.Reflection.FieldInfo m_incendiaryField;
    private System.Reflection.FieldInfo m_noSoundField;

    /// <summary>
    /// m_reflectionReady makes the lookup happen only once. m_reflectionFailed makes a failure
    /// permanent for this instance, because Reset does not clear it.
    /// </summary>
    private bool m_reflectionReady;
    private bool m_reflectionFailed;

    public ExplosionReplicaHost(SuAPI.IModParentField parentField, IModParentMethod parentMethod,
        ExplosionReplicaEngine owner)
    {
        m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
        m_parentMethod = parentMethod ?? throw new ArgumentNullException(nameof(parentMethod));
        m_owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    // =========================================================================
    //  统计计数器。
    // =========================================================================

    /// <summary>连锁去重的次数。</summary>
    public long ChainDeduped { get; private set; }

    /// <summary>检测到并记录的爆炸条数。</summary>
    public long DetectedExplosions { get; private set; }

    /// <summary>反射/数据读取失败的次数。非零说明引擎私有成员的布局变了。</summary>
    public long DetectionFailures { get; private set; }

    /// <summary>生命值差分发现的伤害条数。</summary>
    public long DamageEvents { get; private set; }

    /// <summary>
    /// Builds one diagnostic line from the counters. The counters only grow; Reset does not clear
    /// them.
    /// </summary>
    public string Describe()
    {
        return "detected=" + DetectedExplosions
               + " chainDeduped=" + ChainDeduped
               + " detectionFailures=" + DetectionFailures
               + " damageEvents=" + DamageEvents;
    }

    // =========================================================================
    //  主更新。返回 true 表示**已经自己把本帧的爆炸处理完了**，宿主跳过 base.Update——
    //  返回 false 时宿主回退到 base.Update。
    // =========================================================================
    public bool TryUpdate(SuSubsystemExplosions subsystem, float dt)
    {
        Project project = subsystem.Project;
        // With no project there is nothing to read, so the frame is handed back to base.Update.
        if (project == null)
        {
            return false;
        }

        // Without the private members the queue cannot be consumed. Returning false lets
        // base.Update run the explosions, but no records are produced.
        if (!EnsureReflection(out string reason))
        {
            m_owner.LogDetectionProblemOnce("reflection:" + reason,
                "爆炸检测器无法访问引擎私有成员（" + reason + "）→ 本帧回退 base.Update；"
                + "主机爆炸仍然执行，但**不会**广播 ExplosionEvent");
            DetectionFailures++;
            return false;
        }

        // 用 ParentField 读引擎私有的 m_queuedExplosions 队列（直接引用，原地消费）。
        System.Collections.IList queue;
        try
        {
            // This is the engine's own list, so RemoveAt below takes entries out of the engine
            // queue. Whatever remains is left for later frames.
            queue = m_parentField.GetParentField<System.Collections.IList>(subsystem, "m_queuedExplosions", typeof(SubsystemExplosions));
        }
        catch (Exception ex)
        {
            DetectionFailures++;
            m_owner.LogDetectionProblemOnce("queue:" + ex.GetType().Name,
                "读取 m_queuedExplosions 失败（" + ex.GetType().Name + ' ' + ex.Message + "）"
                + " → 本帧回退 base.Update");
            return false;
        }

        // An empty queue returns true: there is nothing to simulate, and base.Update is skipped.
        if (queue == null || queue.Count == 0)
        {
            return true;
        }

        // 以第一条的坐标作为本批窗口的中心建压力表。
        if (!TryRead(queue[0], out int entX, out int entY, out int entZ, out float pressure,
            out bool incendiary, out bool noSound))
        {
            DetectionFailures++;
            m_owner.LogDetectionProblemOnce("entry-layout",
                "m_queuedExplosions 的条目布局与预期不符（找不到 X/Y/Z/Pressure/IsIncendiary/NoExplosionSound）"
                + " → 本帧回退 base.Update");
            return false;
        }

        var detected = new List<HostExplosionRecord>(queue.Count);
        // frameKeys lives only for this call, while m_chainPending survives between frames.
        var frameKeys = new HashSet<string>(StringComparer.Ordinal);
        // Health is captured before any simulation, so the difference taken after the batch covers
        // every explosion in it.
        var beforeHealth = CapturePlayerHealth(project);
        // Becomes true at the first RemoveAt. From then on the catch block returns true instead of
        // false, so base.Update does not run on a queue that is already partly consumed.
        bool handledLocally = false;

        try
        {
            // New maps are installed before the first SimulateExplosion. Every entry in the batch
            // shares this origin.
            SetPressureMaps(subsystem, entX, entY, entZ);

            // ---- 手工展开原版 Update：重置投射物计数与已生成投射物表 ----
            m_parentField.ModifyParentField(subsystem, "m_projectilesCount", 0, typeof(SubsystemExplosions));
            // The dictionary is cleared in place. If the field is of another type, the batch
            // aborts through the catch before any entry is removed.
            IDictionary generated = m_generatedProjectilesField.GetValue(subsystem) as IDictionary;
            if (generated != null)
            {
                generated.Clear();
            }
            else
            {
                throw new InvalidOperationException("m_generatedProjectiles 不是 IDictionary");
            }

            bool playSound = false;

            // ---- 只处理窗口内的条目；窗口外的条目留在队列里 ----
            int i = 0;
            while (i < queue.Count)
            {
                object entry = queue[i];
                if (!TryRead(entry, out int x, out int y, out int z,
                    out float blockPressure, out bool blockIncendiary, out bool blockNoSound))
                {
                    throw new InvalidOperationException("队列条目在消费过程中布局变化");
                }

                // Out-of-window entries stay in the queue untouched. They are reconsidered in a
                // later frame, where a new first entry picks the window.
                if (MathUtils.Abs(x - entX) > BatchRadius || MathUtils.Abs(y - entY) > BatchRadius || MathUtils.Abs(z - entZ) > BatchRadius)
                {
                    i++;
                    continue;
                }

                // ---- 窗口内条目：先读本块种类 → 连锁去重 → 模拟 → 记录 ----
                queue.RemoveAt(i);
                handledLocally = true;

                // Checked before simulating, so only entries that an earlier simulation appended,
                // in this frame or a previous one, count as chains. A match uses up one of that
                // key's pending count.
                bool isChain = ConsumePendingChain(x, y, z,
                    blockPressure, blockIncendiary, blockNoSound);

                // Read before SimulateExplosion, because the simulation can change the cell.
                int blockValue = ReadCellValue(project, x, y, z);
                // For a non-chain, silent entry whose pressure is exactly 19 or 39, the cell one
                // below is read instead. The kind is also forced to 7 further down.
                bool ackCell = !isChain && blockNoSound
                    && (blockPressure == 19f || blockPressure == 39f);
                if (ackCell)
                {
                    blockValue = ReadCellValue(project, x, y - 1, z);
                }

                // Taken after RemoveAt, so every index from here to the new end is an entry the
                // simulation appended.
                int queueBefore = queue.Count;
                InvokeSimulate(subsystem, x, y, z, blockPressure, blockIncendiary);
                // One sound flag serves the whole batch: PostprocessExplosions gets true if any
                // entry in it was not silent.
                playSound |= !blockNoSound;

                // 引擎模拟可能再往队列末尾追加连锁爆炸；记下它们，轮到时按连锁处理。
                for (int d = queueBefore; d < queue.Count; d++)
                {
                    if (TryRead(queue[d], out int chainX, out int chainY, out int chainZ,
                        out float chainPressure, out bool chainIncendiary, out bool chainNoSound))
                    {
                        AddPendingChain(chainX, chainY, chainZ, chainPressure, chainIncendiary, chainNoSound);
                    }
                }

                ClassifyBlock(blockValue, isChain, out int kind, out bool cosmeticOnly);
                // The cell-below rule overrides the kind ClassifyBlock derived from the block.
                if (ackCell)
                {
                    kind = 7;
                }

                // 同一帧内参数相同的连锁条目只记录一次。
                string pairKey = x + "," + y + "," + z + "," + BitConverter.SingleToInt32Bits(blockPressure)
                                 + "," + (blockIncendiary ? 1 : 0);
                if (isChain && !frameKeys.Add(pairKey))
                {
                    ChainDeduped++;
                    continue;
                }

                // Cell coordinates become the cell centre, e.g. cell (3,-2,7) gives
                // (3.5,-1.5,7.5).
                var position = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
                detected.Add(new HostExplosionRecord(position, kind,
                    ExplosionVisualPolicy.RadiusFromPressure(blockPressure),
                    (uint)blockValue, cosmeticOnly, blockPressure, blockIncendiary));
                DetectedExplosions++;
            }

            // Called once per batch, after every simulation in it.
            InvokePostprocess(subsystem, playSound);
        }
        catch (Exception ex)
        {
            DetectionFailures++;
            m_owner.LogDetectionProblemOnce("update:" + ex.GetType().Name,
                "爆炸检测循环异常（" + ex.GetType().Name + ' ' + ex.Message + "）→ "
                + (handledLocally
                    ? "队列已部分消费；本帧不再补跑 base.Update（避免二次爆炸），"
                      + "已检测到的 " + detected.Count + " 条仍会广播"
                    : "尚未消费任何队列条目；本帧回退 base.Update，主机爆炸仍会执行")
                + "，请查看上一帧日志");
            // If no entry was removed the queue is untouched, so base.Update can still run the
            // explosions.
            if (!handledLocally)
            {
                return false;
            }

            // Records gathered before the exception are still emitted. On this path the damage
            // comparison and chain-key pruning are not run.
            foreach (var e in detected)
            {
                m_owner.EmitHostExplosion(in e);
            }

            return true;
        }
        finally
        {
            // 不显示爆炸压力时，本批处理结束即释放两张压力表。
            if (!subsystem.ShowExplosionPressure)
            {
                // Exceptions while clearing are swallowed, so they do not replace the outcome of
                // the main block.
                try
                {
                    m_parentField.ModifyParentField(subsystem, "m_pressureByPoint", null, typeof(SubsystemExplosions));
                    m_parentField.ModifyParentField(subsystem, "m_surroundingPressureByPoint", null, typeof(SubsystemExplosions));
                }
                catch (Exception)
                {
                }
            }
        }

        // Emitted after the finally block, so the pressure maps are already released by this
        // point.
        foreach (var e in detected)
        {
            m_owner.EmitHostExplosion(in e);
        }

        // Damage is compared once for the whole batch, so a player hit by several explosions gets
        // one record carrying the summed loss.
        ReportPlayerDamage(project, beforeHealth);
        // Runs only on the normal path, once the queue holds just the entries left for later
        // frames.
        PruneChainKeys(queue);
        return true;
    }

    // =========================================================================
    //  反射入口
    // =========================================================================

    private bool EnsureReflection(out string reason)
    {
        reason = null;
        if (m_reflectionReady)
        {
            return true;
        }

        if (m_reflectionFailed)
        {
            reason = "reflection-init-failed";
            return false;
        }

        // Fields are looked up as instance members, public or not. If any one is missing, the
        // lookup is marked as failed for good.
        Type type = typeof(SubsystemExplosions);
        m_pressureField = type.GetField("m_pressureByPoint", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        m_surroundingField = type.GetField("m_surroundingPressureByPoint", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        m_projectilesCountField = type.GetField("m_projectilesCount", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        m_generatedProjectilesField = type.GetField("m_generatedProjectiles", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        if (m_pressureField == null || m_surroundingField == null ||
            m_projectilesCountField == null || m_generatedProjectilesField == null)
        {
            reason = "private-field-missing";
            m_reflectionFailed = true;
            return false;
        }

        // The method lookups can throw. The failure reason then carries the exception's type name.
        try
        {
            m_simulateMethod = m_parentMethod.GetInstanceMethodInfo(type, "SimulateExplosion",
                new Type[] { typeof(int), typeof(int), typeof(int), typeof(float), typeof(bool) });
            m_postprocessMethod = m_parentMethod.GetInstanceMethodInfo(type, "PostprocessExplosions",
                new Type[] { typeof(bool) });
        }
        catch (Exception ex)
        {
            reason = "private-method-" + ex.GetType().Name;
            m_reflectionFailed = true;
            return false;
        }

        m_reflectionReady = true;
        return true;
    }

    /// <summary>读一条队列条目的 X/Y/Z/Pressure/IsIncendiary/NoExplosionSound。</summary>
    private bool TryRead(object entry, out int x, out int y, out int z,
        out float pressure, out bool incendiary, out bool noSound)
    {
        // Outputs are zeroed so callers still see defined values when false is returned.
        x = 0; y = 0; z = 0; pressure = 0f; incendiary = false; noSound = false;
        if (entry == null)
        {
            return false;
        }

        // The field handles come from the type of the first entry ever read. They are reused for
        // every later entry, which assumes all queue entries share one type.
        if (m_xField == null)
        {
            Type type = entry.GetType();
            m_xField = type.GetField("X", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            m_yField = type.GetField("Y", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            m_zField = type.GetField("Z", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            m_pressureValueField = type.GetField("Pressure", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            m_incendiaryField = type.GetField("IsIncendiary", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            m_noSoundField = type.GetField("NoExplosionSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        if (m_xField == null || m_yField == null || m_zField == null ||
            m_pressureValueField == null || m_incendiaryField == null || m_noSoundField == null)
        {
            return false;
        }

        // These are unboxing casts: a field of another type throws InvalidCastException rather
        // than making TryRead return false.
        x = (int)m_xField.GetValue(entry);
        y = (int)m_yField.GetValue(entry);
        z = (int)m_zField.GetValue(entry);
        pressure = (float)m_pressureValueField.GetValue(entry);
        incendiary = (bool)m_incendiaryField.GetValue(entry);
        noSound = (bool)m_noSoundField.GetValue(entry);
        return true;
    }

    /// <summary>
    /// 以 (x, y, z) 为原点新建两张压力表，写入 m_pressureByPoint 与 m_surroundingPressureByPoint。
    /// </summary>
    private void SetPressureMaps(SuSubsystemExplosions subsystem, int x, int y, int z)
    {
        // Each map is built from its own field's declared type.
        object pressureMap = CreateSparseMap(m_pressureField.FieldType, x, y, z);
        object surroundingMap = CreateSparseMap(m_surroundingField.FieldType, x, y, z);
        m_parentField.ModifyParentField(subsystem, "m_pressureByPoint", pressureMap, typeof(SubsystemExplosions));
        m_parentField.ModifyParentField(subsystem, "m_surroundingPressureByPoint", surroundingMap, typeof(SubsystemExplosions));
    }

    private static object CreateSparseMap(Type mapType, int x, int y, int z)
    {
        if (mapType == null || !mapType.IsGenericType)
        {
            throw new InvalidOperationException("压力表类型不是泛型：" + mapType?.ToString());
        }

        // The first generic argument is taken as the map's value type. Its default (zero for value
        // types, null otherwise) is passed with the origin to a constructor taking (int, int, int,
        // T).
        Type valueType = mapType.GetGenericArguments()[0];
        object defaultValue = valueType.IsValueType ? Activator.CreateInstance(valueType) : null;
        ConstructorInfo constructor = mapType.GetConstructor(new[] { typeof(int), typeof(int), typeof(int), valueType });
        if (constructor == null)
        {
            throw new MissingMethodException(mapType.FullName, ".ctor(int,int,int,T)");
        }

        return constructor.Invoke(new object[] { x, y, z, defaultValue });
    }

    private void InvokeSimulate(SuSubsystemExplosions subsystem, int x, int y, int z,
        float pressure, bool incendiary)
    {
        m_simulateMethod.Invoke(subsystem, new object[] { x, y, z, pressure, incendiary });
    }

    private void InvokePostprocess(SuSubsystemExplosions subsystem, bool playSound)
    {
        m_postprocessMethod.Invoke(subsystem, new object[] { playSound });
    }

    /// <summary>
    /// Returns 0 when the terrain subsystem or its terrain is missing. ClassifyBlock then finds no
    /// block for that value and gives kind 1.
    /// </summary>
    private static int ReadCellValue(Project project, int x, int y, int z)
    {
        SubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false);
        return terrain?.Terrain != null ? terrain.Terrain.GetCellValue(x, y, z) : 0;
    }

    /// <summary>
    /// Chain entries get kind 2 whatever the block is. Otherwise the block comes from the cell
    /// value's contents; contents of 0 or outside the block table give no block. The type checks
    /// run in the order shown, so the first match decides, and anything unmatched gets kind 1.
    /// </summary>
    private void ClassifyBlock(int blockValue, bool isChain, out int kind, out bool cosmeticOnly)
    {
        cosmeticOnly = false;
        if (isChain)
        {
            kind = 2;
            return;
        }

        int contents = Game.Terrain.ExtractContents(blockValue);
        Block block = contents > 0 && BlocksManager.Blocks != null && contents < BlocksManager.Blocks.Length
            ? BlocksManager.Blocks[contents] : null;

        if (block is FireworksBlock)
        {
            kind = 4;
            cosmeticOnly = true;
            return;
        }

        if (block is BombBlock || block is IncendiaryBombBlock)
        {
            kind = 3;
            return;
        }

        if (block is GunpowderKegBlock)
        {
            kind = 5;
            return;
        }

        if (block is DetonatorBlock)
        {
            kind = 6;
            return;
        }

        // 其余方块（TNT 等）——Kind 1。
        kind = 1;
    }

    // ================= 生命值差分 =================

    /// <summary>记录主机执行之前一名玩家身上的生命值对象及其数值。</summary>
    private sealed class PlayerHealthSnapshot
    {
        public PlayerData Player;
        public ComponentHealth Health;
        public int ClientId;
        public string Identity;
        public string Name;
        public float Before;
    }

    /// <summary>
    /// A player is included only if they have a health component and ResolveClientId maps them.
    /// Without a spawner or a players subsystem the list is empty, and no damage is reported.
    /// </summary>
    private List<PlayerHealthSnapshot> CapturePlayerHealth(Project project)
    {
        var snapshots = new List<PlayerHealthSnapshot>();
        if (m_owner.Spawner == null)
        {
            return snapshots;
        }

        SubsystemPlayers players = project.FindSubsystem<SubsystemPlayers>(false);
        if (players == null)
        {
            return snapshots;
        }

        foreach (PlayerData player in players.PlayersData)
        {
            ComponentHealth health = player.ComponentPlayer?.ComponentHealth;
            if (health == null)
            {
                continue;
            }

            int clientId = ResolveClientId(project, player);
            if (clientId < 0)
            {
                continue;
            }

            // Identity is looked up only for remote clients (id above 0). The local player and
            // failed lookups get an empty string.
            string identity = clientId > 0 && m_owner.Spawner.TryGetRecordKey(clientId, out string key)
                ? key : string.Empty;
            snapshots.Add(new PlayerHealthSnapshot
            {
                Player = player,
                Health = health,
                ClientId = clientId,
                Identity = identity,
                Name = player.Name,
                Before = health.Health
            });
        }

        return snapshots;
    }

    /// <summary>
    /// Matches by reference. The local player gets 0, a remote player held by the spawner gets its
    /// client id, and anyone else gets -1 and is skipped by the caller.
    /// </summary>
    private int ResolveClientId(Project project, PlayerData player)
    {
        if (m_owner.Spawner.TryGetLocalPlayer(project, out PlayerData local, out string _) && ReferenceEquals(local, player))
        {
            return 0;
        }

        foreach (int clientId in m_owner.Spawner.ClientIds)
        {
            if (m_owner.Spawner.TryGet(clientId, out PlayerData remote) && ReferenceEquals(remote, player))
            {
                return clientId;
            }
        }

        return -1;
    }

    /// <summary>
    /// The same ComponentHealth objects are read again after the batch. For example, 1.0 before and
    /// 0.75 after gives damage 0.25 with HealthAfter 0.75.
    /// </summary>
    private void ReportPlayerDamage(Project project, List<PlayerHealthSnapshot> before)
    {
        if (before == null || before.Count == 0)
        {
            return;
        }

        for (int i = 0; i < before.Count; i++)
        {
            PlayerHealthSnapshot snapshot = before[i];
            if (snapshot.Health == null)
            {
                continue;
            }

            float after = snapshot.Health.Health;
            float damage = snapshot.Before - after;
            // A gain, or a loss of no more than 0.000001, produces no record.
            if (damage <= 0.000001f)
            {
                continue;
            }

            // Falls back to the zero vector when the player has no body.
            Vector3 position = snapshot.Player.ComponentPlayer?.ComponentBody?.Position ?? Vector3.Zero;
            DamageEvents++;
            m_owner.EmitHostDamage(new HostDamageRecord(snapshot.ClientId, snapshot.Identity, snapshot.Name,
                position, damage, after));
        }
    }

    /// <summary>
    /// 只保留仍在队列里的待并入连锁键（按队列中的实际条数计数），丢弃其余的。
    /// </summary>
    private void PruneChainKeys(IList queue)
    {
        // Rebuilds m_chainPending from the entries actually left in the queue. For example,
        // pending {A:3, B:1} with A queued twice and no B becomes {A:2}. Keys with no queued entry
        // are dropped.
        if (m_chainPending.Count == 0 || queue == null)
        {
            return;
        }

        var counts = new Dictionary<ChainKey, int>();
        foreach (object entry in queue)
        {
            if (TryRead(entry, out int x, out int y, out int z,
                out float pressure, out bool incendiary, out bool noSound))
            {
                var key = new ChainKey(x, y, z, pressure, incendiary, noSound);
                if (m_chainPending.ContainsKey(key))
                {
                    counts.TryGetValue(key, out int count);
                    counts[key] = count + 1;
                }
            }
        }

        m_chainPending.Clear();
        foreach (KeyValuePair<ChainKey, int> pair in counts)
        {
            m_chainPending[pair.Key] = pair.Value;
        }
    }

    // ================= 连锁反应去重 =================

    /// <summary>
    /// 连锁条目的键：坐标、压力的位模式、是否燃烧、是否无声。
    /// </summary>
    private readonly struct ChainKey : IEquatable<ChainKey>
    {
        private readonly int m_x;
        private readonly int m_y;
        private readonly int m_z;
        private readonly int m_pressureBits;
        private readonly bool m_incendiary;
        private readonly bool m_noSound;

        public ChainKey(int x, int y, int z, float pressure, bool incendiary, bool noSound)
        {
            m_x = x;
            m_y = y;
            m_z = z;
            // Pressure is compared by bit pattern, so 0f and -0f are different keys.
            m_pressureBits = BitConverter.SingleToInt32Bits(pressure);
            m_incendiary = incendiary;
            m_noSound = noSound;
        }

        public bool Equals(ChainKey other)
        {
            return m_x == other.m_x && m_y == other.m_y && m_z == other.m_z
                   && m_pressureBits == other.m_pressureBits && m_incendiary == other.m_incendiary
                   && m_noSound == other.m_noSound;
        }

        public override bool Equals(object obj)
        {
            return obj is ChainKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Mixes the fields by multiplying by 397 and xoring. Overflow wraps, since the code
            // runs in the default unchecked context.
            return (((((m_x * 397) ^ m_y) * 397 ^ m_z) * 397 ^ m_pressureBits) * 397
                    ^ (m_incendiary ? 1 : 0)) * 397
                   ^ (m_noSound ? 2 : 0);
        }
    }

    private readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps each key to the number of appended entries not yet reached. It persists across
    /// TryUpdate calls until Reset or PruneChainKeys.
    /// </summary>
    private readonly Dictionary<ChainKey, int> m_chainPending = new Dictionary<ChainKey, int>();

    /// <summary>清空日志去重集合与待并入连锁表。</summary>
    public void Reset()
    {
        m_loggedOnce.Clear();
        m_chainPending.Clear();
    }

    /// <summary>记录模拟中新入队的一条爆炸，后续同参数条目按连锁处理。</summary>
    private void AddPendingChain(int x, int y, int z, float pressure, bool incendiary, bool noSound)
    {
        // Identical appended entries add up, so two of them make the next two matching entries
        // count as chains.
        var key = new ChainKey(x, y, z, pressure, incendiary, noSound);
        m_chainPending.TryGetValue(key, out int count);
        m_chainPending[key] = count + 1;
    }

    /// <summary>
    /// 若该条目是此前记录的连锁爆炸，则消耗一次计数并返回 true。
    /// </summary>
    private bool ConsumePendingChain(int x, int y, int z, float pressure, bool incendiary, bool noSound)
    {
        var key = new ChainKey(x, y, z, pressure, incendiary, noSound);
        // A missing key or a zero count means the entry is not a chain. Removing the key at count
        // 1 keeps zero entries out of the table.
        if (!m_chainPending.TryGetValue(key, out int count) || count <= 0)
        {
            return false;
        }

        if (count == 1)
        {
            m_chainPending.Remove(key);
        }
        else
        {
            m_chainPending[key] = count - 1;
        }

        return true;
    }
}
