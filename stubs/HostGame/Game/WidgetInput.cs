// Stand-in for the host game's WidgetInput (members the mods call): this frame's pointer and key input, fed by typed commands.
using Engine;
using Engine.Input;

namespace Game;

public class WidgetInput
{
    /// <summary>A click (press and release points) that happened this frame.</summary>
    public Segment2? Click { get; set; }
    /// <summary>A drag in progress this frame; null when the pointer is released.</summary>
    public Vector2? Drag { get; set; }
    public char? LastChar { get; set; }
    public Key? LastKey { get; set; }
    public bool Cancel { get; set; }
    public bool Back { get; set; }
    public Vector2? Tap { get; set; }
    public Segment2? SpecialClick { get; set; }
    public bool Ok { get; set; }

    /// <summary>True when any input happened this frame.</summary>
    public bool Any => Click.HasValue || Tap.HasValue || SpecialClick.HasValue || LastChar.HasValue || LastKey.HasValue || Ok || Cancel || Back;

    public bool IsKeyDownOnce(Key key) => Keyboard.IsKeyDownOnce(key);

    /// <summary>Consumes this frame's input.</summary>
    public void Clear()
    {
        Click = null;
        Drag = null;
        LastChar = null;
        LastKey = null;
        Cancel = false;
        Back = false;
        Tap = null;
        SpecialClick = null;
        Ok = false;
    }
}
