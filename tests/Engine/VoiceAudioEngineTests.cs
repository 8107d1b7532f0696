using System.Diagnostics;
using System.Runtime.InteropServices;
using LanriZo.Engine;
using LanriZo.Modules;
using Xunit;

namespace Tests.Engine;

/// <summary>
/// Voice through Debian's OpenAL (libopenal.so) on the audio device stand-in: a PulseAudio server with two null sinks,
/// "mic" (its monitor is the default capture source, fed with espeak-ng speech by paplay) and "speaker" (the default
/// output, recorded from its monitor by parecord). .ci/run starts that server before the tests.
/// </summary>
[Collection("Voice")]
public class VoiceAudioEngineTests
{
    [Fact]
    public void CaptureHearsSpeechPlayedIntoTheMicrophone()
    {
        string wav = Path.Combine(Path.GetTempPath(), "lanrizo-voice-" + Environment.ProcessId + ".wav");
        Run("espeak-ng", "-w " + wav + " \"one two three four five\"");
        var engine = new VoiceAudioEngine();
        Assert.True(engine.TryStartCapture(out VoiceCaptureFailure failure, out string reason), failure + " " + reason);
        try
        {
            using Process player = Start("paplay", "-d mic " + wav);
            var buffer = new short[1600];
            int peak = 0;
            long total = 0;
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(4))
            {
                int read = engine.ReadSamples(buffer, 0, buffer.Length, out string readReason);
                Assert.Null(readReason);
                total += read;
                for (int i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs((int)buffer[i]));
                Thread.Sleep(50);
            }
            Assert.True(total > 8000, "captured " + total + " samples");
            Assert.True(peak > 2000, "peak " + peak);
        }
        finally
        {
            engine.StopCapture();
            File.Delete(wav);
        }
    }

    [Fact]
    public void PlaybackPlaysTheSubmittedRangeOnTheSpeaker()
    {
        string wav = Path.Combine(Path.GetTempPath(), "lanrizo-speaker-" + Environment.ProcessId + ".wav");
        // The host game's audio system opens the playback device; here the test does.
        IntPtr device = alcOpenDevice(null);
        Assert.NotEqual(IntPtr.Zero, device);
        IntPtr context = alcCreateContext(device, IntPtr.Zero);
        alcMakeContextCurrent(context);
        var engine = new VoiceAudioEngine();
        try
        {
            Assert.True(engine.IsPlaybackAvailable);
            int stream = engine.OpenStream(out string openReason);
            Assert.True(stream > 0, openReason);
            // 200 ms of silence, then 200 ms of a 440 Hz tone: only the tone is submitted (offset 1600).
            var pcm = new short[3200];
            for (int i = 1600; i < pcm.Length; i++) pcm[i] = (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0));
            using Process recorder = Start("parecord", "-d speaker.monitor --file-format=wav --channels=1 --rate=8000 " + wav);
            // An idle null sink renders 2 s blocks ahead (a fresh one when a playback stream closes, as at a host's Stop):
            // neither a new OpenAL stream nor the recorder cuts it short, so nothing reaches the monitor until it ends.
            // The tone is submitted once the recorder gets data (more than the 44-byte header).
            var clock = Stopwatch.StartNew();
            while ((File.Exists(wav) ? new FileInfo(wav).Length : 0) <= 44 && clock.Elapsed < TimeSpan.FromSeconds(5)) Thread.Sleep(20);
            for (int i = 0; i < 5; i++)
            {
                engine.Pump();
                Assert.True(engine.TrySubmit(stream, pcm, 1600, 1600, 1f, out string submitReason), submitReason);
                Thread.Sleep(150);
            }
            Thread.Sleep(600);
            recorder.Kill();
            recorder.WaitForExit();
            engine.CloseStream(stream);
            Assert.True(Rms(wav) > 1000, "rms " + Rms(wav));
        }
        finally
        {
            alcMakeContextCurrent(IntPtr.Zero);
            alcDestroyContext(context);
            alcCloseDevice(device);
            File.Delete(wav);
        }
    }

    private static double Rms(string wav)
    {
        byte[] bytes = File.ReadAllBytes(wav);
        double sum = 0;
        long n = 0;
        // 16-bit PCM after the 44-byte header (parecord may leave the sizes unset; the samples are read to the end).
        for (int i = 44; i + 1 < bytes.Length; i += 2, n++)
        {
            short s = BitConverter.ToInt16(bytes, i);
            sum += (double)s * s;
        }
        return n == 0 ? 0 : Math.Sqrt(sum / n);
    }

    private static void Run(string file, string arguments)
    {
        using Process process = Start(file, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static Process Start(string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true })!;

    [DllImport("libopenal.so")] private static extern IntPtr alcOpenDevice(string? name);
    [DllImport("libopenal.so")] private static extern IntPtr alcCreateContext(IntPtr device, IntPtr attributes);
    [DllImport("libopenal.so")] private static extern bool alcMakeContextCurrent(IntPtr context);
    [DllImport("libopenal.so")] private static extern void alcDestroyContext(IntPtr context);
    [DllImport("libopenal.so")] private static extern bool alcCloseDevice(IntPtr device);
}

[CollectionDefinition("Voice", DisableParallelization = true)]
public sealed class VoiceCollection
{
}
