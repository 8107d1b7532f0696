/*
 * Tests the voice activity detector on synthetic 300 Hz tones and on an alternating hiss, using a
 * hangover of two frames. A loud tone opens speech, and the quiet frames after it are marked
 * Hangover twice before they fall back to Silence. A level between the two thresholds counts only
 * while speech is already open, and a loud signal that flips sign on every sample stays Silence.
 */
using LanriZo.Voice;
using Xunit;

namespace Tests.Voice;

public class VoiceActivityDetectorTests
{
    private static short[] Tone(double amplitude)
    {
        // One frame of 300 Hz sine whose peak is the given amplitude.
        var pcm = new short[VoiceFormat.FrameSamples];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(amplitude * Math.Sin(2 * Math.PI * 300 * i / VoiceFormat.SampleRate));
        return pcm;
    }

    private static VoiceActivityDetector Detector() => new VoiceActivityDetector(
        VoiceFormat.VadOpenThreshold, VoiceFormat.VadContinueThreshold, 2, VoiceFormat.VadMaxZeroCrossing);

    [Fact]
    public void OpensOnSpeechAndClosesAfterTheHangover()
    {
        var vad = Detector();
        short[] quiet = new short[VoiceFormat.FrameSamples];

        Assert.Equal(VoiceFrameClass.Silence, vad.Classify(quiet, 0, quiet.Length));
        Assert.Equal(VoiceFrameClass.Speech, vad.Classify(Tone(3000), 0, VoiceFormat.FrameSamples));
        Assert.Equal(VoiceFrameClass.Hangover, vad.Classify(quiet, 0, quiet.Length));
        Assert.Equal(VoiceFrameClass.Hangover, vad.Classify(quiet, 0, quiet.Length));
        Assert.Equal(VoiceFrameClass.Silence, vad.Classify(quiet, 0, quiet.Length));
    }

    [Fact]
    public void FrameBetweenTheThresholdsOnlyContinuesOpenSpeech()
    {
        // Mean |sample| of a sine is 2A/pi: about 255 here, between continue (180) and open (350).
        short[] soft = Tone(400);
        var vad = Detector();
        Assert.Equal(VoiceFrameClass.Silence, vad.Classify(soft, 0, soft.Length));

        vad.Classify(Tone(3000), 0, VoiceFormat.FrameSamples);
        Assert.Equal(VoiceFrameClass.Speech, vad.Classify(soft, 0, soft.Length));
    }

    [Fact]
    public void LoudHissAboveTheZeroCrossingLimitDoesNotOpen()
    {
        short[] hiss = new short[VoiceFormat.FrameSamples];
        // Alternating signs put a zero crossing between every pair of samples, which is well past
        // VadMaxZeroCrossing.
        for (int i = 0; i < hiss.Length; i++) hiss[i] = (short)(i % 2 == 0 ? 3000 : -3000);
        var vad = Detector();

        Assert.Equal(VoiceFrameClass.Silence, vad.Classify(hiss, 0, hiss.Length));
        // The level is the full mean absolute sample of 3000, so the frame is rejected because of
        // its zero crossings and not because it is quiet.
        Assert.Equal(3000, vad.LastLevel);
    }
}
