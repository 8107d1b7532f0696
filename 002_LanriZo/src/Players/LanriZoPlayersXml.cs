/*
 * Holds the host's per-world table of networked player records in memory and persists it as one
 * XML file in the world directory. EnsureLoaded parses that file once per world directory and
 * normalizes each record: spawn fallback, skin checks, legacy creative inventory and a recomputed
 * RecordHash. If anything was repaired, it writes the file back straight away. Put and Remove
 * change the table and mark it dirty, and SaveIfDirtyDetailed rewrites the whole file from the
 * table. OnProjectChanged flushes pending changes and then resets every per-world field, so a
 * parse failure blocks saving only until that reset. TryReadRecordHashes is a static read of any
 * world's file that never touches instance state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Engine;
using LanriZo.Modules;

namespace LanriZo.Players
{
    /// <summary>
    /// 联机玩家记录：**主机上**的 <c>LanriZoPlayers.xml</c>（标准世界根目录下）一世界一份。
    /// 写盘只在主机进行（<c>EnsureLoaded</c> / <c>Put</c> / <c>Remove</c> 各自按 <c>isHost</c> 门控；
    /// 非主机端是只读的——<c>Put</c>/<c>Remove</c> 直接拒绝）。
    /// </summary>
    public sealed class LanriZoPlayersXml
    {
        /// <summary>
        /// Combined with a world directory in every read and write path of this class, including
        /// the static TryReadRecordHashes.
        /// </summary>
        public const string FileName = "LanriZoPlayers.xml";
        /// <summary>
        /// Written as the root element's Version attribute on every save; neither read path here
        /// checks it.
        /// </summary>
        public const int Version = 9;

        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive, unlike the case-insensitive
        /// world-directory check in EnsureLoaded. On load the key is the Identity attribute;
        /// through Put it is whatever key the caller passes.
        /// </summary>
        private readonly Dictionary<string, NetworkPlayerRecord> m_records = new Dictionary<string, NetworkPlayerRecord>(StringComparer.Ordinal);
        // 诊断归属 id 与诊断输出由调用方传入；ownerId 为空时回退到默认值。
        private readonly string m_ownerId;
        /// <summary>
        /// May be null; every use goes through ?. so diagnostics are simply skipped.
        /// </summary>
        private readonly IModuleDiagnostics m_diagnostics;

        /// <summary>
        /// Set by Put, Remove and load-time repairs. Cleared only by a successful save, by
        /// OnProjectChanged, or by EnsureLoaded starting a new world or failing to parse.
        /// </summary>
        private bool m_dirty;
        /// <summary>
        /// Becomes true only when EnsureLoaded runs with isHost on a new, non-empty directory.
        /// Until then Put and Remove are refused and saves report NothingToSave.
        /// </summary>
        private bool m_isHost;
        // 本世界的记录文件**曾经解析失败**（损坏 / 半截写入 / 格式漂移）：置位后拒绝写盘——否则一次 dirty
        // 落盘就会**用空表覆盖**真实的（哪怕只坏了一条的）记录文件，把别人的记录一起毁掉（见 Load 的注释）。
        private bool m_loadFailed;
        private int m_hashRepairs; // 读盘时记录 RecordHash 与内容不一致的条数（仅诊断）
        /// <summary>
        /// Empty means no world is loaded; EnsureLoaded compares against it to skip reloading the
        /// same world.
        /// </summary>
        private string m_worldDirectory = string.Empty;
        public int Count => m_records.Count;
        public string WorldDirectory => m_worldDirectory;
        public bool LoadFailed => m_loadFailed;
        /// <summary>
        /// Set true only by an exception while writing. The refusals for an unknown directory or a
        /// failed load leave it unchanged. Cleared by a successful save, a new EnsureLoaded or
        /// OnProjectChanged.
        /// </summary>
        public bool SaveFailed { get; private set; }
        /// <summary>
        /// Exposes the live dictionary itself, so calling Put or Remove while enumerating it makes
        /// the enumeration throw.
        /// </summary>
        public IEnumerable<KeyValuePair<string, NetworkPlayerRecord>> Entries => m_records;

        public LanriZoPlayersXml(string ownerId, IModuleDiagnostics diagnostics)
        {
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-records" : ownerId;
            m_diagnostics = diagnostics;
        }

        public bool TryGet(string recordKey, out NetworkPlayerRecord record)
        {
            // A null key is mapped to the empty string because Dictionary throws on null keys.
            // Empty keys are never stored: Put rejects them and the loader skips blank identities,
            // so both cases return false.
            return m_records.TryGetValue(recordKey ?? string.Empty, out record);
        }

        /// <summary>当前世界已加载的本地角色记录 hash（供展示 / 诊断用，本地未保存过返回 false）。</summary>
        public bool TryGetRecordHash(string recordKey, out ulong hash)
        {
            hash = 0UL;
            if (!m_records.TryGetValue(recordKey ?? string.Empty, out NetworkPlayerRecord record) || record == null)
            {
                return false;
            }
            // Computed from the record's current content rather than read from its RecordHash
            // field, so it also reflects changes made to the shared object after Put.
            hash = PlayerRecordHash.Compute(record);
            return true;
        }

        /// <summary>上一个方法的便捷重载（按 identity/name/slot 算 recordKey）。</summary>
        public bool TryGetRecordHash(string identity, string name, int slot, out ulong hash)
        {
            return TryGetRecordHash(PlayerIdentity.RecordKey(identity, name, slot), out hash);
        }

        /// <summary>
        /// 直接读某个世界目录下 <c>LanriZoPlayers.xml</c> 顶层的本地角色记录 hash 清单。**只读**：
        /// 不动当前加载中的世界（<see cref="m_worldDirectory"/> / <see cref="m_records"/> / <see cref="SaveFailed"/> 都不碰），
        /// 也不写任何文件。
        ///   • 返回 true：清单已填好，可能为空；文件不存在也算这种（没有任何记录）。
        ///   • 返回 false：<paramref name="worldDirectory"/> 为空、没给清单容器，或读盘失败；此时清单为空，
        ///     <paramref name="reason"/> 给出原因。
        ///
        /// 只解析顶层 <c>&lt;Player Identity=… RecordHash=…/&gt;</c>；没有身份键或没有 hash 的记录跳过。
        /// </summary>
        public static bool TryReadRecordHashes(string worldDirectory, List<RecordHashRef> target, out string reason)
        {
            // Clears the caller's list before the directory check, so every false result leaves
            // the list empty.
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给清单容器";
                return false;
            }
            target.Clear();
            if (string.IsNullOrEmpty(worldDirectory))
            {
                reason = "世界目录为空（没进世界 / 不是下载世界）";
                return false;
            }
            string path = Storage.CombinePaths(worldDirectory, FileName);
            if (!Storage.FileExists(path))
            {
                return true; // 缺文件 = 本世界没有任何角色记录（空清单）
            }
            try
            {
                XDocument document;
                using (Stream stream = Storage.OpenFile(path, OpenFileMode.Read))
                {
                    document = XDocument.Load(stream);
                }

                // A document without a root yields no elements; only direct Player children of the
                // root are scanned.
                foreach (XElement element in document.Root?.Elements("Player") ?? Enumerable.Empty<XElement>())
                {
                    string identity = (string)element.Attribute("Identity");
                    if (string.IsNullOrWhiteSpace(identity))
                    {
                        continue;
                    }
                    // Uses the stored attribute as is, with no recomputation against the content,
                    // unlike EnsureLoaded; a stale hash in the file is returned unchanged.
                    ulong recordHash = PlayerRecordHash.Parse((string)element.Attribute("RecordHash"));
                    if (recordHash == 0UL)
                    {
                        continue; // 旧版文件的记录没有 hash ⇒ 等同没本地记录
                    }
                    target.Add(new RecordHashRef(identity, recordHash));
                }
                return true;
            }
            catch (Exception e)
            {
                // Drops entries added before the exception, so false always comes with an empty
                // list.
                target.Clear();
                reason = "读取本地角色记录 hash 失败：" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// 换世界钩子：主机且有待写内容时先尝试落盘到当前世界目录，随后无论成败都清空内存表并重置
        /// 全部易失状态（世界目录、dirty、isHost、解析失败标志、SaveFailed、重算计数），
        /// 避免上一个世界的数据漏进新世界。
        /// </summary>
        public void OnProjectChanged()
        {
            try
            {
                // SaveIfDirty catches its own write exceptions; this try covers anything else that
                // escapes before the reset.
                if (m_isHost && m_dirty)
                {
                    SaveIfDirty();
                }
            }
            catch (Exception e)
            {
                m_diagnostics?.Warn(m_ownerId,
                    "换世界前落盘角色记录失败："
                    + e.GetType().Name + " " + e.Message
                    + "（内存表仍会清空，避免上一个世界的数据漏进新世界）");
            }
            // Runs whether the save succeeded, was refused or threw, so unsaved changes are
            // discarded rather than carried into the next world.
            m_records.Clear();
            m_worldDirectory = string.Empty;
            m_dirty = false;
            m_isHost = false;
            m_loadFailed = false;
            SaveFailed = false;
            m_hashRepairs = 0;
        }

        public void EnsureLoaded(string worldDirectory, bool isHost)
        {
            // Non-hosts never read the file: their table stays empty and m_isHost stays false,
            // which is what makes Put and Remove refuse.
            if (!isHost)
            {
                return;
            }

            // 每张世界地图一份 XML：同一世界重复进入 no-op、换世界才重载。
            if (string.IsNullOrEmpty(worldDirectory) ||
                string.Equals(worldDirectory, m_worldDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // State is reset before reading, so a missing or unreadable file still leaves an empty
            // table bound to this directory.
            m_records.Clear();
            m_worldDirectory = worldDirectory;
            m_isHost = true;
            m_dirty = false;
            m_loadFailed = false;
            SaveFailed = false;

            string path = Storage.CombinePaths(worldDirectory, FileName);
            // A missing file is a valid empty world: the host can Put records, and the first save
            // creates the file.
            if (!Storage.FileExists(path))
            {
                return;
            }

            try
            {
                XDocument document;
                using (Stream stream = Storage.OpenFile(path, OpenFileMode.Read))
                {
                    document = XDocument.Load(stream);
                }

                foreach (XElement element in document.Root?.Elements("Player") ?? Enumerable.Empty<XElement>())
                {
                    string identity = (string)element.Attribute("Identity");
                    if (string.IsNullOrWhiteSpace(identity))
                    {
                        continue;
                    }
                    // ReadPlayer fills the scalar fields. A non-empty skinAssetReason means the
                    // SkinAsset text was too long or not base64, and the asset was already
                    // replaced with an empty array.
                    var record = ReadPlayer(element, out string skinAssetReason);
                    if (!string.IsNullOrEmpty(skinAssetReason))
                    {
                        m_diagnostics?.Warn(m_ownerId,
                            "记录 " + PlayerIdentity.Describe((string)element.Attribute("Identity"))
                            + " 的皮肤资源无法读取：" + skinAssetReason + "（仅保留哈希）");
                    }
                    // A zero spawn, for example when SpawnX/Y/Z are all absent, falls back to the
                    // position: X=10, Y=64, Z=-5 gives a spawn of (10, 64, -5).
                    if (record.SpawnPosition == Vector3.Zero)
                    {
                        record.SpawnPosition = record.Position;
                    }
                    ReadInventory(element.Element("Inventory"), out int[] slotValues, out int[] slotCounts);
                    record.SlotValues = slotValues;
                    record.SlotCounts = slotCounts;
                    ReadHandcrafting(element.Element("Handcrafting"), record);
                    ReadSatiation(element.Element("Satiation"), record);
                    ReadClothes(element.Element("Clothes"), record);
                    // 载入时校验皮肤资源：非法 / 超限 / 哈希不符 → 丢弃资源仅保留哈希
                    ValidateLoadedSkinAsset(element, record);
                    record.Stats = PlayerStatsSnapshot.FromXml(element.Element("Stats"));
                    // Invalid entries are removed and counted; the rest of the ledger is kept.
                    record.Achievements = AchievementLedger.FromXml(element.Element("Achievements"), out int rejected);
                    record.RejectedAchievements = rejected;
                    if (rejected > 0)
                    {
                        m_diagnostics?.Warn(m_ownerId,
                            "记录 " + PlayerIdentity.Describe(identity) + " 里有 " + rejected + " 条成就不合法"
                            + "（非法 id / 负时间戳 / 超上限）→ 已丢弃并计数（其余条目保留）");
                    }
                    // Without the attribute, ReadPlayer defaulted the flag to true. Here it is
                    // true only if some clothes slot holds values, so this has to run after
                    // ReadClothes.
                    if (element.Attribute("InitialItems") == null)
                    {
                        bool hasClothes = record.Clothes.Any(slot => slot != null && slot.Length > 0);
                        record.HasReceivedInitialItems = hasClothes;
                    }

                    // 旧创造模式存档补标：旧版恢复会把创造仓库折叠成普通物品，从而误判为「有过角色数据 → 不补发」。
                    if (!record.InventoryWasCreative && PlayerRecordCodec.LooksLikeLegacyCreativeInventory(record))
                    {
                        m_diagnostics?.Info(m_ownerId,
                            "记录 " + PlayerIdentity.Describe(identity) + " 是旧版本的创造仓库格式："
                            + "改为创造仓库记录并清空槽位（会在角色创建时按创造仓库恢复）");
                        record.InventoryWasCreative = true;
                        record.SlotValues = System.Array.Empty<int>();
                        record.SlotCounts = System.Array.Empty<int>();
                        m_dirty = true; // 补标结果随下面的落盘写回文件
                    }
                    // RecordHash 是校验字段：缺失（旧版文件）或与内容不一致 → 按载入后的内容重算，并随落盘修正。
                    ulong recorded = PlayerRecordHash.Parse((string)element.Attribute("RecordHash"));
                    ulong computed = PlayerRecordHash.Compute(record);
                    if (recorded != computed)
                    {
                        m_hashRepairs++;
                        m_diagnostics?.Info(m_ownerId,
                            "记录 " + PlayerIdentity.Describe(identity) + " 的 RecordHash "
                            + (recorded == 0UL ? "缺失（旧版本文件）" : "与内容不一致（" + PlayerRecordHash.Format(recorded) + "）")
                            + " → 已按记录内容重算为 " + PlayerRecordHash.Format(computed)
                            + " 并会随下次落盘修正");
                        m_dirty = true;
                    }
                    // Every loaded record carries the computed hash, whether or not the file's
                    // value agreed.
                    record.RecordHash = computed;
                    // If two Player elements share an Identity, the later one replaces the
                    // earlier, so the logged count is the number of distinct identities.
                    m_records[identity] = record;
                }
                m_diagnostics?.Info(m_ownerId,
                    "已加载联机角色记录 " + m_records.Count + " 条：" + path
                    + (m_hashRepairs > 0 ? "（其中 " + m_hashRepairs + " 条 RecordHash 已重算）" : string.Empty));
                // Writes repairs back at once. At this point m_isHost is true, the directory is
                // set and the load has not failed, so only an IO error can stop the save.
                if (m_dirty)
                {
                    SaveIfDirty();
                }
            }
            catch (Exception e)
            {
                // 损坏文件（断电 / 半截写入 / 格式漂移）**不抹掉**：保留原文件、清空内存、不写盘，
                // 玩家可手动修复 / 删除；并记下解析失败，之后的写盘一律拒绝。
                m_records.Clear();
                // This catch takes any exception thrown while loading, not only XML errors. A
                // malformed integer attribute read through an (int?) cast throws FormatException
                // and lands here too. m_worldDirectory stays set, so repeating EnsureLoaded with
                // the same directory returns early. m_isHost also stays true, so Put is still
                // accepted, but every save is refused until OnProjectChanged.
                m_dirty = false;
                m_loadFailed = true;
                m_diagnostics?.Error(m_ownerId, "联机角色记录文件损坏，解析失败；本会话保持空表并且不写盘（原文件保持原样）：" + path, e);
            }
        }

        /// <summary>写入/更新当前世界的一条角色记录（仅主机）。</summary>
        public bool Put(string recordKey, NetworkPlayerRecord record)
        {
            // Also refuses any call made before EnsureLoaded has bound a world as host.
            if (!m_isHost)
            {
                m_diagnostics?.Error(m_ownerId, "拒绝写角色记录：本端不是主机（只有主机写 LanriZoPlayers.xml）", null);
                return false;
            }
            if (record == null || string.IsNullOrEmpty(recordKey))
            {
                return false;
            }
            // 写前先算一次内容摘要并盖到记录上，调用方手里的对象也随之带上最新 hash。
            @record.RecordHash = PlayerRecordHash.Compute(@record);
            // An existing entry with the same key is replaced.
            m_records[recordKey] = record;
            m_dirty = true;
            return true;
        }

        /// <summary>删除一条记录（仅主机）；返回是否真的删掉了一条。</summary>
        public bool Remove(string recordKey)
        {
            if (!m_isHost)
            {
                m_diagnostics?.Error(m_ownerId, "拒绝删除角色记录：本端不是主机（只有主机写 LanriZoPlayers.xml）", null);
                return false;
            }
            if (string.IsNullOrEmpty(recordKey))
            {
                return false;
            }
            // An absent key returns false and leaves the dirty flag as it was.
            if (!m_records.Remove(recordKey))
            {
                return false;
            }
            m_dirty = true;
            return true;
        }

        /// <summary>
        /// Lets callers tell an idle call apart from a refused or failed one; SaveIfDirty folds
        /// both into false.
        /// </summary>
        public enum SaveIfDirtyResult
        {
            /// <summary>本次调用无事可做：不是主机 / 没有待写内容。</summary>
            NothingToSave,
            /// <summary>写盘成功并清掉 dirty。</summary>
            Saved,
            /// <summary>无法写盘（世界目录未知 / 记录文件曾解析失败）或写盘 IO 异常；内存表仍保留待写内容。</summary>
            Failed,
        }

        /// <summary>
        /// 领域落盘：写入**当前世界目录**，写后 <c>m_dirty = false</c>。
        /// 不是主机或没有待写内容时什么也不做；世界目录未知或本世界的记录文件曾经损坏时**拒绝写盘**。
        /// </summary>
        public bool SaveIfDirty()
        {
            // NothingToSave and Failed both map to false, so callers that need the difference must
            // use SaveIfDirtyDetailed.
            return SaveIfDirtyDetailed(out _) == SaveIfDirtyResult.Saved;
        }

        /// <summary>
        /// <see cref="SaveIfDirty"/> 的真实结果版本——供调用方区分「成功」「本次没事可做」和「失败」。
        /// </summary>
        public SaveIfDirtyResult SaveIfDirtyDetailed(out string failureReason)
        {
            failureReason = null;
            if (!m_isHost)
            {
                return SaveIfDirtyResult.NothingToSave;
            }
            if (!m_dirty)
            {
                return SaveIfDirtyResult.NothingToSave;
            }
            // Returns before touching the file and keeps m_dirty set, so a later call can retry.
            if (string.IsNullOrEmpty(m_worldDirectory))
            {
                failureReason = "世界目录未知（m_worldDirectory 为空）→ 本次无法写盘，角色记录保持 dirty，等下一次重试";
                return SaveIfDirtyResult.Failed;
            }
            // Neither this refusal nor the empty-directory one sets SaveFailed; they are reported
            // only through the result and the reason.
            if (m_loadFailed)
            {
                // 文件曾经**解析失败**：用空表覆盖它会把原有的真实记录一起毁掉，所以拒绝写盘、不清 dirty。
                failureReason = "本世界的角色记录文件先前**解析失败**，拒绝覆盖（会丢掉原有记录；原文件保持原样）";
                m_diagnostics?.Error(m_ownerId, "拒绝写盘：本世界的角色记录文件先前解析失败，覆盖它会丢掉原有记录（原文件保持原样）", null);
                return SaveIfDirtyResult.Failed;
            }

            try
            {
                // The whole document is built in memory before the file is opened, so an exception
                // while building it leaves the existing file as it was.
                var document = new XElement("LanriZoPlayers",
                    new XAttribute("Version", Version));
                // Sorting by key with the same ordinal comparer makes the file's order stable from
                // save to save, whatever the order of insertion.
                foreach (KeyValuePair<string, NetworkPlayerRecord> pair in m_records.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    NetworkPlayerRecord record = pair.Value;
                    if (record == null)
                    {
                        continue;
                    }
                    // Recomputed right before writing, so the file's RecordHash matches the
                    // written fields even if the record changed after Put.
                    record.RecordHash = PlayerRecordHash.Compute(record);
                    document.Add(WritePlayer(pair.Key, record));
                }
                // OpenFileMode.Create replaces the existing file with the full current table;
                // records missing from memory disappear from disk.
                using (Stream stream = Storage.OpenFile(Storage.CombinePaths(m_worldDirectory, FileName), OpenFileMode.Create))
                {
                    new XDocument(document).Save(stream);
                }
                // m_dirty is cleared only here, after the stream has been written and closed
                // without an exception.
                m_dirty = false;
                SaveFailed = false;
                return SaveIfDirtyResult.Saved;
            }
            catch (Exception e)
            {
                // 写盘失败：留 dirty、记 SaveFailed=true；**不**返回成功。
                SaveFailed = true;
                failureReason = "写盘 IO 异常：" + e.GetType().Name + ": " + e.Message;
                m_diagnostics?.Error(m_ownerId, "写联机角色记录失败：" + Storage.CombinePaths(m_worldDirectory, FileName), e);
                return SaveIfDirtyResult.Failed;
            }
        }

        /// <summary>
        /// 加载阶段校验记录里的皮肤资源：没有合法哈希、资源本身非法或与登记哈希不符时丢弃资源字节，
        /// 仅保留哈希。
        /// </summary>
        private void ValidateLoadedSkinAsset(XElement element, NetworkPlayerRecord record)
        {
            // A record with no asset bytes needs no check; its SkinSha256 is kept either way.
            if (record.SkinAsset == null || record.SkinAsset.Length == 0)
            {
                return;
            }
            // Checks run in order: a usable registered hash, then valid asset data, then a
            // matching SHA-256. The first failure empties the asset and returns, while SkinSha256
            // is always kept.
            if (!PlayerRecordCodec.IsSkinHashValid(record.SkinSha256))
            {
                m_diagnostics?.Warn(m_ownerId, "记录 " + PlayerIdentity.Describe((string)element.Attribute("Identity")) + " 有皮肤资源但没有合法哈希 → 丢弃资源");
                record.SkinAsset = System.Array.Empty<byte>();
                return;
            }
            // 资源字节本身的合法性。
            if (!SkinAssetPolicy.TryValidateAssetData(record.SkinAsset, out string reason))
            {
                m_diagnostics?.Warn(m_ownerId, "记录 " + PlayerIdentity.Describe((string)element.Attribute("Identity")) + " 的皮肤资源非法（" + reason + "）→ 丢弃资源，仅保留哈希（其他端会显示占位并计数）");
                record.SkinAsset = System.Array.Empty<byte>();
                return;
            }
            byte[] computed = SkinAssetPolicy.Sha256(record.SkinAsset);
            // Any mismatch empties the asset; WritePlayer then writes no SkinAsset element for
            // this record.
            if (!SkinAssetPolicy.BytesEqual(computed, record.SkinSha256))
            {
                m_diagnostics?.Warn(m_ownerId, "记录 " + PlayerIdentity.Describe((string)element.Attribute("Identity"))
                    + " 的皮肤资源哈希不一致（实际 " + SkinAssetPolicy.HashHex(computed)
                    + " ≠ 记录 " + SkinAssetPolicy.HashHex(record.SkinSha256) + "）→ 丢弃资源");
                record.SkinAsset = System.Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Attributes that are missing take the fallback passed as the second argument. For
        /// example, Food gives 0.9, Temperature 12 and BodyQW 1, which together with the zero X/Y/Z
        /// gives an identity rotation. NameConfirmed defaults from the Name attribute itself. The
        /// integer attributes use (int?) casts, which give null when the attribute is absent but
        /// throw on text that is not an integer.
        /// </summary>
        private static NetworkPlayerRecord ReadPlayer(XElement element, out string skinAssetReason)
        {
            byte[] skinSha256 = PlayerRecordCodec.ParseSkinHash((string)element.Attribute("SkinSha256"));
            return new NetworkPlayerRecord
            {
                Name = (string)element.Attribute("Name") ?? "Player",
                // 旧文件没有 NameConfirmed：不是引擎默认名字才视为已确认
                NameConfirmed = PlayerRecordCodec.ParseBool((string)element.Attribute("NameConfirmed"),
                    !PlayerIdentity.IsEngineDefaultName((string)element.Attribute("Name"))),
                PlayerClass = PlayerRecordCodec.ParsePlayerClass((string)element.Attribute("Class")),
                SkinName = (string)element.Attribute("Skin") ?? string.Empty,
                SkinSha256 = skinSha256,
                SkinAsset = ReadSkinAsset(element.Element("SkinAsset"), out skinAssetReason),
                Position = new Vector3(PlayerRecordCodec.ParseFloat((string)element.Attribute("X"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("Y"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("Z"), 0f)),
                SpawnPosition = new Vector3(PlayerRecordCodec.ParseFloat((string)element.Attribute("SpawnX"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("SpawnY"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("SpawnZ"), 0f)),
                Level = PlayerRecordCodec.ParseFloat((string)element.Attribute("Level"), 1f),
                Health = PlayerRecordCodec.ParseFloat((string)element.Attribute("Health"), 1f),
                Air = PlayerRecordCodec.ParseFloat((string)element.Attribute("Air"), 1f),
                Food = PlayerRecordCodec.ParseFloat((string)element.Attribute("Food"), .9f),
                Stamina = PlayerRecordCodec.ParseFloat((string)element.Attribute("Stamina"), 1f),
                Sleep = PlayerRecordCodec.ParseFloat((string)element.Attribute("Sleep"), .9f),
                Temperature = PlayerRecordCodec.ParseFloat((string)element.Attribute("Temperature"), 12f),
                TargetTemperature = PlayerRecordCodec.ParseFloat((string)element.Attribute("TargetTemperature"), 12f),
                Wetness = PlayerRecordCodec.ParseFloat((string)element.Attribute("Wetness"), 0f),
                FluDuration = PlayerRecordCodec.ParseFloat((string)element.Attribute("FluDuration"), 0f),
                FluOnset = PlayerRecordCodec.ParseFloat((string)element.Attribute("FluOnset"), 0f),
                SicknessDuration = PlayerRecordCodec.ParseFloat((string)element.Attribute("SicknessDuration"), 0f),
                BodyRotation = new Quaternion(PlayerRecordCodec.ParseFloat((string)element.Attribute("BodyQX"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("BodyQY"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("BodyQZ"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("BodyQW"), 1f)),
                LookAngles = new Vector2(PlayerRecordCodec.ParseFloat((string)element.Attribute("LookX"), 0f), PlayerRecordCodec.ParseFloat((string)element.Attribute("LookY"), 0f)),
                FireDuration = PlayerRecordCodec.ParseFloat((string)element.Attribute("FireDuration"), 0f),
                IsCreativeFlying = PlayerRecordCodec.ParseBool((string)element.Attribute("CreativeFlying"), false),
                IsCrouching = PlayerRecordCodec.ParseBool((string)element.Attribute("Crouching"), false),
                HasReceivedInitialItems = PlayerRecordCodec.ParseBool((string)element.Attribute("InitialItems"), true),
                InventoryWasCreative = PlayerRecordCodec.ParseBool((string)element.Attribute("CreativeInventory"), false),
                ActiveSlotIndex = (int?)element.Attribute("ActiveSlot") ?? 0,
                CreativeCategoryIndex = (int?)element.Attribute("CreativeCategory") ?? 0,
                CreativePageIndex = (int?)element.Attribute("CreativePage") ?? 0
            };
        }

        /// <summary>
        /// Failures come back as an empty array plus a reason rather than an exception, so one bad
        /// skin does not fail the whole file load.
        /// </summary>
        private static byte[] ReadSkinAsset(XElement element, out string reason)
        {
            reason = null;
            if (element == null)
            {
                return System.Array.Empty<byte>();
            }
            string text = element.Value;
            if (string.IsNullOrWhiteSpace(text))
            {
                return System.Array.Empty<byte>();
            }
            // 解码前先判 base64 文本长度上限。
            text = text.Trim();
            if (text.Length > 349536)
            {
                reason = "记录里的皮肤资源文本过长（" + text.Length + " 字符）";
                return System.Array.Empty<byte>();
            }
            try
            {
                return System.Convert.FromBase64String(text);
            }
            catch (System.FormatException e)
            {
                reason = "记录里的皮肤资源不是合法 base64：" + e.Message;
                return System.Array.Empty<byte>();
            }
        }

        private static void ReadInventory(XElement inventory, out int[] slotValues, out int[] slotCounts)
        {
            // Slots are read by their Index attribute, and the array length is the highest index
            // plus one.
            XElement[] slots = inventory?.Elements("Slot").OrderBy(slot => (int?)slot.Attribute("Index") ?? 0).ToArray() ?? System.Array.Empty<XElement>();
            // Gaps stay zero. Slots with Index 0 and 2 give length 3, and slot 1 becomes Value 0,
            // Count 0. A slot with no Index counts as 0 when sizing but as -1 when placing, so it
            // is skipped.
            int length = slots.Length == 0 ? 0 : slots.Max(slot => (int?)slot.Attribute("Index") ?? 0) + 1;
            slotValues = new int[length];
            slotCounts = new int[length];
            foreach (XElement slot in slots)
            {
                int index = (int?)slot.Attribute("Index") ?? -1;
                if (index >= 0 && index < length)
                {
                    slotValues[index] = (int?)slot.Attribute("Value") ?? 0;
                    slotCounts[index] = (int?)slot.Attribute("Count") ?? 0;
                }
            }
        }

        private static void ReadHandcrafting(XElement handcrafting, NetworkPlayerRecord record)
        {
            // Uses the same index-based sizing as ReadInventory. Because WritePlayer persists only
            // the slots that ShouldPersistItem accepts, trailing empty slots shrink the array:
            // four slots with only index 1 kept read back as length 2.
            XElement[] slots = handcrafting?.Elements("Slot").OrderBy(slot => (int?)slot.Attribute("Index") ?? 0).ToArray() ?? System.Array.Empty<XElement>();
            int length = slots.Length == 0 ? 0 : slots.Max(slot => (int?)slot.Attribute("Index") ?? 0) + 1;
            record.HandcraftSlotValues = new int[length];
            record.HandcraftSlotCounts = new int[length];
            foreach (XElement slot in slots)
            {
                int index = (int?)slot.Attribute("Index") ?? -1;
                if (index >= 0 && index < length)
                {
                    record.HandcraftSlotValues[index] = (int?)slot.Attribute("Value") ?? 0;
                    record.HandcraftSlotCounts[index] = (int?)slot.Attribute("Count") ?? 0;
                }
            }
        }

        private static void ReadSatiation(XElement satiation, NetworkPlayerRecord record)
        {
            // Always replaced with a new dictionary, so a missing Satiation element gives an empty
            // map.
            record.Satiation = new Dictionary<int, float>();
            foreach (XElement item in satiation?.Elements("Item") ?? Enumerable.Empty<XElement>())
            {
                int value = (int?)item.Attribute("Value") ?? 0;
                float remaining = PlayerRecordCodec.ParseFloat((string)item.Attribute("Remaining"), 0f);
                // Uses the same filter as WritePlayer: entries with item value 0 or a non-positive
                // remaining time are dropped. A repeated Value keeps the last one read.
                if (value != 0 && remaining > 0f)
                {
                    record.Satiation[value] = remaining;
                }
            }
        }

        private static void ReadClothes(XElement clothes, NetworkPlayerRecord record)
        {
            // The slot count comes from CreateEmptyClothes; indexes outside that range are
            // ignored, and slots absent from the file keep their empty default.
            record.Clothes = PlayerRecordCodec.CreateEmptyClothes();
            foreach (XElement slot in clothes?.Elements("Slot") ?? Enumerable.Empty<XElement>())
            {
                int index = (int?)slot.Attribute("Index") ?? -1;
                if (index >= 0 && index < record.Clothes.Length)
                {
                    record.Clothes[index] = PlayerRecordCodec.ParseIntArray((string)slot.Attribute("Values"));
                }
            }
        }

        private static XElement WritePlayer(string recordKey, NetworkPlayerRecord record)
{
    // Identity is taken from the dictionary key, not from the record, so it is the key the loader
    // reads back. Bool attributes are written as lowercase true or false and read back through
    // ParseBool.
    XElement playerEl = new XElement("Player",
        new XAttribute("Identity", recordKey),
        new XAttribute("RecordHash", PlayerRecordHash.Format(record.RecordHash)),
        new XAttribute("Name", record.Name ?? "Player"),
        new XAttribute("NameConfirmed", record.NameConfirmed),
        new XAttribute("Class", record.PlayerClass),
        new XAttribute("Skin", record.SkinName ?? string.Empty),
        new XAttribute("SkinSha256", PlayerRecordCodec.FormatSkinHash(record.SkinSha256)),
        new XAttribute("X", PlayerRecordCodec.FormatFloat(record.Position.X)),
        new XAttribute("Y", PlayerRecordCodec.FormatFloat(record.Position.Y)),
        new XAttribute("Z", PlayerRecordCodec.FormatFloat(record.Position.Z)),
        new XAttribute("SpawnX", PlayerRecordCodec.FormatFloat(record.SpawnPosition.X)),
        new XAttribute("SpawnY", PlayerRecordCodec.FormatFloat(record.SpawnPosition.Y)),
        new XAttribute("SpawnZ", PlayerRecordCodec.FormatFloat(record.SpawnPosition.Z)),
        new XAttribute("Level", PlayerRecordCodec.FormatFloat(record.Level)),
        new XAttribute("Health", PlayerRecordCodec.FormatFloat(record.Health)),
        new XAttribute("Air", PlayerRecordCodec.FormatFloat(record.Air)),
        new XAttribute("Food", PlayerRecordCodec.FormatFloat(record.Food)),
        new XAttribute("Stamina", PlayerRecordCodec.FormatFloat(record.Stamina)),
        new XAttribute("Sleep", PlayerRecordCodec.FormatFloat(record.Sleep)),
        new XAttribute("Temperature", PlayerRecordCodec.FormatFloat(record.Temperature)),
        new XAttribute("TargetTemperature", PlayerRecordCodec.FormatFloat(record.TargetTemperature)),
        new XAttribute("Wetness", PlayerRecordCodec.FormatFloat(record.Wetness)),
        new XAttribute("FluDuration", PlayerRecordCodec.FormatFloat(record.FluDuration)),
        new XAttribute("FluOnset", PlayerRecordCodec.FormatFloat(record.FluOnset)),
        new XAttribute("SicknessDuration", PlayerRecordCodec.FormatFloat(record.SicknessDuration)),
        new XAttribute("BodyQX", PlayerRecordCodec.FormatFloat(record.BodyRotation.X)),
        new XAttribute("BodyQY", PlayerRecordCodec.FormatFloat(record.BodyRotation.Y)),
        new XAttribute("BodyQZ", PlayerRecordCodec.FormatFloat(record.BodyRotation.Z)),
        new XAttribute("BodyQW", PlayerRecordCodec.FormatFloat(record.BodyRotation.W)),
        new XAttribute("LookX", PlayerRecordCodec.FormatFloat(record.LookAngles.X)),
        new XAttribute("LookY", PlayerRecordCodec.FormatFloat(record.LookAngles.Y)),
        new XAttribute("FireDuration", PlayerRecordCodec.FormatFloat(record.FireDuration)),
        new XAttribute("CreativeFlying", record.IsCreativeFlying),
        new XAttribute("Crouching", record.IsCrouching),
        new XAttribute("InitialItems", record.HasReceivedInitialItems),
        new XAttribute("CreativeInventory", record.InventoryWasCreative),
        new XAttribute("ActiveSlot", record.ActiveSlotIndex),
        new XAttribute("CreativeCategory", record.CreativeCategoryIndex),
        new XAttribute("CreativePage", record.CreativePageIndex));
    // 只在有合法登记哈希时写出皮肤资源
    if (record.SkinAsset != null && record.SkinAsset.Length > 0
        && PlayerRecordCodec.IsSkinHashValid(record.SkinSha256))
    {
        // ReadSkinAsset reads only the element's base64 text; the Sha256 and Length attributes
        // here are not read back by the loader.
        playerEl.Add(new XElement("SkinAsset",
            new XAttribute("Sha256", PlayerRecordCodec.FormatSkinHash(record.SkinSha256)),
            new XAttribute("Length", record.SkinAsset.Length),
            Convert.ToBase64String(record.SkinAsset)));
    }
    XElement inventory = new XElement("Inventory");
    // Writes every slot up to the shorter of the two arrays, empty slots included; any surplus in
    // the longer array is not saved.
    int inventoryLength = Math.Min(record.SlotValues?.Length ?? 0, record.SlotCounts?.Length ?? 0);
    for (int i = 0; i < inventoryLength; i++)
    {
        inventory.Add(new XElement("Slot",
            new XAttribute("Index", i),
            new XAttribute("Value", record.SlotValues[i]),
            new XAttribute("Count", record.SlotCounts[i])));
    }
    playerEl.Add(inventory);
    XElement crafting = new XElement("Handcrafting");
    int craftingLength = Math.Min(record.HandcraftSlotValues?.Length ?? 0, record.HandcraftSlotCounts?.Length ?? 0);
    for (int i = 0; i < craftingLength; i++)
    {
        // Slots that ShouldPersistItem rejects are left out; on reload they become zeros or
        // shorten the array, as in ReadHandcrafting.
        if (PlayerRecordCodec.ShouldPersistItem(record.HandcraftSlotValues[i], record.HandcraftSlotCounts[i]))
        {
            crafting.Add(new XElement("Slot",
                new XAttribute("Index", i),
                new XAttribute("Value", record.HandcraftSlotValues[i]),
                new XAttribute("Count", record.HandcraftSlotCounts[i])));
        }
    }
    playerEl.Add(crafting);
    XElement satiation = new XElement("Satiation");
    foreach (KeyValuePair<int, float> pair in record.Satiation ?? new Dictionary<int, float>())
    {
        // Mirrors ReadSatiation's filter, so an entry dropped here would also have been dropped on
        // read.
        if (pair.Key != 0 && !(pair.Value <= 0f))
        {
            satiation.Add(new XElement("Item",
                new XAttribute("Value", pair.Key),
                new XAttribute("Remaining", PlayerRecordCodec.FormatFloat(pair.Value))));
        }
    }
    playerEl.Add(satiation);
    XElement clothes = new XElement("Clothes");
    int[][] clothesRecord = record.Clothes ?? PlayerRecordCodec.CreateEmptyClothes();
    // Always writes four slots. Indexes beyond the record's array are written from null, and
    // ReadClothes ignores indexes outside the array that CreateEmptyClothes builds.
    for (int i = 0; i < 4; i++)
    {
        clothes.Add(new XElement("Slot",
            new XAttribute("Index", i),
            new XAttribute("Values", PlayerRecordCodec.FormatIntArray(i < clothesRecord.Length ? clothesRecord[i] : null))));
    }
    playerEl.Add(clothes);
    // Empty stats and achievement ledgers are left out, so the loader passes null elements to
    // FromXml for them.
    if (record.Stats != null && !record.Stats.IsEmpty)
    {
        playerEl.Add(record.Stats.ToXml());
    }
    if (record.Achievements != null && !record.Achievements.IsEmpty)
    {
        playerEl.Add(record.Achievements.ToXml());
    }
    return playerEl;
}

    }
}
