// Stand-in for the host game's CounterElectricElement (members the mods call; private fields read by name).
namespace Game;

public class CounterElectricElement : RotateableElectricElement
{
    private int m_counter;
    private bool m_overflow;
    private bool m_plusAllowed;
    private bool m_minusAllowed;
    private bool m_resetAllowed;

    public CounterElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
