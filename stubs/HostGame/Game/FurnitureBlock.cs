// Stand-in for the host game's FurnitureBlock (members the mods call): a placed furniture piece (data: design index bits 0-9, shadow bits 10-11, light bit 12).
namespace Game;

public class FurnitureBlock : Block
{
    public const int Index = 227;

    public static int GetDesignIndex(int data) => data & 1023;

    public static int SetDesignIndex(int data, int designIndex, int shadowStrengthFactor, bool isLightEmitter)
    {
        data = (data & ~1023) | (designIndex & 1023);
        data = (data & ~0xC00) | ((shadowStrengthFactor & 3) << 10);
        return isLightEmitter ? data | 0x1000 : data & ~0x1000;
    }

    /// <summary>The stand-in crafts no furniture.</summary>
    public virtual CraftingRecipe GetAdHocCraftingRecipe(SubsystemTerrain subsystemTerrain, string[] ingredients, float heatLevel, float playerLevel) => null!;
}
