/*
 * Immutable value carrying six integer tallies, set once through the constructor and exposed as
 * get-only properties, so copies can be passed around and read but never changed.
 */
using Engine;
using Engine.Graphics;
using Game;
using LanriZo.Net;

namespace LanriZo.Modules
{
    public readonly struct BurnAwayPresentationResult
    {
        /// <summary>
        /// Arguments map in order onto the six properties; nothing is checked, so negative counts
        /// pass through unchanged.
        /// </summary>
        public BurnAwayPresentationResult(int presented, int debris, int sounds, int skippedDistance,
            int skippedCap, int missingAudio)
        {
            Presented = presented;
            Debris = debris;
            Sounds = sounds;
            SkippedDistance = skippedDistance;
            SkippedCap = skippedCap;
            MissingAudio = missingAudio;
        }

        public int Presented { get; }

        public int Debris { get; }

        public int Sounds { get; }

        public int SkippedDistance { get; }

        public int SkippedCap { get; }

        public int MissingAudio { get; }
    }
}
