// Stand-in for the host game's EditTruthTableDialog (members the mods call): edits a truth table; the handler hears whether it was accepted.
namespace Game;

public class EditTruthTableDialog : Dialog
{
    private readonly Action<bool> m_handler;

    public EditTruthTableDialog(TruthTableData truthTableData, Action<bool> handler)
    {
        TruthTableData = truthTableData;
        m_handler = handler;
    }

    public TruthTableData TruthTableData { get; }

    /// <summary>Closes the dialog and reports the choice.</summary>
    public void Dismiss(bool accepted)
    {
        DialogsManager.HideDialog(this);
        m_handler?.Invoke(accepted);
    }
}
