// Stand-in for the host game's SignElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SignElectricElement : ElectricElement
{
    public SignElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
