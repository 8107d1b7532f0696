// Stand-in for the host game's ComponentRider (members the mods call; private fields read by name): a creature that mounts and dismounts, and sits on its mount while riding.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentRider : Component, IUpdateable
{
    /// <summary>Mounts within this distance of the rider can be mounted.</summary>
    public const float MountDistance = 2.5f;

    private bool m_isDismounting;

    public ComponentCreature ComponentCreature { get; private set; } = null!;
    public ComponentMount Mount { get; private set; } = null!;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The nearest mount with no rider within reach, or null.</summary>
    public ComponentMount FindNearestMount()
    {
        Vector3 position = ComponentCreature.ComponentBody.Position;
        ComponentMount? best = null;
        float bestDistance = MountDistance;
        foreach (Entity entity in Project.Entities)
        {
            ComponentMount? mount = entity.FindComponent<ComponentMount>();
            if (mount == null || entity == Entity || mount.Rider != null) continue;
            float distance = Vector3.Distance(position, mount.ComponentBody.Position);
            if (distance <= bestDistance) { best = mount; bestDistance = distance; }
        }
        return best!;
    }

    public void StartMounting(ComponentMount componentMount)
    {
        Mount = componentMount;
        m_isDismounting = false;
    }

    public void StartDismounting()
    {
        if (Mount == null) return;
        m_isDismounting = false;
        ComponentCreature.ComponentBody.Position = Mount.ComponentBody.Position;
        Mount = null!;
    }

    /// <summary>While riding, the rider's body sits on top of the mount's body and turns with it.</summary>
    public void Update(float dt)
    {
        if (Mount == null) return;
        ComponentBody mountBody = Mount.ComponentBody;
        ComponentCreature.ComponentBody.Position = mountBody.Position + new Vector3(0f, mountBody.StanceBoxSize.Y, 0f);
        ComponentCreature.ComponentBody.Rotation = mountBody.Rotation;
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentCreature = Entity.FindComponent<ComponentCreature>(true);
    }
}
