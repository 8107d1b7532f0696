/*
 * Voice quality levels, with Unspecified at zero and Ultra numbered last.
 */
namespace LanriZo.Voice
{
    public enum VoiceQuality
    {
        Unspecified = 0,
        High = 1,
        Standard = 2,
        Low = 3,
        Ultra = 4,
    }
}
