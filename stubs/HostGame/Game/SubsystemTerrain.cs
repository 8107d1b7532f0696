// Stand-in for the host game's SubsystemTerrain (members the mods call): the world's terrain, its generator and updater, and cell changes.
// Changed cells are saved to the world folder (Cells.txt) and put back over the generated terrain when the world opens.
using System.Globalization;
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemTerrain : Subsystem, IUpdateable
{
    public const string CellsFileName = "Cells.txt";

    /// <summary>Cells changed since the last ProcessModifiedCells (the mods read it by name).</summary>
    private Dictionary<Point3, bool> m_modifiedCells = new();

    public Terrain Terrain { get; private set; } = null!;
    public TerrainUpdater TerrainUpdater { get; private set; } = null!;
    public ITerrainContentsGenerator TerrainContentsGenerator { get; private set; } = null!;
    public SubsystemGameInfo SubsystemGameInfo { get; private set; } = null!;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Sets a cell and marks it modified, then tells the block behaviours of the old and new contents
    /// (removed and added, or modified when the contents stay); nothing happens when the value is already there.</summary>
    public virtual void ChangeCell(int x, int y, int z, int value, bool updateModificationCounter = true)
    {
        if (!Terrain.IsCellValid(x, y, z)) return;
        int oldValue = Terrain.GetCellValueFast(x, y, z);
        if (oldValue == value) return;
        Terrain.SetCellValueFast(x, y, z, value);
        m_modifiedCells[new Point3(x, y, z)] = true;
        SubsystemBlockBehaviors? behaviors = Project.FindSubsystem<SubsystemBlockBehaviors>();
        if (behaviors == null) return;
        int oldContents = Terrain.ExtractContents(oldValue), contents = Terrain.ExtractContents(value);
        if (oldContents == contents)
        {
            foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(contents)) behavior.OnBlockModified(value, oldValue, x, y, z);
            return;
        }
        foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(oldContents)) behavior.OnBlockRemoved(oldValue, value, x, y, z);
        foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(contents)) behavior.OnBlockAdded(value, oldValue, x, y, z);
    }

    /// <summary>Replaces a cell by <paramref name="newValue"/> (air by default); the stand-in makes no drops or particles.</summary>
    public virtual void DestroyCell(int toolLevel, int x, int y, int z, int newValue, bool noDrop, bool noParticleSystem)
    {
        ChangeCell(x, y, z, newValue);
    }

    /// <summary>Consumes the cells changed since the last call: the block behaviours of each one's six neighbours are told of the change.</summary>
    public virtual void ProcessModifiedCells()
    {
        Point3[] cells = m_modifiedCells.Keys.ToArray();
        m_modifiedCells.Clear();
        SubsystemBlockBehaviors? behaviors = Project.FindSubsystem<SubsystemBlockBehaviors>();
        if (behaviors == null) return;
        foreach (Point3 cell in cells)
        {
            foreach (Point3 d in s_neighbors)
            {
                Point3 n = cell + d;
                if (!Terrain.IsCellValid(n.X, n.Y, n.Z)) continue;
                foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(Terrain.GetCellContentsFast(n.X, n.Y, n.Z)))
                    behavior.OnNeighborBlockChanged(n.X, n.Y, n.Z, cell.X, cell.Y, cell.Z);
            }
        }
    }

    /// <summary>The first cell on the segment that is not air (or that the action accepts, given its value and the distance), or null.</summary>
    public TerrainRaycastResult? Raycast(Vector3 start, Vector3 end, bool useInteractionBoxes, bool skipAirBlocks, Func<int, float, bool> action)
    {
        Vector3 delta = end - start;
        float length = delta.Length();
        int steps = Math.Max((int)MathF.Ceiling(length * 8f), 1);
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = start + delta * (i / (float)steps);
            int x = Terrain.ToCell(p.X), y = Terrain.ToCell(p.Y), z = Terrain.ToCell(p.Z);
            int value = Terrain.GetCellValue(x, y, z);
            float distance = length * i / steps;
            if (action != null ? action(value, distance) : (!skipAirBlocks || Terrain.ExtractContents(value) != 0))
                return new TerrainRaycastResult { Ray = new Ray3(start, length > 0f ? delta / length : Vector3.Zero), Value = value, CellFace = new CellFace(x, y, z, 0), Distance = distance };
        }
        return null;
    }

    private static readonly Point3[] s_neighbors = { new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1) };

    /// <summary>Keeps the chunks around the players ready, then processes this frame's changed cells.</summary>
    public virtual void Update(float dt)
    {
        TerrainUpdater.Update();
        ProcessModifiedCells();
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        SubsystemGameInfo = Project.FindSubsystem<SubsystemGameInfo>(true);
        Terrain = new Terrain();
        TerrainUpdater = new TerrainUpdater(this);
        TerrainContentsGenerator = new TerrainContentsGenerator23(SubsystemGameInfo.WorldSeed);
        string path = Storage.CombinePaths(SubsystemGameInfo.DirectoryName, CellsFileName);
        if (SubsystemGameInfo.DirectoryName.Length > 0 && Storage.FileExists(path))
        {
            var cells = new List<KeyValuePair<Point3, int>>();
            foreach (string line in Storage.ReadAllText(path).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                int[] v = line.Split(' ').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                cells.Add(new KeyValuePair<Point3, int>(new Point3(v[0], v[1], v[2]), v[3]));
            }
            Terrain.LoadModifiedCells(cells);
        }
    }

    /// <summary>Writes every changed cell ("x y z value" per line) to the world folder.</summary>
    protected override void Save(ValuesDictionary valuesDictionary)
    {
        if (SubsystemGameInfo.DirectoryName.Length == 0) return;
        var text = new System.Text.StringBuilder();
        foreach (KeyValuePair<Point3, int> cell in Terrain.ModifiedCells.OrderBy(c => c.Key.X).ThenBy(c => c.Key.Z).ThenBy(c => c.Key.Y))
            text.Append(cell.Key.X).Append(' ').Append(cell.Key.Y).Append(' ').Append(cell.Key.Z).Append(' ').Append(cell.Value).Append('\n');
        Storage.WriteAllText(Storage.CombinePaths(SubsystemGameInfo.DirectoryName, CellsFileName), text.ToString());
    }

    public override void Dispose() => Terrain?.Dispose();
}
