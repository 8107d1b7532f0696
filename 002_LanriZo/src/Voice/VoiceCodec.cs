/*
 * TryEncode checks its arguments and writes a header holding the first sample as predictor and a
 * step index from StartIndex. It then quantises each sample's difference from the running
 * predictor and packs the code with WriteBits. After every code it calls Expand, the same routine
 * TryDecode runs after ReadBits, so encoder and decoder walk identical predictor and step-index
 * sequences. Failures return false with a short reason string instead of throwing, and Ultra
 * quality goes to VoiceCvsd before any ADPCM check.
 */
using System;

namespace LanriZo.Voice
{
    /// <summary>
    /// 按档位编解码一个 40 ms 包（320 样本）：High / Standard / Low 为 4 / 3 / 2 bit IMA ADPCM，
    /// Ultra 为 1 bit CVSD（<see cref="VoiceCvsd"/>）。编码后字节数恒为 <see cref="VoiceFormat.EncodedBytes"/>。
    /// ADPCM 帧头 3 字节：起始 Predictor（LE int16）+ 起始 StepIndex（0..88）；其后是每样本 n bit 的码，
    /// 低位在前连续打包。每包自带起始状态，丢包不影响下一包。
    /// </summary>
    public static class VoiceCodec
    {
        /// <summary>
        /// The standard IMA ADPCM step table, 89 entries, so a valid step index is 0..88.
        /// </summary>
        private static readonly int[] StepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        /// <summary>Step-index change per code, indexed by the magnitude bits (the sign bit does not matter).</summary>
        private static readonly int[] IndexTable2 = { -1, 2 };
        /// <summary>
        /// For 3-bit codes the magnitude is 0..3; the two smallest shrink the step and the larger
        /// ones grow it.
        /// </summary>
        private static readonly int[] IndexTable3 = { -1, -1, 1, 2 };
        /// <summary>
        /// For 4-bit codes the magnitude is 0..7; half the range shrinks the step by one and the
        /// rest grows it by 2 to 8.
        /// </summary>
        private static readonly int[] IndexTable4 = { -1, -1, -1, -1, 2, 4, 6, 8 };

        public static bool TryEncode(VoiceQuality quality, short[] pcm, int offset, int count, byte[] target, int targetOffset,
            out int written, out string reason)
        {
            written = 0;
            if (quality == VoiceQuality.Ultra) return VoiceCvsd.TryEncode(pcm, offset, count, target, targetOffset, out written, out reason);
            reason = null;
            int bits = VoiceProfiles.BitsPerSample(quality);
            // At least one sign bit plus one magnitude bit is needed; narrower widths are rejected
            // here.
            if (bits < 2) { reason = "voice-encode-quality-" + quality; return false; }
            int size = VoiceProfiles.PayloadBytes(quality);
            if (pcm == null) { reason = "voice-encode-pcm-null"; return false; }
            // Only whole packets are accepted; any other sample count fails.
            if (count != VoiceFormat.PacketSamples) { reason = "voice-encode-size-" + count; return false; }
            if (offset < 0 || offset + count > pcm.Length)
            { reason = "voice-encode-offset-" + offset + "+" + count + "/" + pcm.Length; return false; }
            // The target must hold the whole payload, header plus packed codes, as given by
            // PayloadBytes.
            if (target == null || targetOffset < 0 || targetOffset + size > target.Length)
            { reason = "voice-encode-target"; return false; }

            // The first sample is the starting predictor, so its own code has diff 0 and Expand
            // still moves it by half a step.
            int predictor = pcm[offset];
            int index = StartIndex(pcm, offset, count);
            // Little-endian int16; the predictor comes from a short, so two bytes hold it.
            target[targetOffset] = (byte)(predictor & 0xFF);
            target[targetOffset + 1] = (byte)((predictor >> 8) & 0xFF);
            target[targetOffset + 2] = (byte)index;
            // WriteBits only ORs 1-bits in, so old bytes left in the code area would corrupt the
            // packed codes.
            Array.Clear(target, targetOffset + VoiceFormat.AdpcmHeaderBytes, size - VoiceFormat.AdpcmHeaderBytes);

            int shift = bits - 1;
            int maxMagnitude = (1 << shift) - 1;
            int bitPosition = 0;
            for (int i = 0; i < count; i++)
            {
                int diff = pcm[offset + i] - predictor;
                int sign = diff < 0 ? 1 << shift : 0;
                // Mid-point quantisation: the decoder rebuilds (2m+1)·step / 2^shift, so m is the
                // interval |diff| falls into.
                int magnitude = (Math.Abs(diff) << shift) / (2 * StepTable[index]);
                // With 4 bits (shift 3) and step 16, diff 20 gives (20<<3)/32 = 5, which the
                // decoder rebuilds as (11·16)>>3 = 22; diff -50 gives 12, clamped to 7, code 8|7 =
                // 15.
                if (magnitude > maxMagnitude) magnitude = maxMagnitude;
                int code = sign | magnitude;
                // Codes are packed back to back, so with 3 bits a code can straddle two bytes.
                WriteBits(target, targetOffset + VoiceFormat.AdpcmHeaderBytes, bitPosition, bits, code);
                bitPosition += bits;
                // The encoder tracks the decoder's state exactly, so both sides stay in step.
                Expand(code, bits, ref predictor, ref index);
            }

            // A successful encode always reports the full payload size.
            written = size;
            return true;
        }

