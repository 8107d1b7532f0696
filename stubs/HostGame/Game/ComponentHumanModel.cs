// Stand-in for the host game's ComponentHumanModel (members the mods call; private fields read by name): the human model's rowing arms.
namespace Game;

public class ComponentHumanModel : ComponentCreatureModel
{
    private bool m_rowLeft;
    private bool m_rowRight;
}
