using Game;

namespace LanriZo.Players;

/// <summary>
/// Reference to a local player of this client: its PlayerKey (client, slot) and character data.
/// </summary>
public sealed class LocalPlayerSlotRef
{
    /// <summary>
    /// Sex and SkinName have no placeholder in Describe; only Name and Source do.
    /// </summary>
    public PlayerKey Key;
    public string Name = string.Empty;
    public string SkinName = string.Empty;
    public PlayerSex Sex;
    public string Source = string.Empty;

    /// <summary>Key, name and source of the slot for logs.</summary>
    public string Describe() =>
        Key + " " + (string.IsNullOrEmpty(Name) ? "(no-name)" : Name) + (string.IsNullOrEmpty(Source) ? string.Empty : " [" + Source + "]");
}
