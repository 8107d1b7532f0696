// Stand-in for the host game's GunpowderKegElectricElement (members the mods call; private fields read by name).
namespace Game;

public class GunpowderKegElectricElement : ElectricElement
{
    public GunpowderKegElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
