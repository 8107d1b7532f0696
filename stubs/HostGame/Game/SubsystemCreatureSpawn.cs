// Stand-in for the host game's SubsystemCreatureSpawn (members the mods call): picks where new creatures appear (in the stand-in: where the player asked for one).
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemCreatureSpawn : Subsystem, IUpdateable
{
    private readonly List<(string TemplateName, Vector3 Position)> m_requested = new();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The "spawn" command: a creature of that template appears at that point at the next update.</summary>
    internal void RequestSpawn(string templateName, Vector3 position) => m_requested.Add((templateName, position));

    /// <summary>Each requested creature is made from its template and added to the world.</summary>
    public virtual void Update(float dt)
    {
        foreach ((string templateName, Vector3 position) in m_requested.ToList())
        {
            m_requested.Remove((templateName, position));
            Entity entity = DatabaseManager.CreateEntity(Project, templateName, true);
            entity.FindComponent<ComponentBody>(true).Position = position;
            Project.AddEntity(entity);
        }
    }
}
