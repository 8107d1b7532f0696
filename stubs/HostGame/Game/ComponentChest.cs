// Stand-in for the host game's ComponentChest (members the mods call): a chest's slots (the "Chest" template's 16 unless its values say otherwise).
using TemplatesDatabase;

namespace Game;

public class ComponentChest : ComponentInventoryBase
{
    protected override void Load(ValuesDictionary valuesDictionary)
    {
        if (!valuesDictionary.ContainsKey("SlotsCount")) valuesDictionary.SetValue("SlotsCount", 16);
        base.Load(valuesDictionary);
    }
}
