namespace LanriZo.Terrain
{
    /// <summary>Host-side world access for validating and applying client edits.</summary>
    public interface IEditAuthorityWorld
    {
        bool HasContents(ChunkKey key);

        bool TryReadCell(int x, int y, int z, out int contents, out int data);

        /// <summary>
        /// On false, reason explains the rejection; hasToolLevel says whether toolLevel carries a
        /// value.
        /// </summary>
        bool TryApplyCell(int clientId, int x, int y, int z, int contents, int data, int toolLevel, bool hasToolLevel, out EditApplyOutcome outcome, out string reason);
    }
}
