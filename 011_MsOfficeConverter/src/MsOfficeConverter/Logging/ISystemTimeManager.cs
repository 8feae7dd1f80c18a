using System;
using System.IO;

namespace MsOfficeConverter.Logging
{
    /// <summary>
    /// Interface that abstracts create and access of the system server time
    /// </summary>
    public interface ISystemTimeManager
    {
        /// <summary>
        /// Gets or sets he DateTime value representing the current system server time.
        /// </summary>
        DateTime CurrentTime { get; set; }

        /// <summary>
        /// Gets a value representing the last write time for a specific file.
        /// </summary>
        /// <param name="fileInfo">The <see cref="FileInfo"/> to get the last write time.</param>
        /// <returns>The time the file was last written.</returns>
        DateTime GetFileTime(FileInfo fileInfo);
    }
}
