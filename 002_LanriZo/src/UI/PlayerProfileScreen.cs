/*
 * The character-creation screen. Enter reads the callback and the taken names from its parameters,
 * then resets the name, sex (Male), skin list and status. Each Update handles button clicks and
 * then rewrites the three button labels. NAME opens a text dialog whose result is trimmed into the
 * name. SEX toggles and reloads the skins. SKIN cycles through them. Create checks the name, then
 * that a skin exists, then reads a custom skin's bytes. Only after all three pass does it call
 * preserveJoin, switch to Play with the browse parameter and hand the request to the callback, in
 * that order. CANCEL makes the same switch without preserveJoin.
 */
using System;
using System.Linq;
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Players;

namespace LanriZo.UI
{
    /// <summary>
    /// Character creation ("LanriZoPlayerProfile") that PlayerAvatarModule opens when the host
    /// requires a profile. Parameters: the callback (PlayerAvatarModule.OnCharacterCreated) and the
    /// names already taken in the session, which the default name avoids. NAME edits the name, SEX
    /// switches the class, SKIN steps through <see cref="CharacterSkinCatalog.NamesForClass"/>.
    /// CREATE hands a <see cref="PlayerSkinChangeRequest"/> (with the custom skin's bytes) to the
    /// callback and returns to the room browser keeping the join; CANCEL returns without keeping it.
    /// </summary>
    public sealed class PlayerProfileScreen : Screen
    {
        public const string ScreenName = "LanriZoPlayerProfile";

        /// <summary>
        /// May be null; it is only invoked with ?.
        /// </summary>
        private readonly Action m_preserveJoin;
        private readonly BevelledButtonWidget m_nameButton;
        private readonly BevelledButtonWidget m_sexButton;
        private readonly BevelledButtonWidget m_skinButton;
        private readonly BevelledButtonWidget m_createButton;
        private readonly BevelledButtonWidget m_cancelButton;
        private readonly LabelWidget m_status;
        /// <summary>
        /// Null when the first parameter is missing or not this delegate type. Create then still
        /// switches screens but reports to no one.
        /// </summary>
        private Action<PlayerSkinChangeRequest> m_created;
        private string[] m_takenNames = Array.Empty<string>();
        private string m_name = string.Empty;
        private PlayerSex m_sex;
        private string[] m_skins = Array.Empty<string>();
        /// <summary>
        /// It is reset to 0 on every skin reload and advanced modulo the count, so it stays inside
        /// m_skins whenever the list is non-empty.
        /// </summary>
        private int m_skinIndex;

        /// <param name="preserveJoin">Keeps the running join on the next Play entry (SessionModule.PreserveJoinOnNextPlayEnter).</param>
        public PlayerProfileScreen(Action preserveJoin)
        {
            m_preserveJoin = preserveJoin;
            var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
            panel.Children.Add(new LabelWidget { Name = ScreenName + ".Title", Text = "CREATE YOUR CHARACTER", HorizontalAlignment = WidgetAlignment.Center });
            m_nameButton = AddButton(panel, "Name");
            m_sexButton = AddButton(panel, "Sex");
            m_skinButton = AddButton(panel, "Skin");
            m_createButton = AddButton(panel, "Create");
            m_createButton.Text = "CREATE";
            m_cancelButton = AddButton(panel, "Cancel");
            m_cancelButton.Text = "CANCEL";
            m_status = new LabelWidget { Name = ScreenName + ".Status", Text = string.Empty, HorizontalAlignment = WidgetAlignment.Center };
            panel.Children.Add(m_status);
            Children.Add(panel);
        }

        private static BevelledButtonWidget AddButton(StackPanelWidget panel, string name)
        {
            // Names come out as "LanriZoPlayerProfile.Name" and so on. The Name, Sex and Skin
            // buttons get their text from RefreshTexts.
            var button = new BevelledButtonWidget { Name = ScreenName + "." + name, Size = new Vector2(420f, 60f), Margin = new Vector2(0f, 4f), HorizontalAlignment = WidgetAlignment.Center };
            panel.Children.Add(button);
            return button;
        }

