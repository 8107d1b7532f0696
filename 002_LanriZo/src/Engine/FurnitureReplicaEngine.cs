using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Furniture;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    ///     家具设计副本同步引擎实现。
    ///     主机侧：校验并执行客户端的创建 / 改名 / 上色请求，合并客户端上传的家具库。
    ///     客户端侧：把宿主设计装入会话副本表，把本地锤子 / 颜料桶操作改为向宿主提交请求，并移除本地泄漏的设计。
    /// </summary>
    public sealed class FurnitureReplicaEngine : IFurniturePort, IFurnitureEngineEvents, IClientFurnitureDesignGuard
    {
        /// <summary>客户端上传家具库时设计数 / 集合数的上限。</summary>
        private const int MaxDesigns = 1024;

        /// <summary>同类问题日志节流窗口（毫秒）。</summary>
        private const int ProblemLogMs = 10_000;

        /// <summary>设计表指纹的初始值。</summary>
        private const long FingerprintSeed = 1469598103934665603L;

        /// <summary>方块值里内容位的掩码。</summary>
        private const int ContentsMask = 1023;

        /// <summary>去色颜料桶的方块索引。</summary>
        private const int PaintStripperBucketIndex = 128;

        /// <summary>颜料桶的方块索引。</summary>
        private const int PaintBucketIndex = 129;

        /// <summary>设计请求操作码：创建。</summary>
        private const int OpCreate = 0;

        /// <summary>设计请求操作码：上色。</summary>
        private const int OpPaint = 1;

        /// <summary>设计请求操作码：改名。</summary>
        private const int OpRename = 2;

        /// <summary>
        /// Looks up a connected client's avatar by client id for host-side checks, and the local
        /// player for client-side messages and panel refreshes.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        /// <summary>
        /// Compares the distance between the requester's body and the cell centre with the reach
        /// stated in the request; create, rename and paint all go through it before they change
        /// anything.
        /// </summary>
        private readonly LanriZo.Net.InteractionReachGate m_reachGate;

        /// <summary>私有字段读写能力。</summary>
        private readonly IModParentField m_parentField;

        /// <summary><see cref="LanriZo.Modules.IModuleDiagnostics"/>。</summary>
        private readonly IModuleDiagnostics m_diagnostics;

        /// <summary>日志所有者标识。</summary>
        private readonly string m_ownerId;

        /// <summary>当前世界。</summary>
        private Project? m_project;

        /// <summary>本世界地形子系统。</summary>
        private SubsystemTerrain? m_subsystemTerrain;

        /// <summary>地形子系统外壳（注入生效时非 null）；提供客户端角色判定与家具守卫挂接。</summary>
        private SuSubsystemTerrain? m_terrainShell;

        /// <summary>当前世界的家具子系统。</summary>
        private SubsystemFurnitureBlockBehavior? m_behavior;

        /// <summary>
        ///     只有通过模块注入装配后才声明 <see cref="SuSubsystemFurnitureBlockBehavior"/>。
        /// </summary>
        private SuSubsystemFurnitureBlockBehavior? m_subsystem;

        /// <summary>当前世界的家具设计表（读不到时为 null）。</summary>
        private FurnitureDesign?[]? m_designs;

        /// <summary>锤子子系统外壳（注入生效时非 null）。</summary>
        private SuSubsystemHammerBlockBehavior? m_hammerShell;

        /// <summary>颜料桶子系统外壳（注入生效时非 null）。</summary>
        private SuSubsystemBucketBlockBehavior? m_bucketShell;

        /// <summary>家具方块外壳（注入生效时非 null）。</summary>
        private SuFurnitureBlock? m_furnitureBlock;

        /// <summary>设计请求入口；模块注入后非 null。</summary>
        private IFurnitureDesignRequestSink? m_sink;

        /// <summary>本帧发现是客户端副本。</summary>
        private bool m_clientReplica;

        /// <summary>是否允许家具导出菜单项。</summary>
        private bool m_allowFurnitureExport;

        /// <summary>是否允许家具导入菜单项。</summary>
        private bool m_allowFurnitureImport;

        /// <summary>本会话是否已经接管客户端原始库。</summary>
        private bool m_adopted;

        /// <summary>一次性问题日志标记。</summary>
        private bool m_shellMissingLogged;
        /// <summary>
        /// Like m_shellMissingLogged, these flags allow each warning once per world; Pump clears
        /// all of them when the Project changes.
        /// </summary>
        private bool m_designArrayMissingLogged;
        private bool m_hammerShellMissingLogged;
        private bool m_bucketShellMissingLogged;
        private bool m_blockShellMissingLogged;

        /// <summary>世界会话序号。</summary>
        private int m_sessionSerial;

        /// <summary>已装入副本的累计次数。</summary>
        private long m_replicaInstalled;

        /// <summary>已移除副本的累计次数。</summary>
        private long m_replicaRemoved;

        /// <summary>已重装被原生清理掉的副本的累计次数。</summary>
        private long m_replicaReinstalled;

        /// <summary>客户端拒绝篡改原始库的累计次数。</summary>
        private long m_clientLibraryRejected;

        /// <summary>泄漏式防线捕获到的累计次数。</summary>
        private long m_clientLibraryLeaks;

        /// <summary>客户端存档写出抑制的累计次数。</summary>
        private long m_clientSaveSuppressed;

        /// <summary>客户端地形里家具格引用了尚未同步的设计的累计次数。</summary>
        private long m_clientMissingDesignCells;

        /// <summary>客户端颜料桶上色拦截的累计次数。</summary>
        private long m_clientPaintBlocked;

        /// <summary>客户端合成拦截的累计次数。</summary>
        private long m_clientCraftBlocked;

        /// <summary>本地背包刷新真成功的累计次数。</summary>
        private long m_inventoryRefreshed;

        /// <summary>刷新已请求但真 <see cref="ComponentFurnitureInventory.FillSlots"/> 失败的累计次数。</summary>
        private long m_inventoryRefreshFailed;

        /// <summary>客户端清本地家具集合的累计次数。</summary>
        private long m_clientSetsCleared;

        /// <summary>主机真写进权威表的累计次数。</summary>
        private long m_hostInstalled;

        /// <summary>主机真做成功局部上色的累计次数。</summary>
        private long m_hostPaintApplied;

        /// <summary>主机真做成功改名的累计次数。</summary>
        private long m_hostRenamed;

        /// <summary>主机拒绝请求的累计次数。</summary>
        private long m_hostRejected;

        /// <summary>主机保存成功但生成家具物品失败的累计次数。</summary>
        private long m_hostSpawnFailures;

        /// <summary>问题日志限流表。</summary>
        private readonly Dictionary<string, long> m_lastProblemMs =
            new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        ///     副本设计的链接关系 index -> linkedIndex，链接设计可能比先收到它的设计晚到；
        ///     这张表保证副本到齐后补连。
        /// </summary>
        private readonly Dictionary<int, int> m_replicaLinks = new Dictionary<int, int>();

        /// <summary>ProtectFromGarbageCollection 把计数从 0 置 1 的设计；删除候选只撤回这个 1，方块引用的计数不动。</summary>
        private readonly HashSet<FurnitureDesign> m_gcProtected = new HashSet<FurnitureDesign>();

        /// <summary>上色音效的音高随机源。</summary>
        private readonly global::Engine.Random m_random = new global::Engine.Random();

        /// <summary>方块表大小；未读到时为 -1。</summary>
        private int m_blockCount = -1;

        /// <summary>
        ///     构造家具同步引擎；<c>m_reachGate</c> 用于主机侧的交互距离校验。
        /// </summary>
        public FurnitureReplicaEngine(NetworkAvatarSpawner spawner, SuAPI.IModParentField parentField,
            IModuleDiagnostics diagnostics, string ownerId, LanriZo.Net.InteractionReachGate reachGate)
        {
            // The spawner, reach gate and field accessor are required and throw at once when null;
            // diagnostics may be null because Log and LogProblem call it with ?. and then do
            // nothing.
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_reachGate = reachGate ?? throw new ArgumentNullException(nameof(reachGate));
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
            m_diagnostics = diagnostics;
            // An empty or null owner id falls back to "furniture-sync", so every log line still
            // carries an owner.
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "furniture-sync" : ownerId;
        }

        /// <summary>
        ///     设置设计请求入口；null 表示引擎未装配或会话已拆除。
        /// </summary>
        public void SetRequestSink(IFurnitureDesignRequestSink sink)
        {
            // A null sink is allowed. The client hammer path then returns false, and the paint
            // intercept still swallows the action but only logs, so nothing is painted locally.
            m_sink = sink;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.BlockCount"/>
        public int BlockCount => m_blockCount;

        /// <inheritdoc cref="IFurnitureEngineEvents.IsClientReplica"/>
        public bool IsClientReplica => m_clientReplica;

        /// <inheritdoc cref="IFurnitureEngineEvents.IsWorldReady"/>
        public bool IsWorldReady => m_clientReplica
                                    && m_project != null
                                    && m_behavior != null
                                    && m_subsystem != null
                                    && m_designs != null
                                    && m_subsystemTerrain?.Terrain != null;

        /// <inheritdoc cref="IFurnitureEngineEvents.SessionSerial"/>
        public int SessionSerial => m_sessionSerial;

        /// <inheritdoc cref="IFurnitureEngineEvents.Pump"/>
        public void Pump()
        {
            // Menu filtering runs on every Pump before the world check, and only on a client where
            // at least one of import or export is turned off.
            if (m_clientReplica)
            {
                if (!m_allowFurnitureExport || !m_allowFurnitureImport)
                    FilterFurniturePolicyMenus();
            }

            // Reference comparison: a new Project object, including a change to or from null,
            // counts as a new world and resets all per-world state.
            Project? project = Game.GameManager.Project;
            if (project != m_project)
            {
                // Old shells must lose their Runtime and guard before the references are
                // overwritten; otherwise the previous world's objects would keep calling into this
                // engine.
                DetachShells();
                m_project = project;
                m_behavior = null;
                m_subsystem = null;
                m_designs = null;
                m_subsystemTerrain = null;
                m_terrainShell = null;
                m_hammerShell = null;
                m_bucketShell = null;
                m_furnitureBlock = null;
                m_adopted = false;
                // The block count is read again below once BlocksManager.Blocks has entries; until
                // then TryGetBlockCount fails with "block-count-unavailable".
                m_blockCount = -1; // 换世界后重新读取
                // Every world change bumps the serial, including a change to no world, so
                // SessionSerial tells one session apart from the next.
                m_sessionSerial++;
                m_shellMissingLogged = false;
                m_designArrayMissingLogged = false;
                m_hammerShellMissingLogged = false;
                m_bucketShellMissingLogged = false;
                m_blockShellMissingLogged = false;
                // Links and GC protection refer to design objects of the old world. Clearing the
                // set also means TryApplyClientLibrary only takes back protection that was added
                // in the current world.
                m_replicaLinks.Clear();
                m_gcProtected.Clear();
            }

            // With no world, shells are detached once more (a no-op right after the reset above)
            // and nothing else is looked up.
            if (m_project == null)
            {
                DetachShells();
                return;
            }

            // 地形子系统
            if (m_subsystemTerrain == null)
                m_subsystemTerrain = m_project.FindSubsystem<SubsystemTerrain>(false);
            // The terrain shell exists only when the terrain subsystem is the SuSubsystemTerrain
            // subtype; without it the role below stays authoritative and no client guard is
            // hooked.
            if (m_terrainShell == null)
                m_terrainShell = m_subsystemTerrain as SuSubsystemTerrain;

            // 家具子系统 + 设计表
            if (m_behavior == null)
            {
                // The lookup is retried every frame while it finds nothing, so a subsystem that
                // appears later is still picked up.
                m_behavior = m_project.FindSubsystem<SubsystemFurnitureBlockBehavior>(false);
                if (m_behavior != null)
                {
                    m_subsystem = m_behavior as SuSubsystemFurnitureBlockBehavior;
                    try
                    {
                        // The private design array is read once per world. If reading throws,
                        // m_behavior is already set, so this block is skipped on later frames and
                        // m_designs stays null until the world changes; every design operation
                        // then fails with "furniture-table-unavailable".
                        m_designs = m_parentField.GetParentField<FurnitureDesign?[]>(
                            m_behavior, "m_furnitureDesigns", typeof(SubsystemFurnitureBlockBehavior));
                    }
                    catch (Exception e)
                    {
                        m_designs = null;
                        if (!m_designArrayMissingLogged)
                        {
                            m_designArrayMissingLogged = true;
                            LogProblem("design-array",
                                "读不到家具设计表 m_furnitureDesigns（" + e.GetType().Name + " " + e.Message + "）→ 家具同步不启用（明确失败）");
                        }
                    }

                    // A behaviour that is not the shell subtype leaves m_subsystem null, so the
                    // save guard and the replica paths stay off; this is reported once per world.
                    if (m_subsystem == null && !m_shellMissingLogged)
                    {
                        m_shellMissingLogged = true;
                        LogProblem("shell-missing",
                            "SubsystemFurnitureBlockBehavior 注入未生效（实际类型 "
                            + (m_behavior == null ? "<null>" : m_behavior.GetType().Name)
                            + "）→ 客户端 Save 无法保证不写设计表，家具同步不启用（明确失败）");
                    }
                }
            }

            // Runtime is assigned again on every frame rather than once, so a shell that was
            // detached or replaced still ends up pointing at this engine.
            if (m_subsystem != null)
                m_subsystem.Runtime = this;

            // 锤子子系统外壳
            if (m_hammerShell == null)
                m_hammerShell = m_project.FindSubsystem<SubsystemHammerBlockBehavior>(false)
                                as SuSubsystemHammerBlockBehavior;

            // The hammer shell is found by type cast, just like the furniture shell; if the cast
            // fails it stays null and the warning below fires on a client.
            if (m_hammerShell != null)
                m_hammerShell.Runtime = this;

            // 颜料桶子系统外壳
            if (m_bucketShell == null)
                m_bucketShell = m_project.FindSubsystem<SubsystemBucketBlockBehavior>(false)
                                as SuSubsystemBucketBlockBehavior;

            // The bucket shell follows the same pattern: it stays null when the subsystem is not
            // the shell subtype.
            if (m_bucketShell != null)
                m_bucketShell.Runtime = this;

            // 家具方块外壳
            if (m_furnitureBlock == null && BlocksManager.Blocks != null && FurnitureBlock.Index < BlocksManager.Blocks.Length)
                m_furnitureBlock = BlocksManager.Blocks[FurnitureBlock.Index] as SuFurnitureBlock;

            // The furniture block shell is taken from the global block table at
            // FurnitureBlock.Index, and only when that index falls inside the table.
            if (m_furnitureBlock != null)
                m_furnitureBlock.Runtime = this;

            // 地形外壳挂上客户端家具守卫
            if (m_terrainShell != null)
                m_terrainShell.ClientFurnitureGuard = this;

            // 角色
            bool clientReplica = m_terrainShell != null && m_terrainShell.ClientReplica;
            // The role is logged only when it flips. Leaving the client role clears m_adopted, so
            // a later client period adopts the loaded library again.
            if (clientReplica != m_clientReplica)
            {
                m_clientReplica = clientReplica;
                // Adoption is only meaningful on a client, so it is reset the moment this instance
                // acts as the authority.
                if (!clientReplica)
                    m_adopted = false;
                Log(clientReplica
                    ? "家具同步角色 = 客户端副本（设计只进会话副本表，Save 写空）"
                    : "家具同步角色 = 权威（主机 / 单机：世界设计表原样保存）");
            }

            // 方块表大小
            if (BlocksManager.Blocks != null && BlocksManager.Blocks.Length > 0)
                m_blockCount = BlocksManager.Blocks.Length;

            // 客户端副本上抑制设计表保存
            if (m_subsystem != null) m_subsystem.ClientReplicaSaveGuard = m_clientReplica;

            // This warning has no one-shot flag; LogProblem's 10-second throttle makes it repeat
            // about every 10 seconds for as long as a client has no furniture shell.
            if (m_clientReplica && m_subsystem == null)
                LogProblem("client-shell-missing",
                    "客户端没有家具子系统外壳 → 不接管 / 不安装设计（否则无法保证不写客户端存档）");
            // Unlike the one above, the missing-shell warnings for hammer, bucket and block are
            // one-shot per world because they are guarded by their flags.
            if (m_clientReplica && m_hammerShell == null && !m_hammerShellMissingLogged)
            {
                m_hammerShellMissingLogged = true;
                LogProblem("hammer-shell-missing",
                    "客户端没有锤子子系统外壳 → 原生 ScanDesign 会在本地 TryAddDesign（家具库污染）；leak sweep 会移除并计数，但请先检查数据库注入");
            }

            // Without the bucket shell, painting runs on the local table; only the leak sweep then
            // removes the designs it adds.
            if (m_clientReplica && m_bucketShell == null && !m_bucketShellMissingLogged)
            {
                m_bucketShellMissingLogged = true;
                LogProblem("bucket-shell-missing",
                    "客户端没有颜料桶子系统外壳 → 家具上色会在本地 Paint（TryAddDesignChain 污染）；leak sweep 会移除并计数");
            }

            // The block index goes into the message so a shell-registration mismatch can be
            // matched against the block table.
            if (m_clientReplica && m_furnitureBlock == null && !m_blockShellMissingLogged)
            {
                m_blockShellMissingLogged = true;
                LogProblem("block-shell-missing",
                    "客户端没有家具方块外壳（index="
                    + FurnitureBlock.Index.ToString()
                    + "）→ 其它调用 Paint / GetAdHocCraftingRecipe 的路径 可能在本地新增设计；leak sweep 会明确移除并计数");
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.Shutdown"/>
        public void Shutdown()
        {
            // Shutdown drops the sink, the Project and the behaviour as well, which DetachShells
            // keeps. Because m_project becomes null, the next Pump with a live world goes through
            // the world-change branch and bumps the session serial.
            if (m_subsystem != null) m_subsystem.Runtime = null;
            if (m_hammerShell != null) m_hammerShell.Runtime = null;
            if (m_bucketShell != null) m_bucketShell.Runtime = null;
            if (m_furnitureBlock != null) m_furnitureBlock.Runtime = null;
            if (m_terrainShell != null) m_terrainShell.ClientFurnitureGuard = null;
            m_sink = null;
            m_project = null;
            m_behavior = null;
            m_subsystem = null;
            m_designs = null;
            m_subsystemTerrain = null;
            m_terrainShell = null;
            m_hammerShell = null;
            m_bucketShell = null;
            m_furnitureBlock = null;
            m_adopted = false;
            m_replicaLinks.Clear();
        }

        /// <summary>断开所有家具子系统外壳注入；注入是 per-instance、绑定世界的，换世界后残留 runtime 会继续影响旧世界对象。</summary>
        private void DetachShells()
        {
            // The behaviour, the subsystem shell and the design array references are kept here;
            // Pump's world-change branch clears them straight after this call.
            if (m_subsystem != null) m_subsystem.Runtime = null;
            if (m_hammerShell != null) m_hammerShell.Runtime = null;
            if (m_bucketShell != null) m_bucketShell.Runtime = null;
            if (m_furnitureBlock != null) m_furnitureBlock.Runtime = null;
            if (m_terrainShell != null) m_terrainShell.ClientFurnitureGuard = null;
            m_terrainShell = null;
            m_hammerShell = null;
            m_bucketShell = null;
            m_furnitureBlock = null;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryCaptureHostFingerprint"/>
        public bool TryCaptureHostFingerprint(out long fingerprint, out int count, out string reason)
        {
            // Outputs are reset first so each failure path returns zeroes together with a reason.
            fingerprint = 0;
            count = 0;
            reason = null;
            // Only the authoritative side has a table worth fingerprinting; a client gets
            // "not-host".
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }

            if (m_behavior == null || m_designs == null)
            {
                reason = "furniture-table-unavailable";
                return false;
            }

            // A block count above zero is required even though the hash itself does not use it;
            // before blocks load, the call fails with "block-count-unavailable".
            if (!TryGetBlockCount(out reason))
                return false;

            // Walks the slots in index order. Empty slots add nothing, so the fingerprint depends
            // on which slot each design sits in, plus its content hash, name, interaction mode,
            // linked index and set name; voxel values enter only through design.Hash.
            long hash = FingerprintSeed;
            for (int i = 0; i < m_designs.Length; i++)
            {
                FurnitureDesign? design = m_designs[i];
                if (design == null)
                    continue;

                // count reports the number of non-empty slots that went into the hash.
                count++;
                hash = FurnitureDesignHash.Mix(hash, i);
                hash = FurnitureDesignHash.Mix(hash, design.Hash);
                hash = FurnitureDesignHash.MixString(hash, design.Name);
                hash = FurnitureDesignHash.Mix(hash, (int)design.InteractionMode);
                hash = FurnitureDesignHash.Mix(hash, design.LinkedDesign == null ? -1 : design.LinkedDesign.Index);
                hash = FurnitureDesignHash.MixString(hash, design.FurnitureSet == null ? string.Empty : design.FurnitureSet.Name);
            }

            // Zero is kept out of successful results: a raw hash of 0 becomes 1, so a returned
            // fingerprint of 0 always means nothing was captured.
            fingerprint = hash == 0 ? 1 : hash;
            return true;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.CaptureHostDesigns"/>
        public int CaptureHostDesigns(List<FurnitureDesignRecord> target, int max, out long fingerprint, out string reason)
        {
            // Mixes the same fields in the same order as TryCaptureHostFingerprint, so both return
            // the same fingerprint for the same table. This method does not require the block
            // count.
            fingerprint = 0;
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return -1;
            }

            // The target is emptied before the role check, so a caller never sees stale records
            // after a failure.
            target.Clear();
            if (m_clientReplica)
            {
                reason = "not-host";
                return -1;
            }

            if (m_behavior == null || m_designs == null)
            {
                reason = "furniture-table-unavailable";
                return -1;
            }

            long hash = FingerprintSeed;
            for (int i = 0; i < m_designs.Length; i++)
            {
                FurnitureDesign? design = m_designs[i];
                if (design == null)
                    continue;

                // Going over the limit throws away the partial list. For example, with max = 2 and
                // a third non-empty slot, the call returns -1 with reason "too-many-designs:2>=2"
                // and an empty target.
                if (target.Count >= max)
                {
                    reason = "too-many-designs:" + target.Count.ToString(CultureInfo.InvariantCulture)
                             + ">=" + max.ToString(CultureInfo.InvariantCulture);
                    target.Clear();
                    return -1;
                }

                // Records keep the slot position through ToRecord's fallback index, and the loop
                // adds them in ascending slot order.
                FurnitureDesignRecord record = ToRecord(design, i);
                target.Add(record);

                hash = FurnitureDesignHash.Mix(hash, i);
                hash = FurnitureDesignHash.Mix(hash, design.Hash);
                hash = FurnitureDesignHash.MixString(hash, design.Name);
                hash = FurnitureDesignHash.Mix(hash, (int)design.InteractionMode);
                hash = FurnitureDesignHash.Mix(hash, design.LinkedDesign == null ? -1 : design.LinkedDesign.Index);
                hash = FurnitureDesignHash.MixString(hash, design.FurnitureSet == null ? string.Empty : design.FurnitureSet.Name);
            }

            fingerprint = hash == 0 ? 1 : hash;
            return target.Count;
        }

        /// <summary>把一个家具设计序列化成紧凑记录（去掉光照位）。</summary>
        private FurnitureDesignRecord ToRecord(FurnitureDesign design, int slot)
        {
            // A design whose own Index is invalid is recorded under the slot it was found in, so
            // every record carries a usable index.
            int index = design.Index;
            if (!FurnitureDesignStore.IsValidIndex(index))
                index = slot;
            // Values are stored as a full cube: a resolution of 8 gives 8·8·8 = 512 entries, in
            // GetValue order.
            int resolution = design.Resolution;
            int count = resolution * resolution * resolution;
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
                values[i] = FurnitureDesignHash.StripLight(design.GetValue(i));
            return new FurnitureDesignRecord(
                index,
                resolution,
                design.Name,
                (int)design.InteractionMode,
                design.LinkedDesign == null ? -1 : design.LinkedDesign.Index,
                design.FurnitureSet == null ? string.Empty : design.FurnitureSet.Name,
                values);
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryApplyHostDesignRequest"/>
        public bool TryApplyHostDesignRequest(int clientId, in FurnitureDesignRequestData request,
            out FurnitureDesignResultData result, out FurnitureDesignRecord? installed, out string reason)
        {
            result = default;
            installed = null;
            reason = null;
            // Every host request is rejected on a client, and also when the world, the furniture
            // behaviour or the loaded terrain is missing.
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }

            // These failures return before Reject, so m_hostRejected is not counted and result
            // stays default.
            if (m_project == null || m_behavior == null || m_subsystemTerrain?.Terrain == null)
            {
                reason = "world-unavailable";
                return false;
            }

            PlayerData? playerData;
            // A client without a live avatar body is rejected here; the counter goes up directly
            // and result stays default instead of being filled by Reject.
            if (!m_spawner.TryGet(clientId, out playerData) || playerData?.ComponentPlayer?.ComponentBody == null)
            {
                reason = "client-" + clientId.ToString(CultureInfo.InvariantCulture) + "-has-no-avatar";
                m_hostRejected++;
                return false;
            }

            // Dispatch by op code: paint and rename have their own handlers, and every other code,
            // including unknown ones, is handled as a create.
            if (request.Op == OpPaint)
                return TryApplyHostPaint(clientId, playerData!, request, out result, out installed, out reason);

            if (request.Op == OpRename)
                return TryApplyHostRename(clientId, playerData!, request, out result, out installed, out reason);

            // playerData is non-null past the avatar check above, which is why the ! suppressions
            // here are sound.
            return TryApplyHostCreate(clientId, playerData!, request, out result, out installed, out reason);
        }

        /// <summary>主机侧创建：校验客户端上报的扫描结果后写入权威家具库，并给创建者生成家具物品。</summary>
        private bool TryApplyHostCreate(int clientId, PlayerData playerData, in FurnitureDesignRequestData request,
            out FurnitureDesignResultData result, out FurnitureDesignRecord? installed, out string reason)
        {
            result = default;
            installed = null;
            reason = null;

            // Checks run in this order: miner and inventory, interaction mode, reach, held hammer,
            // base design, source cells rescanned on the host, value origin. Only then is a design
            // built and stored, source cells destroyed and the item spawned. Every rejection goes
            // through Reject, so the result carries the request's sequence and the reason code.
            ComponentPlayer? player = playerData.ComponentPlayer;
            ComponentMiner? miner = player?.ComponentMiner;
            SubsystemTerrain? terrain = m_subsystemTerrain;
            SubsystemFurnitureBlockBehavior? behavior = m_behavior;
            if (miner == null || miner.Inventory == null || terrain?.Terrain == null)
            {
                reason = "requester-miner-unavailable";
                return Reject(request, reason, out result, out reason);
            }

            // 只接受无交互模式的设计。
            if (request.InteractionMode != (int)FurnitureInteractionMode.None)
            {
                reason = "unsupported-interaction-mode:" + request.InteractionMode.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // Distance is measured to the centre of the clicked cell; a start at (10, 64, 3) is
            // measured to (10.5, 64.5, 3.5).
            Vector3 interactedCell = new Vector3(request.StartX + 0.5f, request.StartY + 0.5f, request.StartZ + 0.5f);
            float hostDistance =
                MathUtils.Sqrt(Vector3.DistanceSquared(player.ComponentBody.Position, interactedCell));
            string? reachReason;
            // The creative flag comes from the host's own world, not from the request, and is
            // passed to the reach gate together with the client's stated reach.
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(m_project), hostDistance, out reachReason))
            {
                reason = reachReason;
                return Reject(request, reason, out result, out reason);
            }

            // The active slot is read from the host's copy of the requester's inventory, so the
            // client cannot choose which item is checked.
            int activeSlot = miner.Inventory.ActiveSlotIndex;
            if (activeSlot < 0 || activeSlot >= miner.Inventory.SlotsCount)
            {
                reason = "no-active-slot";
                return Reject(request, reason, out result, out reason);
            }

            // Only the contents part of the held value decides whether the item is a hammer; the
            // data bits are ignored.
            int heldValue = miner.Inventory.GetSlotValue(activeSlot);
            int heldContents = Game.Terrain.ExtractContents(heldValue);
            // The upper bound check keeps BlocksManager.Blocks from being indexed past its end
            // before the type test.
            if (heldContents >= BlocksManager.Blocks.Length || !(BlocksManager.Blocks[heldContents] is HammerBlock))
            {
                reason = "not-holding-hammer:" + heldContents.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // A negative base index means the design was built from loose blocks; any index of
            // zero or more must resolve to a stored design or the request is rejected.
            int baseDesignIndex = request.BaseDesignIndex;
            FurnitureDesign? baseDesign = null;
            // Whether a base design exists also decides which value budget
            // TryValidateDesignProvenance uses.
            if (baseDesignIndex >= 0)
            {
                baseDesign = behavior.GetDesign(baseDesignIndex);
                if (baseDesign == null)
                {
                    reason = "base-design-missing:" + baseDesignIndex.ToString(CultureInfo.InvariantCulture);
                    return Reject(request, reason, out result, out reason);
                }
            }

            // 从权威地形里复扫一次源方块：客户端只上报坐标 + 块值，不把可放置性判断交给网络字段。
            if (!TryValidateSourceCells(request, terrain, out reason))
            {
                // Source cells are checked against the host's terrain before the values, so a
                // forged source list fails before its values could give the request a budget.
                return Reject(request, reason, out result, out reason);
            }

            // Every non-air value in the submitted cube must come from the base design, or from
            // the sources when there is no base, and no value may be used more often than it
            // appears there.
            if (!TryValidateDesignProvenance(request, baseDesign, out reason))
            {
                return Reject(request, reason, out result, out reason);
            }

            FurnitureDesign newDesign;
            SubsystemGameInfo gameInfo;
            FurnitureDesign? storedDesign;
            bool reused;
            bool spawned;
            string spawnReason;
            try
            {
                // Building is wrapped so that any exception while naming or setting the values
                // becomes an "invalid-design:" rejection instead of escaping to the caller.
                newDesign = new FurnitureDesign(terrain);
                newDesign.Name = request.Name;
                newDesign.InteractionMode = (FurnitureInteractionMode)request.InteractionMode;
                // A private copy is made so the request's array is neither kept by the design nor
                // changed by light stripping.
                int[] valuesCopy = new int[request.Values.Length];
                for (int i = 0; i < valuesCopy.Length; i++)
                {
                    // 不信客户端的光照位。
                    valuesCopy[i] = FurnitureDesignHash.StripLight(request.Values[i]);
                }

                // SetValues receives the request's resolution; TryValidateDesignProvenance has
                // already checked that the value count is resolution cubed.
                newDesign.SetValues(request.Resolution, valuesCopy);
            }
            catch (Exception e)
            {
                reason = "invalid-design:" + e.GetType().Name + ":" + e.Message;
                return Reject(request, reason, out result, out reason);
            }

            int startValue;
            try
            {
                // The start cell is read before any source cell is destroyed, so the impact sound
                // below uses the block that was hammered. A failed read just gives 0.
                startValue = terrain.Terrain.GetCellValue(request.StartX, request.StartY, request.StartZ);
            }
            catch (Exception)
            {
                startValue = 0;
            }

            // Game info is needed for the creative check that decides whether sources are
            // destroyed, so its absence rejects the request before anything is stored.
            gameInfo = m_project!.FindSubsystem<SubsystemGameInfo>(false);
            if (gameInfo == null)
            {
                reason = "game-info-missing";
                return Reject(request, reason, out result, out reason);
            }

            // TryAddDesign returns the stored design. Null means there was no room, and the
            // request is rejected as "design-limit" with nothing changed.
            storedDesign = behavior.TryAddDesign(newDesign);
            if (storedDesign == null)
            {
                reason = "design-limit";
                return Reject(request, reason, out result, out reason);
            }

            // A different object coming back means an equal design was already in the table and is
            // reused; the result reports this.
            reused = !object.ReferenceEquals(storedDesign, newDesign);
            // The new design may exist only as an item for now, so its use count is lifted to keep
            // it through the next GC.
            ProtectFromGarbageCollection(storedDesign);
            m_hostInstalled++;
            // The design counts as installed before sources are destroyed. Each failed DestroyCell
            // is logged and the loop goes on, and the request still succeeds.
            if (FurnitureBuildPolicy.DestroysSourceCells(gameInfo.WorldSettings.GameMode == GameMode.Creative))
            {
                for (int i = 0; i < request.SourceCount; i++)
                {
                    try
                    {
                        // Cells are destroyed at the host-validated source coordinates from the
                        // request; SourceCount bounds the loop over the four parallel arrays.
                        terrain.DestroyCell(0, request.SourceX[i], request.SourceY[i], request.SourceZ[i],
                            0, true, true);
                    }
                    catch (Exception e)
                    {
                        LogProblem(
                            "source-destroy:" + e.GetType().Name,
                            "主机销毁设计源方块失败 ("
                            + request.SourceX[i].ToString()
                            + ","
                            + request.SourceY[i].ToString()
                            + ","
                            + request.SourceZ[i].ToString()
                            + ")：" + e.GetType().Name + " " + e.Message);
                    }
                }
            }

            // 在主机上给创建者生成带新设计的家具物品。
            spawned = TrySpawnFurnitureItem(player, miner, storedDesign, out spawnReason);
            // A failed spawn does not undo the stored design: the result still reports success,
            // with the spawned flag false, and the failure is logged under a key built from the
            // reason code.
            if (!spawned)
            {
                m_hostSpawnFailures++;
                LogProblem("spawn:" + ReasonCode(spawnReason),
                    "主机已保存家具设计 index=" + storedDesign.Index.ToString() + "，但生成家具物品失败（"
                                               + spawnReason + "）→ 结果里如实标记 pickable_spawned=false");
            }
            else
            {
                // 生成成功：分三次播放撞击音效，并记入建造统计。
                var startValueForAnimation = startValue;
                var soundX = request.StartX;
                var soundY = request.StartY;
                var soundZ = request.StartZ;
                // Three impact sounds are queued 0, 0.25 and 0.5 seconds after the frame start.
                // The cell value and coordinates are copied into locals so each closure keeps its
                // own values.
                for (int frame = 0; frame < 3; frame++)
                {
                    int delayFrame = frame;
                    // The sound subsystem is looked up when each callback runs; after a world
                    // change it may be missing, and the callback then does nothing. Any exception
                    // inside is swallowed.
                    Time.QueueTimeDelayedExecution(Time.FrameStartTime + delayFrame * 0.25,
                        () =>
                        {
                            try
                            {
                                // m_project is read when the callback fires, not when it is
                                // queued, so the sound plays in whatever world is current then.
                                var audio = m_project?.FindSubsystem<SubsystemSoundMaterials>(false);
                                if (audio == null)
                                    return;
                                audio.PlayImpactSound(startValueForAnimation,
                                    new Vector3(soundX, soundY, soundZ), 1f);
                            }
                            catch (Exception)
                            {
                            }
                        });
                }

                // Stats grow by the same clamped amount as the item stack: resolution 16 adds 8,
                // resolution 2 adds 4.
                if (miner.ComponentCreature?.PlayerStats != null)
                    miner.ComponentCreature.PlayerStats.FurnitureItemsMade +=
                        MathUtils.Clamp(storedDesign.Resolution, 4, 8);
            }

            // The record comes from the stored design, so on reuse it describes the existing
            // design and its index rather than the object built from the request.
            installed = ToRecord(storedDesign, storedDesign.Index);
            result = new FurnitureDesignResultData(request.Sequence, true, string.Empty, storedDesign.Index,
                installed.ContentHash, reused, 0, spawned);
            // Reuse is only logged; the success result already tells the client which existing
            // index it got.
            if (reused)
                Log("主机复用了已存在的家具设计 index=" + storedDesign.Index.ToString() + "（内容相同，未重复创建）");
            return true;
        }

        /// <summary>主机侧改名：校验请求者后修改权威设计的名称。</summary>
        private bool TryApplyHostRename(int clientId, PlayerData playerData, in FurnitureDesignRequestData request,
            out FurnitureDesignResultData result, out FurnitureDesignRecord? installed, out string reason)
        {
            result = default;
            installed = null;
            reason = null;

            ComponentPlayer? player = playerData.ComponentPlayer;
            ComponentMiner? miner = player?.ComponentMiner;
            SubsystemTerrain? terrain = m_subsystemTerrain;
            SubsystemFurnitureBlockBehavior? behavior = m_behavior;
            if (miner == null || miner.Inventory == null || terrain?.Terrain == null)
            {
                reason = "requester-miner-unavailable";
                return Reject(request, reason, out result, out reason);
            }

            // Rename skips the interaction-mode and value checks and needs no source cells; it
            // requires an active slot, a held hammer, reach to the start cell and an existing base
            // design.
            int activeSlot = miner.Inventory.ActiveSlotIndex;
            if (activeSlot < 0 || activeSlot >= miner.Inventory.SlotsCount)
            {
                reason = "no-active-slot";
                return Reject(request, reason, out result, out reason);
            }

            // Same hammer test as create, applied to the host's view of the requester's active
            // slot.
            int heldContents = Game.Terrain.ExtractContents(miner.Inventory.GetSlotValue(activeSlot));
            if (heldContents >= BlocksManager.Blocks.Length || !(BlocksManager.Blocks[heldContents] is HammerBlock))
            {
                reason = "not-holding-hammer:" + heldContents.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // Reach is measured to the start cell the client reported, the block it hammered when
            // opening the dialog.
            Vector3 interactedCell = new Vector3(request.StartX + 0.5f, request.StartY + 0.5f, request.StartZ + 0.5f);
            float hostDistance =
                MathUtils.Sqrt(Vector3.DistanceSquared(player.ComponentBody.Position, interactedCell));
            string? reachReason;
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(m_project), hostDistance, out reachReason))
            {
                reason = reachReason;
                return Reject(request, reason, out result, out reason);
            }

            // The index comes straight from the request; GetDesign returning null for it rejects
            // with "base-design-missing".
            FurnitureDesign? design = behavior!.GetDesign(request.BaseDesignIndex);
            if (design == null)
            {
                reason = "base-design-missing:" + request.BaseDesignIndex.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // Any exception from the name setter becomes an "invalid-name:" rejection, and the
            // design keeps its old name.
            try
            {
                design.Name = request.Name;
            }
            catch (Exception e)
            {
                reason = "invalid-name:" + e.GetType().Name + ":" + e.Message;
                return Reject(request, reason, out result, out reason);
            }

            // The renamed design stays in its slot, so the result reports reuse false, no spawn,
            // and the same index.
            m_hostRenamed++;
            installed = ToRecord(design, design.Index);
            result = new FurnitureDesignResultData(request.Sequence, true, string.Empty, design.Index,
                installed.ContentHash, false, 0, false);
            return true;
        }

        /// <summary>主机侧上色：客户端上报当前准心命中的家具格和手持颜料状态；主机只信自己读出的地形格和背包槽。</summary>
        private bool TryApplyHostPaint(int clientId, PlayerData playerData, in FurnitureDesignRequestData request,
            out FurnitureDesignResultData result, out FurnitureDesignRecord? installed, out string reason)
        {
            result = default;
            installed = null;
            reason = null;

            ComponentPlayer? player = playerData.ComponentPlayer;
            ComponentMiner? miner = player?.ComponentMiner;
            SubsystemTerrain? terrain = m_subsystemTerrain;
            SubsystemFurnitureBlockBehavior? behavior = m_behavior;
            if (miner == null || miner.Inventory == null || terrain?.Terrain == null)
            {
                reason = "requester-miner-unavailable";
                return Reject(request, reason, out result, out reason);
            }

            int x = request.StartX;
            int y = request.StartY;
            int z = request.StartZ;
            // Coordinates come from the request, so the cell must be valid and its chunk loaded on
            // the host before it is read.
            if (!terrain.Terrain.IsCellValid(x, y, z) || terrain.Terrain.GetChunkAtCell(x, z) == null)
            {
                reason = "cell-not-loaded";
                return Reject(request, reason, out result, out reason);
            }

            // Reach for painting is measured to the centre of the painted cell, as for create and
            // rename.
            float hostPaintDistance = MathUtils.Sqrt(Vector3.DistanceSquared(player.ComponentBody.Position,
                new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)));
            string? hostPaintReach;
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(m_project),
                    hostPaintDistance, out hostPaintReach))
            {
                reason = hostPaintReach;
                return Reject(request, reason, out result, out reason);
            }

            // The host reads the cell itself; a cell that is no longer furniture is rejected.
            int targetValue = terrain.Terrain.GetCellValue(x, y, z);
            if (Game.Terrain.ExtractContents(targetValue) != FurnitureBlock.Index)
            {
                reason = "target-not-furniture";
                return Reject(request, reason, out result, out reason);
            }
            int targetData = Game.Terrain.ExtractData(targetValue);

            // The design index read from the live cell must match what the client saw; a mismatch
            // means the cell changed after the click, and the request is rejected as
            // "target-design-changed:live!=requested".
            int baseDesignIndex = FurnitureBlock.GetDesignIndex(targetData);
            if (baseDesignIndex != request.BaseDesignIndex)
            {
                reason = "target-design-changed:" + baseDesignIndex.ToString(CultureInfo.InvariantCulture) + "!="
                         + request.BaseDesignIndex.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // The cell can hold an index whose design is gone, so the lookup is checked again
            // before painting.
            var baseDesign = behavior.GetDesign(baseDesignIndex);
            if (baseDesign == null)
            {
                reason = "base-design-missing:" + baseDesignIndex.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // Held-item checks come after the target checks, so a moved or changed target is
            // reported first.
            int actualActiveSlot = miner.Inventory.ActiveSlotIndex;
            if (actualActiveSlot < 0 || actualActiveSlot >= miner.Inventory.SlotsCount)
            {
                reason = "no-active-slot";
                return Reject(request, reason, out result, out reason);
            }

            int actualHeldValue = miner.Inventory.GetSlotValue(actualActiveSlot);
            int actualHeldContents = Game.Terrain.ExtractContents(actualHeldValue);
            // The held item must be a PaintBucketBlock in the host's view of the requester's
            // inventory; the index is checked for both bounds before use.
            bool paintBucket = actualHeldContents >= 0 && actualHeldContents < BlocksManager.Blocks.Length
                               && BlocksManager.Blocks[actualHeldContents] is PaintBucketBlock;
            if (!paintBucket)
            {
                reason = "not-holding-paint-bucket:" + actualHeldContents.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            // The stripper bucket (index 128) means colour -1. Any other bucket's colour is
            // decoded from its data, and the result must equal PaintColor or the request is
            // rejected.
            int actualColor = actualHeldContents == PaintStripperBucketIndex
                ? -1
                : PaintBucketBlock.GetColor(Game.Terrain.ExtractData(actualHeldValue));
            // Matching colours keep a client from asking for a colour it is not holding.
            if (actualColor != request.PaintColor)
            {
                reason = "paint-color-mismatch:" + request.PaintColor.ToString(CultureInfo.InvariantCulture) + "!="
                         + actualColor.ToString(CultureInfo.InvariantCulture);
                return Reject(request, reason, out result, out reason);
            }

            FurnitureDesign? paintedDesign;
            try
            {
                // The whole chain is cloned and every clone painted, so the stored base design and
                // its links are never changed in place.
                var chain = baseDesign.CloneChain();
                // A negative colour becomes null, which passes the stripper case to Paint.
                int? actionColor = request.PaintColor >= 0 ? request.PaintColor : null;
                for (int i = 0; i < chain.Count; i++)
                    chain[i].Paint(actionColor);
                // The chain is stored through its head; a null return means no room, which is
                // rejected below as "design-limit".
                paintedDesign = behavior.TryAddDesignChain(chain[0], true);
            }
            catch (Exception e)
            {
                reason = "paint-failed:" + e.GetType().Name + ":" + e.Message;
                return Reject(request, reason, out result, out reason);
            }

            if (paintedDesign == null)
            {
                reason = "design-limit";
                return Reject(request, reason, out result, out reason);
            }

            m_hostPaintApplied++;
            // The new cell data keeps the other bits of the old data and swaps in the painted
            // design's index, shadow factor and light-emitter flag.
            int newData = FurnitureBlock.SetDesignIndex(targetData, paintedDesign.Index, paintedDesign.ShadowStrengthFactor,
                paintedDesign.IsLightEmitter);
            int newValue = Game.Terrain.ReplaceData(targetValue, newData);
            // The cell and tool change only when the value actually changes; if painting gives
            // back the same design index, the terrain and the tool are left alone. A failure here
            // is logged but the request still succeeds.
            if (newValue != targetValue)
            {
                try
                {
                    terrain.ChangeCell(x, y, z, newValue, true);
                    miner.DamageActiveTool(1);
                }
                catch (Exception e)
                {
                    LogProblem("paint-change:" + e.GetType().Name,
                        "host furniture paint cell change failed ("
                        + x.ToString() + "," + y.ToString() + "," + z.ToString() + "): "
                        + e.GetType().Name + " " + e.Message);
                }
            }

            // 主机侧补上上色音效与粒子。
            PlayPaintPresentation(terrain, player, x, y, z, request.Face, request.PaintColor);

            // The result's reuse flag is true when painting ended on the base index itself.
            installed = ToRecord(paintedDesign, paintedDesign.Index);
            result = new FurnitureDesignResultData(request.Sequence, true, string.Empty, paintedDesign.Index,
                installed.ContentHash, paintedDesign.Index == baseDesignIndex, 0, false);
            return true;
        }

        /// <summary>把完成的家具设计包成手持物品生成给创造的人；返回 false 只表示物品生成没成功（设计本身已经保存）。</summary>
        private bool TrySpawnFurnitureItem(ComponentPlayer player, ComponentMiner miner, FurnitureDesign design,
            out string reason)
        {
            // Returns false only for item creation; the caller has already stored the design.
            reason = null;
            SubsystemPickables? pickables = m_project?.FindSubsystem<SubsystemPickables>(false);
            if (pickables == null)
            {
                reason = "no-pickables";
                return false;
            }

            try
            {
                // The item value uses the same data bits a placed cell would carry for this
                // design, with zero as the starting data.
                int designValueBase = FurnitureBlock.SetDesignIndex(0, design.Index, design.ShadowStrengthFactor,
                    design.IsLightEmitter);
                int value = Game.Terrain.MakeBlockValue(FurnitureBlock.Index, 0, designValueBase);
                // Stack size is the resolution clamped to 4..8: resolution 5 gives 5 items,
                // resolution 16 gives 8.
                int count = MathUtils.Clamp(design.Resolution, 4, 8);
                Matrix m = player.ComponentBody.Matrix;
                // The pickable appears one unit in front of the body and one unit up.
                Vector3 at = m.Translation + m.Forward + Vector3.UnitY;
                pickables.AddPickable(value, count, at, null, null);
                // Tool damage and the poke animation happen only after the pickable was added; an
                // exception before that leaves the tool untouched.
                miner.DamageActiveTool(1);
                miner.Poke(false);
                return true;
            }
            catch (Exception e)
            {
                reason = e.GetType().Name + ":" + e.Message;
                return false;
            }
        }

        /// <summary>
        ///     主机侧上色成功后播放上色音效，并在命中面上生成颜料粒子。
        /// </summary>
        private void PlayPaintPresentation(SubsystemTerrain terrain, ComponentPlayer player, int x, int y, int z,
            int face, int color)
        {
            try
            {
                // The sound plays at the painter's body position with a random pitch in -0.1..0.1.
                // A missing audio subsystem is skipped through ?..
                m_project!.FindSubsystem<SubsystemAudio>(false)
                    ?.PlayRandomSound("Audio/Paint", 0.4f, m_random.Float(-0.1f, 0.1f),
                        player.ComponentBody.Position, 2f, true);

                SubsystemParticles? particles = m_project!.FindSubsystem<SubsystemParticles>(false);
                // Particles are only made for face codes 0..5; any other face value from the
                // request skips them without an error.
                if (particles != null && face >= 0 && face <= 5)
                {
                    // A negative colour becomes null, and the palette lookup then returns the
                    // colour used for the stripper.
                    int? paintColor = color >= 0 ? color : null;
                    Color paint = SubsystemPalette.GetColor(terrain, paintColor);
                    PaintParticleSystem effect = new PaintParticleSystem(
                        terrain,
                        new Vector3(x + 0.5f, y + 0.5f, z + 0.5f),
                        CellFace.FaceToVector3(face),
                        paint);
                    particles.AddParticleSystem(effect);
                }
            }
            catch (Exception e)
            {
                LogProblem("paint-presentation:" + e.GetType().Name,
                    "主机播放上色表现失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>在权威地形里复扫客户端上报的源方块列表。</summary>
        private bool TryValidateSourceCells(in FurnitureDesignRequestData request, SubsystemTerrain terrain,
            out string reason)
        {
            // The shared source validator does the work; TerrainSourceWorld gives it host terrain
            // reads that fail on unloaded chunks instead of returning 0.
            return FurnitureSourceSetValidator.TryValidate(
                request.SourceX, request.SourceY, request.SourceZ, request.SourceValues,
                request.StartX, request.StartY, request.StartZ, request.BaseDesignIndex,
                new TerrainSourceWorld(terrain), out reason);
        }

        /// <summary>主机校验设计值只来自基础设计（或源方块），且每种值的用量不超过来源里的数量。</summary>
        private bool TryValidateDesignProvenance(in FurnitureDesignRequestData request, FurnitureDesign? baseDesign, out string reason)
        {
            // Builds a budget that counts each light-stripped non-air value in the origin.
            // Example: sources holding value 5 three times and value 7 once give {5:3, 7:1}; a
            // cube using 5 four times then fails with "design-value-count:5 used=4 allowed=3".
            reason = null;
            var source = new Dictionary<int, int>();
            // With a base design, only its values count; the source list is ignored even if the
            // client sent one.
            if (baseDesign != null)
            {
                int oldCount = baseDesign.Resolution * baseDesign.Resolution * baseDesign.Resolution;
                for (int i = 0; i < oldCount; i++)
                {
                    int value = FurnitureDesignHash.StripLight(baseDesign.GetValue(i));
                    if ((value & ContentsMask) == 0)
                        continue;
                    int current;
                    source.TryGetValue(value, out current);
                    source[value] = current + 1;
                }
            }
            else
            {
                // Without a base design, the host-validated source values are the only budget.
                for (int i = 0; i < request.SourceCount; i++)
                {
                    int value = FurnitureDesignHash.StripLight(request.SourceValues[i]);
                    if ((value & ContentsMask) == 0)
                        continue;
                    int current;
                    source.TryGetValue(value, out current);
                    source[value] = current + 1;
                }
            }

            // used tracks how many of each value the request has consumed so far, checked against
            // the budget as the loop goes.
            var used = new Dictionary<int, int>();
            int[] requestValues = request.Values;
            int resolution = request.Resolution;
            // A missing array or a resolution of zero or less is rejected before any size
            // arithmetic.
            if (requestValues == null || resolution <= 0)
            {
                reason = "invalid-design:resolution:" + resolution.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            // The cube is built in long and the third multiply happens only while the square still
            // fits the array, so huge resolutions cannot overflow. Resolution 4 with 64 values: 16
            // ≤ 64, so expected becomes 64 and matches. Resolution 100000: 10^10 is above the
            // length, so the check fails.
            long expected = (long)resolution * resolution;
            if (expected <= requestValues.Length)
                expected *= resolution;
            if (expected != requestValues.Length)
            {
                reason = "invalid-design:value-count:" + requestValues.Length.ToString(CultureInfo.InvariantCulture)
                         + " resolution=" + resolution.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            int count = requestValues.Length;
            // The loop reads request.Values, which is the same array as requestValues checked
            // above.
            for (int i = 0; i < count; i++)
            {
                int value = FurnitureDesignHash.StripLight(request.Values[i]);
                int contents = value & ContentsMask;
                if (contents == 0)
                    continue;
                // The block-type rule comes before the budget, so a banned block is reported as
                // "design-block:" even when it appears in the sources.
                if (!FurnitureDesignRules.IsAllowedContents(contents))
                {
                    reason = "design-block:" + contents.ToString(CultureInfo.InvariantCulture);
                    return false;
                }

                int allowed;
                // Values are compared in full, data bits included, so a block with different data
                // is a different budget entry.
                if (!source.TryGetValue(value, out allowed))
                {
                    reason = "design-value-not-in-source:" + value.ToString(CultureInfo.InvariantCulture);
                    return false;
                }

                int currentUse;
                used.TryGetValue(value, out currentUse);
                currentUse++;
                // The limit check comes before storing, so the first extra use is the one
                // reported.
                if (currentUse > allowed)
                {
                    reason = "design-value-count:" + value.ToString(CultureInfo.InvariantCulture)
                             + " used=" + currentUse.ToString(CultureInfo.InvariantCulture)
                             + " allowed=" + allowed.ToString(CultureInfo.InvariantCulture);
                    return false;
                }
                used[value] = currentUse;
            }

            return true;
        }

        /// <summary>把一次外部操作结论包成拒绝结果（记账 + 给结果包填好）。</summary>
        private bool Reject(in FurnitureDesignRequestData request, string code, out FurnitureDesignResultData result,
            out string reason)
        {
            // Each rejection is counted, and the failure result carries the request sequence and
            // the reason code with zero index and hash.
            m_hostRejected++;
            result = new FurnitureDesignResultData(request.Sequence, false, code, 0, 0L, false, 0, false);
            reason = code;
            return false;
        }

        /// <summary>读方块表大小；读不到时失败。</summary>
        private bool TryGetBlockCount(out string reason)
        {
            // Reads the count lazily if Pump has not yet done so; 0 or -1 means blocks are not
            // loaded.
            reason = null;
            if (m_blockCount <= 0 && BlocksManager.Blocks != null && BlocksManager.Blocks.Length > 0)
                m_blockCount = BlocksManager.Blocks.Length;
            if (m_blockCount <= 0)
            {
                reason = "block-count-unavailable";
                return false;
            }

            return true;
        }

        /// <summary>客户端把当前已加载的家具设计登记为会话副本基线（只记录并防 GC，不替换、不克隆）。</summary>
        public bool TryAdoptClientLibrary(List<FurnitureDesignRecord> target, out string reason)
        {
            // Adoption records what is loaded and protects it from GC; it neither clones nor
            // replaces anything in the table.
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return false;
            }

            // The target is emptied on every path. A repeat call in the same session returns true
            // with the target still empty, because the baseline was already taken.
            target.Clear();
            if (!m_clientReplica || m_subsystem == null)
            {
                reason = m_clientReplica ? "furniture-shell-missing" : "not-client";
                return false;
            }

            if (m_behavior == null || m_designs == null)
            {
                reason = "furniture-table-unavailable";
                return false;
            }

            // m_adopted is cleared on world change and when leaving the client role, so each new
            // session adopts once.
            if (m_adopted)
                return true;

            // Records use the slot as fallback index, and each adopted design gets its use count
            // lifted so GC keeps it.
            for (int i = 0; i < m_designs.Length; i++)
            {
                FurnitureDesign? design = m_designs[i];
                if (design == null)
                    continue;
                target.Add(ToRecord(design, i));
                ProtectFromGarbageCollection(design);
            }

            m_adopted = true;
            Log("客户端接管已加载的家具设计 " + target.Count.ToString() + " 条为会话副本（集合保留，Save 写空）");
            return true;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.CaptureHostSets"/>
        public bool CaptureHostSets(List<FurnitureSetRecord> target, out string reason)
        {
            // Copies name and ImportedFrom pairs in the behaviour's list order; null entries are
            // skipped.
            reason = null;
            if (m_clientReplica || m_behavior == null)
            {
                reason = m_clientReplica ? "not-host" : "furniture-table-unavailable";
                return false;
            }

            try
            {
                List<FurnitureSet> sets =
                    m_parentField.GetParentField<List<FurnitureSet>>(
                        m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
                // A null target is allowed: the call then only proves the set list can be read.
                if (target != null)
                {
                    target.Clear();
                    if (sets != null)
                    {
                        for (int i = 0; i < sets.Count; i++)
                        {
                            FurnitureSet? set = sets[i];
                            if (set != null)
                                target.Add(new FurnitureSetRecord(set.Name, set.ImportedFrom));
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                reason = "capture-host-sets:" + e.GetType().Name + ":" + e.Message;
                return false;
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryCaptureClientLibrary"/>
        public bool TryCaptureClientLibrary(List<FurnitureDesignRecord> designs, List<FurnitureSetRecord> sets,
            out string reason)
        {
            // Both a wrong role and a missing table report "not-client" here.
            reason = null;
            if (!m_clientReplica || m_behavior == null || m_designs == null)
            {
                reason = "not-client";
                return false;
            }

            try
            {
                // Either output may be null to capture only the other; a read exception on sets
                // fails the call after designs were already filled.
                if (designs != null)
                {
                    designs.Clear();
                    for (int i = 0; i < m_designs.Length; i++)
                    {
                        FurnitureDesign? design = m_designs[i];
                        if (design != null)
                            designs.Add(ToRecord(design, i));
                    }
                }

                if (sets != null)
                {
                    sets.Clear();
                    List<FurnitureSet> hostSets =
                        m_parentField.GetParentField<List<FurnitureSet>>(
                            m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
                    if (hostSets != null)
                    {
                        for (int i = 0; i < hostSets.Count; i++)
                        {
                            FurnitureSet? set = hostSets[i];
                            if (set != null)
                                sets.Add(new FurnitureSetRecord(set.Name, set.ImportedFrom));
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                reason = "capture-client-library:" + e.GetType().Name + ":" + e.Message;
                return false;
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryApplyClientLibrary"/>
        public bool TryApplyClientLibrary(int clientId,
            IReadOnlyList<FurnitureDesignRecord> designs, IReadOnlyList<FurnitureSetRecord> sets,
            bool replaceSets, IReadOnlyList<int> deletedDesignCandidates, bool allowClientDelete,
            List<FurnitureDesignRecord>? installed, List<int>? removedDesigns, out string reason)
        {
            // Merge order: size limit, read host sets, optionally prune and reorder them, create
            // missing sets, then validate, add or reuse each design and put it in a set, link new
            // designs, and finally process delete candidates. Any rejected record or set returns
            // false and leaves the changes already made in place.
            reason = null;
            if (m_clientReplica || m_project == null || m_behavior == null || m_subsystemTerrain?.Terrain == null)
            {
                reason = m_clientReplica ? "not-host" : "world-unavailable";
                return false;
            }

            // Null lists act as empty uploads.
            designs ??= Array.Empty<FurnitureDesignRecord>();
            sets ??= Array.Empty<FurnitureSetRecord>();
            // Either list larger than 1024 entries rejects the whole upload before anything
            // changes.
            if (designs.Count > MaxDesigns || sets.Count > MaxDesigns)
            {
                reason = "library-too-large";
                return false;
            }

            // The installed list is cleared only after the cheap checks pass.
            installed?.Clear();

            // This is the live list inside the behaviour, so the reorder below changes the world's
            // set order directly.
            List<FurnitureSet> hostSets;
            try
            {
                hostSets = m_parentField.GetParentField<List<FurnitureSet>>(
                    m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
            }
            catch (Exception e)
            {
                reason = "furniture-sets:" + e.GetType().Name + ":" + e.Message;
                return false;
            }

            if (hostSets == null)
            {
                reason = "furniture-sets-unavailable";
                return false;
            }

            // Maps host set names to sets, first match winning. In replace mode only host sets the
            // upload also names go in, so the deletion below cannot leave stale entries here.
            var existingSets = new Dictionary<string, FurnitureSet>(StringComparer.Ordinal);
            var requestedSets = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < sets.Count; i++)
            {
                FurnitureSetRecord? set = sets[i];
                if (set != null && !string.IsNullOrEmpty(set.Name))
                    requestedSets.Add(set.Name);
            }

            // Null and unnamed host sets are never put into the map, so uploads never match them
            // by name.
            for (int i = 0; i < hostSets.Count; i++)
            {
                FurnitureSet? set = hostSets[i];
                if (set == null || string.IsNullOrEmpty(set.Name))
                    continue;
                if (replaceSets && !requestedSets.Contains(set.Name))
                    continue;
                if (!existingSets.ContainsKey(set.Name))
                    existingSets[set.Name] = set;
            }

            // In replace mode host sets not named in the upload are deleted before the upload's
            // names are validated; a later return false does not restore them.
            if (replaceSets)
            {
                var toDelete = new List<FurnitureSet>();
                for (int i = 0; i < hostSets.Count; i++)
                {
                    FurnitureSet? set = hostSets[i];
                    if (set != null && !requestedSets.Contains(set.Name))
                        toDelete.Add(set);
                }

                for (int i = 0; i < toDelete.Count; i++)
                    m_behavior.DeleteFurnitureSet(toDelete[i]);
            }

            // Named upload sets that do not exist yet are created; an invalid name ends the merge
            // with "set-name:".
            int createdSets = 0;
            for (int i = 0; i < sets.Count; i++)
            {
                FurnitureSetRecord set = sets[i];
                if (set == null || string.IsNullOrEmpty(set.Name))
                    continue;
                string? nameReason;
                // Name validation happens before the existence check, so even a name that matches
                // a host set must pass the codec rule.
                if (!FurnitureDesignCodec.TryValidateSetName(set.Name, out nameReason))
                {
                    reason = "set-name:" + nameReason;
                    return false;
                }

                // A set that already exists keeps its ImportedFrom; only new sets take the
                // uploaded value.
                if (existingSets.ContainsKey(set.Name))
                    continue;

                FurnitureSet? newSet = m_behavior.NewFurnitureSet(set.Name, set.ImportedFrom ?? string.Empty);
                if (newSet == null)
                {
                    reason = "set-create-failed:" + set.Name;
                    return false;
                }

                existingSets[newSet.Name] = newSet;
                createdSets++;
            }

            // The uploaded order comes first, each set once, and any host sets left over (such as
            // unnamed ones) follow in their old order.
            if (replaceSets)
            {
                var orderedSets = new List<FurnitureSet>(hostSets.Count);
                for (int i = 0; i < sets.Count; i++)
                {
                    FurnitureSetRecord? set = sets[i];
                    FurnitureSet? target;
                    if (set != null && !string.IsNullOrEmpty(set.Name)
                        && existingSets.TryGetValue(set.Name, out target)
                        && !orderedSets.Contains(target))
                        orderedSets.Add(target);
                }

                // The leftover pass keeps host sets that were not listed by name, so the reorder
                // never drops a set.
                for (int i = 0; i < hostSets.Count; i++)
                {
                    if (hostSets[i] != null && !orderedSets.Contains(hostSets[i]))
                        orderedSets.Add(hostSets[i]);
                }

                hostSets.Clear();
                hostSets.AddRange(orderedSets);
            }

            // Each record is checked against the host block table, built with light stripped, and
            // then matched against an equal existing design or added as new.
            int acceptedDesigns = 0;
            var installedHostDesigns = new Dictionary<int, FurnitureDesign>();
            var deferredLinks = new List<KeyValuePair<FurnitureDesign, int>>();
            for (int i = 0; i < designs.Count; i++)
            {
                FurnitureDesignRecord? record = designs[i];
                string? designReason;
                // BlockCount is -1 until blocks load, and it is passed through to the codec check
                // as is.
                if (!FurnitureDesignCodec.TryValidateRecord(record, BlockCount, out designReason))
                {
                    reason = "library-record:" + designReason;
                    return false;
                }

                FurnitureDesign newDesign;
                try
                {
                    newDesign = new FurnitureDesign(m_subsystemTerrain);
                    newDesign.Name = record.Name;
                    newDesign.InteractionMode = (FurnitureInteractionMode)record.InteractionMode;
                    var values = new int[record.ValueCount];
                    for (int j = 0; j < values.Length; j++)
                        values[j] = FurnitureDesignHash.StripLight(record.GetValue(j));
                    newDesign.SetValues(record.Resolution, values);
                }
                catch (Exception e)
                {
                    reason = "library-design:" + record.Index.ToString() + ":" + e.GetType().Name + ":" + e.Message;
                    return false;
                }

                // A matching existing design is reused: its use count and link are left alone and
                // it is not counted in hostInstalled.
                FurnitureDesign? existing = m_behavior.FindMatchingDesign(newDesign);
                if (existing == null)
                {
                    existing = m_behavior.TryAddDesign(newDesign);
                    if (existing == null)
                    {
                        reason = "design-limit";
                        return false;
                    }

                    ProtectFromGarbageCollection(existing);
                    m_hostInstalled++;
                    // Links are collected and applied after every record is placed, because a
                    // record may link to one later in the list.
                    deferredLinks.Add(new KeyValuePair<FurnitureDesign, int>(existing, record.LinkedIndex));
                }

                // Maps the client's index to the host design. Example: client record 5 links to 7,
                // and client 7 lands as host design 12, so host design for 5 gets LinkedDesign =
                // host 12.
                installedHostDesigns[record.Index] = existing;
                // A record naming a set puts the design in it, creating the set if needed; a
                // record without a set takes the design out of any set.
                if (!string.IsNullOrEmpty(record.FurnitureSet))
                {
                    FurnitureSet? set;
                    existingSets.TryGetValue(record.FurnitureSet, out set);
                    if (set == null)
                    {
                        set = m_behavior.NewFurnitureSet(record.FurnitureSet, string.Empty);
                        if (set == null)
                        {
                            reason = "set-create-failed:" + record.FurnitureSet;
                            return false;
                        }

                        existingSets[set.Name] = set;
                        createdSets++;
                    }

                    m_behavior.AddToFurnitureSet(existing, set);
                }
                else if (existing.FurnitureSet != null)
                {
                    // Clearing the set only happens for designs that had one, so untouched designs
                    // are not written to.
                    existing.FurnitureSet = null;
                }

                acceptedDesigns++;
                // The installed list holds host-side records, one per host index, even when
                // several uploaded records map to the same host design.
                if (installed != null)
                {
                    var hostRecord = ToRecord(existing, existing.Index);
                    // Deduplication is by host index.
                    if (!installed.Exists(item => item != null && item.Index == hostRecord.Index))
                        installed.Add(hostRecord);
                }
            }

            // Link indices are in the client's numbering and resolve only to designs from this
            // upload; a link to an index not in the upload is left unset.
            for (int i = 0; i < deferredLinks.Count; i++)
            {
                FurnitureDesign design = deferredLinks[i].Key;
                int linkedIndex = deferredLinks[i].Value;
                FurnitureDesign? linked;
                if (linkedIndex >= 0 && installedHostDesigns.TryGetValue(linkedIndex, out linked))
                    design.LinkedDesign = linked;
            }

            // Deletion needs the caller's permission. Candidates are host indices, and only
            // designs in no set are considered.
            if (allowClientDelete && deletedDesignCandidates != null && deletedDesignCandidates.Count > 0)
            {
                for (int i = 0; i < deletedDesignCandidates.Count; i++)
                {
                    int index = deletedDesignCandidates[i];
                    FurnitureDesign? design = m_behavior.GetDesign(index);
                    // Only designs in no set are deletion candidates. Taking back the 1 that
                    // ProtectFromGarbageCollection added and then collecting removes the design
                    // only if no terrain cell keeps a reference to it.
                    if (design == null || design.FurnitureSet != null)
                        continue;
                    try
                    {
                        // Only the 1 this engine added is taken back; a design whose count was
                        // already above zero when protected keeps its count and can survive GC
                        // through its cells.
                        if (m_gcProtected.Remove(design))
                            m_parentField.ModifyParentField(design, "m_terrainUseCount",
                                m_parentField.GetParentField<int>(design, "m_terrainUseCount", typeof(FurnitureDesign)) - 1,
                                typeof(FurnitureDesign));
                    }
                    catch (Exception e)
                    {
                        LogProblem("gc-candidate:" + e.GetType().Name,
                            "清候选设计 GC 标记失败 index=" + index.ToString() + "：" + e.GetType().Name + " " + e.Message);
                        continue;
                    }

                    // GC runs once per candidate, and an index is reported removed only if its
                    // slot is empty afterwards.
                    m_behavior.GarbageCollectDesigns();
                    // A candidate kept by terrain use stays in place and is not reported.
                    if (m_behavior.GetDesign(index) == null && removedDesigns != null)
                        removedDesigns.Add(index);
                }
            }

            // The summary goes through LogProblem under a fixed key, so merges closer than 10
            // seconds apart log only the first.
            LogProblem("library-merge", "合并客户端 clientId=" + clientId.ToString() + " 上传家具库："
                                        + "designs=" + designs.Count.ToString()
                                        + " sets=" + sets.Count.ToString()
                                        + " accepted=" + acceptedDesigns.ToString()
                                        + " newSets=" + createdSets.ToString());
            return true;
        }

        /// <summary>
        /// Returns the set with this exact name, creating it with an empty ImportedFrom if none
        /// exists. Empty names give null, and so do read or create failures, which are logged.
        /// </summary>
        private FurnitureSet? EnsureClientSet(string? name)
        {
            // Callers treat null as "no set", so a replica with an empty set name ends up outside
            // any set.
            if (string.IsNullOrEmpty(name) || m_behavior == null)
                return null;
            try
            {
                List<FurnitureSet>? sets = m_parentField.GetParentField<List<FurnitureSet>>(
                    m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
                if (sets != null)
                {
                    for (int i = 0; i < sets.Count; i++)
                    {
                        FurnitureSet? set = sets[i];
                        if (set != null && string.Equals(set.Name, name, StringComparison.Ordinal))
                            return set;
                    }
                }

                // Creation goes through the behaviour so the new set is registered in its list.
                return m_behavior.NewFurnitureSet(name, string.Empty);
            }
            catch (Exception e)
            {
                LogProblem("set-client:" + e.GetType().Name,
                    "客户端创建会话家具集失败 " + name + "：" + e.GetType().Name + " " + e.Message);
                return null;
            }
        }

        /// <summary>客户端按宿主的集合列表同步家具集合：删除宿主没有的、补建缺失的，并按宿主顺序排列。</summary>
        public bool ApplyHostSets(IReadOnlyList<FurnitureSetRecord>? sets, out string reason)
        {
            // On a client, the local set list is brought into line with the host's list: unknown
            // sets deleted, missing ones created, and the list put in host order.
            reason = null;
            if (!m_clientReplica || m_behavior == null)
            {
                reason = "not-client";
                return false;
            }

            try
            {
                List<FurnitureSet>? hostSets = m_parentField.GetParentField<List<FurnitureSet>>(
                    m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
                if (hostSets == null)
                {
                    reason = "furniture-sets-unavailable";
                    return false;
                }

                // 先删掉宿主没有的集合。
                var hostNames = new HashSet<string>(StringComparer.Ordinal);
                if (sets != null)
                {
                    for (int i = 0; i < sets.Count; i++)
                    {
                        if (sets[i] != null && !string.IsNullOrEmpty(sets[i].Name))
                            hostNames.Add(sets[i].Name);
                    }
                }

                // Deletion iterates a copy so the live list can change during DeleteFurnitureSet.
                // Unnamed local sets are never deleted here.
                var snapshot = new List<FurnitureSet>(hostSets);
                for (int i = 0; i < snapshot.Count; i++)
                {
                    FurnitureSet? set = snapshot[i];
                    if (set != null && !string.IsNullOrEmpty(set.Name) && !hostNames.Contains(set.Name))
                        m_behavior.DeleteFurnitureSet(set);
                }

                // Host order first, each set once, then the local leftovers.
                var orderedSets = new List<FurnitureSet>(hostSets.Count);
                if (sets != null)
                {
                    for (int i = 0; i < sets.Count; i++)
                    {
                        FurnitureSetRecord? record = sets[i];
                        if (record == null || string.IsNullOrEmpty(record.Name))
                            continue;
                        FurnitureSet? set = EnsureClientSet(record.Name);
                        if (set != null)
                        {
                            // ImportedFrom is only overwritten with a non-empty host value; an
                            // empty one keeps the local value.
                            if (!string.IsNullOrEmpty(record.ImportedFrom))
                                set.ImportedFrom = record.ImportedFrom;
                            if (!orderedSets.Contains(set))
                                orderedSets.Add(set);
                        }
                    }
                }

                // Sets the host list did not name but that survived deletion (unnamed ones) go at
                // the end.
                for (int i = 0; i < hostSets.Count; i++)
                {
                    if (hostSets[i] != null && !orderedSets.Contains(hostSets[i]))
                        orderedSets.Add(hostSets[i]);
                }

                // The live list is cleared and refilled in place, so code holding the same list
                // sees the new order.
                hostSets.Clear();
                hostSets.AddRange(orderedSets);
                return true;
            }
            catch (Exception e)
            {
                reason = "apply-host-sets:" + e.GetType().Name + ":" + e.Message;
                return false;
            }
        }

        /// <summary>返回当前家具集合数量；读取失败时返回 0。</summary>
        private int CountClientFurnitureSets()
        {
            // Any read failure or a missing list counts as zero sets.
            try
            {
                List<FurnitureSet>? sets = m_parentField.GetParentField<List<FurnitureSet>>(
                    m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
                return sets == null ? 0 : sets.Count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>删除客户端全部家具集合；失败时记录问题日志。</summary>
        private void ClearClientFurnitureSets()
        {
            // Deletes every set through the behaviour, iterating a copy of the list; a missing
            // list is a no-op and an exception is only logged.
            try
            {
                List<FurnitureSet>? sets = m_parentField.GetParentField<List<FurnitureSet>>(
                    m_behavior, "m_furnitureSets", typeof(SubsystemFurnitureBlockBehavior));
                if (sets == null)
                    return;
                // The copy is taken so that deleting can change the live list without breaking the
                // loop.
                var snapshot = new List<FurnitureSet>(sets);
                for (int i = 0; i < snapshot.Count; i++)
                    m_behavior.DeleteFurnitureSet(snapshot[i]);
            }
            catch (Exception e)
            {
                LogProblem("sets-clear:" + e.GetType().Name,
                    "清空客户端家具集合失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryInstallReplica"/>
        public bool TryInstallReplica(FurnitureDesignRecord record, out string reason)
        {
            // A replica is written straight into the array at the host's index, replacing whatever
            // is there; nothing goes through TryAddDesign, so the client table mirrors host
            // numbering.
            reason = null;
            if (record == null)
            {
                reason = "record-null";
                return false;
            }

            if (!m_clientReplica || m_subsystem == null)
            {
                reason = m_clientReplica ? "furniture-shell-missing" : "not-client";
                return false;
            }

            if (m_designs == null || m_subsystemTerrain == null)
            {
                reason = "furniture-table-unavailable";
                return false;
            }

            if (!FurnitureDesignStore.IsValidIndex(record.Index))
            {
                reason = "index:" + record.Index.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            try
            {
                // Values are copied from the record as they are, without light stripping;
                // SameDesign compares stripped live values with these.
                int count = record.Resolution * record.Resolution * record.Resolution;
                var values = new int[count];
                for (int i = 0; i < count; i++)
                    values[i] = record.GetValue(i);

                var design = new FurnitureDesign(m_subsystemTerrain);
                design.Name = record.Name;
                design.InteractionMode = (FurnitureInteractionMode)record.InteractionMode;
                design.SetValues(record.Resolution, values);
                // Index is forced to the host slot before storing, so design.Index == slot, which
                // SweepClientLibraryLeaks needs in order to keep it.
                m_parentField.ModifyParentField(design, "Index", record.Index, typeof(FurnitureDesign));
                ProtectFromGarbageCollection(design);

                // Storing happens only after building and protecting succeed; an earlier exception
                // leaves the old slot contents alone.
                m_designs[record.Index] = design;
                FurnitureSet? set = EnsureClientSet(record.FurnitureSet);
                if (set != null)
                    design.FurnitureSet = set;

                // The link is recorded by index and resolved again over all replicas, so it
                // connects now or once the linked design arrives.
                m_replicaLinks[record.Index] = record.LinkedIndex;
                ResolveReplicaLinks();

                m_replicaInstalled++;
                return true;
            }
            catch (Exception e)
            {
                reason = "install:" + e.GetType().Name + ":" + e.Message;
                return false;
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryRemoveReplica"/>
        public bool TryRemoveReplica(int index, out string reason)
        {
            // Removal nulls the slot first, then sets the design's Index to -1 so the removed
            // object no longer claims the slot; a failure there is only logged.
            reason = null;
            if (m_designs == null)
            {
                reason = "furniture-table-unavailable";
                return false;
            }

            if (!FurnitureDesignStore.IsValidIndex(index))
            {
                reason = "index:" + index.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            FurnitureDesign? design = m_designs[index];
            if (design == null)
            {
                reason = "not-present";
                return false;
            }

            // The slot is cleared before anything else, so even a later failure leaves the table
            // without the design.
            m_designs[index] = null;
            try
            {
                // Sweeping and SameDesign judge by Index, which is why a removed design is marked
                // with -1.
                m_parentField.ModifyParentField(design, "Index", -1, typeof(FurnitureDesign));
            }
            catch (Exception e)
            {
                LogProblem("remove-index:" + e.GetType().Name,
                    "把副本设计 Index 置 -1 失败 index=" + index.ToString() + "：" + e.GetType().Name + " " + e.Message);
            }

            // Designs that linked to this index now resolve to null in ResolveReplicaLinks,
            // because the slot is empty.
            m_replicaLinks.Remove(index);
            ResolveReplicaLinks();
            m_replicaRemoved++;
            return true;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.EnsureReplicaIntegrity"/>
        public int EnsureReplicaIntegrity(IReadOnlyList<FurnitureDesignRecord> records, List<int>? reinstalled)
        {
            // Checks a batch of host records against the live table; returns how many had to be
            // installed again.
            if (records == null || m_designs == null)
                return 0;

            // 缺失或内容不符的副本立即重装；其余只重新防 GC 并校正所属集合。
            int reinstalledCount = 0;
            for (int i = 0; i < records.Count; i++)
            {
                FurnitureDesignRecord? record = records[i];
                if (record == null || !FurnitureDesignStore.IsValidIndex(record.Index))
                    continue;
                FurnitureDesign? present = m_designs[record.Index];
                // A missing slot, or one whose content, name, mode or link differs, is installed
                // fresh from the record; a failed install is logged per reason code.
                if (present == null || !SameDesign(present, record))
                {
                    string? reason;
                    if (TryInstallReplica(record, out reason))
                    {
                        reinstalledCount++;
                        m_replicaReinstalled++;
                        if (reinstalled != null)
                            reinstalled.Add(record.Index);
                    }
                    else
                    {
                        LogProblem("reinstall:" + ReasonCode(reason),
                            "副本重装失败 index=" + record.Index.ToString() + "（" + reason + "）");
                    }
                }
                else
                {
                    // Unchanged replicas still get protected again in case native code dropped
                    // their use count.
                    ProtectFromGarbageCollection(present);
                    // The set follows the record: an empty set name gives null here, which takes
                    // the design out of its current set.
                    FurnitureSet? set = EnsureClientSet(record.FurnitureSet);
                    if (set != null)
                    {
                        if (!object.ReferenceEquals(present.FurnitureSet, set))
                            present.FurnitureSet = set;
                    }
                    else if (present.FurnitureSet != null)
                    {
                        present.FurnitureSet = null;
                    }
                }
            }

            ResolveReplicaLinks();
            return reinstalledCount;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.SweepClientLibraryLeaks"/>
        public int SweepClientLibraryLeaks(IReadOnlyCollection<int> allowedIndices, List<int>? removed)
        {
            // Removes every design whose slot is not allowed, or whose Index no longer matches its
            // slot. With allowed {0, 3}, a design in slot 5 is removed, and so is one in slot 3
            // whose Index is 4.
            if (m_designs == null || allowedIndices == null)
                return 0;

            var allowed = new HashSet<int>(allowedIndices);
            int count = 0;
            for (int i = 0; i < m_designs.Length; i++)
            {
                FurnitureDesign? design = m_designs[i];
                if (design == null)
                    continue;
                // Both the slot and the design's own Index must agree before a design is kept.
                if (allowed.Contains(i) && design.Index == i)
                    continue;

                m_designs[i] = null;
                try
                {
                    m_parentField.ModifyParentField(design, "Index", -1, typeof(FurnitureDesign));
                }
                catch (Exception e)
                {
                    LogProblem("leak-index:" + e.GetType().Name,
                        "移除泄漏家具设计时把 Index 置 -1 失败 index=" + i.ToString() + "：" + e.GetType().Name + " " + e.Message);
                }

                m_replicaLinks.Remove(i);
                if (removed != null)
                    removed.Add(i);
                count++;
            }

            // Counters only move when something was removed: rejected counts designs, leaks counts
            // sweeps that found any.
            if (count > 0)
            {
                m_replicaRemoved += count;
                m_clientLibraryRejected += count;
                m_clientLibraryLeaks++;
                ResolveReplicaLinks();
            }

            return count;
        }

        /// <summary>判断活设计与记录是否同一（用于逐场对账时跳过未变副本）。</summary>
        private bool SameDesign(FurnitureDesign? design, FurnitureDesignRecord? record)
        {
            // Name, resolution, mode, values and link index must all match; a null name counts as
            // empty.
            if (design == null || record == null)
                return false;

            if (design.Resolution != record.Resolution
                || (int)design.InteractionMode != record.InteractionMode
                || (design.Name ?? string.Empty) != (record.Name ?? string.Empty))
                return false;

            int count = record.ValueCount;
            if (design.Resolution * design.Resolution * design.Resolution != count)
                return false;

            // Live values are light-stripped and record values are compared raw.
            for (int i = 0; i < count; i++)
            {
                if (FurnitureDesignHash.StripLight(design.GetValue(i)) != record.GetValue(i))
                    return false;
            }

            // Only the linked index is compared, not the linked object.
            int linked = design.LinkedDesign == null ? -1 : design.LinkedDesign.Index;
            return linked == record.LinkedIndex;
        }

        /// <summary>按记录里的 linkedIndex 把副本设计之间的链接连起来；记录中各设计可能比链接设计晚到。</summary>
        private void ResolveReplicaLinks()
        {
            // Every recorded link is applied again on each call; a link to -1, an index out of
            // range or an empty slot sets LinkedDesign to null.
            if (m_designs == null)
                return;

            foreach (KeyValuePair<int, int> link in m_replicaLinks)
            {
                if (!FurnitureDesignStore.IsValidIndex(link.Key))
                    continue;

                FurnitureDesign? design = m_designs[link.Key];
                if (design == null)
                    continue;

                FurnitureDesign? linked = null;
                // Only the lower bound and the array length are checked here, so a negative linked
                // index always resolves to no link.
                if (link.Value >= 0 && link.Value < m_designs.Length)
                    linked = m_designs[link.Value];

                try
                {
                    design.LinkedDesign = linked;
                }
                catch (Exception e)
                {
                    LogProblem("link-set:" + e.GetType().Name,
                        "设置家具副本链接失败 index=" + link.Key.ToString() + "：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        ///     保护设计不被原生 GarbageCollectDesigns 清掉：m_terrainUseCount 为 0 时置 1 并记下，使设计在没有方块引用时也保留；已有方块引用的计数不动。
        /// </summary>
        private void ProtectFromGarbageCollection(FurnitureDesign? design)
        {
            // Only a count below 1 is raised to 1 and remembered; a design with count 0 becomes 1
            // and joins the set, while one with count 3 is left alone and not added.
            if (design == null)
                return;
            try
            {
                // Reading and writing go through the private field accessor; any exception is
                // logged and the design stays unprotected.
                if (m_parentField.GetParentField<int>(design, "m_terrainUseCount", typeof(FurnitureDesign)) < 1)
                {
                    m_parentField.ModifyParentField(design, "m_terrainUseCount", 1, typeof(FurnitureDesign));
                    m_gcProtected.Add(design);
                }
            }
            catch (Exception e)
            {
                LogProblem("protect:" + e.GetType().Name,
                    "保护副本设计不被 GC 失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.SetFurniturePolicy"/>
        public void SetFurniturePolicy(bool allowImport, bool allowExport)
        {
            // The flags only take effect on a client, through FilterFurniturePolicyMenus in Pump.
            m_allowFurnitureImport = allowImport;
            m_allowFurnitureExport = allowExport;
        }

        /// <summary>从打开的家具集合操作菜单中移除当前策略禁用的导入 / 导出项。</summary>
        private void FilterFurniturePolicyMenus()
        {
            // Finds open list dialogs by their English title text and removes the disabled action
            // by its label; dialogs with other titles or unexpected item types are left alone.
            try
            {
                ReadOnlyList<Dialog> dialogs = DialogsManager.Dialogs;
                for (int i = 0; i < dialogs.Count; i++)
                {
                    var selectionDialog = dialogs[i] as ListSelectionDialog;
                    if (selectionDialog == null)
                        continue;

                    LabelWidget? title = selectionDialog.Children.Find<LabelWidget>("ListSelectionDialog.Title", false);
                    if (title == null)
                        continue;

                    // Export is checked before import, so one dialog loses at most one kind of
                    // item.
                    string? buttonLabel = null;
                    if (!m_allowFurnitureExport
                        && string.Equals(title.Text, "Furniture Set Action", StringComparison.Ordinal))
                        buttonLabel = "Export To Content";
                    else if (!m_allowFurnitureImport
                             && string.Equals(title.Text, "Add Furniture Set", StringComparison.Ordinal))
                        buttonLabel = "Import From Content";

                    if (buttonLabel == null)
                        continue;

                    ListPanelWidget? list = selectionDialog.Children
                        .Find<ListPanelWidget>("ListSelectionDialog.List", false);
                    if (list == null)
                        continue;

                    List<object>? items = m_parentField.GetParentField<List<object>>(
                        list, "m_items", typeof(ListPanelWidget));
                    if (items == null)
                        continue;

                    bool changed = false;
                    // The loop runs backwards so RemoveAt does not skip the next item.
                    for (int j = items.Count - 1; j >= 0; j--)
                    {
                        var item = items[j] as Tuple<string, Action>;
                        if (item != null && string.Equals(item.Item1, buttonLabel, StringComparison.Ordinal))
                        {
                            items.RemoveAt(j);
                            changed = true;
                        }
                    }

                    // The widget is redrawn and its selection cleared only when an item was
                    // actually removed.
                    if (changed)
                    {
                        m_parentField.ModifyParentField(list, "m_widgetsDirty", true, typeof(ListPanelWidget));
                        m_parentField.ModifyParentField(list, "m_selectedItemIndex", null, typeof(ListPanelWidget));
                    }
                }
            }
            catch (Exception e)
            {
                LogProblem("export-menu:" + e.GetType().Name,
                    "过滤家具导出菜单失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryRefreshFurnitureInventory"/>
        public bool TryRefreshFurnitureInventory(out int slotCount, out string reason)
        {
            // Refills the local furniture inventory slots, then marks an open furniture panel for
            // repopulation.
            slotCount = 0;
            reason = null;
            ComponentFurnitureInventory inventory = FindLocalFurnitureInventory(out reason);
            if (inventory == null)
                return false;

            try
            {
                // A successful fill is counted before the panel refresh, whose own failures are
                // only logged.
                inventory.FillSlots();
                slotCount = inventory.SlotsCount;
                m_inventoryRefreshed++;
                RefreshOpenFurniturePanel(inventory);
                return true;
            }
            catch (Exception e)
            {
                m_inventoryRefreshFailed++;
                reason = "fill:" + e.GetType().Name + ":" + e.Message;
                return false;
            }
        }

        /// <summary>列出本地家具库槽位里家具物品引用的设计索引（去重）；只读组件内部 slot 数据。</summary>
        public bool TryCaptureFurnitureInventory(List<int> indices, out string reason)
        {
            // Reads the inventory's private slot list and collects each distinct valid design
            // index carried by furniture items.
            reason = null;
            if (indices == null)
            {
                reason = "target-null";
                return false;
            }

            indices.Clear();
            ComponentFurnitureInventory inventory = FindLocalFurnitureInventory(out reason);
            if (inventory == null)
                return false;

            List<int>? slots;
            try
            {
                slots = m_parentField.GetParentField<List<int>>(
                    inventory, "m_slots", typeof(ComponentFurnitureInventory));
            }
            catch (Exception e)
            {
                reason = "slots:" + e.GetType().Name + ":" + e.Message;
                return false;
            }

            if (slots == null)
            {
                reason = "slots-null";
                return false;
            }

            var present = new HashSet<int>();
            for (int i = 0; i < slots.Count; i++)
            {
                int value = slots[i];
                // Slots holding anything other than furniture are skipped.
                if (Game.Terrain.ExtractContents(value) != FurnitureBlock.Index)
                    continue;
                int designIndex = FurnitureBlock.GetDesignIndex(Game.Terrain.ExtractData(value));
                // Duplicates are dropped through the set while the first-seen order is kept in the
                // output.
                if (FurnitureDesignStore.IsValidIndex(designIndex) && present.Add(designIndex))
                    indices.Add(designIndex);
            }

            return true;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryShowClientMessage"/>
        public bool TryShowClientMessage(string text)
        {
            // Empty text shows nothing. A missing GUI component still returns true, because the
            // call is skipped through ?..
            if (string.IsNullOrEmpty(text))
                return false;

            ComponentPlayer player = FindLocalPlayer(out string reason);
            if (player == null)
                return false;

            try
            {
                player.ComponentGui?.DisplaySmallMessage(text, Color.White, true, false);
                return true;
            }
            catch (Exception e)
            {
                LogProblem("client-message:" + e.GetType().Name,
                    "显示客户端消息失败：" + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        /// <summary>只找当前本地玩家挂载的客户端家具库；只读 Component，用于安全面板刷新。</summary>
        private ComponentFurnitureInventory? FindLocalFurnitureInventory(out string reason)
        {
            // A missing player keeps the reason from FindLocalPlayer, falling back to
            // "no-local-player".
            ComponentPlayer? player = FindLocalPlayer(out reason);
            if (player == null)
            {
                reason = reason ?? "no-local-player";
                return null;
            }

            // The inventory is looked up as a component on the local player's entity.
            ComponentFurnitureInventory inventory = player.Entity.FindComponent<ComponentFurnitureInventory>();
            if (inventory == null)
            {
                reason = "no-furniture-inventory-component";
                return null;
            }

            return inventory;
        }

        /// <summary>请本地打开的家具面板重新填充；先清掉已不存在的当前集合。</summary>
        private void RefreshOpenFurniturePanel(ComponentFurnitureInventory inventory)
        {
            // A current set that the behaviour no longer lists is cleared first, so the panel does
            // not show a deleted set.
            ComponentPlayer? player = FindLocalPlayer(out string reason);
            if (player == null)
                return;

            ContainerWidget widget = player.GuiWidget;
            if (widget == null)
                return;

            // m_behavior null skips that check, and only the panel is refreshed.
            if (inventory?.FurnitureSet != null && m_behavior != null
                && !m_behavior.FurnitureSets.Contains(inventory.FurnitureSet))
                inventory!.FurnitureSet = null;

            // Whether a panel was found is not reported to the caller.
            RefreshFurniturePanelWidget(widget);
        }

        /// <summary>在控件树里找第一个 FurnitureInventoryPanel，并标记它需要重新填充。</summary>
        private bool RefreshFurniturePanelWidget(ContainerWidget? parent)
        {
            // Depth-first search; it stops at the first panel found and sets its populate flag
            // through the private field.
            if (parent == null)
                return false;

            foreach (Widget child in parent.Children)
            {
                var furniturePanel = child as FurnitureInventoryPanel;
                if (furniturePanel != null)
                {
                    try
                    {
                        m_parentField.ModifyParentField(
                            furniturePanel,
                            "m_populateNeeded",
                            true,
                            typeof(FurnitureInventoryPanel));
                        return true;
                    }
                    catch (Exception e)
                    {
                        LogProblem("panel-refresh:" + e.GetType().Name,
                            "刷新家具面板失败：" + e.GetType().Name + " " + e.Message);
                        return false;
                    }
                }

                // Nested containers are searched in child order before the rest of the siblings.
                var container = child as ContainerWidget;
                if (container != null && RefreshFurniturePanelWidget(container))
                    return true;
            }

            return false;
        }

        /// <summary>找本地玩家组件；找不到时给出原因。</summary>
        private ComponentPlayer? FindLocalPlayer(out string reason)
        {
            // Needs a current world; a lookup failure passes on the spawner's reason.
            reason = null;
            if (m_project == null)
            {
                reason = "no-project";
                return null;
            }

            PlayerData playerData;
            // The reason out-parameter is filled by the spawner on failure.
            if (!m_spawner.TryGetLocalPlayer(m_project, out playerData, out reason))
                return null;

            ComponentPlayer player = playerData?.ComponentPlayer;
            if (player == null)
                reason = "local-player-missing";
            return player;
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryStartClientDesign"/>
        public bool TryStartClientDesign(Ray3 ray, ComponentMiner componentMiner)
        {
            // Returns false only when this is not a client with a sink, or when required pieces
            // are missing; every other outcome, including scan failures, returns true because the
            // hammer action was handled here.
            if (!m_clientReplica || m_sink == null)
                return false;

            Project project = GameManager.Project;
            SubsystemTerrain terrain = m_subsystemTerrain;
            SubsystemFurnitureBlockBehavior behavior = m_behavior;
            // The Project is captured here so the dialog callback can refuse to send if the world
            // changes while it is open.
            if (project == null || terrain?.Terrain == null || behavior == null || componentMiner?.ComponentPlayer == null)
            {
                LogProblem("hammer-unavailable",
                    "客户端锤子流程缺少 Project / 地形 / 家具子系统 / 玩家 → 本次不扫描（明确失败）");
                return false;
            }

            // Ray hits are resolved in interaction mode on the client.
            TerrainRaycastResult? raycast = componentMiner.Raycast<TerrainRaycastResult>(
                ray, RaycastMode.Interaction, true, true, true);
            // Missing everything counts as handled, so no local scan runs.
            if (raycast == null)
                return true; // 没命中方块

            CellFace start = raycast.Value.CellFace;
            Vector3 rayDirection = ray.Direction;
            var sourceScan = new FurnitureSourceScan();
            string scanReason;
            // Scanning starts from the hit cell; a failure shows a message and sends nothing.
            if (!FurnitureSourceScanner.TryScan(
                    new TerrainSourceWorld(terrain), start.X, start.Y, start.Z, sourceScan, out scanReason))
            {
                ShowHammerScanFailure(componentMiner, scanReason);
                return true;
            }

            FurnitureDesign? sourceDesign = null;
            FurnitureDesign design;
            // Hammering furniture starts from a clone of its design with the link and interaction
            // mode cleared; the host checks the result against that base design.
            if (sourceScan.StartIsFurniture)
            {
                sourceDesign = behavior.GetDesign(sourceScan.BaseDesignIndex);
                if (sourceDesign == null)
                {
                    ShowHammerScanFailure(componentMiner, "furniture-design-missing");
                    return true;
                }

                // 以被锤家具的副本为起点，去掉链接并清除交互模式。
                design = sourceDesign.Clone();
                // The link is cleared so the new design does not carry the source's chain.
                design.LinkedDesign = null;
                design.InteractionMode = FurnitureInteractionMode.None;
            }
            else
            {
                // Built from blocks: the cube edge is the largest extent plus one, at least 2. A
                // scan covering x 10..12, y 64, z 5..6 has extents 2, 0, 1, so size 3.
                design = new FurnitureDesign(terrain);
                // The minimum of 2 keeps a single scanned block from becoming a 1-wide cube.
                int size = MathUtils.Max(
                    MathUtils.Max(sourceScan.MaxX - sourceScan.MinX, sourceScan.MaxY - sourceScan.MinY,
                        sourceScan.MaxZ - sourceScan.MinZ) + 1,
                    2);
                int[] values = new int[size * size * size];
                for (int i = 0; i < sourceScan.Count; i++)
                {
                    // Cells go in x-first: cell (11, 64, 6) with minimum (10, 64, 5) and size 3
                    // lands at 1 + 0·3 + 1·9 = 10.
                    values[(sourceScan.X[i] - sourceScan.MinX)
                           + (sourceScan.Y[i] - sourceScan.MinY) * size
                           + (sourceScan.Z[i] - sourceScan.MinZ) * size * size] =
                        FurnitureDesignHash.StripLight(sourceScan.Values[i]);
                }

                design.SetValues(size, values);
                // Hits on faces above 3 turn the design by the ray direction; other faces turn it
                // by the face opposite the hit.
                int direction = start.Face > 3
                    ? CellFace.Vector3ToFace(rayDirection, 3)
                    : CellFace.OppositeFace(start.Face);
                design.Rotate(1, direction);

                // Centres the used box in X and Z and rests it on Y 0. Resolution 4, box at (0, 1,
                // 0) size (2, 2, 2): space = (2, 1, 2), shift = (1, -1, 1), so the box ends up at
                // (1, 0, 1).
                Point3 location = design.Box.Location;
                Point3 space = new Point3(design.Resolution)
                               - (design.Box.Location + design.Box.Size);
                // Integer division rounds an odd margin down, so an off-centre cube leans toward
                // the lower side.
                Point3 center = new Point3((space.X - location.X) / 2, -location.Y, (space.Z - location.Z) / 2);
                design.Shift(center);
            }

            // Source arrays are copied out of the scan with light stripped and captured by the
            // dialog callback; they go into the create request unchanged.
            int sourceCount = sourceScan.Count;
            int[] sourceX = new int[sourceCount];
            int[] sourceY = new int[sourceCount];
            int[] sourceZ = new int[sourceCount];
            int[] sourceValues = new int[sourceCount];
            for (int i = 0; i < sourceCount; i++)
            {
                sourceX[i] = sourceScan.X[i];
                sourceY[i] = sourceScan.Y[i];
                sourceZ[i] = sourceScan.Z[i];
                sourceValues[i] = FurnitureDesignHash.StripLight(sourceScan.Values[i]);
            }

            // The dialog edits a clone of the source, so a rename typed there never touches the
            // local table; it is spotted by comparing with the original name.
            FurnitureDesign? dialogSource = sourceDesign?.Clone();
            string sourceName = sourceDesign == null ? string.Empty : sourceDesign.Name;
            // The callback can run much later, so it checks the sink and the world again before
            // sending.
            var dialog = new BuildFurnitureDialog(design, dialogSource, delegate(bool accepted)
            {
                if (m_sink == null)
                {
                    LogProblem("hammer-detached", "家具设计对话框确认时模块已下线 → 不发送请求");
                    return;
                }

                // A rename is sent whether or not the dialog was accepted, and before the create
                // request.
                if (sourceDesign != null && dialogSource != null && dialogSource.Name != sourceName)
                {
                    // 对话框里改了名：向宿主单独提交改名请求，本地不改名。
                    var renameRequest = new FurnitureDesignRequestData(0L, OpRename, start.X, start.Y, start.Z,
                        start.Face, 0, dialogSource.Name, 0, Array.Empty<int>(), Array.Empty<int>(),
                        Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), sourceDesign.Index, -1, true,
                        EngineReach.LocalReach());
                    string? renameSubmitReason;
                    if (!m_sink.TrySubmitDesignRequest(in renameRequest, out renameSubmitReason))
                    {
                        LogProblem("hammer-rename:" + ReasonCode(renameSubmitReason),
                            "家具改名请求提交失败（" + renameSubmitReason + "）→ 本地不改名");
                        componentMiner.ComponentPlayer.ComponentGui.DisplaySmallMessage(
                            "Furniture rename request failed: " + renameSubmitReason,
                            Color.White, true, false);
                    }
                }

                // A cancelled dialog stops here, after any rename was already submitted.
                if (!accepted)
                    return;

                // 对话框可能开很久：确认时世界已更换就不发送。
                if (GameManager.Project != project || componentMiner.Project != project)
                {
                    LogProblem("hammer-world-changed", "家具设计对话框确认时世界已更换 → 不发送请求（明确失败）");
                    return;
                }

                {
                    // Values are copied from the dialog's design with light stripped, so later
                    // edits to the design object do not reach the request.
                    int resolution = design.Resolution;
                    int count = resolution * resolution * resolution;
                    int[] configurationCopy = new int[count];
                    for (int i = 0; i < count; i++) configurationCopy[i] = FurnitureDesignHash.StripLight(design.GetValue(i));

                    // The request sends the base index, or -1 for a scan of loose blocks, and -1
                    // as paint colour; the local reach goes with it for the host's reach check.
                    var request = new FurnitureDesignRequestData(0L, OpCreate, start.X, start.Y, start.Z, start.Face,
                        resolution, design.Name, (int)design.InteractionMode, configurationCopy, sourceX, sourceY,
                        sourceZ, sourceValues, sourceDesign == null ? -1 : sourceDesign.Index, -1, true,
                        EngineReach.LocalReach());
                    string? submitReason;
                    if (!m_sink.TrySubmitDesignRequest(in request, out submitReason))
                    {
                        LogProblem("hammer-submit:" + ReasonCode(submitReason),
                            "家具设计请求提交失败（" + submitReason + "）→ 本地没有创建设计");
                        componentMiner.ComponentPlayer.ComponentGui.DisplaySmallMessage(
                            "Furniture design request failed: " + submitReason,
                            Color.White, true, false);
                        return;
                    }

                    // 本地不写设计表、不生成家具物品，等宿主的响应。
                    componentMiner.ComponentPlayer.ComponentGui.DisplaySmallMessage(
                        "Furniture design sent to host", Color.White, false, false);
                }
            });

            // The dialog opens on the miner's player GUI, and nothing is stored locally until the
            // host replies.
            DialogsManager.ShowDialog(componentMiner.ComponentPlayer.GuiWidget, dialog);
            return true;
        }

        /// <summary>向玩家显示本地锤子扫描失败的原因；不发送设计请求。</summary>
        private void ShowHammerScanFailure(ComponentMiner componentMiner, string reason)
        {
            // Known scan reasons map to short player messages; any other reason is shown as is and
            // also logged.
            string message;
            switch (reason)
            {
                case "disallowed":
                case "furniture-design-missing":
                    message = "Unsuitable block found";
                    break;
                case "too-large":
                    message = "Furniture design is too large";
                    break;
                case "no-source":
                    message = "No suitable blocks found";
                    break;
                default:
                    message = "Furniture design scan failed: " + reason;
                    LogProblem("hammer-scan:" + ReasonCode(reason),
                        "客户端锤子扫描失败（" + reason + "）→ 不发送设计请求（明确失败）");
                    break;
            }

            componentMiner.ComponentPlayer.ComponentGui.DisplaySmallMessage(message, Color.White, true, false);
        }

        /// <inheritdoc cref="IFurnitureEngineEvents.TryInterceptClientFurniturePaint"/>
        public bool TryInterceptClientFurniturePaint(Ray3 ray, ComponentMiner componentMiner)
        {
            // Returns false whenever native painting should go ahead: not a client, no valid slot,
            // not a bucket index, no hit, target not furniture, or the held block is not a paint
            // bucket.
            if (!m_clientReplica || componentMiner?.Inventory == null)
                return false;

            int slot = componentMiner.Inventory.ActiveSlotIndex;
            if (slot < 0 || slot >= componentMiner.Inventory.SlotsCount)
                return false;

            int heldValue = componentMiner.Inventory.GetSlotValue(slot);
            int heldContents = Game.Terrain.ExtractContents(heldValue);
            // Only the two bucket indices are looked at; any other held item is left to native
            // code.
            if (heldContents != PaintStripperBucketIndex && heldContents != PaintBucketIndex)
                return false;

            TerrainRaycastResult? raycast = componentMiner.Raycast<TerrainRaycastResult>(
                ray, RaycastMode.Interaction, true, true, true);
            if (raycast == null)
                return false;

            CellFace face = raycast.Value.CellFace;
            // A missing terrain reads as 0, which is not furniture, so the action falls through.
            int cellValue = m_subsystemTerrain?.Terrain?.GetCellValue(face.X, face.Y, face.Z) ?? 0;
            if (Game.Terrain.ExtractContents(cellValue) != FurnitureBlock.Index)
                return false;

            // 只有合法的家具上色才拦截，其余情况交回原生流程。
            bool paintBucket = heldContents >= 0 && heldContents < BlocksManager.Blocks.Length
                               && BlocksManager.Blocks[heldContents] is PaintBucketBlock;
            // The type test after the index test means a block table where those indices are not
            // buckets still falls through.
            if (!paintBucket)
                return false;

            // Colour is decoded the same way the host decodes it, so the host's colour match
            // succeeds for an unchanged bucket.
            int color = heldContents == PaintStripperBucketIndex
                ? -1
                : PaintBucketBlock.GetColor(Game.Terrain.ExtractData(heldValue));
            int targetData = Game.Terrain.ExtractData(cellValue);
            int baseDesignIndex = FurnitureBlock.GetDesignIndex(targetData);
            // The design index the client sees goes in as the base; the host rejects the request
            // if the live cell differs.
            var request = new FurnitureDesignRequestData(0L, OpPaint, face.X, face.Y, face.Z, face.Face, 0,
                string.Empty, 0, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(),
                Array.Empty<int>(), baseDesignIndex, color, true, EngineReach.LocalReach());

            // Counted as soon as painting is intercepted, even if nothing is sent.
            m_clientPaintBlocked++;
            if (m_sink == null)
            {
                LogProblem("paint-no-sink", "客户端颜料桶请求没有模块入口 → 不执行本地 Paint");
                return true;
            }

            string? reason;
            // A failed submit is logged and shown to the player, and it still returns true so
            // local Paint does not run.
            if (!m_sink.TrySubmitDesignRequest(in request, out reason))
            {
                LogProblem("paint-submit:" + ReasonCode(reason), "家具上色请求提交失败（" + reason + "）→ 本地不执行 Paint（家具设计不会污染客户端库）");
                TryShowClientMessage("Furniture paint request failed: " + reason);
            }

            // true tells the caller the action is handled and native painting must not run.
            return true;
        }

        /// <inheritdoc cref="LanriZo.Modules.IClientFurnitureDesignGuard.IsMultiplayerClient"/>
        public bool IsMultiplayerClient => m_clientReplica;

        /// <inheritdoc cref="LanriZo.Modules.IClientFurnitureDesignGuard.NoteClientSaveSuppressed"/>
        public void NoteClientSaveSuppressed(int designCount)
        {
            // Each call is counted, and the warning repeats at most once per 10 seconds.
            m_clientSaveSuppressed++;
            LogProblem("client-save",
                "客户端 Save 已把家具设计表写空（原本 " + designCount.ToString() + " 条副本设计）→ 联机设计绝不写进客户端家具库 / 世界存档（累计 "
                + m_clientSaveSuppressed.ToString() + " 次）");
        }

        /// <inheritdoc cref="LanriZo.Modules.IClientFurnitureDesignGuard.NoteMissingDesignCell"/>
        public void NoteMissingDesignCell(int designIndex)
        {
            // The total adds this engine's counter to the furniture shell's own missing-cell
            // count.
            m_clientMissingDesignCells++;
            LogProblem("missing-design-cell",
                "客户端地形里的家具格引用了尚未同步的设计 index=" + designIndex.ToString()
                + " → 跳过 useCount / 粒子登记（不崩溃；设计到达后正常渲染），累计 " +
                (m_clientMissingDesignCells + (m_subsystem == null ? 0L : m_subsystem.MissingDesignCells))
                    .ToString() + " 格·次");
        }

        /// <inheritdoc cref="LanriZo.Modules.IClientFurnitureDesignGuard.NoteClientCraftBlocked"/>
        public void NoteClientCraftBlocked()
        {
            // The throttled warning carries the running total.
            m_clientCraftBlocked++;
            LogProblem("client-craft-blocked",
                "客户端直接调到 FurnitureBlock.GetAdHocCraftingRecipe（会新增设计）→ 返回 null 并计数；累计 clientLibraryCraftBlocked="
                + m_clientCraftBlocked.ToString());
        }

        /// <inheritdoc cref="LanriZo.Modules.IClientFurnitureDesignGuard.IsReplicaDesign"/>
        bool IClientFurnitureDesignGuard.IsReplicaDesign(int designIndex)
        {
            // Both guard queries return false while no sink is attached.
            return m_sink != null && m_sink.IsReplicaDesign(designIndex);
        }

        /// <inheritdoc cref="LanriZo.Modules.IClientFurnitureDesignGuard.IsSynced"/>
        bool IClientFurnitureDesignGuard.IsSynced => m_sink != null && m_sink.IsSynced;

        /// <inheritdoc cref="IFurnitureEngineEvents.Describe"/>
        public string Describe()
        {
            // The missing-cell figure combines both counters, and the dropped-edit count comes
            // from the terrain shell or is 0 without it.
            return "furnitureEngine(session=" + m_sessionSerial.ToString(CultureInfo.InvariantCulture)
                   + " client=" + m_clientReplica.ToString()
                   + " adopted=" + m_adopted.ToString()
                   + " blockCount=" + m_blockCount.ToString(CultureInfo.InvariantCulture)
                   + " replicaInstalled=" + m_replicaInstalled.ToString(CultureInfo.InvariantCulture)
                   + " replicaRemoved=" + m_replicaRemoved.ToString(CultureInfo.InvariantCulture)
                   + " replicaReinstalled=" + m_replicaReinstalled.ToString(CultureInfo.InvariantCulture)
                   + " clientLibraryRejected=" + m_clientLibraryRejected.ToString(CultureInfo.InvariantCulture)
                   + " clientLibraryLeaks=" + m_clientLibraryLeaks.ToString(CultureInfo.InvariantCulture)
                   + " clientLibrarySaveSuppressed=" + m_clientSaveSuppressed.ToString(CultureInfo.InvariantCulture)
                   + " clientLibraryMissingDesignCells="
                   + (m_clientMissingDesignCells
                      + (m_subsystem == null ? 0L : m_subsystem.MissingDesignCells))
                   .ToString(CultureInfo.InvariantCulture)
                   + " clientLibraryPaintBlocked=" + m_clientPaintBlocked.ToString(CultureInfo.InvariantCulture)
                   + " clientLibraryCraftBlocked=" + m_clientCraftBlocked.ToString(CultureInfo.InvariantCulture)
                   + " hostInstalled=" + m_hostInstalled.ToString(CultureInfo.InvariantCulture)
                   + " hostPaintApplied=" + m_hostPaintApplied.ToString(CultureInfo.InvariantCulture)
                   + " hostRenamed=" + m_hostRenamed.ToString(CultureInfo.InvariantCulture)
                   + " hostRejected=" + m_hostRejected.ToString(CultureInfo.InvariantCulture)
                   + " hostSpawnFailures=" + m_hostSpawnFailures.ToString(CultureInfo.InvariantCulture)
                   + " inventoryRefreshed=" + m_inventoryRefreshed.ToString(CultureInfo.InvariantCulture)
                   + " inventoryRefreshFailed=" + m_inventoryRefreshFailed.ToString(CultureInfo.InvariantCulture)
                   + " clientSetsCleared=" + m_clientSetsCleared.ToString(CultureInfo.InvariantCulture)
                   + " clientFurnitureEditsDropped=" +
                   (m_terrainShell == null ? 0L : m_terrainShell.ClientFurnitureEditsDropped)
                   .ToString(CultureInfo.InvariantCulture)
                   + ")";
        }

        /// <summary>取原因的短代码（冒号前部分，最多 48 字符），用作日志节流键。</summary>
        private static string ReasonCode(string reason)
        {
            // Null or blank reasons give "none" so throttle keys are never empty.
            if (string.IsNullOrEmpty(reason))
                return "none";
            // Takes the part before the first colon: "too-many-designs:5>=4" gives
            // "too-many-designs". A colon at position 0 does not cut, so the whole trimmed string
            // is used.
            int sep = reason.IndexOf(':');
            string head = sep > 0 ? reason.Substring(0, sep) : reason;
            head = head.Trim();
            if (head.Length == 0)
                return "none";
            return head.Length <= 48 ? head : head.Substring(0, 48);
        }

        /// <summary>普通日志。</summary>
        private void Log(string message)
        {
            m_diagnostics?.Info(m_ownerId, message);
        }

        /// <summary>问题日志（10 秒窗口内同一 key 只报一次）。</summary>
        private void LogProblem(string key, string message)
        {
            // Throttles per key with a 10,000 ms window in real time; the timestamp updates only
            // when a message is written. Keys include exception type names, so different
            // exceptions log separately.
            long nowMs = (long)(Time.RealTime * 1000.0);
            long last;
            if (m_lastProblemMs.TryGetValue(key, out last) && nowMs - last < ProblemLogMs)
                return;
            m_lastProblemMs[key] = nowMs;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// The port interface forwards to the public method with the same arguments.
        /// </summary>
        bool IFurniturePort.TryApplyHostDesignRequest(int clientId, in FurnitureDesignRequestData request,
            out FurnitureDesignResultData result, out FurnitureDesignRecord? installed, out string reason)
        {
            return TryApplyHostDesignRequest(clientId, in request, out result, out installed, out reason);
        }

        /// <summary>
        /// Gives the shared scanner and validator read access to this world's terrain, using
        /// furniture rules from FurnitureBlock and FurnitureDesignRules.
        /// </summary>
        private sealed class TerrainSourceWorld : IFurnitureSourceWorld
        {
            private readonly SubsystemTerrain? m_terrain;

            public TerrainSourceWorld(SubsystemTerrain? terrain)
            {
                m_terrain = terrain;
            }

            /// <summary>
            /// Range is the terrain's cell check, and false when there is no terrain.
            /// </summary>
            public bool IsCellInRange(int x, int y, int z) => m_terrain?.Terrain != null && m_terrain.Terrain.IsCellValid(x, y, z);

            /// <summary>
            /// Reading fails, with value 0, for a missing terrain, an invalid cell or an unloaded
            /// chunk, so callers can tell "unknown" apart from air.
            /// </summary>
            public bool TryReadCell(int x, int y, int z, out int value)
            {
                value = 0;
                Game.Terrain? world = m_terrain?.Terrain;
                if (world == null || !world.IsCellValid(x, y, z))
                    return false;
                if (world.GetChunkAtCell(x, z) == null)
                    return false;
                value = world.GetCellValue(x, y, z);
                return true;
            }

            public bool IsFurnitureContents(int contents) => contents == FurnitureBlock.Index;

            public bool IsAllowedContents(int contents) => FurnitureDesignRules.IsAllowedContents(contents);

            public bool IsDisallowedCell(int contents, int data) => FurnitureDesignRules.IsDisallowedCell(contents, data);

            public int GetFurnitureDesignIndex(int data) => FurnitureBlock.GetDesignIndex(data);
        }
    }
}
