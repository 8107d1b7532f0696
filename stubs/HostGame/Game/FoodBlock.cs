// Stand-in for the host game's FoodBlock (members the mods call): the base of food items.
namespace Game;

public class FoodBlock : Block
{
}
