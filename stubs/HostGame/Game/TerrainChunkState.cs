// Stand-in for the host game's TerrainChunkState (members the mods call): how far a chunk has been prepared, in order.
namespace Game;

public enum TerrainChunkState
{
    NotLoaded = 0,
    InvalidContents1 = 1,
    InvalidContents2 = 2,
    InvalidContents3 = 3,
    InvalidContents4 = 4,
    InvalidLight = 5,
    InvalidPropagatedLight = 6,
    InvalidVertices1 = 7,
    InvalidVertices2 = 8,
    Valid = 9
}
