/*
 * Holds a set of chat counters, with each constructor argument stored in a get-only property; the
 * rejection count for one reason is read through RejectedCount.
 */
using System.Collections.Generic;

namespace LanriZo.Modules;

public readonly struct ChatCountersSnapshot(
    long sent,
    long recv,
    long broadcast,
    long rejected,
    IReadOnlyDictionary<string, long> rejectedByReason,
    long malformed,
    long rateLimited,
    long bubblesShown,
    long sendFailures,
    long broadcastPeers,
    long noRecipients,
    long duplicates,
    long directionErrors,
    long timeouts,
    long rejectSendFailures,
    long nameFallbacks,
    long orphanEchoes,
    long unknownRejects,
    long systemLines)
{
    public long Sent { get; } = sent;
    public long Recv { get; } = recv;
    public long Broadcast { get; } = broadcast;
    public long Rejected { get; } = rejected;
    public IReadOnlyDictionary<string, long> RejectedByReason { get; } = rejectedByReason;
    public long Malformed { get; } = malformed;
    public long RateLimited { get; } = rateLimited;
    public long BubblesShown { get; } = bubblesShown;
    public long SendFailures { get; } = sendFailures;
    public long BroadcastPeers { get; } = broadcastPeers;
    public long NoRecipients { get; } = noRecipients;
    public long Duplicates { get; } = duplicates;
    public long DirectionErrors { get; } = directionErrors;
    public long Timeouts { get; } = timeouts;
    public long RejectSendFailures { get; } = rejectSendFailures;
    public long NameFallbacks { get; } = nameFallbacks;
    public long OrphanEchoes { get; } = orphanEchoes;
    public long UnknownRejects { get; } = unknownRejects;
    public long SystemLines { get; } = systemLines;

    /// <summary>
    /// Returns the count stored for one rejection reason. It returns 0 when the reason dictionary
    /// is null, the key is null or empty, or the key is absent. A default struct has a null
    /// dictionary, so it reports 0 for every key instead of throwing.
    /// </summary>
    public long RejectedCount(string key)
    {
        if (RejectedByReason == null || string.IsNullOrEmpty(key))
        {
            return 0;
        }
        return RejectedByReason.TryGetValue(key, out long value) ? value : 0;
    }
}
