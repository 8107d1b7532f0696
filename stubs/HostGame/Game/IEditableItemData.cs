// Stand-in for the host game's IEditableItemData (members the mods call): the data an editable block or item carries.
namespace Game;

public interface IEditableItemData
{
    IEditableItemData Copy();
    void LoadString(string data);
    string SaveString();
}
