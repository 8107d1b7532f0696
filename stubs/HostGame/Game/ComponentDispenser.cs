// Stand-in for the host game's ComponentDispenser (members the mods call): a dispenser's slots.
namespace Game;

public class ComponentDispenser : ComponentInventoryBase
{
}
