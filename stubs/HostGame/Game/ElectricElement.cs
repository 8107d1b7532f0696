// Stand-in for the host game's ElectricElement (members the mods call): one circuit element on one or more cell faces.
namespace Game;

public class ElectricElement
{
    public ElectricElement(SubsystemElectricity subsystemElectricity, IEnumerable<CellFace> cellFaces)
    {
        SubsystemElectricity = subsystemElectricity;
        CellFaces = new List<CellFace>(cellFaces);
    }

    public ElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace)
        : this(subsystemElectricity, new[] { cellFace })
    {
    }

    public SubsystemElectricity SubsystemElectricity { get; }
    public List<CellFace> CellFaces { get; }
    public List<ElectricConnection> Connections { get; } = new List<ElectricConnection>();

    /// <summary>A voltage counts as a high signal from one half up.</summary>
    public static bool IsSignalHigh(float voltage) => voltage >= 0.5f;

    public virtual float GetOutputVoltage(int face) => 0f;

    /// <summary>Returns true when the outputs changed, so the neighbours are simulated next.</summary>
    public virtual bool Simulate() => false;

    public virtual void OnAdded() { }
    public virtual void OnRemoved() { }
    public virtual void OnNeighborBlockChanged(CellFace cellFace, int neighborX, int neighborY, int neighborZ) { }
}
