// Stand-in for the host game's ComponentChest (members the mods call): a chest's slots.
namespace Game;

public class ComponentChest : ComponentInventoryBase
{
}
