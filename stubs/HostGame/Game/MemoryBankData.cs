// Stand-in for the host game's MemoryBankData (members the mods call): up to 256 stored levels (0-15) and the last output.
using Engine;

namespace Game;

public class MemoryBankData : IEditableItemData
{
    public DynamicArray<byte> Data { get; } = new DynamicArray<byte>();
    public byte LastOutput { get; set; }

    public IEditableItemData Copy()
    {
        var copy = new MemoryBankData { LastOutput = LastOutput };
        copy.Data.AddRange(Data);
        return copy;
    }

    /// <summary>One hexadecimal digit per stored level, then ';' and the last output.</summary>
    public void LoadString(string data)
    {
        Data.Clear();
        string[] parts = data.Split(';');
        foreach (char c in parts[0]) Data.Add((byte)Convert.ToInt32(c.ToString(), 16));
        LastOutput = parts.Length > 1 && parts[1].Length > 0 ? (byte)Convert.ToInt32(parts[1], 16) : (byte)0;
    }

    public string SaveString()
    {
        var chars = new char[Data.Count];
        for (int i = 0; i < Data.Count; i++) chars[i] = "0123456789ABCDEF"[Data.Array[i] & 15];
        return new string(chars) + ";" + "0123456789ABCDEF"[LastOutput & 15];
    }
}
