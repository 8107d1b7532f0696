// Stand-in for the host game's PlayerModelWidget (members the mods call): the skin preview of a player.
namespace Game;

public class PlayerModelWidget : Widget
{
    public string CharacterSkinName { get; set; } = null!;
}
