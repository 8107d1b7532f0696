// Stand-in for the mod loader's IModEventBus (members the mods call).
namespace SuAPI;

public interface IModEventBus
{
    /// <summary>Creates one extension per host of type <typeparamref name="T"/> and runs it around the host's update each frame, until the token is disposed.</summary>
    UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority) where T : class;
}
