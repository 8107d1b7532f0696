// Stand-in for the host game's SubsystemElectricity (members the mods call; private fields and methods reached by name): the circuit elements of the world, stepped 100 times a game second.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemElectricity : Subsystem, IUpdateable
{
    public const float CircuitStepDuration = 0.01f;

    private Dictionary<ElectricElement, bool> m_electricElements = new Dictionary<ElectricElement, bool>();
    private Dictionary<CellFace, ElectricElement> m_electricElementsByCellFace = new Dictionary<CellFace, ElectricElement>();
    /// <summary>Elements to simulate, by the circuit step they are due at.</summary>
    private Dictionary<int, Dictionary<ElectricElement, bool>> m_futureSimulateLists = new Dictionary<int, Dictionary<ElectricElement, bool>>();
    /// <summary>The elements being simulated in the current step (null between steps).</summary>
    private Dictionary<ElectricElement, bool>? m_nextStepSimulateList;
    private Dictionary<Point3, float> m_persistentElementsVoltages = new Dictionary<Point3, float>();
    /// <summary>Cells whose blocks changed; their elements are made again by UpdateElectricElements.</summary>
    private Dictionary<Point3, bool> m_pointsToUpdate = new Dictionary<Point3, bool>();
    private float m_remainingSimulationTime;

    // Written by name (ModifyParentField) as well as read, so these are fields.
    public int CircuitStep;
    public int FrameStartCircuitStep;

    public SubsystemTerrain SubsystemTerrain { get; private set; } = null!;
    public SubsystemAudio SubsystemAudio { get; private set; } = null!;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public ElectricElement GetElectricElement(int x, int y, int z, int mountingFace)
    {
        m_electricElementsByCellFace.TryGetValue(new CellFace(x, y, z, mountingFace), out ElectricElement? element);
        return element!;
    }

    /// <summary>The element is simulated at that step (the next step at the earliest).</summary>
    public void QueueElectricElementForSimulation(ElectricElement electricElement, int circuitStep)
    {
        circuitStep = Math.Max(circuitStep, CircuitStep + 1);
        if (!m_futureSimulateLists.TryGetValue(circuitStep, out var list))
        {
            list = new Dictionary<ElectricElement, bool>();
            m_futureSimulateLists.Add(circuitStep, list);
        }
        list[electricElement] = true;
    }

    public void WritePersistentVoltage(Point3 point, float voltage) => m_persistentElementsVoltages[point] = voltage;

    public float? ReadPersistentVoltage(Point3 point) => m_persistentElementsVoltages.TryGetValue(point, out float v) ? v : null;

    public void OnElectricElementBlockGenerated(int x, int y, int z) => m_pointsToUpdate[new Point3(x, y, z)] = true;

    public void OnElectricElementBlockAdded(int x, int y, int z) => m_pointsToUpdate[new Point3(x, y, z)] = true;

    public void OnElectricElementBlockRemoved(int x, int y, int z) => m_pointsToUpdate[new Point3(x, y, z)] = true;

    public void OnElectricElementBlockModified(int x, int y, int z) => m_pointsToUpdate[new Point3(x, y, z)] = true;

    /// <summary>Registers an element under each of its cell faces and simulates it on the next step.</summary>
    public void AddElectricElement(ElectricElement electricElement)
    {
        m_electricElements[electricElement] = true;
        foreach (CellFace cellFace in electricElement.CellFaces) m_electricElementsByCellFace[cellFace] = electricElement;
        electricElement.OnAdded();
        QueueElectricElementForSimulation(electricElement, CircuitStep + 1);
    }

    public void RemoveElectricElement(ElectricElement electricElement)
    {
        if (!m_electricElements.Remove(electricElement)) return;
        foreach (CellFace cellFace in electricElement.CellFaces)
        {
            if (m_electricElementsByCellFace.TryGetValue(cellFace, out var e) && ReferenceEquals(e, electricElement)) m_electricElementsByCellFace.Remove(cellFace);
        }
        foreach (var list in m_futureSimulateLists.Values) list.Remove(electricElement);
        electricElement.OnRemoved();
    }

    /// <summary>Brings the elements up to date with the blocks, then runs the circuit steps the time allows.</summary>
    public void Update(float dt)
    {
        FrameStartCircuitStep = CircuitStep;
        UpdateElectricElements();
        m_remainingSimulationTime = MathF.Min(m_remainingSimulationTime + dt, 0.1f);
        while (m_remainingSimulationTime >= CircuitStepDuration)
        {
            SimulateStep();
            m_remainingSimulationTime -= CircuitStepDuration;
        }
    }

    /// <summary>The elements of every changed cell are made again from its block.</summary>
    private void UpdateElectricElements()
    {
        if (m_pointsToUpdate.Count == 0) return;
        var points = new List<Point3>(m_pointsToUpdate.Keys);
        m_pointsToUpdate.Clear();
        foreach (Point3 point in points)
        {
            for (int face = 0; face < 6; face++)
            {
                ElectricElement element = GetElectricElement(point.X, point.Y, point.Z, face);
                if (element != null) RemoveElectricElement(element);
            }
            Terrain? terrain = SubsystemTerrain?.Terrain;
            if (terrain == null || !terrain.IsCellValid(point.X, point.Y, point.Z)) continue;
            int value = terrain.GetCellValue(point.X, point.Y, point.Z);
            int contents = Terrain.ExtractContents(value);
            if (BlocksManager.Blocks[contents] is not IElectricElementBlock block) continue;
            ElectricElement created = block.CreateElectricElement(this, value, point.X, point.Y, point.Z);
            if (created != null) AddElectricElement(created);
        }
    }

    /// <summary>One circuit step: simulates the elements due; one whose outputs changed queues its neighbours.</summary>
    private void SimulateStep()
    {
        CircuitStep++;
        m_futureSimulateLists.Remove(CircuitStep, out m_nextStepSimulateList);
        if (m_nextStepSimulateList != null)
        {
            foreach (ElectricElement element in m_nextStepSimulateList.Keys)
            {
                if (!m_electricElements.ContainsKey(element) || !element.Simulate()) continue;
                foreach (ElectricConnection connection in element.Connections)
                {
                    if (connection.NeighborElectricElement != null) QueueElectricElementForSimulation(connection.NeighborElectricElement, CircuitStep + 1);
                }
            }
        }
        m_nextStepSimulateList = null;
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        SubsystemTerrain = Project.FindSubsystem<SubsystemTerrain>(false);
        SubsystemAudio = Project.FindSubsystem<SubsystemAudio>(false);
    }
}
