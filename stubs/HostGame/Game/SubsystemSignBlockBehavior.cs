// Stand-in for the host game's SubsystemSignBlockBehavior (members the mods call; private fields read by name): the text of every sign, by cell.
using Engine;

namespace Game;

public class SubsystemSignBlockBehavior : SubsystemBlockBehavior
{
    private Dictionary<Point3, SignData> m_textsByPoint = new();

    public override int[] HandledBlocks => new[] { SignBlock.Index };

    public SignData GetSignData(Point3 point) => m_textsByPoint.TryGetValue(point, out SignData? data) ? data : null!;

    public void SetSignData(Point3 point, string[] lines, Color[] colors, string url)
    {
        m_textsByPoint[point] = new SignData { Lines = (string[])lines.Clone(), Colors = (Color[])colors.Clone(), Url = url };
    }

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
    {
        m_textsByPoint.Remove(new Point3(x, y, z));
    }

    /// <summary>Interacting with a sign opens its edit dialog in the player's GUI.</summary>
    public override bool OnInteract(TerrainRaycastResult raycastResult, ComponentMiner componentMiner)
    {
        CellFace cell = raycastResult.CellFace;
        DialogsManager.ShowDialog(componentMiner.ComponentPlayer?.GuiWidget!, new EditSignDialog(this, new Point3(cell.X, cell.Y, cell.Z)));
        return true;
    }
}
