/*
 * Holds immutable value types for a furniture design request and its result. Each constructor
 * turns a null string into an empty string and a null array into an empty array, so SourceCount
 * and Describe can read Length without null checks. Describe builds a one-line log summary for
 * each type.
 */
using System;
using System.Globalization;

namespace LanriZo.Net
{
    /// <summary>Furniture design request; Paint may also carry sparse source arrays.</summary>
    public readonly struct FurnitureDesignRequestData
    {
        /// <summary>
        /// hasReach and reach default to false and 0, so a caller that leaves them out gets a
        /// request with no reach.
        /// </summary>
        public FurnitureDesignRequestData(long sequence, int op, int startX, int startY, int startZ, int face,
            int resolution, string name, int interactionMode, int[] values, int[] sourceX, int[] sourceY,
            int[] sourceZ, int[] sourceValues, int baseDesignIndex, int paintColor, bool hasReach = false,
            float reach = 0f)
        {
            Sequence = sequence; Op = op; StartX = startX; StartY = startY; StartZ = startZ; Face = face;
            Resolution = resolution; Name = name ?? string.Empty; InteractionMode = interactionMode;
            Values = values ?? Array.Empty<int>(); SourceX = sourceX ?? Array.Empty<int>();
            SourceY = sourceY ?? Array.Empty<int>(); SourceZ = sourceZ ?? Array.Empty<int>();
            SourceValues = sourceValues ?? Array.Empty<int>(); BaseDesignIndex = baseDesignIndex; PaintColor = paintColor;
            HasReach = hasReach; Reach = reach;
        }
        public long Sequence { get; }
        public int Op { get; }
        public int StartX { get; }
        public int StartY { get; }
        public int StartZ { get; }
        public int Face { get; }
        public int Resolution { get; }
        public string Name { get; }
        public int InteractionMode { get; }
        public int[] Values { get; }
        public int[] SourceX { get; }
        public int[] SourceY { get; }
        public int[] SourceZ { get; }
        public int[] SourceValues { get; }
        public int BaseDesignIndex { get; }
        public int PaintColor { get; }
        public bool HasReach { get; }
        public float Reach { get; }
        /// <summary>
        /// The four source arrays are read as parallel columns, and the count is the shortest of
        /// their lengths. Entries beyond it in longer arrays are ignored. Example: lengths 5, 5, 3
        /// and 5 give a count of 3.
        /// </summary>
        public int SourceCount { get { return Math.Min(Math.Min(SourceX.Length, SourceY.Length), Math.Min(SourceZ.Length, SourceValues.Length)); } }
        public FurnitureDesignRequestData WithSequence(long sequence)
        {
            // WithSequence copies every field into a new request with a new sequence. Arrays are
            // passed by reference, so the copy and the original share the same element storage.
            // Name is already non-null, so the constructor's null replacement changes nothing
            // here.
            return new FurnitureDesignRequestData(sequence, Op, StartX, StartY, StartZ, Face, Resolution, Name,
                InteractionMode, Values, SourceX, SourceY, SourceZ, SourceValues, BaseDesignIndex, PaintColor,
                HasReach, Reach);
        }
        public string Describe()
        {
            // The summary reports array sizes, not contents. An unknown Op is labelled create
            // because FurnitureDesignOps.Name falls back to that.
            return FurnitureDesignOps.Name(Op) + " seq=" + Sequence.ToString(CultureInfo.InvariantCulture) +
                   " @" + StartX.ToString(CultureInfo.InvariantCulture) + "," + StartY.ToString(CultureInfo.InvariantCulture) + "," + StartZ.ToString(CultureInfo.InvariantCulture) +
                   " face=" + Face + " res=" + Resolution + " mode=" + InteractionMode +
                   " base=" + BaseDesignIndex + " color=" + PaintColor + " values=" + Values.Length +
                   " sources=" + SourceCount;
        }
    }

    /// <summary>Result of a furniture design request.</summary>
    public readonly struct FurnitureDesignResultData
    {
        public FurnitureDesignResultData(long sequence, bool accepted, string reason, int designIndex,
            long contentHash, bool duplicate, int revision, bool pickableSpawned)
        {
            Sequence = sequence; Accepted = accepted; Reason = reason ?? string.Empty; DesignIndex = designIndex;
            ContentHash = contentHash; Duplicate = duplicate; Revision = revision; PickableSpawned = pickableSpawned;
        }
        public long Sequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        public int DesignIndex { get; }
        public long ContentHash { get; }
        public bool Duplicate { get; }
        public int Revision { get; }
        public bool PickableSpawned { get; }
        public string Describe()
        {
            // Reason is appended only when the request was not accepted, so an accepted result
            // never shows it, even if one was set.
            return "seq=" + Sequence.ToString(CultureInfo.InvariantCulture) + " accepted=" + Accepted +
                   " index=" + DesignIndex + " duplicate=" + Duplicate + (Accepted ? string.Empty : " reason=" + Reason);
        }
    }
}
