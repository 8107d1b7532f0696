// Stand-in for the host game's DispenserElectricElement (members the mods call; private fields read by name).
namespace Game;

public class DispenserElectricElement : ElectricElement
{
    public DispenserElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
