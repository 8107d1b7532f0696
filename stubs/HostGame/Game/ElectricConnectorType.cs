// Stand-in for the host game's ElectricConnectorType (members the mods call).
namespace Game;

public enum ElectricConnectorType
{
    Output,
    Input,
    InputOutput
}
