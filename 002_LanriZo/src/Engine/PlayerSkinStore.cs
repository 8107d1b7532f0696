/*
 * Keeps validated custom skin bytes in memory and turns them into textures on player characters,
 * both networked avatars found through the spawner and the local player. StoreAsset checks bytes
 * against their declared SHA-256 and caches them by hex hash. It records which hash each skin name
 * last pointed to, then calls ReapplyCached so characters showing a placeholder for that hash or
 * name are redrawn. Every apply path ends in ApplyInternal, which resolves the skin name, gets
 * bytes from the record or the cache, decodes them or builds a hash-seeded placeholder, and writes
 * the result into the clothing component's private fields. The m_applied map remembers each
 * character's current texture, so identical reapplies are skipped and replaced textures are
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Engine;
using Engine.Graphics;
using Engine.Media;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Players;

#nullable enable

namespace LanriZo.Engine;

/// <summary>
/// 联机化身与本机玩家的皮肤存储与应用实现。
///
///   - 已校验的皮肤资源字节按 SHA-256 缓存，并记录皮肤名 → 哈希的对应关系；
///   - 自定义皮肤的字节解码成贴图，写进 ComponentClothing 的 m_skinTexture /
///     m_skinTextureName；
///   - 资源缺失或无法解码时显示由哈希派生的确定性占位，资源到达后重新应用替换占位。
/// </summary>
public sealed class PlayerSkinStore : IPlayerSkinPort, ISkinMaterializer
{
    private readonly NetworkAvatarSpawner m_spawner;
    private readonly IModParentField m_parentField;
    private readonly IModuleDiagnostics m_diagnostics;
    private readonly string m_ownerId;
    private readonly SkinAssetCounters m_counters;

    /// <summary>
    /// Keyed by the asset's HashHex, so identical bytes stored under different skin names share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, CachedAsset> m_cache = new Dictionary<string, CachedAsset>(StringComparer.Ordinal);
    /// <summary>
    /// Skin name to the hex hash it was last stored with. Lookups by name also check m_cache, so a
    /// mapping whose hash has been removed yields nothing.
    /// </summary>
    private readonly Dictionary<string, string> m_hashBySkinName = new Dictionary<string, string>(StringComparer.Ordinal);

    // 已应用过的 PlayerData → 上次的应用结果（皮肤名 + 哈希 + 贴图）。
    private readonly Dictionary<PlayerData, AppliedSkin> m_applied = new Dictionary<PlayerData, AppliedSkin>();
    private readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);
    // 限流诊断日志：key → 上次记录时间。
    private readonly Dictionary<string, long> m_lastLogMs = new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>
    /// spawner, parentField and counters are required. diagnostics may be null, in which case
    /// LogRateLimited drops every message. A null or empty ownerId falls back to "player-skin".
    /// </summary>
    public PlayerSkinStore(NetworkAvatarSpawner spawner, IModParentField parentField, IModuleDiagnostics diagnostics, SkinAssetCounters counters, string ownerId = "player-skin")
    {
        m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
        m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
        m_diagnostics = diagnostics;
        m_counters = counters ?? throw new ArgumentNullException(nameof(counters));
        m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-skin" : ownerId;
    }

    // ------------------------------------------------------------------
    // IPlayerSkinPort — 本机皮肤文件
    // ------------------------------------------------------------------

    /// <summary>
    /// 读取本机自定义皮肤文件字节。
    ///
    /// 路径由引擎侧 CharacterSkinsManager.GetFileName(name) 算出，模块本身不拼路径。
    ///
    /// 任何不满足项（不是合法自定义皮肤名 / 文件不存在 / 读不出 / 空 / 超过 256 KiB /
    /// 校验失败）都返回 false 并给出 reason（含路径与原因），不缓存。
    /// </summary>
    public bool TryReadLocalSkinAsset(string? skinName, out byte[]? data, out string? reason)
    {
        data = null;
        reason = null;

        // The name check comes first, so a null or non-custom name never reaches GetFileName or
        // storage.
        if (!SkinAssetPolicy.IsCustomSkinName(skinName))
        {
            reason = $"\"{skinName ?? string.Empty}\" 不是合法的自定义皮肤名";
            return false;
        }

        // 路径只由引擎侧算出：
        string skinPath = CharacterSkinsManager.GetFileName(skinName!);
        if (string.IsNullOrEmpty(skinPath))
        {
            reason = "引擎算不出皮肤文件路径（GetFileName 返回空）";
            return false;
        }

        try
        {
            if (!Storage.FileExists(skinPath))
            {
                reason = $"本机皮肤库里没有这个文件：{skinPath}";
                return false;
            }

            using (Stream stream = Storage.OpenFile(skinPath, OpenFileMode.Read))
            {
                // Reads at most one byte past the 256 KiB limit, which is enough to tell an
                // oversized file from a valid one. For example, a 300000-byte file stops after
                // roughly 262145 bytes and then fails the length check below.
                data = ReadBounded(stream, 262144 + 1);
            }
        }
        catch (Exception e)
        {
            reason = $"读取本机皮肤文件失败：{e.GetType().Name} {e.Message}（{skinPath}）";
            return false;
        }

        // An empty file, or a null result from ReadBounded, is rejected before validation runs.
        if (data == null || data.Length == 0)
        {
            reason = $"本机皮肤文件为空：{skinPath}";
            return false;
        }

        if (data.Length > 262144)
        {
            reason = $"本机皮肤文件过大（{data.Length} > {262144} 字节）";
            return false;
        }

        // 再过一遍与收到的资源同一条校验。
        if (!SkinAssetPolicy.TryValidateAssetData(data, out string? assetError))
        {
            reason = $"本机皮肤文件非法：{assetError}";
            return false;
        }

        return true;
    }

    /// <summary>校验资产字节并用 Image.Load 解码，检查尺寸（1..256 且为 2 的幂）。</summary>
    public bool TryDecodeAssetData(byte[]? data, out int width, out int height, out string? reason)
    {
        width = 0;
        height = 0;
        reason = null;

        if (data == null || data.Length == 0)
        {
            reason = "资产为空";
            return false;
        }

        if (!SkinAssetPolicy.TryValidateAssetData(data, out string? assetError))
        {
            reason = assetError;
            return false;
        }

        try
        {
            // The stream is read-only over the caller's array. The decoded image is used only for
            // its size and then dropped.
            using var stream = new MemoryStream(data, writable: false);
            var image = Image.Load(stream);
            width = image.Width;
            height = image.Height;
            // Example: 64x32 passes both checks, 48x64 fails the power-of-two check, and 512x512
            // fails here.
            if (width <= 0 || height <= 0 || width > 256 || height > 256)
            {
                reason = $"图片尺寸非法（{width}x{height}）";
                return false;
            }

            if (!SkinAssetPolicy.IsPowerOfTwo(width) || !SkinAssetPolicy.IsPowerOfTwo(height))
            {
                reason = $"图片尺寸不是 2 的幂（{width}x{height}）";
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            // Any exception from Image.Load becomes a false result with the exception type and
            // message, so callers never see it thrown.
            reason = $"Image.Load 解码失败：{e.GetType().Name} {e.Message}";
            return false;
        }
    }

    /// <summary>
    /// 缓存（已校验的）资产。幂等：同一哈希、同样字节再次到达返回 true 且不覆盖；
    /// 同一哈希但字节不同时拒绝。新资产到达后若有占位化身在等它的名字或哈希，
    /// 立即重新应用。
    /// </summary>
    public bool StoreAsset(PlayerSkinAssetRecord? record, SkinAssetOrigin origin, out bool duplicate, out string? reason)
    {
        duplicate = false;
        reason = null;

        // Records without bytes, which include built-in skins, are refused here, so the cache only
        // ever holds assets that have data.
        if (record == null || !record.HasData)
        {
            reason = "没有资源字节（内置皮肤不走资源缓存）";
            return false;
        }

        if (!record.HasHash)
        {
            reason = "资源没有合法的 32 字节 SHA-256";
            return false;
        }

        // 双重校验：哈希必须对得上字节。
        if (!SkinAssetPolicy.TryValidateAssetData(record.Data, out string? assetError))
        {
            reason = assetError;
            return false;
        }

        // The hash is recomputed from the bytes rather than trusting the declared value. A
        // mismatch rejects the record before it can be cached under a wrong key.
        byte[] hash = SkinAssetPolicy.Sha256(record.Data);
        if (!SkinAssetPolicy.BytesEqual(hash, record.Sha256))
        {
            reason = $"资源哈希 {SkinAssetPolicy.HashHex(hash)} ≠ 声明 {SkinAssetPolicy.HashHex(record.Sha256)}";
            return false;
        }

        string hashHex = record.HashHex;
        // If the same hash is already cached with identical bytes, the call reports a duplicate.
        // It refreshes the name mapping but keeps the existing entry and its Origin, and no
        // reapply runs.
        if (m_cache.TryGetValue(hashHex, out CachedAsset? existing))
        {
            if (!SkinAssetPolicy.BytesEqual(existing.Record.Data, record.Data))
            {
                reason = "同一哈希对应不同字节（哈希冲突，拒绝覆盖）";
                return false;
            }

            duplicate = true;
            m_hashBySkinName[record.SkinName] = hashHex;
            return true;
        }

        // Stores the result of record.Clone() instead of the caller's instance. Origin is kept so
        // ForgetAll can tell shared-archive assets apart.
        m_cache[hashHex] = new CachedAsset
        {
            Record = record.Clone(),
            Origin = origin,
        };

        if (!string.IsNullOrEmpty(record.SkinName))
        {
            // 名字 → 最新哈希（同名冲突时后到者胜；用哈希编址的缓存保留两份资源）。
            m_hashBySkinName[record.SkinName] = hashHex;
        }

        // 刚到达的资产可能正好是某个占位化身在等的（哈希或名字匹配）。
        ReapplyCached(record);
        return true;
    }

    /// <summary>
    /// 按（哈希, 名字）查缓存的资产。哈希是首选寻址键；按哈希查不到时再按名字查。
    /// </summary>
    public bool TryGetCachedAsset(byte[]? sha256, string? skinName, out PlayerSkinAssetRecord? record)
    {
        record = null;

        // The hash is tried first. An invalid or unknown hash falls through to the name lookup
        // rather than failing.
        if (SkinAssetPolicy.IsValidHash(sha256))
        {
            string hashHex = SkinAssetPolicy.HashHex(sha256);
            if (m_cache.TryGetValue(hashHex, out CachedAsset? cached))
            {
                record = cached.Record;
                return true;
            }
        }

        // A name lookup returns the asset most recently stored under that name. The record handed
        // out is the cached instance itself.
        if (!string.IsNullOrEmpty(skinName) && m_hashBySkinName.TryGetValue(skinName!, out string? hex) && m_cache.TryGetValue(hex, out CachedAsset? byName))
        {
            record = byName.Record;
            return true;
        }

        return false;
    }

    /// <summary>skinName → 已知 SHA-256（不含原始字节）。</summary>
    public bool TryGetHashForSkin(string? skinName, out byte[]? sha256)
    {
        // sha256 starts as an empty array, so callers get a non-null value even when this returns
        // false.
        sha256 = Array.Empty<byte>();
        if (string.IsNullOrEmpty(skinName))
        {
            return false;
        }

        if (!m_hashBySkinName.TryGetValue(skinName!, out string? hashHex))
        {
            return false;
        }

        if (!m_cache.TryGetValue(hashHex, out CachedAsset? cached))
        {
            return false;
        }

        // Hands back a copy of the cached hash. An empty stored hash makes the method return
        // false.
        sha256 = cached.Record.Sha256 != null ? (byte[])cached.Record.Sha256.Clone() : Array.Empty<byte>();
        return sha256.Length > 0;
    }

    /// <summary>按 clientId 向已存在的联机化身应用皮肤。</summary>
    public bool TryApplyAvatarSkin(int clientId, PlayerSkinAssetRecord? record, bool allowPlaceholder, out bool placeholder, out string? reason)
    {
        placeholder = false;
        reason = null;
        // Fails without touching any state when the spawner has no avatar for this id.
        if (m_spawner == null || !m_spawner.TryGet(clientId, out PlayerData? playerData) || playerData == null)
        {
            reason = $"本机没有 clientId={clientId} 的联机化身";
            return false;
        }

        return ApplyInternal(playerData, record, allowPlaceholder, out placeholder, out reason);
    }

    /// <summary>按玩家键向已存在的联机化身应用皮肤。</summary>
    public bool TryApplyAvatarSkin(PlayerKey key, PlayerSkinAssetRecord? record, bool allowPlaceholder, out bool placeholder, out string? reason)
    {
        placeholder = false;
        reason = null;
        if (m_spawner == null || !m_spawner.TryGet(key, out PlayerData? playerData) || playerData == null)
        {
            reason = $"本机没有玩家键 {key} 的联机化身";
            return false;
        }

        return ApplyInternal(playerData, record, allowPlaceholder, out placeholder, out reason);
    }

    /// <summary>
    /// 固定 slot 0 的本机玩家应用重载。
    /// </summary>
    public bool TryApplyLocalSkin(PlayerSkinAssetRecord? record, bool allowPlaceholder, out bool placeholder, out string? reason)
    {
        // Slot 0 is the local player used when no slot is given.
        return TryApplyLocalSkin(0, record, allowPlaceholder, out placeholder, out reason);
    }

    /// <summary>
    /// 把（已校验的）资源应用到本机玩家数据。
    /// record 可以为 null：按 playerData 当前的 CharacterSkinName（与网络化身同路径）。
    /// </summary>
    public bool TryApplyLocalSkin(int slot, PlayerSkinAssetRecord? record, bool allowPlaceholder,
        out bool placeholder, out string? reason)
    {
        placeholder = false;
        reason = null;

        // Local players are resolved from the loaded project, so nothing can be applied between
        // projects.
        Project? project = GameManager.Project;
        if (project == null)
        {
            reason = "没有加载中的 Project";
            return false;
        }

        // TryGetLocalPlayer supplies the failure reason itself.
        if (!m_spawner.TryGetLocalPlayer(project, slot, out PlayerData? playerData, out reason))
        {
            return false;
        }

        return ApplyInternal(playerData, record, allowPlaceholder, out placeholder, out reason);
    }

    /// <summary>化身被清除前移除该化身的应用登记。</summary>
    public void ForgetAvatar(int clientId)
    {
        // Only the m_applied entry is removed; this method does not dispose the texture that entry
        // held.
        if (m_spawner == null || !m_spawner.TryGet(clientId, out PlayerData? playerData))
        {
            return;
        }

        m_applied.Remove(playerData);
    }

    /// <summary>
    /// Disposes every texture this store applied and empties m_applied. It then drops cached assets
    /// whose Origin is not SharedArchive, so shared-archive assets survive. The clothing
    /// components' fields are not reset here.
    /// </summary>
    public void ForgetAll()
    {
        foreach (var kv in m_applied)
        {
            DisposeTexture(kv.Value.Texture);
        }

        m_applied.Clear();
        var localKeys = new List<string>();
        foreach (var kv in m_cache)
        {
            if (kv.Value.Origin != SkinAssetOrigin.SharedArchive)
            {
                localKeys.Add(kv.Key);
            }
        }

        for (int i = 0; i < localKeys.Count; i++)
        {
            m_cache.Remove(localKeys[i]);
        }

        // Name mappings that point at a hash removed above are pruned, so TryGetHashForSkin stops
        // reporting them.
        var orphanNames = new List<string>();
        foreach (var kv in m_hashBySkinName)
        {
            if (!m_cache.ContainsKey(kv.Value))
            {
                orphanNames.Add(kv.Key);
            }
        }

        for (int i = 0; i < orphanNames.Count; i++)
        {
            m_hashBySkinName.Remove(orphanNames[i]);
        }
    }

    /// <summary>
    /// Counts only, for diagnostics: cached assets, name mappings and characters with an applied
    /// entry.
    /// </summary>
    public string Describe()
        => $"assets={m_cache.Count} names={m_hashBySkinName.Count} applied={m_applied.Count}";

    // ------------------------------------------------------------------
    // IPlayerSkinPort — 应用
    // ------------------------------------------------------------------

    public void Apply(PlayerData? playerData, string? skinName, byte[]? sha256)
    {
        if (playerData == null)
        {
            return;
        }

        // The record carries the requested name and hash but no bytes. ApplyInternal must
        // therefore find the bytes in the cache, by hash and then by name, or fall back to a
        // placeholder.
        PlayerSkinAssetRecord record = new()
        {
            SkinName = skinName ?? string.Empty,
            Sex = NetworkAvatarSpawner.ToPlayerSex(playerData.PlayerClass),
            Sha256 = sha256 != null ? (byte[])sha256.Clone() : Array.Empty<byte>(),
            Data = Array.Empty<byte>(),
        };

        // Placeholders are always allowed here, so a skin name that passes the checks still yields
        // a visible result while its asset is missing.
        if (ApplyInternal(playerData, record, allowPlaceholder: true, out bool placeholder, out string? reason))
        {
            if (placeholder)
            {
                // 资产还没到 → 显示确定性占位；资源哈希匹配到达后 ReapplyCached 替换。
                m_counters.OnPlaceholderShown();
            }
            return;
        }

        // 应用失败不得静默：写一条带 reason 的限流诊断。
        LogRateLimited("apply:" + reason, $"把皮肤 \"{record.SkinName}\" 应用到角色失败：{reason}（不会悄悄换成默认皮肤）", isError: true);
    }

    /// <summary>
    /// Drops the character's registration without disposing its texture. A later apply will rebind
    /// instead of taking the skip path.
    /// </summary>
    public void Forget(PlayerData? playerData)
    {
        if (playerData == null)
        {
            return;
        }

        m_applied.Remove(playerData);
    }

    /// <summary>
    /// Same lookup as TryGetHashForSkin, exposed under the port's name.
    /// </summary>
    public bool TryGetSkinHash(string? skinName, out byte[]? sha256)
    {
        return TryGetHashForSkin(skinName, out sha256);
    }

    // ------------------------------------------------------------------
    // 核心：把一条记录应用到一个角色
    // ------------------------------------------------------------------

    /// <summary>
    /// 返回 true 表示"这个角色现在身上穿着要求的皮肤"（含应用占位）；false 表示没办
    /// 法应用，reason 给出原因。
    /// </summary>
    private bool ApplyInternal(PlayerData playerData, PlayerSkinAssetRecord? record, bool allowPlaceholder, out bool placeholder, out string? reason)
    {
        placeholder = false;
        reason = null;

        if (playerData == null)
        {
            reason = "PlayerData 为空";
            return false;
        }

        // Fails when the player entity or its clothing component does not exist yet. Nothing else
        // has been changed at that point.
        ComponentClothing? clothing = playerData.ComponentPlayer?.ComponentClothing;
        if (clothing == null)
        {
            reason = "角色还没有 ComponentClothing（实体未建好）";
            return false;
        }

        // 先确定要求的皮肤名：记录的名字优先；记录空时回退到 playerData 当前值
        // （不能因为没有字节就丢掉皮肤名）。
        string? skinName = record?.SkinName;
        if (string.IsNullOrWhiteSpace(skinName))
        {
            skinName = playerData.CharacterSkinName;
        }

        if (string.IsNullOrWhiteSpace(skinName))
        {
            reason = "皮肤名为空";
            return false;
        }

        // The trimmed name is what gets stored on playerData, compared in the skip check and
        // registered in m_applied.
        skinName = skinName!.Trim();

        // A name must be either built-in or a valid custom skin name; anything else is rejected
        // before playerData is changed.
        bool builtIn = SkinAssetPolicy.IsBuiltInSkinName(skinName);
        if (!builtIn && !SkinAssetPolicy.IsCustomSkinName(skinName))
        {
            reason = $"皮肤名既不是内置皮肤，也不是合法的 .scskin 自定义皮肤 \"{skinName}\"";
            return false;
        }

        // —— 内置皮肤：只登记名字；之前应用过的自定义贴图释放并清掉字段。
        if (builtIn)
        {
            // Fields are cleared only if this store had applied a custom texture to this character
            // before. The entry is removed before its texture is disposed, so m_applied never
            // points at a disposed texture.
            if (m_applied.TryGetValue(playerData, out AppliedSkin? previous))
            {
                m_applied.Remove(playerData);
                DisposeTexture(previous.Texture);
                SetSkinFields(clothing, null, null);
            }
            playerData.CharacterSkinName = skinName;
            return true;
        }

        // —— 自定义皮肤：把字节变成贴图；缺资源或解码失败时用占位，并保留真实名字
        // 给后续真实资源覆盖。
        playerData.CharacterSkinName = skinName;

        // With no bytes in the record, the cache is searched by the record's hash and then by the
        // skin name. A miss leaves assetRecord null.
        PlayerSkinAssetRecord? assetRecord = record;
        if (assetRecord == null || !assetRecord.HasData)
        {
            if (!TryGetCachedAsset(record?.Sha256, skinName, out assetRecord))
            {
                assetRecord = null;
            }
        }

        // Example: Apply with hash H for an uncached skin leaves assetRecord null. hashHex then
        // comes from H, and wantsPlaceholder is true.
        string hashHex = assetRecord?.HashHex ?? SkinAssetPolicy.HashHex(record?.Sha256);
        bool wantsPlaceholder = assetRecord == null || !assetRecord.HasData;

        // 当前角色已绑定同一皮肤，且仍需要相同占位状态时跳过重复绑定。
        if (m_applied.TryGetValue(playerData, out AppliedSkin? existing)
            && existing.Texture != null
            && string.Equals(existing.SkinName, skinName, StringComparison.Ordinal)
            && string.Equals(existing.HashHex, hashHex, StringComparison.Ordinal)
            && existing.Placeholder == wantsPlaceholder)
        {
            return true;
        }

        Texture2D? texture;
        if (assetRecord != null && assetRecord.HasData)
        {
            // A decode failure with placeholders allowed still returns true, seeding the
            // placeholder from the asset's own hash. Without placeholders the call fails and
            // reason carries the decode error.
            if (!TryCreateTexture(assetRecord.Data!, out texture, out reason))
            {
                if (allowPlaceholder)
                {
                    texture = CreatePlaceholderTexture(skinName, assetRecord.Sha256);
                    placeholder = true;
                    LogRateLimited("decode-placeholder:" + assetRecord.HashHex, $"皮肤 \"{skinName}\" 资源无法解码（{reason}）→ 显示确定性占位（已计数）", isError: true);
                }
                else
                {
                    return false;
                }
            }
        }
        else if (allowPlaceholder)
        {
            // Missing bytes: the placeholder is seeded from the record's hash, or from the skin
            // name when that hash is not valid.
            texture = CreatePlaceholderTexture(skinName!, record?.Sha256);
            placeholder = true;
            LogRateLimited("missing-placeholder:" + (record?.HashHex ?? skinName), $"没有皮肤 \"{skinName}\" 的资源 → 显示确定性占位（已计数；资源到达后会自动替换，不静默换成默认皮肤）", isError: true);
        }
        else
        {
            reason = $"没有皮肤 \"{skinName}\" 的资源（allowPlaceholder=false）";
            return false;
        }

        // The old texture is disposed only when it is a different object, so a texture being
        // reused is never freed while still in use.
        if (m_applied.TryGetValue(playerData, out AppliedSkin? previousTexture) && !ReferenceEquals(previousTexture.Texture, texture))
        {
            DisposeTexture(previousTexture.Texture);
        }

        // The registration is written before the clothing fields, so ReapplyCached can find this
        // placeholder by its hash or name.
        m_applied[playerData] = new AppliedSkin
        {
            SkinName = skinName!,
            HashHex = hashHex,
            Texture = texture,
            Placeholder = placeholder,
            PlaceholderKey = SkinAssetPolicy.HashHex(record?.Sha256) + "|" + skinName,
        };

        SetSkinFields(clothing, texture, skinName);
        return true;
    }

    /// <summary>
    /// 通过父字段写接口把贴图与贴图名写进 ComponentClothing 的私有字段。
    /// </summary>
    private void SetSkinFields(ComponentClothing clothing, Texture2D? texture, string? name)
    {
        // Both private fields are written through the parent-field interface. Passing null for
        // both restores the component's unset state, as the built-in branch does.
        m_parentField.ModifyParentField(clothing, "m_skinTexture", texture, typeof(ComponentClothing));
        m_parentField.ModifyParentField(clothing, "m_skinTextureName", name, typeof(ComponentClothing));
    }

    /// <summary>
    /// 资源字节 → Texture2D。先校验并解码检查尺寸，再创建贴图。
    /// </summary>
    private bool TryCreateTexture(byte[]? data, out Texture2D? texture, out string? reason)
    {
        texture = null;
        reason = null;

        // Runs the full validation and size checks first. The image is then decoded again from a
        // fresh stream, because the validating decode does not keep its image.
        if (!TryDecodeAssetData(data, out _, out _, out string? decodeReason))
        {
            reason = decodeReason;
            return false;
        }

        try
        {
            using var stream = new MemoryStream(data!, writable: false);
            var image = Image.Load(stream);
            texture = Texture2D.Load(image, 1);
            return true;
        }
        catch (Exception e)
        {
            reason = $"创建贴图失败：{e.GetType().Name} {e.Message}";
            return false;
        }
    }

    /// <summary>
    /// 确定性占位贴图：棋盘图案加斜条纹，颜色由资源哈希派生（前 6 字节 → 两色）；
    /// 没有合法哈希时由皮肤名派生。同一个缺失资产永远得到同一张图。始终 64x64（2 的幂）。
    /// </summary>
    private Texture2D CreatePlaceholderTexture(string? skinName, byte[]? sha256)
    {
        // A valid hash is used directly. Otherwise the SHA-256 of a fixed prefix plus the skin
        // name gives six stable bytes, so the same missing asset always gets the same picture.
        byte[] basis = SkinAssetPolicy.IsValidHash(sha256)
            ? sha256!
            : SkinAssetPolicy.Sha256(System.Text.Encoding.UTF8.GetBytes("zalnerex-placeholder:" + (skinName ?? string.Empty)));

        var image = new Image(64, 64);
        // First colour channels fall in 48..175 and second in 24..87, keeping the two colours
        // apart. For example, basis[0]=200 gives r1 = 48 + 72 = 120, and basis[3]=200 gives r2 =
        // 24 + 8 = 32.
        byte r1 = (byte)(48 + (basis[0] % 128));
        byte g1 = (byte)(48 + (basis[1] % 128));
        byte b1 = (byte)(48 + (basis[2] % 128));
        byte r2 = (byte)(24 + (basis[3] % 64));
        byte g2 = (byte)(24 + (basis[4] % 64));
        byte b2 = (byte)(24 + (basis[5] % 64));
        var colorA = new Color(r1, g1, b1, (byte)255);
        var colorB = new Color(r2, g2, b2, (byte)255);
        var slash = new Color((byte)235, (byte)235, (byte)235, (byte)255);

        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                // The checkerboard has 8x8 cells, because + binds tighter than &. For example,
                // x=10, y=3 gives (1 + 0) & 1 = 1, so that pixel uses colorB.
                bool board = ((x >> 3) + (y >> 3) & 1) == 0;
                // The stripes are diagonal bands 4 pixels wide, repeating every 32. For example,
                // x=30, y=3 gives 33 % 32 = 1, so that pixel is drawn in the light slash colour.
                bool stripe = (x + y) % 32 < 4;
                image.SetPixel(x, y, stripe ? slash : (board ? colorA : colorB));
            }
        }

        return Texture2D.Load(image, 1);
    }

    /// <summary>
    /// 缺失字节到达后把它重新应用到等待它的角色：
    ///   - 占位化身：哈希或皮肤名与本记录一致；
    ///   - 本地玩家：当前皮肤名与本记录一致。
    /// 成功时计数。
    /// </summary>
    private void ReapplyCached(PlayerSkinAssetRecord? record)
    {
        if (record == null || !record.HasData)
        {
            return;
        }

        // Iterates a snapshot, because ApplyInternal replaces entries in m_applied during the
        // loop.
        var applied = new List<KeyValuePair<PlayerData, AppliedSkin>>(m_applied);
        for (int i = 0; i < applied.Count; i++)
        {
            KeyValuePair<PlayerData, AppliedSkin> pair = applied[i];
            AppliedSkin skin = pair.Value;
            // Only placeholder entries are retried; characters already showing real bytes are left
            // alone.
            if (!skin.Placeholder)
            {
                continue;
            }

            bool keyMatch = string.Equals(skin.HashHex, record.HashHex, StringComparison.Ordinal);
            bool nameMatch = string.Equals(skin.SkinName, record.SkinName, StringComparison.Ordinal);
            if (!keyMatch && !nameMatch)
            {
                continue;
            }

            KeyValuePair<PlayerData, AppliedSkin> changed = applied[i];
            // Placeholders are not allowed on this retry. A record that still cannot be decoded is
            // logged rather than swapped for another placeholder.
            if (ApplyInternal(changed.Key, record, allowPlaceholder: false, out _, out string? reason))
            {
                m_counters.OnApplied();
            }
            else
            {
                LogRateLimited("reapply:" + reason, $"资源到达后替换占位失败：{reason}", isError: true);
            }
        }

        // The local player is checked separately from the loop and matched by its current skin
        // name, whether or not it shows a placeholder.
        Project? project = GameManager.Project;
        if (project == null)
        {
            return;
        }

        if (!m_spawner.TryGetLocalPlayer(project, out PlayerData? playerData, out string? localReason))
        {
            return;
        }

        if (!string.Equals(playerData!.CharacterSkinName, record.SkinName, StringComparison.Ordinal))
        {
            return;
        }

        if (ApplyInternal(playerData, record, allowPlaceholder: false, out _, out localReason))
        {
            m_counters.OnApplied();
        }
    }

    // ------------------------------------------------------------------
    // 工具
    // ------------------------------------------------------------------

    /// <summary>有界读取（超过上限即停止，防止无界吃内存）。</summary>
    private static byte[] ReadBounded(Stream stream, int maxBytes)
    {
        // The initial capacity is capped at 64 KiB. With the 262145 limit from
        // TryReadLocalSkinAsset, the buffer starts at 65536 and grows as chunks arrive.
        using var memory = new MemoryStream(Math.Min(maxBytes, 64 * 1024));
        byte[] buffer = new byte[16 * 1024];
        int total = 0;
        while (true)
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }

            total += read;
            // The chunk that crosses the limit is still written, so the returned length exceeds
            // maxBytes and the caller's size check reports it.
            if (total > maxBytes)
            {
                // 已经超限：把能读到的原样返回让调用方精确报出 "过大"。
                memory.Write(buffer, 0, read);
                return memory.ToArray();
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    /// <summary>释放自建的贴图；内容管理器持有的贴图不释放。</summary>
    private static void DisposeTexture(Texture2D? texture)
    {
        if (texture == null)
        {
            return;
        }

        // Textures owned by the content manager are skipped, so only textures this class created
        // are freed.
        if (ContentManager.IsContent(texture))
        {
            return;
        }

        texture.Dispose();
    }

    /// <summary>
    /// 限流诊断日志：同一 key 10 秒内只记一次；没有诊断接口时不记。
    /// </summary>
    private void LogRateLimited(string key, string message, bool isError)
    {
        // Milliseconds since startup. The same key within 10000 ms is dropped, whatever the
        // message text.
        long now = Environment.TickCount64;
        if (m_lastLogMs.TryGetValue(key, out long last) && now - last < 10_000L)
        {
            return;
        }

        // The timestamp is recorded even when m_diagnostics is null.
        m_lastLogMs[key] = now;

        if (isError)
        {
            m_diagnostics?.Error(m_ownerId, message, null);
            return;
        }

        m_diagnostics?.Warn(m_ownerId, message);
    }

    /// <summary>
    /// A cached record together with where it came from; Origin decides whether ForgetAll keeps the
    /// entry.
    /// </summary>
    private sealed class CachedAsset
    {
        public PlayerSkinAssetRecord Record = null!;
        public SkinAssetOrigin Origin;
    }

    /// <summary>某个 PlayerData 上次应用的结果。</summary>
    private sealed class AppliedSkin
    {
        /// <summary>
        /// The trimmed skin name last applied, used by the skip check and by ReapplyCached's name
        /// match.
        /// </summary>
        public string SkinName = string.Empty;

        public string HashHex = string.Empty;

        public string PlaceholderKey = string.Empty;

        /// <summary>
        /// The texture this class created and owns for the character. It is disposed when replaced
        /// by a different texture or in ForgetAll.
        /// </summary>
        public Texture2D? Texture;

        /// <summary>
        /// True while the character shows a generated placeholder. ReapplyCached only retries
        /// entries where this is set.
        /// </summary>
        public bool Placeholder;
    }
}
