/*
 * Tests the voice codec by encoding one packet of a 300 Hz tone at each quality and decoding it
 * again. Each encoded size must equal VoiceFormat.EncodedBytes for that quality, and the decoded
 * samples must stay above a per-quality signal-to-noise floor. A packet decoded as a different
 * quality must be refused with a size reason.
 */
using LanriZo.Voice;
using Xunit;

namespace Tests.Voice;

public class VoiceCodecTests
{
    private static short[] Tone(int count, double amplitude)
    {
        var pcm = new short[count];
        for (int i = 0; i < count; i++) pcm[i] = (short)(amplitude * Math.Sin(2 * Math.PI * 300 * i / VoiceFormat.SampleRate));
        return pcm;
    }

    /// <summary>
    /// Computes 10·log10 of signal energy over error energy, with the error floored at 1 so an
    /// exact match does not divide by zero; for example a signal of 1e6 and an error of 1e3 give 30
    /// dB.
    /// </summary>
    private static double SnrDb(short[] a, short[] b)
    {
        double signal = 0, noise = 0;
        for (int i = 0; i < a.Length; i++) { signal += (double)a[i] * a[i]; noise += (double)(a[i] - b[i]) * (a[i] - b[i]); }
        return 10 * Math.Log10(signal / Math.Max(noise, 1));
    }

    [Theory]
    [InlineData(VoiceQuality.High, 28)]
    [InlineData(VoiceQuality.Standard, 22)]
    [InlineData(VoiceQuality.Low, 15)]
    [InlineData(VoiceQuality.Ultra, 5)]
    public void PacketRoundTripsAtEachQuality(VoiceQuality quality, double minSnrDb)
    {
        short[] pcm = Tone(VoiceFormat.PacketSamples, 6000);
        byte[] packet = new byte[VoiceFormat.MaxEncodedBytes];
        Assert.True(VoiceCodec.TryEncode(quality, pcm, 0, pcm.Length, packet, 0, out int written, out string reason), reason);
        Assert.Equal(VoiceFormat.EncodedBytes(quality), written);

        short[] decoded = new short[VoiceFormat.PacketSamples];
        Assert.True(VoiceCodec.TryDecode(quality, packet, 0, written, decoded, 0, decoded.Length, out reason), reason);
        Assert.True(SnrDb(pcm, decoded) >= minSnrDb, "SNR " + SnrDb(pcm, decoded).ToString("0.0") + " dB");
    }

    [Fact]
    public void PacketOfAnotherQualityIsRefused()
    {
        short[] pcm = Tone(VoiceFormat.PacketSamples, 6000);
        byte[] packet = new byte[VoiceFormat.MaxEncodedBytes];
        Assert.True(VoiceCodec.TryEncode(VoiceQuality.Standard, pcm, 0, pcm.Length, packet, 0, out int written, out _));

        // The packet is Standard-sized, so decoding it as High fails the size check before any
        // samples are produced.
        Assert.False(VoiceCodec.TryDecode(VoiceQuality.High, packet, 0, written, new short[VoiceFormat.PacketSamples], 0, VoiceFormat.PacketSamples, out string reason));
        Assert.StartsWith("voice-decode-size", reason);
    }
}
