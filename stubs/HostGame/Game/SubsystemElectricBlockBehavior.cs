// Stand-in for the host game's behaviour of circuit blocks (nothing in the mods calls it by name): it tells SubsystemElectricity
// when a block that makes a circuit element is added, changed or removed, and flips a switch that is interacted with.
using TemplatesDatabase;

namespace Game;

public class SubsystemElectricBlockBehavior : SubsystemBlockBehavior
{
    public SubsystemElectricity SubsystemElectricity { get; private set; } = null!;

    /// <summary>Every block that makes a circuit element.</summary>
    public override int[] HandledBlocks => Enumerable.Range(0, BlocksManager.Blocks.Length).Where(i => BlocksManager.Blocks[i] is IElectricElementBlock).ToArray();

    public override void OnBlockAdded(int value, int oldValue, int x, int y, int z) => SubsystemElectricity.OnElectricElementBlockAdded(x, y, z);

    public override void OnBlockModified(int value, int oldValue, int x, int y, int z) => SubsystemElectricity.OnElectricElementBlockModified(x, y, z);

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z) => SubsystemElectricity.OnElectricElementBlockRemoved(x, y, z);

    /// <summary>A switch's lever turns over with a click (the cell changes, so its element is made again with the new voltage).</summary>
    public override bool OnInteract(TerrainRaycastResult raycastResult, ComponentMiner componentMiner)
    {
        CellFace cell = raycastResult.CellFace;
        int value = SubsystemTerrain.Terrain.GetCellValue(cell.X, cell.Y, cell.Z);
        if (Terrain.ExtractContents(value) != SwitchBlock.Index) return false;
        SubsystemTerrain.ChangeCell(cell.X, cell.Y, cell.Z, SwitchBlock.SetLeverState(value, !SwitchBlock.GetLeverState(value)));
        SubsystemElectricity.SubsystemAudio?.PlaySound("Audio/Click", 1f, 0f, new Engine.Vector3(cell.X, cell.Y, cell.Z), 2f, true);
        return true;
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        SubsystemElectricity = Project.FindSubsystem<SubsystemElectricity>(true);
    }
}
