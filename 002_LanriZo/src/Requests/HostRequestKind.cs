namespace LanriZo.Requests;

/// <summary>Kinds of host requests (the <c>kind</c> of <see cref="HostRequestQueue"/>).</summary>
public static class HostRequestKind
{
    /// <summary>A player asks to join the room.</summary>
    public const int Join = 1;

    public static string Name(int kind)
    {
        return kind == Join ? "Join" : "Request " + kind;
    }
}
