/*
 * Hooks block-removal notifications into the engine without registering a behavior normally.
 * TryInstall finds SubsystemBlockBehaviors through the terrain's project, falling back to
 * GameManager.Project. It reads the engine's private per-contents behavior table by reflection and
 * appends one shared HostBlockEffectObserver to the end of each row. The observer forwards
 * removals, and same-cell modifications, to the bridge of an SuSubsystemTerrain as "host block
 * destroyed" events. Every failure path logs a warning and returns false rather than throwing.
 */
using System;
using System.Reflection;
using Game;
using GameEntitySystem;

namespace LanriZo.Engine;

// 安装 Host 方块移除观察器。
internal static class BlockEffectObserverInstaller
{
    private const string FieldName = "m_blockBehaviorsByContents";
    /// <summary>
    /// Static, so the missing-field warning is printed at most once per process. The other warnings
    /// repeat on every failed call.
    /// </summary>
    private static bool s_missingFieldLogged;

    // 返回 true 仅当本次成功安装。
    public static bool TryInstall(SubsystemTerrain terrain)
    {
        if (terrain is null) return false;
        // A terrain whose Project is null can still be installed against the globally current
        // project.
        Project? project = terrain.Project ?? GameManager.Project;
        if (project is null)
        {
            ModLog.Warn("[ZalneRex] blockEffect observer: terrain/Project is null, 本轮无法安装观察器");
            return false;
        }

        // Project + SubsystemBlockBehaviors 必须能定位，否则观察器在本轮无法挂接。
        SubsystemBlockBehaviors? behaviors = project.FindSubsystem<SubsystemBlockBehaviors>(throwOnError: false);
        if (behaviors is null)
        {
            ModLog.Warn("[ZalneRex] blockEffect observer: SubsystemBlockBehaviors not found（Project 已存在）→ 本轮无法安装观察器");
            return false;
        }

        try
        {
            // If the field is absent, GetField yields null and the ?. chain leaves raw null. That
            // case falls into the type check below together with a wrong field type.
            object? raw = typeof(SubsystemBlockBehaviors)
                .GetField(FieldName, BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetValue(behaviors);
            if (raw is not SubsystemBlockBehavior[][] behaviorsByContents)
            {
                if (!s_missingFieldLogged)
                {
                    s_missingFieldLogged = true;
                    ModLog.Warn("[ZalneRex] blockEffect observer: engine field m_blockBehaviorsByContents 不存在/类型不符 → 方块破坏表现无法广播（明确失败）");
                }
                return false;
            }

            // 在每个 contents 的 behavior 表末尾追加观察器。
            var observer = new HostBlockEffectObserver(terrain);
            for (int contents = 0; contents < behaviorsByContents.Length; contents++)
            {
                // A null row is treated as empty, so it becomes a one-element array holding only
                // the observer.
                SubsystemBlockBehavior[] existing = behaviorsByContents[contents] ?? System.Array.Empty<SubsystemBlockBehavior>();
                // For example, a row of 2 behaviors becomes a new array of length 3, with the
                // observer at index 2 after the existing ones.
                SubsystemBlockBehavior[] extended = new SubsystemBlockBehavior[existing.Length + 1];
                System.Array.Copy(existing, extended, existing.Length);
                extended[existing.Length] = observer;
                // The new row is written back into the engine's own outer array, so the engine
                // sees it without any further registration.
                behaviorsByContents[contents] = extended;
            }
            ModLog.Info($"[ZalneRex][block-effect] block-removal observer installed: {behaviorsByContents.Length} 个 contents 的 behavior 表已追加观察器");
            return true;
        }
        catch (Exception ex)
        {
            // Reflection or copy errors end here, and install reports false.
            ModLog.Warn($"[ZalneRex] blockEffect observer install failed: {ex.GetType().Name} {ex.Message}（方块破坏表现无法广播）");
            return false;
        }
    }
}

// 挂在 Game.SubsystemBlockBehaviors.m_blockBehaviorsByContents[contents] 里。
internal sealed class HostBlockEffectObserver : SubsystemBlockBehavior
{
    private readonly SubsystemTerrain m_terrain;

    public HostBlockEffectObserver(SubsystemTerrain terrain) { m_terrain = terrain; }

    /// <summary>
    /// Declares no handled blocks; it is reached only through the rows the installer edits
    /// directly.
    /// </summary>
    public override int[] HandledBlocks => System.Array.Empty<int>();

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
    {
        // 方块被移除 → 通知桥接层。
        if (m_terrain is SuSubsystemTerrain su)
        {
            // Does nothing unless the terrain is an SuSubsystemTerrain with a non-null Bridge. The
            // arguments are position, the removed value, then the value that replaced it.
            su.Bridge?.NotifyHostBlockDestroyed(x, y, z, value, newValue);
        }
    }

    public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
    {
        // 同格 contents 变化同样按旧块被破坏通知。
        if (m_terrain is SuSubsystemTerrain su)
        {
            // Arguments are swapped relative to this method's parameters. oldValue goes in the
            // "destroyed" slot and value in the "replacement" slot, matching the order used by
            // OnBlockRemoved.
            su.Bridge?.NotifyHostBlockDestroyed(x, y, z, oldValue, value);
        }
    }
}
