/*
 * Decides, without side effects, whether a pickup sound event is played locally. The local
 * client's own events always play; other events need a known listener position and must lie within
 * maxDistance of it. The plan records why a sound was not played.
 */
namespace LanriZo.Net
{
    /// <summary>权威拾取声音在本机的展示决策。</summary>
    public readonly struct PickupSoundPresentationPlan
    {
        public PickupSoundPresentationPlan(bool present,
                                           bool requester,
                                           int skippedDistance,
                                           bool needsListener)
        {
            Present = present;
            Requester = requester;
            SkippedDistance = skippedDistance;
            NeedsListener = needsListener;
        }

        public bool Present { get; }
        public bool Requester { get; }
        /// <summary>
        /// 1 only when the sound was dropped for distance, otherwise 0.
        /// </summary>
        public int SkippedDistance { get; }
        public bool NeedsListener { get; } // 尚未拿到过玩家位姿包
    }

    /// <summary>纯无副作用策略。</summary>
    public static class PickupSoundPresentationPolicy
    {
        /// <summary>
        /// 请求者自己的事件直接展示，不依赖本机此刻是否已收到玩家位姿包。
        /// 其他玩家一律按距离展示。
        /// </summary>
        public static PickupSoundPresentationPlan Plan(in PickupSoundEventData sound,
                                                       int localClientId,
                                                       global::Engine.Vector3 listener,
                                                       bool hasListener,
                                                       float maxDistance)
        {
            // The localClientId > 0 guard keeps an unset local id of 0 from ever matching. Events
            // from the local client skip the listener check.
            if (localClientId > 0 && sound.SourceClientId == localClientId)
            {
                return new PickupSoundPresentationPlan(true, true, 0, false);
            }
            if (!hasListener)
            {
                return new PickupSoundPresentationPlan(false, false, 0, true);
            }

            // Squared distances avoid a square root. With maxDistance 20 the limit is 400, so a
            // sound 21 units away (441) is skipped and one exactly 20 away plays.
            float dist2 = global::Engine.Vector3.DistanceSquared(sound.Position, listener);
            if (dist2 > maxDistance * maxDistance)
            {
                return new PickupSoundPresentationPlan(false, false, 1, false);
            }
            return new PickupSoundPresentationPlan(true, false, 0, false);
        }
    }
}
