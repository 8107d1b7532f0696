/*
 * Turns host block changes on leaf blocks into cosmetic particle effects. OnHostBlockDestroyed
 * classifies each change into debris and falling-leaf flag bits and ignores changes with no flags.
 * It draws the effect locally only when a positive source client id is given, then always raises
 * HostBlockDestroyed so listeners can forward the record. Present finds the terrain, particle and
 * widget subsystems of the current project and spawns particles according to the viewer distance.
 * Classify is static and depends only on the block values and BlocksManager.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine;

/// <summary>Local block visual effects. Leaf effects are cosmetic and never inventory authoritative.</summary>
public sealed class BlockEffectReplicaEngine : IBlockEffectSink
{
    /// <summary>
    /// Bit flags that Classify combines with OR; a value of 3 requests both effects.
    /// </summary>
    public const uint FlagDebris = 1;
    public const uint FlagLeaves = 2;

    public event Action<BlockDestroyEffectRecord>? HostBlockDestroyed;

    public void OnHostBlockDestroyed(int x, int y, int z, int oldValue, int newValue, int sourceClientId)
    {
        uint flags = Classify(oldValue, newValue);
        if (flags == 0)
        {
            return;
        }

        ModLog.VerboseInfo("[ZalneRex][block-effect] host leaf event cell="
            + x + "," + y + "," + z + " old=" + oldValue
            + " new=" + newValue + " flags=" + flags
            + " source=" + sourceClientId);

        // Source ids of 0 or below skip the local presentation but still raise the event below.
        if (sourceClientId > 0)
        {
            Present(x, y, z, oldValue, flags, out _);
        }

        // Raised for every change with nonzero flags, whether or not it was presented here.
        HostBlockDestroyed?.Invoke(new BlockDestroyEffectRecord(
            x, y, z, oldValue, newValue, flags, sourceClientId));
    }

    public bool Present(int x, int y, int z, int oldValue, uint flags, out string? reason)
    {
        reason = null;
        Project? project = GameManager.Project;
        SubsystemTerrain? terrain = project?.FindSubsystem<SubsystemTerrain>(throwOnError: false);
        SubsystemParticles? particles = project?.FindSubsystem<SubsystemParticles>(throwOnError: false);
        SubsystemGameWidgets? widgets = project?.FindSubsystem<SubsystemGameWidgets>(throwOnError: false);
        // Terrain and particles are required; widgets are optional and only used for distance.
        if (terrain?.Terrain == null || particles == null)
        {
            reason = "没有 SubsystemTerrain / SubsystemParticles";
            return false;
        }

        // Rejects cells outside heights 1 to 255 and an empty old value.
        if (y < 1 || y > 255 || oldValue == 0)
        {
            reason = "坐标或 oldValue 非法";
            return false;
        }

        // Contents are checked against the block table bounds before indexing.
        int contents = Game.Terrain.ExtractContents(oldValue);
        Block? block = contents > 0
            && BlocksManager.Blocks != null
            && contents < BlocksManager.Blocks.Length
            ? BlocksManager.Blocks[contents]
            : null;
        if (block == null || !IsLeafBlock(block))
        {
            reason = "不是树叶方块";
            return false;
        }

        Vector3 center = new(x + 0.5f, y + 0.5f, z + 0.5f);
        // With no widgets subsystem the distance is 0, so both effects count as in range.
        float distance = widgets == null
            ? 0f
            : widgets.CalculateDistanceFromNearestView(center);
        int created = 0;

        // Debris appears only under 16 m. Beyond that a reason is recorded, but the leaves branch
        // still runs.
        if ((flags & FlagDebris) != 0)
        {
            if (distance >= 16f)
            {
                reason = "超出碎屑距离 16m";
            }
            else
            {
                try
                {
                    particles.AddParticleSystem(
                        block.CreateDebrisParticleSystem(terrain, center, oldValue, 1f));
                    created++;
                }
                catch (Exception ex)
                {
                    reason = "创建碎屑粒子失败：" + ex.GetType().Name + " " + ex.Message;
                    // A debris failure returns at once, so the leaves branch does not run.
                    return false;
                }
            }
        }

        if ((flags & FlagLeaves) != 0)
        {
            if (distance >= 32f)
            {
                // Example: at 20 m with both flags, debris is skipped and its reason is kept,
                // leaves are created, and the method returns true with that reason still set.
                if (created == 0)
                {
                    reason = "超出落叶粒子距离 32m";
                }
            }
            else
            {
                try
                {
                    particles.AddParticleSystem(
                        new LeavesParticleSystem(
                            terrain, new Point3(x, y, z), 8, false, false, oldValue));
                    created++;
                }
                catch (Exception ex)
                {
                    reason = "创建落叶粒子失败：" + ex.GetType().Name + " " + ex.Message;
                    return false;
                }
            }
        }

        if (created == 0)
        {
            // Keeps any more specific reason set above and supplies a default only when none was
            // set.
            reason ??= "本端距离外，未创建任何粒子";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns 0 when the old block is empty, out of the table, or not a leaf block. When the
    /// contents id stays the same, only a shaken deciduous state yields the leaves flag. When the
    /// contents change, debris is always set, plus leaves for deciduous blocks; for example,
    /// deciduous leaves becoming air gives 3.
    /// </summary>
    public static uint Classify(int oldValue, int newValue)
    {
        int oldContents = Game.Terrain.ExtractContents(oldValue);
        int newContents = Game.Terrain.ExtractContents(newValue);
        if (oldContents == 0
            || BlocksManager.Blocks == null
            || oldContents >= BlocksManager.Blocks.Length)
        {
            return 0;
        }

        Block oldBlock = BlocksManager.Blocks[oldContents];
        if (!IsLeafBlock(oldBlock))
        {
            return 0;
        }

        uint flags = 0;

        // 内容 ID 不变时只改了方块数据，不算拆除：不出碎屑。
        int newData = Game.Terrain.ExtractData(newValue);
        if (oldContents == newContents)
        {
            if (oldBlock is DeciduousLeavesBlock
                && DeciduousLeavesBlock.GetIsShaken(newData))
            {
                flags |= FlagLeaves;
            }

            return flags;
        }

        flags |= FlagDebris;
        if (oldBlock is DeciduousLeavesBlock)
        {
            flags |= FlagLeaves;
        }

        return flags;
    }

    private static bool IsLeafBlock(Block block)
    {
        // Both standing leaves and fallen leaves count as leaf blocks.
        return block is LeavesBlock or FallenLeavesBlock;
    }
}
