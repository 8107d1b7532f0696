// Stand-in for the mod loader's manager (members the mods call through Program.ModManager): loads mod assemblies and keeps the helpers.
using System.Reflection;

namespace SuAPI;

public sealed class ModManager
{
    private readonly List<IMod> m_mods = new();

    public IModEventBus ModEventBus { get; } = new ModEventBus();
    public ModInjector ModInjector { get; } = new();
    public IModParentField ModParentField { get; } = new ModParentField();
    public IModParentMethod ModParentMethod { get; } = new ModParentMethod();
    public IReadOnlyList<IMod> Mods => m_mods;

    /// <summary>Loads a mod assembly (its dependencies resolve from its folder), creates each IMod in it and calls OnLoad.</summary>
    public void LoadMod(string path)
    {
        Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
        foreach (Type type in assembly.GetTypes().Where(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface).OrderBy(t => t.FullName, StringComparer.Ordinal))
        {
            var mod = (IMod)Activator.CreateInstance(type)!;
            if (!mod.IsEnabled) continue;
            m_mods.Add(mod);
            mod.OnLoad(ModEventBus, ModInjector);
            Console.WriteLine($"mod loaded: {mod.Name} {mod.Version}");
        }
    }

    /// <summary>At exit: every extension's Detached, then each mod's OnUnload (last loaded first).</summary>
    public void UnloadAll()
    {
        Console.WriteLine($"extensions detached: {((ModEventBus)ModEventBus).DetachAll()}");
        for (int i = m_mods.Count - 1; i >= 0; i--)
        {
            m_mods[i].OnUnload();
            Console.WriteLine($"mod unloaded: {m_mods[i].Name}");
        }
        m_mods.Clear();
    }
}
