/*
 * Holds tunable limits for terrain sync as settable properties with defaults, plus fixed
 * constants. Nothing here validates values, so zero or negative settings pass straight through to
 * the code that reads them. The five DefaultClient constants are the starting values of the
 * matching Client*PerTick properties.
 */
using LanriZo.Net;

namespace LanriZo.Terrain;

public sealed class TerrainSyncOptions
{
    /// <summary>
    /// Fixed constant, not configurable per instance.
    /// </summary>
    public const int MaxDigestEntriesPerMessage = 4096;

    /// <summary>
    /// Changing this constant changes the default of ClientDigestComputationsPerTick; an instance
    /// that sets the property is unaffected.
    /// </summary>
    public const int DefaultClientDigestComputationsPerTick = 4;

    public const int DefaultClientResyncPartsPerTick = 1;

    public const int DefaultClientHashRefreshesPerTick = 2;

    public const int DefaultClientReportEntriesPerTick = 4;

    public const int DefaultClientChunkMessagesPerTick = 4;

    public bool IdentityNoStalePeerProbe { get; set; }

    /// <summary>
    /// The default of 2 lies inside the 1..32 range TerrainSyncRange clamps to.
    /// </summary>
    public int DefaultRadius { get; set; } = 2;

    /// <summary>
    /// Defaults to the range cap of 32; TerrainSyncRange.ClampRadius and RadiusForVisibility use
    /// that constant, not this property.
    /// </summary>
    public int MaxRadius { get; set; } = TerrainSyncRange.MaxRadius;

    public int DigestBatch { get; set; } = 32;

    public int ResyncPartsPerTick { get; set; } = 4;

    public int MaxRetries { get; set; } = 5;

    public int DebugIntervalMs { get; set; } = 500;

    public int PendingReportsPerTick { get; set; } = 16;

    public int PendingResolvesPerTick { get; set; } = 4;

    /// <summary>
    /// Each options instance gets its own OnDemandLoadOptions, so editing one instance's settings
    /// does not touch another's.
    /// </summary>
    public OnDemandLoadOptions OnDemandLoad { get; set; } = new OnDemandLoadOptions();

    public int CellChangeFailureLogIntervalMs { get; set; } = 10000;
    /// <summary>
    /// Base and cap pairs such as this one and NotReadyRetryMaxMs are independent properties;
    /// nothing here keeps the base below the cap.
    /// </summary>
    public int NotReadyRetryBaseMs { get; set; } = 250;
    public int NotReadyRetryMaxMs { get; set; } = 5000;

    /// <summary>
    /// Seeded from the constants above, so these five start at 4, 1, 2, 4 and 4.
    /// </summary>
    public int ClientDigestComputationsPerTick { get; set; } = DefaultClientDigestComputationsPerTick;
    public int ClientResyncPartsPerTick { get; set; } = DefaultClientResyncPartsPerTick;
    public int ClientHashRefreshesPerTick { get; set; } = DefaultClientHashRefreshesPerTick;
    public int ClientReportEntriesPerTick { get; set; } = DefaultClientReportEntriesPerTick;

    public int ClientChunkMessagesPerTick { get; set; } = DefaultClientChunkMessagesPerTick;
    public int ClientChunkLogIntervalMs { get; set; } = 10000;
    public int ClientQueueSaturationLogMs { get; set; } = 3000;
    public int ClientQueueLogIntervalMs { get; set; } = 10000;
    public int CatchUpRetentionMs { get; set; } = 60000;
    public int CatchUpMaxJournalEntries { get; set; } = 8192;
    public int CatchUpBatchEntries { get; set; } = 64;
    public int CatchUpBatchesPerTick { get; set; } = 4;
    public int CatchUpRequestRetryMs { get; set; } = 2000;
    public int CatchUpRequestMaxRetries { get; set; } = 3;
    public int CatchUpAckTimeoutMs { get; set; } = 30000;
    public int CatchUpLogIntervalMs { get; set; } = 10000;
    public int CellChangeRepairPerTick { get; set; } = 256;
    public int ClientMemoryVerificationsPerTick { get; set; } = 2;
    public int ClientStaleHealMs { get; set; } = 15000;
    public int ClientStaleHealScanMs { get; set; } = 3000;
    public int ClientMemoryVerifyRetryMs { get; set; } = 1000;
    public int ClientLiveHoldMaxEntries { get; set; } = 4096;

    public int ClientDeliveryProblemLogIntervalMs { get; set; } = 10000;
    public int ClientResyncSupersededLogIntervalMs { get; set; } = 10000;

    public int ClientMismatchHotspotLogIntervalMs { get; set; } = 10000;
    public int ClientMismatchRepeatLogThreshold { get; set; } = 3;
    public int ClientMismatchRetryBaseMs { get; set; } = 100;
    public int ClientMismatchRetryMaxMs { get; set; } = 5000;
    public int ClientMismatchRetryCap { get; set; } = 8;
    public int ClientMismatchRetryWarnIntervalMs { get; set; } = 10000;

    public int ClientResyncNotReadyRetryMs { get; set; } = 500;

    public int ResidentRequeueLogIntervalMs { get; set; } = 10000;

    public int StaleVerdictRejudgeMaxRequests { get; set; } = 2;
    public int StaleVerdictRejudgeRetryMs { get; set; } = 3000;
    public int StaleVerdictClearMs { get; set; } = 12000;
    public int StaleVerdictRequestsPerTick { get; set; } = 2;
    public int StaleVerdictLogIntervalMs { get; set; } = 10000;
}
