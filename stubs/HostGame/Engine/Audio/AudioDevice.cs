// Stand-in for the host game's audio device: the default OpenAL playback device (libopenal.so) with a current context, opened at start and closed at exit.
// Without libopenal (or without a device) the program goes on without sound.
using System.Runtime.InteropServices;

namespace Engine.Audio;

public static class AudioDevice
{
    private const string Library = "libopenal.so";

    private static nint s_device;
    private static nint s_context;

    /// <summary>True while a playback context is current.</summary>
    public static bool IsOpen => s_context != 0;

    /// <summary>Opens the default playback device and makes a context current; false (no sound) when that can't be done.</summary>
    public static bool Open(out string reason)
    {
        try
        {
            s_device = alcOpenDevice(null);
            if (s_device == 0) { reason = "no playback device"; return false; }
            s_context = alcCreateContext(s_device, 0);
            if (s_context != 0 && alcMakeContextCurrent(s_context))
            {
                reason = Marshal.PtrToStringAnsi(alcGetString(s_device, AlcDeviceSpecifier)) ?? "";
                return true;
            }
            reason = "no context (alcError=" + alcGetError(s_device) + ")";
            Close();
            return false;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            s_device = s_context = 0;
            reason = Library + " can't be loaded (" + ex.Message + ")";
            return false;
        }
    }

    /// <summary>Releases the context and closes the device.</summary>
    public static void Close()
    {
        if (s_context != 0)
        {
            alcMakeContextCurrent(0);
            alcDestroyContext(s_context);
            s_context = 0;
        }
        if (s_device != 0)
        {
            alcCloseDevice(s_device);
            s_device = 0;
        }
    }

    private const int AlcDeviceSpecifier = 0x1005;

    [DllImport(Library)] private static extern nint alcOpenDevice(string? name);
    [DllImport(Library)] private static extern nint alcCreateContext(nint device, nint attributes);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool alcMakeContextCurrent(nint context);
    [DllImport(Library)] private static extern void alcDestroyContext(nint context);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool alcCloseDevice(nint device);
    [DllImport(Library)] private static extern int alcGetError(nint device);
    [DllImport(Library)] private static extern nint alcGetString(nint device, int param);
}
