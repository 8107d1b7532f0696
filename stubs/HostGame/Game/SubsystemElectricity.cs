// Stand-in for the host game's SubsystemElectricity (members the mods call; private fields and methods reached by name): the circuit elements of the world, one circuit step (of 0.01 s) per update when the time allows.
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

    /// <summary>Registers an element under each of its cell faces, joins it to the elements of the cells next to its
    /// faces (the stand-in's wiring: touching elements are connected), and simulates it and them on the next step.</summary>
    public void AddElectricElement(ElectricElement electricElement)
    {
        m_electricElements[electricElement] = true;
        foreach (CellFace cellFace in electricElement.CellFaces) m_electricElementsByCellFace[cellFace] = electricElement;
        foreach (CellFace cellFace in electricElement.CellFaces)
        {
            for (int direction = 0; direction < 6; direction++)
            {
                Point3 p = cellFace.Point + CellFace.FaceToPoint3(direction);
                for (int face = 0; face < 6; face++)
                {
                    ElectricElement neighbor = GetElectricElement(p.X, p.Y, p.Z, face);
                    if (neighbor == null || neighbor == electricElement || electricElement.Connections.Any(c => c.NeighborElectricElement == neighbor)) continue;
                    var neighborFace = new CellFace(p.X, p.Y, p.Z, face);
                    electricElement.Connections.Add(new ElectricConnection { CellFace = cellFace, ConnectorFace = direction, ConnectorType = ElectricConnectorType.InputOutput, NeighborElectricElement = neighbor, NeighborCellFace = neighborFace, NeighborConnectorFace = CellFace.OppositeFace(direction), NeighborConnectorType = ElectricConnectorType.InputOutput });
                    neighbor.Connections.Add(new ElectricConnection { CellFace = neighborFace, ConnectorFace = CellFace.OppositeFace(direction), ConnectorType = ElectricConnectorType.InputOutput, NeighborElectricElement = electricElement, NeighborCellFace = cellFace, NeighborConnectorFace = direction, NeighborConnectorType = ElectricConnectorType.InputOutput });
                    QueueElectricElementForSimulation(neighbor, CircuitStep + 1);
                }
            }
        }
        electricElement.OnAdded();
        QueueElectricElementForSimulation(electricElement, CircuitStep + 1);
    }

    /// <summary>Takes an element off its cell faces and wires (also one that was taken out of the element table for a while).</summary>
    public void RemoveElectricElement(ElectricElement electricElement)
    {
        bool onFaces = electricElement.CellFaces.Any(f => m_electricElementsByCellFace.TryGetValue(f, out var e) && ReferenceEquals(e, electricElement));
        if (!m_electricElements.Remove(electricElement) && !onFaces) return;
        foreach (CellFace cellFace in electricElement.CellFaces)
        {
            if (m_electricElementsByCellFace.TryGetValue(cellFace, out var e) && ReferenceEquals(e, electricElement)) m_electricElementsByCellFace.Remove(cellFace);
        }
        foreach (var list in m_futureSimulateLists.Values) list.Remove(electricElement);
        foreach (ElectricConnection connection in electricElement.Connections)
        {
            connection.NeighborElectricElement.Connections.RemoveAll(c => c.NeighborElectricElement == electricElement);
            QueueElectricElementForSimulation(connection.NeighborElectricElement, CircuitStep + 1);
        }
        electricElement.Connections.Clear();
        electricElement.OnRemoved();
    }

    /// <summary>Brings the elements up to date with the blocks, then runs a circuit step for each step's time that
    /// has built up (at most 0.1 s of it per update).</summary>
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
        if (SubsystemTerrain?.TerrainUpdater != null) SubsystemTerrain.TerrainUpdater.ChunkInitialized += OnChunkInitialized;
    }

    /// <summary>A chunk was generated with the world's saved cells: each block in it that makes a circuit element gets one.</summary>
    private void OnChunkInitialized(TerrainChunk chunk)
    {
        for (int x = 0; x < 16; x++)
            for (int z = 0; z < 16; z++)
                for (int y = 0; y < TerrainChunk.Height; y++)
                {
                    if (BlocksManager.Blocks[Terrain.ExtractContents(chunk.GetCellValueFast(x, y, z))] is IElectricElementBlock)
                        OnElectricElementBlockGenerated(chunk.Origin.X + x, y, chunk.Origin.Y + z);
                }
    }
}
