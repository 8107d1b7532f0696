/*
 * Groups the tunable limits for on-demand loading: pending and active caps, requests per tick,
 * retry backoff bounds and attempt count, total and queue timeouts, cooldown, served hold times,
 * and log cadence. Values whose names end in Ms are milliseconds.
 */
namespace LanriZo.Terrain {
  public sealed class OnDemandLoadOptions {
    public int MaxPending { get; set; } = 512;
    public int MaxActive { get; set; } = 64;
    public int RequestsPerTick { get; set; } = 8;
    public int RetryBaseMs { get; set; } = 1000;
    public int RetryMaxMs { get; set; } = 4000;
    public int MaxAttempts { get; set; } = 5;
    public int TotalTimeoutMs { get; set; } = 20000;
    public int QueueTimeoutMs { get; set; } = 120000;
    public int CooldownMs { get; set; } = 60000;
    public int ServedMinHoldMs { get; set; } = 10000;
    public int ServedPressureHoldMs { get; set; } = 1000;
    public int ServedMaxHoldMs { get; set; } = 60000;
    public int LogIntervalMs { get; set; } = 10000;
    public int MaxKeysPerLog { get; set; } = 6;
  }
}
