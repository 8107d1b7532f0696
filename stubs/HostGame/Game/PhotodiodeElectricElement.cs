// Stand-in for the host game's PhotodiodeElectricElement (members the mods call; private fields read by name).
namespace Game;

public class PhotodiodeElectricElement : ElectricElement
{
    private float m_voltage;

    public PhotodiodeElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
