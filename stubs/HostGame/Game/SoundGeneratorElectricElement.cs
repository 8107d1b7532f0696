// Stand-in for the host game's SoundGeneratorElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SoundGeneratorElectricElement : RotateableElectricElement
{
    public SoundGeneratorElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
