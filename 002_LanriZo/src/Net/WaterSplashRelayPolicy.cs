/*
 * Server-side planning for relaying a decoded water splash event. For each registered peer it
 * picks the splashes within maxDistance of that peer and builds one recipient entry per client.
 * WaterSplashRelayPlan returns the recipients together with counters for what was filtered out, so
 * callers can send and log without repeating the rules.
 */
using System.Collections.Generic;
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 一个接收方和要转发给他的那些落点。
    /// </summary>
    public readonly struct WaterSplashRecipient
    {
        public WaterSplashRecipient(int clientId, WaterSplashData[] splashes)
        {
            ClientId = clientId;
            // Null splashes become an empty array.
            Splashes = splashes ?? System.Array.Empty<WaterSplashData>();
        }

        public int ClientId { get; }
        public WaterSplashData[] Splashes { get; }
    }

    /// <summary>
    /// 一轮转发产出的结果：给谁转发、因距离或无位置跳过多少、合并掉多少重复登记。
    /// </summary>
    public sealed class WaterSplashRelayPlan
    {
        public WaterSplashRelayPlan(WaterSplashRecipient[] recipients, int skippedDistance, int skippedNoPosition, int duplicatePeers)
        {
            Recipients = recipients ?? System.Array.Empty<WaterSplashRecipient>();
            SkippedDistance = skippedDistance;
            SkippedNoPosition = skippedNoPosition;
            DuplicatePeers = duplicatePeers;
        }

        public WaterSplashRecipient[] Recipients { get; }
        public int SkippedDistance { get; }
        public int SkippedNoPosition { get; }
        public int DuplicatePeers { get; }
    }

    /// <summary>
    /// 转发规则：同一个 client 的重复登记只算一次；每个接收方只收到
    /// 在 maxDistance 范围内的落点，一个都没有就不发。
    ///
    /// 输入应先过 <see cref="WaterSplashCodec.TryDecode(byte[], out WaterSplashEventData, out string)"/>。
    /// </summary>
    public static class WaterSplashRelayPolicy
    {
        public static WaterSplashRelayPlan Plan(IReadOnlyList<RemoteSoundPeer> peers, WaterSplashData[] splashes, float maxDistance)
        {
            // Capacity is the peer count, the most recipients a plan can hold.
            List<WaterSplashRecipient> list = new List<WaterSplashRecipient>(peers == null ? 0 : peers.Count);
            int distance = 0;
            int noPosition = 0;
            int duplicate = 0;
            // No splashes means no recipients and all counters 0, whatever the peers.
            if (splashes == null || splashes.Length == 0)
                return new WaterSplashRelayPlan(System.Array.Empty<WaterSplashRecipient>(), 0, 0, 0);
            float maxSquared = maxDistance * maxDistance;
            HashSet<int> seen = new HashSet<int>();
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    RemoteSoundPeer peer = peers[i];
                    // Non-positive client ids are skipped without being counted.
                    if (peer.ClientId <= 0)
                        continue;
                    // The first registration of a client wins. Deduplication runs before the
                    // position check, so a repeat counts as a duplicate even if it has no
                    // position.
                    if (!seen.Add(peer.ClientId))
                    {
                        // 重复登记只会把同一份报文发两次。
                        duplicate++;
                        continue;
                    }
                    if (!peer.HasPosition)
                    {
                        // Counts splashes, not peers: 3 splashes and 2 peers without a position
                        // add 6.
                        noPosition += splashes.Length;
                        continue;
                    }
                    // 只保留在范围内的落点；一个都没有就不给这个接收方发空包。
                    List<WaterSplashData> kept = new List<WaterSplashData>(splashes.Length);
                    for (int i2 = 0; i2 < splashes.Length; i2++)
                    {
                        if (Vector3.DistanceSquared(peer.Position, splashes[i2].Position) > maxSquared)
                        {
                            // Counts each out-of-range pair of peer and splash, so one far splash
                            // skipped for 4 peers adds 4.
                            distance++;
                            continue;
                        }
                        kept.Add(splashes[i2]);
                    }
                    if (kept.Count == 0)
                        continue;
                    // Recipients follow peer order, and each one gets its kept splashes in event
                    // order.
                    list.Add(new WaterSplashRecipient(peer.ClientId, kept.ToArray()));
                }
            }
            return new WaterSplashRelayPlan(list.ToArray(), distance, noPosition, duplicate);
        }
    }
}
