// Stand-in for the host game's IElectricWireElementBlock (members the mods call): a wire block, with the faces its wires connect on.
namespace Game;

public interface IElectricWireElementBlock : IElectricElementBlock
{
    int GetConnectedWireFacesMask(int value, int face);
}
