// Stand-in for the host game's SubsystemBlockEntities (members the mods call; private fields read by name): the block entities of the project, by cell.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemBlockEntities : Subsystem
{
    private Dictionary<Point3, ComponentBlockEntity> m_blockEntities = new();

    public ComponentBlockEntity GetBlockEntity(int x, int y, int z) =>
        m_blockEntities.TryGetValue(new Point3(x, y, z), out ComponentBlockEntity? entity) ? entity : null!;

    protected override void OnEntityAdded(Entity entity)
    {
        ComponentBlockEntity? blockEntity = entity.FindComponent<ComponentBlockEntity>();
        if (blockEntity != null) m_blockEntities[blockEntity.Coordinates] = blockEntity;
    }

    protected override void OnEntityRemoved(Entity entity)
    {
        ComponentBlockEntity? blockEntity = entity.FindComponent<ComponentBlockEntity>();
        if (blockEntity != null && m_blockEntities.TryGetValue(blockEntity.Coordinates, out ComponentBlockEntity? known) && known == blockEntity)
            m_blockEntities.Remove(blockEntity.Coordinates);
    }
}
