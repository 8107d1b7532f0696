// Stand-in for the host game's TruthTableData (members the mods call): 16 output levels (0-15), one per input combination.
namespace Game;

public class TruthTableData : IEditableItemData
{
    public byte[] Data { get; } = new byte[16];

    public IEditableItemData Copy()
    {
        var copy = new TruthTableData();
        Array.Copy(Data, copy.Data, Data.Length);
        return copy;
    }

    /// <summary>One hexadecimal digit per entry; missing digits are 0.</summary>
    public void LoadString(string data)
    {
        for (int i = 0; i < Data.Length; i++)
            Data[i] = i < data.Length ? (byte)Convert.ToInt32(data[i].ToString(), 16) : (byte)0;
    }

    public string SaveString()
    {
        var chars = new char[Data.Length];
        for (int i = 0; i < Data.Length; i++) chars[i] = "0123456789ABCDEF"[Data[i] & 15];
        return new string(chars);
    }
}
