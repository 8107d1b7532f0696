namespace LanriZo.Net
{
    /// <summary>
    /// 本地只消费顺序可证明的结束；
    /// 不能证明时不生成会分叉的终态。
    /// </summary>
    public static class PistonLocalSetOrdering
    {
        /// <summary>
        /// Decides what to do with an end event for a moving-block key, using the start event ids
        /// to prove the order of start and end.
        /// </summary>
        public static PistonEndDisposition Classify(bool hasLiveSet,
                                                    uint liveStartEventId,
                                                    bool hasSeenStart,
                                                    uint lastSeenStartEventId,
                                                    uint endStartEventId)
        {
            if (hasLiveSet)
            {
                // When a set is live, the end applies only if it names that set's start event;
                // an end naming a newer start has arrived before that start, any other belongs to an older move.
                if (endStartEventId > liveStartEventId)
                {
                    return PistonEndDisposition.EndBeforeStart;
                }
                return liveStartEventId != endStartEventId
                    ? PistonEndDisposition.StaleEnd
                    : PistonEndDisposition.Apply;
            }
            if (!hasSeenStart)
            {
                return PistonEndDisposition.EndBeforeStart;
            }
            // An end that refers to a start newer than any seen here has arrived before its start.
            if (endStartEventId > lastSeenStartEventId)
            {
                return PistonEndDisposition.EndBeforeStart;
            }
            // The start was already seen and is no longer live, so there is nothing local for this
            // end to finish.
            return PistonEndDisposition.NoLocalSet;
        }
    }
}
