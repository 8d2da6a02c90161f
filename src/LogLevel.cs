namespace MapPhotoExplorer
{
    /// <summary>
    /// Members run from most to least verbose, with None last above every real level, so new levels
    /// belong before None.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// For code flow analysis
        /// </summary>
        Trace,

        /// <summary>
        /// For detailed functional analysis
        /// </summary>
        Debug,

        /// <summary>
        /// For general information
        /// </summary>
        Info,

        /// <summary>
        /// For indicating that the processing may be corrupted, but the processing can be continued
        /// </summary>
        Warning,

        /// <summary>
        /// For indicating that an error occurred
        /// </summary>
        Error,

        /// <summary>
        /// No logging
        /// </summary>
        None
    }
}
