/*
 * Presents one join request to the host and reports a single decision string through the callback.
 * Every Update blanks each player's input so the game does not react while the dialog is open. It
 * then checks Allow, Later and Reject in that order and treats cancel or back as Later. Decide
 * hides the dialog and calls back at most once.
 */
using System;
using System.Xml.Linq;

using Engine;

using Game;

namespace LanriZo.UI
{
    /// <summary>
    /// Modal shown to the host for one join request.
    /// The choice is reported as "Allow", "Later" or "Reject".
    /// </summary>
    public sealed class JoinRequestDialog : Dialog
    {
        private readonly LabelWidget m_detailLabel;
        private readonly ButtonWidget m_allowButton;
        private readonly ButtonWidget m_laterButton;
        private readonly ButtonWidget m_rejectButton;
        private readonly Action<string> m_decided;
        /// <summary>
        /// Set on the first decision so later clicks or frames cannot call back a second time.
        /// </summary>
        private bool m_decidedDone;

        public JoinRequestDialog(string detail, Action<string> decided)
        {
            var root = ContentManager.Get<System.Xml.Linq.XElement>("Mod/Dialogs/JoinRequestDialog");
            this.LoadContents(this, root);
            this.m_detailLabel = this.Children.Find<LabelWidget>("JoinRequestDialog.Detail");
            this.m_allowButton = this.Children.Find<ButtonWidget>("JoinRequestDialog.Allow");
            this.m_laterButton = this.Children.Find<ButtonWidget>("JoinRequestDialog.Later");
            this.m_rejectButton = this.Children.Find<ButtonWidget>("JoinRequestDialog.Reject");
            // A null detail shows as an empty label.
            this.m_detailLabel.Text = detail ?? string.Empty;
            this.m_decided = decided;
        }

        public override void Update()
        {
            // Runs before the button checks on every frame, including the frame that decides.
            SuppressPlayerInput();
            // If several buttons report a click in the same frame, the first one in this order
            // wins.
            if (this.m_allowButton.IsClicked)
            {
                this.Decide("Allow");
                return;
            }

            if (this.m_laterButton.IsClicked)
            {
                this.Decide("Later");
                return;
            }

            if (this.m_rejectButton.IsClicked)
            {
                this.Decide("Reject");
                return;
            }

            // Esc/back behaves like "Later".
            if (this.Input.Cancel || this.Input.Back)
            {
                this.Decide("Later");
            }
        }

        private void Decide(string kind)
        {
            // With a null callback nothing happens: the dialog is neither hidden nor marked as
            // decided.
            if (this.m_decidedDone || this.m_decided == null)
            {
                return;
            }

            this.m_decidedDone = true;
            // The dialog is hidden before the callback runs, so the callback sees it already
            // removed.
            DialogsManager.HideDialog(this);
            this.m_decided(kind);
        }

        private void SuppressPlayerInput()
        {
            var project = GameManager.Project;
            // Without a project or a players subsystem there is no input to suppress.
            var players = project == null ? null : project.FindSubsystem<SubsystemPlayers>(false);
            if (players == null)
            {
                return;
            }

            for (int index = 0; index < players.ComponentPlayers.Count; index++)
            {
                var component = players.ComponentPlayers[index]
                    ?.Entity?.FindComponent<ComponentInput>(false);
                if (component == null)
                {
                    continue;
                }

                // Movement, look, actions, toggles and slot selection are all cleared for this
                // frame.
                var input = component.PlayerInput;
                input.Look = Vector2.Zero;
                input.CameraLook = Vector2.Zero;
                input.Move = Vector3.Zero;
                input.CrouchMove = Vector3.Zero;
                input.CameraMove = Vector3.Zero;
                input.CameraCrouchMove = Vector3.Zero;
                input.VrMove = null;
                input.VrLook = null;
                input.ToggleCreativeFly = false;
                input.ToggleCrouch = false;
                input.ToggleMount = false;
                input.EditItem = false;
                input.Jump = false;
                input.ScrollInventory = 0;
                input.ToggleInventory = false;
                input.ToggleClothing = false;
                input.TakeScreenshot = false;
                input.SwitchCameraMode = false;
                input.TimeOfDay = false;
                input.Lighting = false;
                input.Precipitation = false;
                input.Fog = false;
                input.Dig = null;
                input.Hit = null;
                input.Aim = null;
                input.Interact = null;
                input.PickBlockType = null;
                input.Drop = false;
                input.SelectInventorySlot = null;
                // Writes the changed input back into the component's m_playerInput field through
                // the mod manager, when one exists.
                Program.ModManager?.ModParentField?.ModifyParentField(
                    component,
                    "m_playerInput",
                    input,
                    typeof(ComponentInput));
            }
        }
    }
}
