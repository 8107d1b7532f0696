// Stand-in for the host game's SwitchFurnitureElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SwitchFurnitureElectricElement : FurnitureElectricElement
{
    private float m_voltage;

    public SwitchFurnitureElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
