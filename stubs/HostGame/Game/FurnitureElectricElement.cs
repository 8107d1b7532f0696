// Stand-in for the host game's FurnitureElectricElement (members the mods call; private fields read by name).
namespace Game;

public class FurnitureElectricElement : ElectricElement
{
    public FurnitureElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
