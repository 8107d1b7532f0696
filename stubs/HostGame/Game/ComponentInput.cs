// Stand-in for the host game's ComponentInput (members the mods call; private fields written by name): the player's input, taken anew each frame.
using GameEntitySystem;

namespace Game;

public class ComponentInput : Component, IUpdateable
{
    private PlayerInput m_playerInput;

    public PlayerInput PlayerInput => m_playerInput;

    /// <summary>What the stand-in's typed commands pressed for the next frame.</summary>
    internal PlayerInput NextInput;

    /// <summary>An aim the typed "aim" command holds: its ray is each frame's Aim input while frames are left.</summary>
    internal Engine.Ray3 HeldAim;
    internal int HeldAimFrames;

    /// <summary>Before the components that read the input.</summary>
    public UpdateOrder UpdateOrder => (UpdateOrder)(-50);

    /// <summary>Takes the frame's input: what was pressed since the last frame (and a held aim), then nothing.</summary>
    public void Update(float dt)
    {
        // The GUI's mount button is the ToggleMount input.
        if (Entity.FindComponent<ComponentGui>()?.MountButtonWidget.IsClicked == true) NextInput.ToggleMount = true;
        m_playerInput = NextInput;
        NextInput = default;
        if (HeldAimFrames > 0)
        {
            m_playerInput.Aim = HeldAim;
            HeldAimFrames--;
        }
    }
}
