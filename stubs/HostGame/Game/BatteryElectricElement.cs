// Stand-in for the host game's BatteryElectricElement (members the mods call; private fields read by name).
namespace Game;

public class BatteryElectricElement : ElectricElement
{
    public BatteryElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
