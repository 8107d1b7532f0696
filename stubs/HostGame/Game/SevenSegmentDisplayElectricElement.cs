// Stand-in for the host game's SevenSegmentDisplayElectricElement (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class SevenSegmentDisplayElectricElement : ElectricElement
{
    private float m_voltage;
    private GlowPoint[] m_glowPoints = CreateGlowPoints(7);
    private int[] m_patterns = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F, 0x77, 0x7C, 0x39, 0x5E, 0x79, 0x71 };
    private Color m_color = Color.White;

    public SevenSegmentDisplayElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    private static GlowPoint[] CreateGlowPoints(int count)
    {
        var points = new GlowPoint[count];
        for (int i = 0; i < count; i++) points[i] = new GlowPoint();
        return points;
    }
}
