namespace LanriZo.Voice
{
    /// <summary>Outcome of one jitter-buffer insert.</summary>
    public enum VoiceJitterResult
    {
        /// <summary>
        /// Only Queued means the frame was kept; every other result means it was dropped.
        /// </summary>
        Queued,
        Late,
        Duplicate,
        Overflow,
        Invalid,
    }
}
