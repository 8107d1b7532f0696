/*
 * Copies a client's synced inventory slots into its player record and reads them back when a
 * player joins or reconnects. StoreInventory maps a client id to a record key through the spawner
 * and fetches the record from the players store. It copies the leading synced slots into the
 * record, writes it back, and asks the store to save to disk at most once per second.
 * TryLoadInventory looks the record up by identity and name and returns at most 10 slots for
 * creative records, or the synced count otherwise. Counters feed Describe and StatusLine, and each
 * record key is logged at most once per direction.
 */
using Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;

namespace LanriZo.Engine;

/// <summary>客户端背包持久化：把同步槽位写进角色记录，并在重连 / 加入时读回。</summary>
public sealed class AvatarInventoryStore : IPlayerInventoryStore
{
    /// <summary>
    /// Minimum real-time gap, in milliseconds, between two save attempts from StoreInventory.
    /// </summary>
    private const long SaveIntervalMs = 1000;

    private readonly NetworkAvatarSpawner m_spawner;
    private readonly LanriZoPlayersXml m_records;
    private readonly IModuleDiagnostics? m_diagnostics;
    private readonly string m_ownerId;
    /// <summary>
    /// Real time of the last save attempt in milliseconds. It starts at 0, so the first store saves
    /// once real time reaches one second.
    /// </summary>
    private long m_lastSaveMs;

    /// <summary>
    /// Running totals reported by Describe; they are never reset.
    /// </summary>
    private long m_stored;
    private long m_saves;
    private long m_saveFailures;
    private long m_loaded;

    /// <summary>已写过 / 已读回过的记录键——每个键只记一次日志。</summary>
    private readonly HashSet<string> m_loggedOnce = new(StringComparer.Ordinal);

    public AvatarInventoryStore(
        NetworkAvatarSpawner spawner,
        LanriZoPlayersXml records,
        IModuleDiagnostics? diagnostics,
        string ownerId)
    {
        m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
        m_records = records ?? throw new ArgumentNullException(nameof(records));
        m_diagnostics = diagnostics;
        // An empty or null owner id falls back to a fixed diagnostics owner name.
        m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-inventory" : ownerId;
    }

    public bool StoreInventory(int clientId, int[] values, int[] counts, int activeSlotIndex, int inventoryVersion, out string? reason)
    {
        reason = null;
        // Both arrays are copied with the same slot count, so they must be the same length.
        if (values == null || counts == null || values.Length != counts.Length)
        {
            reason = "背包数组为空或长度不一致";
            return false;
        }

        if (!m_spawner.TryGetRecordKey(clientId, out string? key) || string.IsNullOrEmpty(key))
        {
            reason = "clientId=" + clientId + " 还没有角色记录键（联机角色没建好）";
            return false;
        }

        if (!m_records.TryGet(key!, out NetworkPlayerRecord? record) || record == null)
        {
            reason = "身份 " + PlayerIdentity.Describe(key!) + " 没有角色记录";
            return false;
        }

        // The number of slots to persist comes from the incoming array length, not from the
        // record.
        int syncSlots = PlayerInventoryMath.SyncSlotsFor(values.Length);
        if (syncSlots <= 0)
        {
            reason = "背包数组长度为 " + values.Length + "，同步槽位数为 0（没有可落盘的槽位）";
            return false;
        }

        // Arrays are reallocated, zero-filled, only when they are missing or too short. Longer
        // arrays are kept, so slots past syncSlots keep their earlier values.
        if (record.SlotValues == null || record.SlotCounts == null || record.SlotValues.Length < syncSlots || record.SlotCounts.Length < syncSlots)
        {
            record.SlotValues = new int[syncSlots];
            record.SlotCounts = new int[syncSlots];
        }

        Array.Copy(values, record.SlotValues, syncSlots);
        Array.Copy(counts, record.SlotCounts, syncSlots);
        // Negative indices become 0; the upper bound is only enforced when loading.
        record.ActiveSlotIndex = Math.Max(activeSlotIndex, 0);

        m_records.Put(key!, record);
        m_stored++;

        // Real time in milliseconds. Example: a store 400 ms after the last save only updates the
        // in-memory record and skips the save; the next store 1000 ms or more after that save
        // tries again.
        long now = (long)(Time.RealTime * 1000);
        if (now - m_lastSaveMs >= SaveIntervalMs)
        {
            m_lastSaveMs = now;
            // Results other than Saved or Failed are not counted.
            switch (m_records.SaveIfDirtyDetailed(out string? saveReason))
            {
                case LanriZoPlayersXml.SaveIfDirtyResult.Saved:
                    m_saves++;
                    break;
                case LanriZoPlayersXml.SaveIfDirtyResult.Failed:
                    m_saveFailures++;
                    break;
            }
        }

        // Logged once per key, so repeated stores for the same identity stay quiet.
        LogOnce(
            "store:" + key,
            "客户端背包已写进角色记录：身份 " + PlayerIdentity.Describe(key!)
            + " · " + syncSlots + " 槽（" + (syncSlots > 10 ? "普通背包全量" : "创造仓库前 " + 10 + " 槽") + "）"
            + "· 活跃槽 " + record.ActiveSlotIndex + "（写盘按 1 秒节流；离开 / 5 秒周期仍会落盘）");
        return true;
    }

