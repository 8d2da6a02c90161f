namespace MapPhotoExplorer
{
    /// <summary>
    /// Icon size choices; ViewMode keeps its own separate icon list.
    /// </summary>
    public enum IconSize
    {
        /// <summary>
        /// Small icon
        /// </summary>
        Small,

        /// <summary>
        /// Medium icon
        /// </summary>
        Medium, 

        /// <summary>
        /// Large icon
        /// </summary>
        Large,
    }
}
