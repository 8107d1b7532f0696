/*
 * After the base load, a placement taken from ClientSpawnPlacement is applied to the first
 * PlayerData by setting its SpawnPosition to the target position. When a player entity whose
 * PlayerData is that same object is added, its body is moved there with zero velocity.
 * SpawnPosition is then switched to the anchor so later respawns use it. The move is applied at
 * most once per subsystem instance.
 */
using System;
using Engine;
using Game;
using GameEntitySystem;
using TemplatesDatabase;

namespace LanriZo.Engine;

// 下载的 world 加载 Players section 时，把第一个 PlayerData 的 SpawnPosition 预置为
// ClientSpawnPlacement 给出的位置；OnEntityAdded 再把该玩家 entity 移到此位置，
// 并把 SpawnPosition 设为重生点。
public class SuSubsystemPlayers : SubsystemPlayers
{
    // 仅记玩家数据与目标位置。
    private PlayerData? m_clientSpawnPlayer;
    /// <summary>
    /// Where the entity's body is placed when it is added.
    /// </summary>
    private Vector3 m_clientSpawnPosition;
    /// <summary>
    /// The respawn point that replaces the temporary SpawnPosition once the move succeeds.
    /// </summary>
    private Vector3 m_clientSpawnAnchor;
    /// <summary>
    /// Set only after a successful move, so a failed attempt can be retried by a later matching
    /// entity.
    /// </summary>
    private bool m_clientSpawnApplied;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);

        // With no placement available, loading stays exactly as the base class produced it.
        if (!ClientSpawnPlacement.TryTake(
            out Vector3 targetSpawnPosition,
            out Vector3 targetSpawnAnchor))
        {
            return;
        }

        try
        {
            // Players section 为空时只告警，不造 PlayerData。
            if (PlayersData.Count == 0)
            {
                ModLog.Warn("[ZalneRex][client-spawn] Downloaded world has an empty Players section -> cannot preset the local character spawn point (the avatar module will still align it via HelloAck)");
                return;
            }

            // Only the first player entry receives the preset; any others keep their loaded spawn
            // points.
            PlayerData data = PlayersData[0];

            m_clientSpawnPlayer = data;
            m_clientSpawnPosition = targetSpawnPosition;
            m_clientSpawnAnchor = targetSpawnAnchor;
            // Temporarily uses the target position as spawn, until OnEntityAdded swaps in the
            // anchor.
            data.SpawnPosition = targetSpawnPosition;
            ModLog.Info("[ZalneRex][client-spawn] Preset local character spawn while loading the downloaded world=" + targetSpawnPosition + " (host-recorded last offline position; respawn " + targetSpawnAnchor + "; moved over as soon as the player entity loads)");
        }
        catch (Exception ex)
        {
            ModLog.Warn("[ZalneRex][client-spawn] Failed to preset the local character spawn: " + ex.GetType().Name + " " + ex.Message + " (the avatar module will still align it via HelloAck)");
        }
    }

    protected override void OnEntityAdded(Entity entity)
    {
        base.OnEntityAdded(entity);

        // Skips when already applied, when no preset was made, or for a null entity.
        if (m_clientSpawnApplied || m_clientSpawnPlayer is null || entity is null) return;
        ComponentPlayer? player = entity.FindComponent<ComponentPlayer>();
        // Matched by reference to the exact PlayerData chosen in Load, not by name or index.
        if (player is null || !ReferenceEquals(player.PlayerData, m_clientSpawnPlayer)) return;

        try
        {
            var body = entity.FindComponent<ComponentBody>();
            if (body is not null)
            {
                body.Position = m_clientSpawnPosition;
                // Clears any loaded motion so the body stays at the new position.
                body.Velocity = Vector3.Zero;
            }

            m_clientSpawnPlayer.SpawnPosition = m_clientSpawnAnchor;
            m_clientSpawnApplied = true;
            ModLog.Info("[ZalneRex][client-spawn] Moved the local player entity to the recorded position on load=" + m_clientSpawnPosition + " (respawn=" + m_clientSpawnAnchor + "; no longer spawns at the host position)");
        }
        catch (Exception ex)
        {
            ModLog.Warn("[ZalneRex][client-spawn] Failed to move the loading local player entity: " + ex.GetType().Name + " " + ex.Message + " (the avatar module will align it on its first tick)");
        }
    }
}
