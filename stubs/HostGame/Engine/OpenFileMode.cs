// Stand-in for the host game's OpenFileMode (members the mods call).
namespace Engine;

public enum OpenFileMode
{
    Read,
    ReadWrite,
    Create,
    CreateOrOpen
}
