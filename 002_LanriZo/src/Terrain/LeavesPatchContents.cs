/*
 * Lists the contents identifiers that count as leaf patches.
 */
namespace LanriZo.Terrain;

/// <summary>
/// 叶片 patch 的 content 标识。
/// </summary>
public static class LeavesPatchContents {
    public const int Oak = 12;
    public const int Birch = 13;
    public const int Mimosa = 256;
    public const int Poplar = 263;
    public const int FallenLeaves = 261;

    /// <summary>
    /// True only for the five constants above; every other identifier returns false.
    /// </summary>
    public static bool IsLeavesPatch(int contents) {
        switch (contents) {
        case Oak:
        case Birch:
        case Mimosa:
        case FallenLeaves:
        case Poplar:
            return true;
        default:
            return false;
        }
    }
}
