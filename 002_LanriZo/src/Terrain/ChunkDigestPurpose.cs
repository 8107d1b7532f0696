namespace LanriZo.Terrain;

/// <summary>
/// 区块摘要/顶层确认的用途编号（线上为 uint，用作默认参数与比较值，所以是常量而不是枚举）。
/// 主机端另外直接写 2、4、5 这几个值。
/// </summary>
public static class ChunkDigestPurpose {
    public const uint Legacy = 0u;
    public const uint FinalFootprint = 1u;
    public const uint PatchFallback = 3u;
}
