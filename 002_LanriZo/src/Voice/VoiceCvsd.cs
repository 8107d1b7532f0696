/*
 * Compresses one packet of PCM to one bit per sample and expands it back. The encoder emits 1 when
 * a sample lies above a running predictor, and both sides then move the predictor by an adaptive
 * step through the shared Advance method, so the decoder retraces the encoder's predictor exactly.
 * The header carries the first sample as the starting predictor and a one-byte code for the
 * starting step, and StepCode and StepFromCode convert between the step and that byte.
 */
using System;

namespace LanriZo.Voice
{
    /// <summary>自适应 delta 码：每样本 1 bit，40ms = 320 bit = 40 字节；帧头 3 字节 → 总 43 B。</summary>
    public static class VoiceCvsd
    {
        /// <summary>帧头：起始 Predictor(2 字节 LE int16) + Step/Code(1 字节)。</summary>
        public const int HeaderBytes = 3;
        /// <summary>单帧(40 ms)编码后字节数：320 bit 位域 + 帧头。</summary>
        public const int PayloadBytes = (VoiceFormat.PacketSamples + 7) / 8 + HeaderBytes;
        public const int InitialStep = 256;
        public const int MinStep = 16;
        /// <summary>
        /// MaxStep equals 255 * StepUnit, the largest step that a header code can carry.
        /// </summary>
        public const int MaxStep = 4080;
        public const int AdaptationRun = 4;
        public const int GrowShift = 3;   // step += step>>3 + 1
        public const int DecayShift = 5;  // step -= step>>5
        public const int StepUnit = 16;

        public static bool TryEncode(short[] pcm, int offset, int count, byte[] target, int targetOffset, out int written, out string reason)
        {
            written = 0; reason = null;
            if (pcm == null) { reason = "voice-encode-pcm-null"; return false; }
            if (count != VoiceFormat.PacketSamples) { reason = "voice-encode-size-" + count; return false; }
            if (offset < 0 || offset + count > pcm.Length)
            { reason = "voice-encode-offset-" + offset + "+" + count + "/" + pcm.Length; return false; }
            if (target == null || targetOffset < 0 || targetOffset + PayloadBytes > target.Length)
            { reason = "voice-encode-target"; return false; }

            // Sample 0 becomes the predictor, so its own bit is 0 (it is not greater) and the
            // decoder's first output equals it exactly.
            int predictor = pcm[offset];
            int step = InitialStep;
            // The initial step 256 is written as code (256 + 8) / 16 = 16, which StepFromCode
            // turns back into 256, so encoder and decoder start with the same step.
            int header = StepCode(step);
            target[targetOffset] = (byte)(predictor & 0xFF);
            target[targetOffset + 1] = (byte)((predictor >> 8) & 0xFF);
            target[targetOffset + 2] = (byte)header;
            // 位域先清零，下面只置 1 位
            System.Array.Clear(target, targetOffset + HeaderBytes, PayloadBytes - HeaderBytes);

            int bitIndex = 0;
            int run = 0;
            int lastBit = -1;
            for (int i = 0; i < count; i++)
            {
                int sample = pcm[offset + i];
                int bit = sample > predictor ? 1 : 0;
                if (bit != 0)
                    target[targetOffset + HeaderBytes + (bitIndex >> 3)] |= (byte)(1 << (bitIndex & 7));
                bitIndex++;
                Advance(bit, ref predictor, ref step, ref run, ref lastBit);
            }

            written = PayloadBytes;
            return true;
        }

        public static bool TryDecode(byte[] data, int offset, int length, short[] target, int targetOffset, int count, out string reason)
        {
            reason = null;
            if (data == null) { reason = "voice-decode-data-null"; return false; }
            if (length != PayloadBytes) { reason = "voice-decode-size-" + length + "/" + PayloadBytes; return false; }
            if (count != VoiceFormat.PacketSamples) { reason = "voice-decode-count-" + count; return false; }
            if (offset < 0 || offset + length > data.Length)
            { reason = "voice-decode-offset-" + offset + "+" + length + "/" + data.Length; return false; }
            if (target == null || targetOffset < 0 || targetOffset + count > target.Length)
            { reason = "voice-decode-target"; return false; }

            // Reassembles the little-endian predictor, and the next line sign-extends it: bytes
            // 0x00, 0x80 give 32768, which becomes -32768.
            int predictor = data[offset] | (data[offset + 1] << 8);
            if (predictor > 32767) predictor -= 65536;
            int step = StepFromCode(data[offset + 2]);

            int run = 0;
            int lastBit = -1;
            for (int i = 0; i < count; i++)
            {
                // The output is written before Advance, which matches the encoder comparing each
                // sample against the predictor before advancing.
                target[targetOffset + i] = (short)predictor;
                int bit = (data[offset + HeaderBytes + (i >> 3)] >> (i & 7)) & 1;
                Advance(bit, ref predictor, ref step, ref run, ref lastBit);
            }

            return true;
        }

        public static int StepCode(int step)
        {
            // Rounds to the nearest multiple of 16 and clamps the code to 1..255: step 4080 gives
            // code 255, and step 20 gives (20 + 8) / 16 = 1.
            int code = (step + (StepUnit >> 1)) / StepUnit;
            if (code < 1) code = 1;
            else if (code > 255) code = 255;
            return code;
        }

        public static int StepFromCode(int code)
        {
            if (code < 1) return MinStep;
            if (code > 255) code = 255;
            int value = code * StepUnit;
            if (value < MinStep) return MinStep;
            if (value > MaxStep) return MaxStep;
            return value;
        }

        public static void Advance(int bit, ref int predictor, ref int step, ref int run, ref int lastBit)
        {
            predictor += bit != 0 ? step : -step;
            if (predictor > 32767) predictor = 32767;
            else if (predictor < -32768) predictor = -32768;

            // The run counts consecutive equal bits, capped at AdaptationRun. lastBit starts at
            // -1, so the first bit always opens a run of 1.
            if (bit == lastBit)
            {
                if (run < AdaptationRun) run++;
            }
            else
            {
                run = 1;
                lastBit = bit;
            }
            // Four equal bits in a row grow the step; otherwise it shrinks slightly. A step of 256
            // grows to 256 + 32 + 1 = 289 or decays to 256 - 8 = 248.
            if (run >= AdaptationRun)
                step += (step >> GrowShift) + 1;
            else
                step -= step >> DecayShift;

            if (step < MinStep) step = MinStep;
            else if (step > MaxStep) step = MaxStep;
        }
    }
}
