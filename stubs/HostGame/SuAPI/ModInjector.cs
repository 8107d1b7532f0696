// Stand-in for the mod loader's injector: the one place where host objects whose classes a mod may replace are created.
namespace SuAPI;

public sealed class ModInjector : IModInjector
{
    private readonly Dictionary<Type, Type> m_replacements = new();

    public void ReplaceType<THost, TReplacement>() where THost : class where TReplacement : THost, new() =>
        m_replacements[typeof(THost)] = typeof(TReplacement);

    public UpdateExtensionToken RegisterScreenExtension<T>(string name, Func<T, ScreenExtension<T>> factory, EventPriority priority) where T : class =>
        ((ModEventBus)Game.Program.ModManager.ModEventBus).RegisterScreenExtension(name, factory, priority);

    /// <summary>Creates an instance of a host type, or of the subclass a mod replaced it with (subsystems of a world are created here).</summary>
    public object CreateInstance(Type hostType) =>
        Activator.CreateInstance(m_replacements.TryGetValue(hostType, out Type? replacement) ? replacement : hostType)!;
}
