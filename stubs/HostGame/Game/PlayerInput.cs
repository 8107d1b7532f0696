// Stand-in for the host game's PlayerInput (members the mods call): one frame of a player's input.
using Engine;

namespace Game;

public struct PlayerInput
{
    public Vector2 Look;
    public Vector3 Move;
    public Vector3 CrouchMove;
    public Vector2 CameraLook;
    public Vector3 CameraMove;
    public Vector3 CameraCrouchMove;
    public Vector3? VrMove;
    public Vector2? VrLook;
    public bool ToggleCreativeFly;
    public bool ToggleCrouch;
    public bool ToggleMount;
    public bool EditItem;
    public bool Jump;
    public int ScrollInventory;
    public bool ToggleInventory;
    public bool ToggleClothing;
    public bool TakeScreenshot;
    public bool SwitchCameraMode;
    public bool TimeOfDay;
    public bool Lighting;
    public bool Precipitation;
    public bool Fog;
    public Ray3? Dig;
    public Ray3? Hit;
    public Ray3? Aim;
    public Ray3? Interact;
    public Ray3? PickBlockType;
    public bool Drop;
    public int? SelectInventorySlot;
}
