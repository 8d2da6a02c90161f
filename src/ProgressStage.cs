namespace MapPhotoExplorer
{
    /// <summary>
    /// Each member shares its name with a Progress resource string such as ProgressGpsLoading, so
    /// keep the two in step when renaming.
    /// </summary>
    public enum ProgressStage
    {
        /// <summary>
        /// File list reading progress
        /// </summary>
        FileListReading,

        /// <summary>
        /// File list organizing progress
        /// </summary>
        FileListPreparing,
        
        /// <summary>
        /// File list displaying progress
        /// </summary>
        FileListDisplaying,

        /// <summary>
        /// Thumbnail image drawing progress
        /// </summary>
        IconLoading,

        /// <summary>
        /// GPS information fetching progress
        /// </summary>
        GpsLoading,
    }
}
