// Stand-in for the host game's ComponentBlockEntity (members the mods call): ties an entity (a chest, a furnace…) to its block cell.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentBlockEntity : Component
{
    public Point3 Coordinates { get; set; }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        Coordinates = valuesDictionary.GetValue("Coordinates", Point3.Zero);
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        valuesDictionary.SetValue("Coordinates", Coordinates);
    }
}
