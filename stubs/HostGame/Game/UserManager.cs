// Stand-in for the host game's UserManager and its user record (members the mods call).
namespace Game;

public sealed class UserInfo
{
    public UserInfo(string uniqueId, string displayName)
    {
        UniqueId = uniqueId;
        DisplayName = displayName;
    }

    public string UniqueId { get; }

    public string DisplayName { get; }
}

public static class UserManager
{
    /// <summary>The signed-in user; the start sets it from the --user option.</summary>
    public static UserInfo ActiveUser { get; set; }
}
