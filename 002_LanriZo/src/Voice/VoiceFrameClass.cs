using LanriZo.Protocol;

namespace LanriZo.Voice
{
    /// <summary>Class of one voice frame.</summary>
    public enum VoiceFrameClass
    {
        /// <summary>
        /// Hangover frames trail speech, so the end of a word is not clipped.
        /// </summary>
        Silence = 0,
        Speech = 1,
        Hangover = 2,
    }
}
