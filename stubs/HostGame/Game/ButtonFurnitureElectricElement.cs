// Stand-in for the host game's ButtonFurnitureElectricElement (members the mods call; private fields read by name).
namespace Game;

public class ButtonFurnitureElectricElement : FurnitureElectricElement
{
    private float m_voltage;
    private bool m_wasPressed;

    public ButtonFurnitureElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
