// Stand-in for the host game's PlayerScreen (members the mods call; private fields read by name): the screen where a player slot's name and skin are edited.
namespace Game;

public class PlayerScreen : Screen
{
    private PlayerData m_playerData = null!;

    public PlayerScreen()
    {
        Children.Add(new PlayerModelWidget { Name = "Model" });
    }

    /// <summary>The edited PlayerData is the first PlayerData among the parameters.</summary>
    public override void Enter(object[] parameters)
    {
        m_playerData = parameters.OfType<PlayerData>().FirstOrDefault()!;
        if (Children.Find<PlayerModelWidget>("Model", false) is { } model) model.CharacterSkinName = m_playerData?.CharacterSkinName!;
    }
}
