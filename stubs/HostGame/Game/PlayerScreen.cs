// Stand-in for the host game's PlayerScreen (members the mods call; private fields read by name): the screen where a player slot's name and skin are edited.
namespace Game;

public class PlayerScreen : Screen
{
    private PlayerData m_playerData = null!;
    private readonly TextBoxWidget m_nameTextBox = new() { Name = "Name" };
    private readonly PlayerModelWidget m_playerModel = new() { Name = "Model" };
    private readonly ButtonWidget m_characterSkinButton = new BevelledButtonWidget { Name = "CharacterSkinButton", Size = new Engine.Vector2(420f, 60f) };
    private readonly ButtonWidget m_doneButton = new BevelledButtonWidget { Name = "DoneButton", Text = "DONE", Size = new Engine.Vector2(420f, 60f) };

    public PlayerScreen()
    {
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(m_nameTextBox);
        panel.Children.Add(m_playerModel);
        panel.Children.Add(m_characterSkinButton);
        panel.Children.Add(m_doneButton);
        Children.Add(panel);
        // The typed name is the player's when the box loses focus and the name is valid.
        m_nameTextBox.FocusLost += box => { if (m_playerData != null && PlayerData.VerifyName(box.Text.Trim())) m_playerData.Name = box.Text.Trim(); };
    }

    /// <summary>The edited PlayerData is the first PlayerData among the parameters.</summary>
    public override void Enter(object[] parameters)
    {
        m_playerData = parameters.OfType<PlayerData>().FirstOrDefault()!;
        CharacterSkinsManager.UpdateCharacterSkinsList();
        m_nameTextBox.Text = m_playerData?.Name ?? "";
        m_playerModel.CharacterSkinName = m_playerData?.CharacterSkinName!;
        m_characterSkinButton.Text = "SKIN: " + m_playerModel.CharacterSkinName;
    }

    /// <summary>The skin button steps the preview through the skins (built-in, then data:/CharacterSkins); DONE or Escape goes back.</summary>
    public override void Update()
    {
        if (m_characterSkinButton.IsClicked)
        {
            List<string> names = CharacterSkinsManager.CharacterSkinsNames.ToList();
            m_playerModel.CharacterSkinName = names[(names.IndexOf(m_playerModel.CharacterSkinName) + 1) % names.Count];
            m_characterSkinButton.Text = "SKIN: " + m_playerModel.CharacterSkinName;
        }
        if (m_doneButton.IsClicked || Input.Back) ScreensManager.SwitchScreen(ScreensManager.PreviousScreen);
    }
}
