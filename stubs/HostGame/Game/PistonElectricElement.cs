// Stand-in for the host game's PistonElectricElement (members the mods call; private fields read by name).
namespace Game;

public class PistonElectricElement : ElectricElement
{
    private float m_voltage;

    public PistonElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    /// <summary>Takes the highest voltage its connected neighbours put out and asks the piston behaviour to extend the
    /// piston while that is high and retract it while low. It has no outputs, so it never reports a change.</summary>
    public override bool Simulate()
    {
        float voltage = 0f;
        foreach (ElectricConnection connection in Connections)
        {
            if (connection.NeighborConnectorType != ElectricConnectorType.Input) voltage = MathF.Max(voltage, connection.NeighborElectricElement.GetOutputVoltage(connection.NeighborConnectorFace));
        }
        m_voltage = voltage;
        SubsystemElectricity.Project.FindSubsystem<SubsystemPistonBlockBehavior>(false)?.AdvancePiston(CellFaces[0].Point, IsSignalHigh(voltage));
        return false;
    }
}
