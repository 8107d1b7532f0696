/*
 * Outcome codes for a received join chunk; Accepted is 0.
 */
namespace LanriZo.Join;

public enum ChunkAccept : byte
{
    Accepted = 0,

    Duplicate = 1,

    OutOfRange = 2,

    ChecksumFailed = 3,

    TooLarge = 4,

    NotRequested = 5
}
