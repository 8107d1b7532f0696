/*
 * Labels successive PCM frames as speech, hangover or silence. The open flag and the hangover
 * countdown carry over from one Classify call to the next, so one instance must see a stream's
 * frames in time order. Each call also stores the frame's mean absolute level in LastLevel, even
 * when the frame is then rejected as hiss. Reset clears all three before a new stream.
 */
using System;

namespace LanriZo.Voice
{
    /// <summary>
    /// 发送侧 VAD（能量近似）：按帧 mean|sample| 与过零率分类。
    /// 静音时电平 ≥ openThreshold 才开口；开口后电平 ≥ continueThreshold 即算仍在说话；
    /// 过零率高于 maxZeroCrossing 的帧（嘶声 / 底噪）不算语音。语音结束后先给 hangoverFrames 个拖尾帧再回到静音。
    /// </summary>
    public sealed class VoiceActivityDetector
    {
        private readonly int m_openThreshold;
        private readonly int m_continueThreshold;
        private readonly int m_hangoverFrames;
        private readonly double m_maxZeroCrossing;
        private bool m_open;
        private int m_hangoverLeft;

        public VoiceActivityDetector(int openThreshold, int continueThreshold, int hangoverFrames, double maxZeroCrossing)
        {
            m_openThreshold = openThreshold;
            m_continueThreshold = continueThreshold;
            // A negative hangover count becomes 0, so speech then drops straight back to silence.
            m_hangoverFrames = Math.Max(0, hangoverFrames);
            m_maxZeroCrossing = maxZeroCrossing;
        }

        /// <summary>Mean |sample| of the last classified frame (the mic meter's input).</summary>
        public int LastLevel { get; private set; }

        public VoiceFrameClass Classify(short[] pcm, int offset, int count)
        {
            // Bad input counts as silence and, through Silence(), also cancels any pending
            // hangover.
            if (pcm == null || count <= 0 || offset < 0 || offset + count > pcm.Length)
            {
                LastLevel = 0;
                return Silence();
            }
            long sum = 0;
            int crossings = 0;
            for (int i = 0; i < count; i++)
            {
                int sample = pcm[offset + i];
                sum += Math.Abs(sample);
                // Zero counts as positive, so 100, -3, 5 gives two crossings over two sample
                // pairs, a rate of 1.0.
                if (i > 0 && (sample >= 0) != (pcm[offset + i - 1] >= 0)) crossings++;
            }
            LastLevel = (int)(sum / count);
            double zeroCrossing = count > 1 ? (double)crossings / (count - 1) : 0d;
            // Hysteresis: with open 500 and continue 300, a level of 400 keeps an open detector in
            // speech but cannot open a closed one.
            bool voiced = zeroCrossing <= m_maxZeroCrossing
                && LastLevel >= (m_open ? m_continueThreshold : m_openThreshold);
            if (voiced)
            {
                m_open = true;
                m_hangoverLeft = m_hangoverFrames;
                return VoiceFrameClass.Speech;
            }
            // With hangoverFrames 3, the three unvoiced frames after the last speech frame come
            // back as Hangover, then Silence; any voiced frame restarts the count.
            if (m_open && m_hangoverLeft > 0)
            {
                m_hangoverLeft--;
                return VoiceFrameClass.Hangover;
            }
            return Silence();
        }

        public void Reset()
        {
            m_open = false;
            m_hangoverLeft = 0;
            LastLevel = 0;
        }

        /// <summary>
        /// Closing here means the next frame must reach the higher open threshold again.
        /// </summary>
        private VoiceFrameClass Silence()
        {
            m_open = false;
            m_hangoverLeft = 0;
            return VoiceFrameClass.Silence;
        }
    }
}
