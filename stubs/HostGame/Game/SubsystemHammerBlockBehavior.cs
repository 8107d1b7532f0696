// Stand-in for the host game's SubsystemHammerBlockBehavior (members the mods call): the hammer makes a furniture design of the blocks it hits.
using Engine;
using TemplatesDatabase;

namespace Game;

public class SubsystemHammerBlockBehavior : SubsystemBlockBehavior
{
    /// <summary>A design spans fewer cells than this on each axis.</summary>
    public const int MaxSpan = 16;
    public const int MaxCells = 4096;

    /// <summary>The blocks a design is made of (the same list the mod's client scan uses); other blocks bound it.</summary>
    private static readonly HashSet<int> s_sourceContents = new() { 3, 4, 5, 7, 15, 17, 18, 21, 26, 31, 46, 47, 67, 68, 71, 72, 73, 92, 126, 150, 208 };

    private SubsystemFurnitureBlockBehavior m_subsystemFurnitureBlockBehavior = null!;
    private SubsystemPickables m_subsystemPickables = null!;
    private SubsystemGameInfo m_subsystemGameInfo = null!;

    public override int[] HandledBlocks => new[] { HammerBlock.Index };

    /// <summary>The hit cell and the source blocks joined to it (or, on a furniture block, a copy of its design) make a
    /// design, which the player names in a BuildFurnitureDialog. Accepted, the design is stored (an equal one is
    /// reused), the source cells are destroyed (but in creative mode) and the furniture item (4 to 8 of it, by
    /// resolution) drops one step in front of the player.</summary>
    public override bool OnUse(Ray3 ray, ComponentMiner componentMiner)
    {
        ComponentPlayer player = componentMiner.ComponentPlayer;
        if (player == null || componentMiner.Raycast<TerrainRaycastResult>(ray, RaycastMode.Interaction, true, true, true) is not TerrainRaycastResult raycast) return false;
        CellFace start = raycast.CellFace;
        var cells = new List<Point3>();
        FurnitureDesign? sourceDesign = null;
        FurnitureDesign design;
        if (Terrain.ExtractContents(raycast.Value) == FurnitureBlock.Index)
        {
            sourceDesign = m_subsystemFurnitureBlockBehavior.GetDesign(FurnitureBlock.GetDesignIndex(Terrain.ExtractData(raycast.Value)));
            if (sourceDesign == null)
            {
                player.ComponentGui.DisplaySmallMessage("Unsuitable block found", Color.White, true, false);
                return true;
            }
            design = sourceDesign.Clone();
            design.LinkedDesign = null!;
            design.InteractionMode = FurnitureInteractionMode.None;
            cells.Add(start.Point);
        }
        else
        {
            string? failure = Scan(start.Point, cells);
            if (failure != null)
            {
                player.ComponentGui.DisplaySmallMessage(failure, Color.White, true, false);
                return true;
            }
            Point3 min = cells.Aggregate(Point3.Min), max = cells.Aggregate(Point3.Max);
            int size = Math.Max(Math.Max(max.X - min.X, Math.Max(max.Y - min.Y, max.Z - min.Z)) + 1, 2);
            var values = new int[size * size * size];
            foreach (Point3 p in cells) values[(p.X - min.X) + (p.Y - min.Y) * size + (p.Z - min.Z) * size * size] = Terrain.ReplaceLight(SubsystemTerrain.Terrain.GetCellValue(p.X, p.Y, p.Z), 0);
            design = new FurnitureDesign(SubsystemTerrain);
            design.SetValues(size, values);
            design.Rotate(1, start.Face > 3 ? CellFace.Vector3ToFace(ray.Direction, 3) : CellFace.OppositeFace(start.Face));
            Point3 location = design.Box.Location, space = new Point3(design.Resolution) - (design.Box.Location + design.Box.Size);
            design.Shift(new Point3((space.X - location.X) / 2, -location.Y, (space.Z - location.Z) / 2));
        }
        DialogsManager.ShowDialog(player.GuiWidget, new BuildFurnitureDialog(design, sourceDesign!, accepted =>
        {
            if (accepted) Build(design, cells, player, componentMiner);
        }));
        return true;
    }

    private void Build(FurnitureDesign design, List<Point3> cells, ComponentPlayer player, ComponentMiner componentMiner)
    {
        FurnitureDesign stored = m_subsystemFurnitureBlockBehavior.TryAddDesign(design);
        if (stored == null)
        {
            player.ComponentGui.DisplaySmallMessage("Too many different furniture designs", Color.White, true, false);
            return;
        }
        if (m_subsystemGameInfo.WorldSettings.GameMode != GameMode.Creative)
        {
            foreach (Point3 p in cells) SubsystemTerrain.DestroyCell(0, p.X, p.Y, p.Z, 0, true, true);
        }
        int value = Terrain.MakeBlockValue(FurnitureBlock.Index, 0, FurnitureBlock.SetDesignIndex(0, stored.Index, stored.ShadowStrengthFactor, stored.IsLightEmitter));
        Matrix m = player.ComponentBody.Matrix;
        m_subsystemPickables.AddPickable(value, Math.Clamp(stored.Resolution, 4, 8), m.Translation + m.Forward + Vector3.UnitY, null, null);
        componentMiner.DamageActiveTool(1);
    }

    /// <summary>The source blocks joined (by faces) to the start cell; null, or why there is no design.</summary>
    private string? Scan(Point3 start, List<Point3> cells)
    {
        var visited = new HashSet<Point3>();
        var stack = new Stack<Point3>();
        stack.Push(start);
        while (stack.Count > 0)
        {
            Point3 p = stack.Pop();
            if (!visited.Add(p) || !s_sourceContents.Contains(Terrain.ExtractContents(SubsystemTerrain.Terrain.GetCellValue(p.X, p.Y, p.Z)))) continue;
            cells.Add(p);
            Point3 min = cells.Aggregate(Point3.Min), max = cells.Aggregate(Point3.Max);
            if (cells.Count > MaxCells || max.X - min.X >= MaxSpan || max.Y - min.Y >= MaxSpan || max.Z - min.Z >= MaxSpan) return "Furniture design is too large";
            for (int face = 0; face < 6; face++) stack.Push(p + CellFace.FaceToPoint3(face));
        }
        return cells.Count == 0 ? "No suitable blocks found" : null;
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        m_subsystemFurnitureBlockBehavior = Project.FindSubsystem<SubsystemFurnitureBlockBehavior>(true);
        m_subsystemPickables = Project.FindSubsystem<SubsystemPickables>(true);
        m_subsystemGameInfo = Project.FindSubsystem<SubsystemGameInfo>(true);
    }
}
