/*
 * Gathers the voice pipeline's fixed sizes, timings and thresholds as compile-time constants.
 * Small helpers convert between samples, milliseconds, hangover frames and per-quality encoded
 * sizes.
 */
namespace LanriZo.Voice
{
    /// <summary>语音传输格式常量。</summary>
    public static class VoiceFormat
    {
        public const int SampleRate = 8000;
        public const int FrameSamples = 160;
        public const int FramesPerPacket = 2;
        /// <summary>
        /// Two 160-sample frames give 320 samples per packet, which at 8000 Hz lasts 320 * 1000 /
        /// 8000 = 40 ms.
        /// </summary>
        public const int PacketSamples = FrameSamples * FramesPerPacket;
        public const int PacketMs = PacketSamples * 1000 / SampleRate;

        public const int AdpcmHeaderBytes = 3;
        /// <summary>
        /// Three header bytes plus half a byte per sample give 3 + 160 = 163 bytes.
        /// </summary>
        public const int MaxEncodedBytes = AdpcmHeaderBytes + PacketSamples / 2;

        /// <summary>OpenAL Soft 单声道 16-bit（AL_FORMAT_MONO16）。</summary>
        public const int AlFormatMono16 = 0x1101;

        public const int WireHeaderBytes = 16;

        // ── 接收侧抖动缓冲默认；v4 协商可覆盖 ─────────────────────
        public const int JitterPrefillPackets = 4;
        public const int JitterMaxPackets = 8;
        public const int JitterGapWaitMs = 40;
        public const int JitterStartWaitMs = 80;
        public const int JitterIdleResetMs = 500;

        // ── VAD（发送侧能量近似）默认 ───────────────────────────────
        public const int VadOpenThreshold = 350;
        public const int VadContinueThreshold = 180;
        public const double VadMaxZeroCrossing = 0.3;
        /// <summary>默认拖尾帧数（8 × 20ms = 160ms）。</summary>
        public const int VadHangoverFrames = 8;
        public const int VadFrameMs = 20;

        /// <summary>默认拖尾毫秒（与 v4 VoiceConfig.VadHangoverMs 对齐）。</summary>
        public const int VadHangoverDefaultMs = 160;
        public const int VadHangoverMaxMs = 2000;

        public const int VadPreRollFrames = 2;

        // ── 发送节流 ─────────────────────────────────────
        public const int MaxSendPacketsPerSecond = 60;

        // ── Summary 周期日志 ─────────────────────────────────────
        public const int SummaryLogMs = 10000;
        public const int ProblemLogMs = 10000;

        /// <summary>按档位返回单包编码字节数。</summary>
        public static int EncodedBytes(VoiceQuality quality)
        {
            return VoiceProfiles.PayloadBytes(quality);
        }

        public static int SamplesToMs(int samples)
        {
            // Integer division truncates: 320 samples give 40 ms, while 7 samples give 0.
            return samples * 1000 / SampleRate;
        }

        /// <summary>毫秒 → 帧数 = ceil(ms / 20ms)；0 → 0（拖尾关闭）；超上限按上限计算。</summary>
        public static int HangoverMsToFrames(int hangoverMs)
        {
            if (hangoverMs <= 0) return 0;
            if (hangoverMs > VadHangoverMaxMs) hangoverMs = VadHangoverMaxMs;
            // Rounds up to whole 20 ms frames after the 2000 ms cap: 160 ms gives 8 frames, 30 ms
            // gives 2, and 5000 ms is capped to 100 frames.
            return (hangoverMs + VadFrameMs - 1) / VadFrameMs; // ceil
        }
    }
}
