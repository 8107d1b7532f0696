/*
 * Fills the caller's list with world positions of the non-player creatures in the host's loaded
 * world, and returns how many were added. It returns -1 and sets a reason when there is no project
 * or no SubsystemBodies. An entity is included only if it has ComponentCreature, has no
 * ComponentPlayer, and has a non-blank database object name.
 */
using System;
using System.Collections.Generic;
using GameEntitySystem;
using Game;
using LanriZo.Modules;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>`IHostCreatureCellSource` 的真主机实现：扫主机世界里 `SubsystemBodies.Bodies`，
    /// 把是"生物"（带 `ComponentCreature`，且不带 `ComponentPlayer`）的实体坐标登记进 `target`。
    ///
    /// 失败面：
    /// - 还没进世界（`GameManager.Project == null`）→ 返回 -1；
    /// - 世界里没 `SubsystemBodies` → 返回 -1；
    /// - 无实体 / 无名字的条目直接跳过，不算错误。</summary>
    public sealed class HostCreatureCellSource : IHostCreatureCellSource
    {
        public int CaptureHostCreatureCells(List<LiveMapAnimal> target, out string reason)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            // The list is cleared before any failure check, so on a -1 result the caller still
            // gets an empty list, not stale entries.
            target.Clear();
            reason = string.Empty;

            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "还没有加载中的 Project（没进世界）";
                return -1;
            }

            SubsystemBodies bodies = project.FindSubsystem<SubsystemBodies>(false);
            if (bodies == null)
            {
                reason = "世界里找不到 SubsystemBodies";
                return -1;
            }

            int count = 0;
            foreach (ComponentBody body in bodies.Bodies)
            {
                // Null bodies and bodies without an entity are skipped silently.
                Entity entity = body?.Entity;
                if (entity == null)
                {
                    continue;
                }
                if (entity.FindComponent<ComponentCreature>() == null)
                {
                    continue;
                }
                if (entity.FindComponent<ComponentPlayer>() != null)
                {
                    continue;
                }
                // The name is only used to filter out unnamed entries; it is not stored in the
                // result.
                string name = entity.ValuesDictionary?.DatabaseObject?.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                // Position is taken from the body, not from the entity, at the moment of the scan.
                global::Engine.Vector3 position = body.Position;
                target.Add(new LiveMapAnimal
                {
                    Key = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(entity),
                    X = position.X,
                    Y = position.Y,
                    Z = position.Z
                });
                count++;
            }
            // Equals target.Count, because the list was cleared at the start.
            return count;
        }
    }
}
