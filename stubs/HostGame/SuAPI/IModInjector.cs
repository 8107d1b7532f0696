// Stand-in for the mod loader's IModInjector (members the mods call): replaces host types by a mod's subclasses and registers screen extensions.
namespace SuAPI;

public interface IModInjector
{
    /// <summary>Wherever the host creates a <typeparamref name="THost"/> (a world's subsystems), it creates a <typeparamref name="TReplacement"/> instead.</summary>
    void ReplaceType<THost, TReplacement>() where THost : class where TReplacement : THost, new();

    /// <summary>Creates one extension per screen of type <typeparamref name="T"/> and runs it around the screen's update each frame, until the token is disposed.</summary>
    UpdateExtensionToken RegisterScreenExtension<T>(string name, Func<T, ScreenExtension<T>> factory, EventPriority priority) where T : class;
}