        public static bool TryDecode(VoiceQuality quality, byte[] data, int offset, int length, short[] target, int targetOffset, int count,
            out string reason)
        {
            if (quality == VoiceQuality.Ultra) return VoiceCvsd.TryDecode(data, offset, length, target, targetOffset, count, out reason);
            reason = null;
            int bits = VoiceProfiles.BitsPerSample(quality);
            if (bits < 2) { reason = "voice-decode-quality-" + quality; return false; }
            int size = VoiceProfiles.PayloadBytes(quality);
            if (data == null) { reason = "voice-decode-data-null"; return false; }
            // The payload length must match this quality's size exactly.
            if (length != size) { reason = "voice-decode-size-" + length + "/" + size; return false; }
            if (count != VoiceFormat.PacketSamples) { reason = "voice-decode-count-" + count; return false; }
            if (offset < 0 || offset + length > data.Length)
            { reason = "voice-decode-offset-" + offset + "+" + length + "/" + data.Length; return false; }
            if (target == null || targetOffset < 0 || targetOffset + count > target.Length)
            { reason = "voice-decode-target"; return false; }

            // The cast to short sign-extends the stored predictor.
            int predictor = (short)(data[offset] | (data[offset + 1] << 8));
            int index = data[offset + 2];
            // The header byte can reach 255, and Expand reads StepTable[index] before it clamps,
            // so an out-of-range index is rejected here.
            if (index >= StepTable.Length) { reason = "voice-decode-step-index-" + index; return false; }

            int bitPosition = 0;
            for (int i = 0; i < count; i++)
            {
                int code = ReadBits(data, offset + VoiceFormat.AdpcmHeaderBytes, bitPosition, bits);
                bitPosition += bits;
                Expand(code, bits, ref predictor, ref index);
                // Expand already clamped the predictor to the int16 range, so this cast cannot
                // wrap.
                target[targetOffset + i] = (short)predictor;
            }
            return true;
        }

        /// <summary>One code → next predictor and step index (shared by both directions).</summary>
        private static void Expand(int code, int bits, ref int predictor, ref int index)
        {
            int shift = bits - 1;
            int magnitude = code & ((1 << shift) - 1);
            // With 2 bits (shift 1) the rebuilt difference is step/2 or 3·step/2.
            int diff = ((2 * magnitude + 1) * StepTable[index]) >> shift;
            predictor += (code & (1 << shift)) != 0 ? -diff : diff;
            // Both directions clamp the same way, so they stay in step even when a sample
            // saturates.
            if (predictor > short.MaxValue) predictor = short.MaxValue;
            else if (predictor < short.MinValue) predictor = short.MinValue;
            // Widths other than 4 and 3 use the 2-bit table.
            int[] table = bits == 4 ? IndexTable4 : bits == 3 ? IndexTable3 : IndexTable2;
            index += table[magnitude];
            // Keeps the index within 0..88 for the next StepTable lookup.
            if (index < 0) index = 0;
            else if (index >= StepTable.Length) index = StepTable.Length - 1;
        }

        /// <summary>
        /// The packet starts at the smallest step that covers the mean sample-to-sample change of
        /// its first 16 samples, so a loud packet does not spend its opening samples catching up.
        /// </summary>
        private static int StartIndex(short[] pcm, int offset, int count)
        {
            // For a 320-sample packet this looks at 16 differences; a one-sample packet gives n =
            // 0 and index 0.
            int n = Math.Min(16, count - 1);
            long sum = 0;
            for (int i = 1; i <= n; i++) sum += Math.Abs(pcm[offset + i] - pcm[offset + i - 1]);
            long mean = n > 0 ? sum / n : 0;
            int index = 0;
            while (index < StepTable.Length - 1 && StepTable[index] < mean) index++;
            return index;
        }

        private static void WriteBits(byte[] buffer, int start, int bitPosition, int bits, int value)
        {
            for (int b = 0; b < bits; b++, bitPosition++)
            {
                // Only 1-bits are written, which relies on the area having been cleared first.
                if (((value >> b) & 1) != 0) buffer[start + (bitPosition >> 3)] |= (byte)(1 << (bitPosition & 7));
            }
        }

        private static int ReadBits(byte[] buffer, int start, int bitPosition, int bits)
        {
            int value = 0;
            for (int b = 0; b < bits; b++, bitPosition++)
            {
                // Reads low bit first, mirroring WriteBits bit for bit.
                value |= ((buffer[start + (bitPosition >> 3)] >> (bitPosition & 7)) & 1) << b;
            }
            return value;
        }
    }
}