        public override void Enter(object[] parameters)
        {
            m_created = parameters != null && parameters.Length > 0 ? parameters[0] as Action<PlayerSkinChangeRequest> : null;
            // A missing or wrongly typed second parameter becomes an empty list, so DefaultName
            // can search it safely.
            m_takenNames = (parameters != null && parameters.Length > 1 ? parameters[1] as string[] : null) ?? Array.Empty<string>();
            m_name = DefaultName();
            m_sex = PlayerSex.Male;
            LoadSkins();
            m_status.Text = string.Empty;
            RefreshTexts();
        }

        public override void Update()
        {
            if (m_nameButton.IsClicked)
            {
                // Names are limited to 32 units. A null result leaves the name unchanged; any
                // other result is trimmed before it is stored.
                DialogsManager.ShowDialog(null, new TextBoxDialog("Character name", m_name, 32, text =>
                {
                    if (text != null)
                    {
                        m_name = text.Trim();
                    }
                }));
            }
            if (m_sexButton.IsClicked)
            {
                // Switching sex reloads the skins for the new class, which sends the selection
                // back to the first skin.
                m_sex = m_sex == PlayerSex.Male ? PlayerSex.Female : PlayerSex.Male;
                LoadSkins();
            }
            if (m_skinButton.IsClicked && m_skins.Length > 0)
            {
                // For example, with 3 skins index 2 wraps to 0. The length check above avoids a
                // modulo by zero.
                m_skinIndex = (m_skinIndex + 1) % m_skins.Length;
            }
            if (m_createButton.IsClicked)
            {
                Create();
                // The return skips RefreshTexts because the screen has just been left.
                return;
            }
            if (m_cancelButton.IsClicked)
            {
                ScreensManager.SwitchScreen("Play", RoomBrowserScreen.BrowseParameter);
                return;
            }
            RefreshTexts();
        }

        /// <summary>The user's name, numbered (" 2", " 3", …) while someone in the session has it.</summary>
        private string DefaultName()
        {
            string name = UserManager.ActiveUser?.DisplayName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                name = "Player";
            }
            string candidate = name;
            // Comparison is ordinal and case-sensitive. For example, with "Ann" and "Ann 2" taken,
            // the default becomes "Ann 3".
            for (int i = 2; m_takenNames.Contains(candidate, StringComparer.Ordinal); i++)
            {
                candidate = name + " " + i;
            }
            return candidate;
        }

        private void LoadSkins()
        {
            m_skins = CharacterSkinCatalog.NamesForClass(NetworkAvatarSpawner.ToPlayerClass(m_sex), true);
            m_skinIndex = 0;
        }

        private void RefreshTexts()
        {
            m_nameButton.Text = "NAME: " + m_name;
            m_sexButton.Text = "SEX: " + (m_sex == PlayerSex.Male ? "MALE" : "FEMALE");
            // "(none)" is shown when the class has no skins, so the empty array is never indexed.
            m_skinButton.Text = "SKIN: " + (m_skins.Length > 0 ? m_skins[m_skinIndex] : "(none)");
        }

        private void Create()
        {
            // Each failed check shows its reason in the status label and keeps the screen open.
            if (!PlayerData.VerifyName(m_name))
            {
                m_status.Text = "This name cannot be used.";
                return;
            }
            if (m_skins.Length == 0)
            {
                m_status.Text = "No skin is available.";
                return;
            }
            string skin = m_skins[m_skinIndex];
            // Non-custom skins send an empty byte array. The ?? below also covers a null value
            // from the read.
            byte[] asset = Array.Empty<byte>();
            if (SkinAssetPolicy.IsCustomSkinName(skin) && !CharacterSkinCatalog.TryReadCustomAsset(skin, out asset, out string reason))
            {
                m_status.Text = reason;
                return;
            }
            var request = new PlayerSkinChangeRequest
            {
                Name = m_name,
                Sex = m_sex,
                SkinName = skin,
                SkinAsset = asset ?? Array.Empty<byte>(),
                Source = ScreenName
            };
            // This runs before the switch so the flag is set when the Play screen's Enter checks
            // it. Without it, that Enter leaves the room.
            m_preserveJoin?.Invoke();
            ScreensManager.SwitchScreen("Play", RoomBrowserScreen.BrowseParameter);
            // The callback runs after the switch has been requested, so the request is delivered
            // whatever the Play screen does.
            m_created?.Invoke(request);
        }
    }
}
