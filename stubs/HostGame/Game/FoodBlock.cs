// Stand-in for the host game's FoodBlock (members the mods call): the base of food items; also the stand-in's one food item, rotten when its data is not 0.
namespace Game;

public class FoodBlock : Block
{
    /// <summary>The stand-in's food item (its own number).</summary>
    public const int Index = 176;

    public static bool IsRotten(int value) => Terrain.ExtractData(value) != 0;
}
