/*
 * Supplies local wall-clock time and a file's last write time to the log writers; the time cannot
 * be set, and an unreadable file time falls back to the current time.
 */
using System;
using System.IO;
using MsOfficeConverter.Logging;

namespace A
{
    class SystemTimeManager : ISystemTimeManager
    {
        public SystemTimeManager()
        {
        }

        public DateTime CurrentTime
        {
            get
            {
                return DateTime.Now;
            }
            set
            {
                throw new InvalidOperationException(MD.B(19811));
            }
        }

        public DateTime GetFileTime(FileInfo fileInfo)
        {
           try
            {
                return fileInfo.LastWriteTime;
            }
            catch
            {
                return CurrentTime;
            }
        }
    }
}
