// Stand-in for the host game's RotateableElectricElement (members the mods call; private fields read by name).
namespace Game;

public class RotateableElectricElement : ElectricElement
{
    public RotateableElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
