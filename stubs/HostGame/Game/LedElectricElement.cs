// Stand-in for the host game's LedElectricElement (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class LedElectricElement : ElectricElement
{
    private float m_voltage;
    private GlowPoint m_glowPoint = new GlowPoint();
    private Color m_color = Color.White;

    public LedElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    /// <summary>Takes the highest voltage its connected neighbours put out; lit (its colour) when that is high. It has no outputs, so it never reports a change.</summary>
    public override bool Simulate()
    {
        float voltage = 0f;
        foreach (ElectricConnection connection in Connections)
        {
            if (connection.NeighborConnectorType != ElectricConnectorType.Input) voltage = MathF.Max(voltage, connection.NeighborElectricElement.GetOutputVoltage(connection.NeighborConnectorFace));
        }
        m_voltage = voltage;
        m_glowPoint.Color = IsSignalHigh(voltage) ? m_color : Color.Transparent;
        return false;
    }
}
