// Stand-in for the host game's SignData (members the mods call): the text lines, their colours and the link of a sign.
using Engine;

namespace Game;

public class SignData
{
    public string[] Lines = new string[4];
    public Color[] Colors = new Color[4];
    public string Url = "";
}
