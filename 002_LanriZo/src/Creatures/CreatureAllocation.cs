/*
 * Picks, for each mirror region, the creatures each client should receive. For every region,
 * Compute scans all creature records and keeps those whose horizontal distance to the region
 * centre is within the radius. It sorts them by distance, breaking ties by key, and cuts the list
 * to the per-client limit. The result is a dictionary keyed by the region's ClientId. The method
 * reads only its arguments and holds no state, so the same inputs always give the same lists.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Creatures;

/// <summary>
/// 生物世界的逐客户端分配(与 <see cref="EntityAllocation"/> 对应):主机侧**每轮**判定每个世界里
/// 哪些生物该镜像给哪个客户端,灌进指纹表;指纹表脏了 <see cref="CreatureManager"/> 才重建发送
/// 状态。
///
/// 算法是纯函数(不碰 WECS / 网络,可直接单测),镜像区域 = EntityAllocation.ActiveRegions(每个
/// 提供者的 OwnedTerrain 切片 + 出生水位)。这里按**区域**求"离它最近的 K 个生物"(一个生物可进
/// 任意多个区域表)—— 产出面横跨客户端在地形接缝两侧时,同一批生物两侧各进一份兴趣列表(否则边界上
/// 生物在两侧来回闪),而不是只落在分到那批切片的客户端一侧。
///
/// 分配是**稳态**的:生物位置变化只改排序、不改表成员;成员变化只有每客户端 K 上限(近者优先)、
/// 生物离开镜像区域半径、或生物增删导致区域顺序变化。
/// </summary>
public static class CreatureAllocation
{
	/// <summary>默认镜像半径(m)。</summary>
	public const float DefaultRegionRadiusMeters = 68f;

	/// <summary>每客户端生物上限:是**带宽**预算(生物是秒级高频消息),
	/// 不是世界规模预算([DefaultRegionRadiusMeters] 才是规模预算)。
	/// 上限把"自动生成的活物数量"从带宽账上摘出去,开得再多也只多 26 份。</summary>
	public const int DefaultPerClientLimit = 26;

	/// <summary>
	/// 计算每客户端的生物分配表。
	/// </summary>
	/// <param name="creatures">权威记录全集(主机 HostCreatureSync.Records)。只读。</param>
	/// <param name="regions">由 EntityAllocation.CollectActiveRegions 采集。</param>
	/// <param name="regionRadius">镜像半径;≤0 用 <see cref="DefaultRegionRadiusMeters"/>。</param>
	/// <param name="perClientLimit">每客户端上限;≤0 用 <see cref="DefaultPerClientLimit"/>。</param>
	/// <returns>ClientId → 生物 key 列表(近者优先)。仅含**须镜像**的记录:区域内最近的
	/// <paramref name="perClientLimit"/> 个,且距区域中心不超过其半径(各区域自己的半径优先)。</returns>
	public static Dictionary<int, List<int>> Compute(
		IReadOnlyList<CreatureStateRecord> creatures,
		IReadOnlyList<CreatureRegion> regions,
		float regionRadius,
		int perClientLimit)
	{
		// Null input gives an empty dictionary. A client with no region never gets an entry, not
		// even an empty list.
		Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
		if (creatures == null || regions == null)
		{
			return result;
		}

		// Non-positive arguments fall back to the defaults. The radius is squared once here so
		// that each comparison below avoids a square root.
		float radius = regionRadius > 0f ? regionRadius : DefaultRegionRadiusMeters;
		int limit = perClientLimit > 0 ? perClientLimit : DefaultPerClientLimit;
		float radiusSquared = radius * radius;

		for (int regionIndex = 0; regionIndex < regions.Count; regionIndex++)
		{
			CreatureRegion region = regions[regionIndex];
			// A positive per-region radius takes priority. For example, Radius 10 gives 100, while
			// Radius 0 falls back to 68² = 4624.
			float effectiveRadiusSquared = region.Radius > 0f ? region.Radius * region.Radius : radiusSquared;
			List<CreatureCandidate> eligible = new List<CreatureCandidate>();

			// 镜像半径内的候选全收(不在这里截 limit):先排序再截
			for (int creatureIndex = 0; creatureIndex < creatures.Count; creatureIndex++)
			{
				CreatureStateRecord creature = creatures[creatureIndex];
				// Records with no key (0) or a blank template name are never mirrored.
				if (creature == null || creature.Key == 0 || string.IsNullOrWhiteSpace(creature.TemplateName))
				{
					continue;
				}
				// Distance is measured on X and Z only, so height is ignored. For example, a
				// creature at (3, 50, 4) against a region at (0, 0, 0) gives 9 + 16 = 25, which is
				// kept under the default radius.
				float deltaX = creature.Position.X - region.Position.X;
				float deltaZ = creature.Position.Z - region.Position.Z;
				float distanceSquared = deltaX * deltaX + deltaZ * deltaZ;
				// The boundary is inclusive: a creature exactly at the radius stays eligible.
				if (distanceSquared > effectiveRadiusSquared)
				{
					continue;
				}
				eligible.Add(new CreatureCandidate(creature.Key, distanceSquared));
			}

			// 近者优先、号码次后:确定性下标
			eligible.Sort(
				delegate(CreatureCandidate left, CreatureCandidate right)
				{
					// Equal distances are ordered by key, so the same inputs always give the same
					// order and the same cut at the limit.
					int compare = left.DistanceSquared.CompareTo(right.DistanceSquared);
					if (compare == 0)
					{
						return left.Key.CompareTo(right.Key);
					}
					return compare;
				});
			// Capacity is the smaller of the limit and the candidate count, so a region with 3
			// candidates does not reserve 26 slots.
			List<int> chosen = new List<int>(Math.Min(limit, eligible.Count));
			for (int chosenIndex = 0; chosenIndex < eligible.Count && chosen.Count < limit; chosenIndex++)
			{
				chosen.Add(eligible[chosenIndex].Key);
			}
			// The assignment replaces rather than merges. If two regions carry the same ClientId,
			// the later region's list is the one kept.
			result[region.ClientId] = chosen;
		}
		return result;
	}

	/// <summary>
	/// Holds only the key and squared distance, so sorting never touches the full record.
	/// </summary>
	private readonly struct CreatureCandidate
	{
		public CreatureCandidate(int key, float distanceSquared)
		{
			Key = key;
			DistanceSquared = distanceSquared;
		}

		public int Key { get; }

		public float DistanceSquared { get; }
	}
}
