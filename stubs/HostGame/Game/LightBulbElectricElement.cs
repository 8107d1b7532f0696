// Stand-in for the host game's LightBulbElectricElement (members the mods call; private fields read by name).
namespace Game;

public class LightBulbElectricElement : ElectricElement
{
    public LightBulbElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
