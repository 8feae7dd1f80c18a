namespace MsOfficeConverter.Logging
{
    /// <summary>
    /// Defines the possible log levels
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Error
        /// </summary>
        Error = 0,
        /// <summary>
        /// Warning
        /// </summary>
        Warning,
        /// <summary>
        /// Informational
        /// </summary>
        Info,
        /// <summary>
        /// Debug
        /// </summary>
        Debug,
    }
}
