// Stand-in for the mod loader's IMod (members the mods implement).
namespace SuAPI;

public interface IMod
{
    bool IsEnabled { get; set; }
    string Name { get; }
    string Version { get; }
    IEnumerable<string> Dependencies { get; }
    bool IsMergeLib { get; }

    void OnLoad(IModEventBus bus, IModInjector injector);
    void OnUnload();
}
