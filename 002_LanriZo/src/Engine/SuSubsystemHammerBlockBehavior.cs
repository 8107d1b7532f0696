/*
 * On a client replica, hammer use always goes to the runtime's TryStartClientDesign and returns
 * its result. Unlike the bucket, the base behavior never runs there, even on false.
 */
using Engine;
using Game;

namespace LanriZo.Engine;

// 引入式替换 Game.SubsystemHammerBlockBehavior。
public class SuSubsystemHammerBlockBehavior : SubsystemHammerBlockBehavior
{
    // 由 FurnitureReplicaEngine.Initialize 在 subsystem 创建时设置。
    public FurnitureReplicaEngine? Runtime { get; set; }

    public override bool OnUse(Ray3 ray, ComponentMiner componentMiner)
    {
        // 客户端副本交给 TryStartClientDesign 处理。
        if (Runtime is { IsClientReplica: true })
        {
            return Runtime.TryStartClientDesign(ray, componentMiner);
        }
        return base.OnUse(ray, componentMiner);
    }
}
