// Stand-in for the host game's TruthTableCircuitElectricElement (members the mods call): the element a truth table gate makes.
namespace Game;

public class TruthTableCircuitElectricElement : ElectricElement
{
    private float m_voltage;

    public TruthTableCircuitElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
