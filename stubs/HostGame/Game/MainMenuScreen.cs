// Stand-in for the host game's MainMenuScreen (members the mods call): the first screen, with a PLAY and a QUIT button.
using System.Xml.Linq;

namespace Game;

public class MainMenuScreen : Screen
{
    public MainMenuScreen()
    {
        LoadContents(this, ContentManager.Get<XElement>("Screens/MainMenuScreen"));
    }

    public override void Update()
    {
        if (Children.Find<ButtonWidget>("Play").IsClicked) ScreensManager.SwitchScreen("Play");
        if (Children.Find<ButtonWidget>("Quit").IsClicked) Program.RequestQuit();
    }
}
