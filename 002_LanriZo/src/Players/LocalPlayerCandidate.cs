using System;
using Game;

namespace LanriZo.Players;

/// <summary>
/// Candidate of a local player: one local seat with the character data captured at the time of the scan.
/// </summary>
public sealed class LocalPlayerCandidate
{
    /// <summary>Index of the local player at the time of the scan.</summary>
    public int PlayerIndex;

    /// <summary>Display name of the seat character at the time of the scan.</summary>
    public string Name = string.Empty;

    /// <summary>Skin of the seat character at the time of the scan.</summary>
    public string SkinName = string.Empty;

    /// <summary>Sex of the seat character at the time of the scan.</summary>
    public PlayerSex Sex;

    /// <summary>
    /// Whether this player's appearance was adopted as the local player's own.
    /// </summary>
    public bool IsAdoptedSelf;

    /// <summary>
    /// Empty name and skin are shown as placeholders so the line always has the same shape.
    /// </summary>
    public string Describe() =>
        "#" + PlayerIndex + " " + (string.IsNullOrEmpty(Name) ? "(no-name)" : Name)
        + " (" + Sex + ", " + (string.IsNullOrEmpty(SkinName) ? "(no-skin)" : SkinName) + ")";
}