    public bool TryLoadInventory(string identity, string name, out int[] values, out int[] counts, out int activeSlotIndex, out string? reason)
    {
        // On any failure the callers get null arrays and an active slot of -1.
        values = null!;
        counts = null!;
        activeSlotIndex = -1;
        reason = null;

        string key = PlayerIdentity.RecordKey(identity, name);
        if (!m_records.TryGet(key, out NetworkPlayerRecord? record) || record == null)
        {
            reason = "身份 " + PlayerIdentity.Describe(key) + " 没有角色记录";
            return false;
        }

        // Uses the shorter of the two stored arrays, so mismatched lengths never read past either
        // one.
        int storedSlots = Math.Min(record.SlotValues?.Length ?? 0, record.SlotCounts?.Length ?? 0);
        if (storedSlots <= 0)
        {
            reason = "身份 " + PlayerIdentity.Describe(key) + " 的角色记录里没有背包槽位";
            return false;
        }

        // Example: a creative record with 40 stored slots yields 10; one with 6 yields 6.
        int syncSlots = record.InventoryWasCreative
            ? Math.Min(storedSlots, 10)
            : PlayerInventoryMath.SyncSlotsFor(storedSlots);

        values = new int[syncSlots];
        counts = new int[syncSlots];
        Array.Copy(record.SlotValues!, values, syncSlots);
        Array.Copy(record.SlotCounts!, counts, syncSlots);
        // Keeps the active slot inside the returned slots; for example, a stored 15 with 10 slots
        // becomes 9.
        activeSlotIndex = MathUtils.Clamp(record.ActiveSlotIndex, 0, syncSlots - 1);
        m_loaded++;

        LogOnce(
            "load:" + key,
            "读回角色记录里的背包：身份 " + PlayerIdentity.Describe(key)
            + " · " + syncSlots + " 槽（" + (record.InventoryWasCreative ? "创造仓库前 " + 10 + " 槽" : "普通背包全量") + "）"
            + "· 活跃槽 " + activeSlotIndex + "（重连 / 加入关键帧）");
        return true;
    }

    public string StatusLine()
    {
        return "player-inventory: " + Describe();
    }

    public string Describe()
    {
        // Also reports whether the players store failed to load and whether it has a world
        // directory.
        return "inventory-store(stored=" + m_stored
            + " saves=" + m_saves
            + " saveFailures=" + m_saveFailures
            + " loaded=" + m_loaded
            + " loadFailed=" + (m_records.LoadFailed ? "yes" : "no")
            + " world=" + (m_records.WorldDirectory.Length > 0 ? "yes" : "no") + ")";
    }

    private void LogOnce(string key, string message)
    {
        // HashSet.Add returns false for a key already seen, which suppresses the repeat.
        if (!m_loggedOnce.Add(key))
        {
            return;
        }

        m_diagnostics?.Info(m_ownerId, message);
    }
}
