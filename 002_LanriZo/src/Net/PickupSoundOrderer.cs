/*
 * Tracks the highest accepted pickup sound event id and accepts only ids that are nonzero and
 * strictly greater than it, while counting duplicates, stale ids and forward gaps; Reset clears
 * the id and all counters together.
 */
namespace LanriZo.Net
{
    public sealed class PickupSoundOrderer
    {
        public uint LastEventId { get; private set; }
        public long Accepted { get; private set; }
        public long Duplicates { get; private set; }
        public long Stale { get; private set; }
        public long Gaps { get; private set; }

        public bool TryAccept(in PickupSoundEventData data, out string reason)
        {
            reason = null;
            if (data.EventId == 0u)
            {
                reason = "bad-id";
                return false;
            }
            if (data.EventId == LastEventId)
            {
                Duplicates++;
                reason = "duplicate";
                return false;
            }
            if (data.EventId < LastEventId)
            {
                Stale++;
                reason = "stale";
                return false;
            }
            // A LastEventId of 0 means nothing has been accepted yet, so the first id never counts
            // as a gap. Past the checks above, EventId exceeds LastEventId, so LastEventId + 1u
            // cannot wrap. For example, after 5 an id of 9 counts one gap and is still accepted.
            if (LastEventId != 0u && data.EventId > LastEventId + 1u)
            {
                // 这里只记一次缺口，不补、不等、不阻塞。
                Gaps++;
            }

            LastEventId = data.EventId;
            Accepted++;
            return true;
        }

        public void Reset()
        {
            LastEventId = 0u;
            Accepted = 0L;
            Duplicates = 0L;
            Stale = 0L;
            Gaps = 0L;
        }
    }
}
