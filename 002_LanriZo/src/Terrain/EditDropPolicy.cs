namespace LanriZo.Terrain
{
    /// <summary>Whether a client edit destroys the old block, so the host owes it drops.</summary>
    public static class EditDropPolicy
    {
        /// <summary>
        /// A block is destroyed when the old cell held something and the new contents differ. Air
        /// replaced by a block, or a data-only change of the same block, destroys nothing.
        /// </summary>
        public static bool DestroysOldBlock(int oldContents, int newContents)
        {
            return oldContents != 0 && newContents != oldContents;
        }

        /// <summary>Why an edit that destroys nothing has no drops: air before, or the block stayed.</summary>
        public static EditDropSkipReason NoDestructionReason(int oldContents)
        {
            return oldContents == 0 ? EditDropSkipReason.AirBefore : EditDropSkipReason.NotDestroyed;
        }
    }
}
