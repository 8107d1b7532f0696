/*
 * Bucket use on a client replica is first offered to the runtime's furniture-paint interceptor.
 * The base bucket behavior runs only when that interception declines.
 */
using Engine;
using Game;

namespace LanriZo.Engine;

// 引入式替换 Game.SubsystemBucketBlockBehavior。
//   · 客户端副本先调 Runtime.TryInterceptClientFurniturePaint：拦截成功则不执行
//     本地副作用；
//   · 否则原样调用基类。
public class SuSubsystemBucketBlockBehavior : SubsystemBucketBlockBehavior
{
    // 由 FurnitureReplicaEngine.Initialize 在 subsystem 创建时设置。
    public FurnitureReplicaEngine? Runtime { get; set; }

    public override bool OnUse(Ray3 ray, ComponentMiner componentMiner)
    {
        // Runtime is null until set. A non-replica or a declined interception falls through to the
        // base behavior.
        if (Runtime is { IsClientReplica: true } && Runtime.TryInterceptClientFurniturePaint(ray, componentMiner))
        {
            return true;
        }
        return base.OnUse(ray, componentMiner);
    }
}
