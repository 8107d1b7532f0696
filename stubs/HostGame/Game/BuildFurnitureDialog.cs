// Stand-in for the host game's BuildFurnitureDialog (members the mods call): names a new furniture design; the handler hears whether it was accepted.
namespace Game;

public class BuildFurnitureDialog : Dialog
{
    private readonly Action<bool> m_handler;

    public BuildFurnitureDialog(FurnitureDesign design, FurnitureDesign sourceDesign, Action<bool> handler)
    {
        Design = design;
        SourceDesign = sourceDesign;
        m_handler = handler;
    }

    public FurnitureDesign Design { get; }
    public FurnitureDesign SourceDesign { get; }

    /// <summary>Closes the dialog and reports the choice.</summary>
    public void Dismiss(bool accepted)
    {
        DialogsManager.HideDialog(this);
        m_handler?.Invoke(accepted);
    }
}
