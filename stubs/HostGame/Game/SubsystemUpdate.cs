// Stand-in for the host game's SubsystemUpdate (members the mods call): runs every updateable subsystem and component of the project each frame,
// through the mod loader so that registered update extensions wrap them.
using Game;
using GameEntitySystem;
using SuAPI;
using TemplatesDatabase;

namespace Game;

public class SubsystemUpdate : Subsystem
{
    private readonly List<IUpdateable> m_updateables = new();

    /// <summary>How many times the updateables run per frame (each with the frame time divided by it).</summary>
    public int UpdatesPerFrame { get; set; } = 1;

    public void AddUpdateable(IUpdateable updateable)
    {
        if (!m_updateables.Contains(updateable)) m_updateables.Add(updateable);
    }

    public void RemoveUpdateable(IUpdateable updateable)
    {
        if (m_updateables.Remove(updateable)) (Program.ModManager.ModEventBus as ModEventBus)?.ForgetHost(updateable);
    }

    /// <summary>Runs the updateables in UpdateOrder (then in the order they were added).</summary>
    public void Update(float dt)
    {
        var bus = (ModEventBus)Program.ModManager.ModEventBus;
        int passes = Math.Max(1, UpdatesPerFrame);
        for (int pass = 0; pass < passes; pass++)
        {
            foreach (IUpdateable updateable in m_updateables.OrderBy(u => (int)u.UpdateOrder).ToList())
            {
                if (!m_updateables.Contains(updateable)) continue;
                bus.UpdateHost(updateable, dt / passes, updateable.Update);
            }
        }
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        foreach (IUpdateable updateable in Project.FindSubsystems<IUpdateable>()) AddUpdateable(updateable);
    }

    protected override void OnEntityAdded(Entity entity)
    {
        foreach (IUpdateable updateable in entity.FindComponents<IUpdateable>()) AddUpdateable(updateable);
    }

    protected override void OnEntityRemoved(Entity entity)
    {
        foreach (IUpdateable updateable in entity.FindComponents<IUpdateable>()) RemoveUpdateable(updateable);
    }
}
