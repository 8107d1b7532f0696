// Stand-in for the host game's Block (members the mods call): one kind of block; BlocksManager.Blocks holds one per contents value.
using Engine;

namespace Game;

public class Block
{
    public int BlockIndex;
    public bool IsAimable;
    public float ProjectileSpeed = 15f;
    public int PlayerLevelRequired = 1;
    public int MaxStacking = 40;
    public int ToolLevel;
    public float DefaultMeleePower = 1f;
    public float DefaultMeleeHitProbability = 0.66f;

    public virtual float GetMeleePower(int value) => DefaultMeleePower;

    public virtual float GetMeleeHitProbability(int value) => DefaultMeleeHitProbability;

    public virtual bool IsInteractive(SubsystemTerrain subsystemTerrain, int value) => false;

    /// <summary>Drops the block itself (with its data) when a tool of the required level digs it.</summary>
    public virtual void GetDropValues(SubsystemTerrain subsystemTerrain, int oldValue, int newValue, int toolLevel, List<BlockDropValue> dropValues, out bool showDebris)
    {
        showDebris = true;
        if (toolLevel < ToolLevel) return;
        dropValues.Add(new BlockDropValue { Value = Terrain.ReplaceLight(oldValue, 0), Count = 1 });
    }

    public virtual BlockDebrisParticleSystem CreateDebrisParticleSystem(SubsystemTerrain subsystemTerrain, Vector3 position, int value, float strength)
    {
        return new BlockDebrisParticleSystem(subsystemTerrain, position, strength);
    }
}
