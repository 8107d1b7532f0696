using System;
using System.Xml.Linq;

using Game;

using SuAPI;

namespace LanriZo.UI
{
    /// <summary>
    /// Adds an explicit MULTIPLAYER action to the main menu without replacing PLAY.
    /// The button opens the existing browser screen; no network work starts eagerly.
    /// </summary>
    public sealed class MultiplayerMainMenuExtension : ScreenExtension<MainMenuScreen>
    {
        private ButtonWidget m_button;

        public MultiplayerMainMenuExtension(MainMenuScreen host) : base(host)
        {
        }

        public override void Attached()
        {
            // Copies the stock Play button definition so the new button matches it, then places it
            // beside Play.
            var parent = this.Host.Children.Find<ButtonWidget>("Play", true)?.ParentWidget;
            var screenXml = ContentManager.Get<XElement>("Screens/MainMenuScreen");
            var playElement = System.Linq.Enumerable.FirstOrDefault(
                screenXml.DescendantsAndSelf(),
                element => (string)element.Attribute("Name") == "Play");
            // If either is missing, no button is added and Update only runs the base update.
            if (parent == null || playElement == null)
            {
                return;
            }

            var element = new XElement(playElement);
            // Renamed so lookups for "Play" still find the original button.
            element.SetAttributeValue("Name", "LanriZo.MainMenu");
            element.SetAttributeValue("Text", "MULTIPLAYER");
            this.m_button = Widget.LoadWidget(this.Host, element, null) as ButtonWidget;
            if (this.m_button != null)
            {
                parent.Children.Add(this.m_button);
            }
        }

        public override void Update()
        {
            // Passes "LanriZo.Browse" as the Play screen parameter. After switching, the
            // base update is called with false instead of the plain one.
            if (this.m_button?.IsClicked ?? false)
            {
                // The browser creates/starts the UI-only client service explicitly.
                ScreensManager.SwitchScreen("Play", new object[]{ "LanriZo.Browse" });
                base.Update(false);
                return;
            }

            base.Update();
        }

        public override void Detached()
        {
            // Removes the added button from whichever parent holds it.
            this.m_button?.ParentWidget?.Children.Remove(this.m_button);
            this.m_button = null;
            base.Detached();
        }
    }
}
