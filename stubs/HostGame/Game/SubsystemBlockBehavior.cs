// Stand-in for the host game's SubsystemBlockBehavior (members the mods call): the base of every block behaviour; the terrain calls these hooks for the contents in HandledBlocks.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

/// <summary>
/// Unlike the host game's abstract class, this one can be created directly, and a subclass that
/// does not override HandledBlocks handles no contents.
/// </summary>
public class SubsystemBlockBehavior : Subsystem
{
    public SubsystemTerrain SubsystemTerrain { get; private set; } = null!;

    /// <summary>Contents values this behaviour handles.</summary>
    public virtual int[] HandledBlocks => Array.Empty<int>();

    public virtual void OnBlockAdded(int value, int oldValue, int x, int y, int z) { }
    public virtual void OnBlockModified(int value, int oldValue, int x, int y, int z) { }
    public virtual void OnBlockRemoved(int value, int newValue, int x, int y, int z) { }
    public virtual void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded) { }
    public virtual void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ) { }
    public virtual void OnPoll(int value, int x, int y, int z, int pollPass) { }
    public virtual void OnChunkDiscarding(TerrainChunk chunk) { }
    public virtual void OnExplosion(int value, int x, int y, int z, float damage) { }
    public virtual void OnCollide(CellFace cellFace, float velocity, ComponentBody componentBody) { }
    public virtual bool OnEditBlock(int x, int y, int z, int value, ComponentPlayer componentPlayer) => false;
    public virtual bool OnEditInventoryItem(IInventory inventory, int slotIndex, ComponentPlayer componentPlayer) => false;
    public virtual bool OnUse(Ray3 ray, ComponentMiner componentMiner) => false;
    public virtual bool OnAim(Ray3 aim, ComponentMiner componentMiner, AimState state) => false;
    public virtual void OnFiredAsProjectile(Projectile projectile) { }
    public virtual bool OnInteract(TerrainRaycastResult raycastResult, ComponentMiner componentMiner) => false;
    public virtual void OnItemHarvested(int x, int y, int z, int blockValue, ref BlockDropValue dropValue, ref int newBlockValue) { }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        SubsystemTerrain = Project.FindSubsystem<SubsystemTerrain>(true);
    }
}
