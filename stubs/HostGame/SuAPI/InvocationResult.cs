// Stand-in for the mod loader's InvocationResult (members the mods call): what happened to the host's own update.
namespace SuAPI;

public readonly struct InvocationResult
{
    public InvocationResult(bool hostExecuted) { HostExecuted = hostExecuted; }

    /// <summary>True when the host's native update ran this frame.</summary>
    public bool HostExecuted { get; }
}
