// Stand-in for the host game's EditMemoryBankDialog (members the mods call): edits a memory bank; the handler runs when it is accepted.
namespace Game;

public class EditMemoryBankDialog : Dialog
{
    private readonly Action m_handler;

    public EditMemoryBankDialog(MemoryBankData memoryBankData, Action handler)
    {
        MemoryBankData = memoryBankData;
        m_handler = handler;
    }

    public MemoryBankData MemoryBankData { get; }

    /// <summary>Closes the dialog; the handler runs only when accepted.</summary>
    public void Dismiss(bool accepted)
    {
        DialogsManager.HideDialog(this);
        if (accepted) m_handler?.Invoke();
    }
}
