using NLog;
using System.IO;

namespace Service.Infrastructure
{
    /// <summary>
    /// File utilities
    /// </summary>
    static class FileUtility
    {
        /// <summary>
        /// Ensure that a file exists and is ready to read from.
        /// </summary>
        /// <param name="fileName">Name of file to test</param>
        /// <returns>True if file is available else false.</returns>
        public static bool FileIsAvailable(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }

            try
            {
                // FileShare.Read makes the open fail while another handle has the file open for
                // writing, so a file still being written reports false. Any other failure also
                // returns false.
                using (FileStream fs = new FileStream(fileName,
                                        FileMode.Open,
                                        FileAccess.Read,
                                        FileShare.Read))
                {
                    // The stream is closed on return, so true holds no lock and is only a
                    // snapshot.
                    return true;
                }
            }
            catch
            {
                // do nothing...try again in a bit.
            }
            return false;
        }
    }
}
