/*
 * Accumulates frame durations between calls and, once at least a second has passed since the
 * window began, turns them and the process CPU time into one RuntimeSample, then starts a new
 * window. The first call only records the start time and CPU baseline.
 */
using LanriZo.Protocol.Telemetry;
using System.Diagnostics;

namespace LanriZo.Engine;

/// <summary>
/// Converts frame callbacks and the current process's CPU counter into bounded telemetry samples.
/// The caller owns thread and lifetime; this type is deliberately not thread-safe.
/// </summary>
public sealed class RuntimeTelemetrySampler
{
    private long m_windowStartMs;
    private long m_frameCount;
    private double m_frameDurationTotal;
    private double m_frameDurationMax;
    private double m_lastCpuSeconds = double.NaN;

    public bool TrySample(long nowMs, float frameDuration, out RuntimeSample? sample)
    {
        sample = null;

        // Zero, negative, NaN or infinite durations are not counted, but the call still advances
        // the window.
        if (frameDuration > 0d && !double.IsNaN(frameDuration) && !double.IsInfinity(frameDuration))
        {
            m_frameCount++;
            m_frameDurationTotal += frameDuration;
            if (frameDuration > m_frameDurationMax)
            {
                m_frameDurationMax = frameDuration;
            }
        }

        // A window start of zero means no window has begun yet.
        if (m_windowStartMs == 0)
        {
            m_windowStartMs = nowMs;
            m_lastCpuSeconds = ReadCpuSeconds();
            return false;
        }

        long elapsedMs = nowMs - m_windowStartMs;
        if (elapsedMs < 1000)
        {
            return false;
        }

        uint processorCount = (uint)Math.Max(1, Environment.ProcessorCount);
        // Durations are in seconds: 60 frames totalling 1.0 s over 1000 ms give 60 Hz and an
        // average of about 16.7 ms.
        var runtimeSample = new RuntimeSample
        {
            SampledAtMs = (ulong)Math.Max(0L, nowMs),
            ProcessorCount = processorCount,
            GameUpdateHz = (float)(m_frameCount * 1000d / elapsedMs),
            FrameTimeAvgMs = m_frameCount > 0
                ? (float)(m_frameDurationTotal * 1000d / m_frameCount)
                : 0f,
            FrameTimeMaxMs = (float)(m_frameDurationMax * 1000d),
            ModuleSampleEvery = 4u,
        };

        double currentCpuSeconds = ReadCpuSeconds();
        if (!double.IsNaN(m_lastCpuSeconds) && !double.IsNaN(currentCpuSeconds))
        {
            // CPU seconds per elapsed millisecond times 100000 is percent of one core: 0.5 s over
            // 1000 ms is 50 %, or 6.25 % total on 8 processors. Negative deltas clamp to 0.
            float onePercent = (float)(Math.Max(0d, currentCpuSeconds - m_lastCpuSeconds)
                * 100000d / elapsedMs);
            runtimeSample.CpuAvailable = true;
            runtimeSample.CpuOneCorePercent = onePercent;
            runtimeSample.CpuTotalPercent = onePercent / processorCount;
        }

        // The new reading becomes the next baseline even when NaN, so CPU figures resume only
        // after two readable samples.
        m_lastCpuSeconds = currentCpuSeconds;
        m_windowStartMs = nowMs;
        m_frameCount = 0;
        m_frameDurationTotal = 0d;
        m_frameDurationMax = 0d;
        sample = runtimeSample;
        return true;
    }

    /// <summary>
    /// Returns NaN where process CPU time cannot be read; NaN on either end leaves CpuAvailable
    /// unset for that sample.
    /// </summary>
    private static double ReadCpuSeconds()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.TotalProcessorTime.TotalSeconds;
        }
        catch (System.PlatformNotSupportedException) { return double.NaN; }
        catch (System.NotSupportedException) { return double.NaN; }
        catch (System.InvalidOperationException) { return double.NaN; }
    }
}
