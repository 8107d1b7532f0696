// Stand-in for the host game's ComponentFurnace (members the mods call; private fields read and written by name): a furnace's slots, heat and smelting progress (nothing is smelted here).
namespace Game;

public class ComponentFurnace : ComponentInventoryBase
{
    private float m_heatLevel;
    private float m_smeltingProgress;
    private float m_fireTimeRemaining;

    public float HeatLevel => m_heatLevel;
    public float SmeltingProgress => m_smeltingProgress;
}
