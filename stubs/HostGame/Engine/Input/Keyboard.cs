// Stand-in for the host game's Keyboard (members the mods call). Looked up by the mods as "Engine.Input.Keyboard, Engine".
namespace Engine.Input;

public static class Keyboard
{
    private static string s_enteredText = string.Empty;
    private static Key? s_keyDown;
    private static long s_keyDownFrame = -1;

    /// <summary>True while an on-screen keyboard is up; the stand-in has none.</summary>
    public static bool IsKeyboardVisible { get; set; }

    /// <summary>Text typed since the last call; the queue is emptied.</summary>
    public static string AcquireEnteredText()
    {
        string text = s_enteredText;
        s_enteredText = string.Empty;
        return text;
    }

    public static void Clear()
    {
        s_enteredText = string.Empty;
        s_keyDown = null;
    }

    /// <summary>True during the one frame after the key was pressed.</summary>
    public static bool IsKeyDownOnce(Key key) => s_keyDown == key && s_keyDownFrame == Time.FrameIndex;

    /// <summary>The player's hands (typed commands): text typed for the next frame.</summary>
    public static void EnterText(string text) => s_enteredText += text ?? string.Empty;

    /// <summary>The player's hands (typed commands): a key pressed for the next frame.</summary>
    public static void PressKey(Key key)
    {
        s_keyDown = key;
        s_keyDownFrame = Time.FrameIndex + 1;
    }
}
