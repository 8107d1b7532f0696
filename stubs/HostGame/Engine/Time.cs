// Stand-in for the host game's Time (members the mods call): a real-time clock advanced by the frame loop.
using System.Diagnostics;

namespace Engine;

public static class Time
{
    private static readonly Stopwatch s_stopwatch = Stopwatch.StartNew();
    private static readonly List<(double Time, Action Action)> s_delayed = new();

    /// <summary>Seconds of wall-clock time since the program started.</summary>
    public static double RealTime => s_stopwatch.Elapsed.TotalSeconds;
    public static long FrameIndex { get; private set; }
    public static double FrameStartTime { get; private set; }
    public static float FrameDuration { get; private set; }

    public static void QueueTimeDelayedExecution(double time, Action action)
    {
        lock (s_delayed) s_delayed.Add((time, action));
    }

    /// <summary>Called by the frame loop at the start of each frame; runs the delayed actions that are due.</summary>
    public static void BeginFrame()
    {
        double now = RealTime;
        FrameDuration = FrameIndex == 0 ? 0f : (float)(now - FrameStartTime);
        FrameStartTime = now;
        FrameIndex++;
        List<Action> due = new();
        lock (s_delayed)
        {
            for (int i = s_delayed.Count - 1; i >= 0; i--)
            {
                if (s_delayed[i].Time <= now) { due.Insert(0, s_delayed[i].Action); s_delayed.RemoveAt(i); }
            }
        }
        foreach (Action action in due) action();
    }
}
