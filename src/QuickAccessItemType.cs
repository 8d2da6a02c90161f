namespace MapPhotoExplorer
{
    /// <summary>
    /// Type of link shown on the quick access TreeView
    /// </summary>
    public enum QuickAccessItemType
    {
        /// <summary>
        /// Pinned folder
        /// </summary>
        PinnedFolder,

        /// <summary>
        /// Default folder
        /// </summary>
        DefaultFolder,
    }
}
