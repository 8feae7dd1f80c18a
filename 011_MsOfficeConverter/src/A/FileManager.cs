/*
 * Appends log lines to one file and rotates it into numbered copies when the day of the year
 * changes. A named mutex and a 4-byte named memory-mapped region are shared by every process that
 * uses the same names. The region holds the day of the year of the last rotation, so only the
 * first process to see a new day renames the files, and the others just append. The constructor
 * must finish before Write is called, because it creates the region and stores the starting day in
 * it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using MsOfficeConverter.Logging;

namespace A
{
    internal class FileManager : LogWriter
    {
        private readonly string logFileName;
        /// <summary>
        /// Named, so the lock spans processes: the constructor, Write and the rotation all run
        /// while holding it.
        /// </summary>
        private readonly Mutex mutex = new Mutex(false, MD.B(19238));
        private readonly FileInfo logFile;
        /// <summary>
        /// Four bytes holding one Int32, the day of the year last written by any process.
        /// </summary>
        private readonly System.IO.MemoryMappedFiles.MemoryMappedFile timestampMap;
        private readonly ISystemTimeManager timeProvider;

        /// <summary>
        /// This instance's own view of the current day, used to skip the shared check on most
        /// writes.
        /// </summary>
        private int lastDay;
        private int maxFilesCount;

        public FileManager(string fileName, int maxFilesCount, ISystemTimeManager timeProvider)
        {
            if (maxFilesCount < 0)
                throw new ArgumentException(MD.B(19311), MD.B(19388));

            const int bufferSize = 4;
            const int defaultMaxFilesCount = 7;

            // Zero picks the default of 7 kept files, while negative values were rejected above.
            this.MaxFilesCount = maxFilesCount == 0 ? defaultMaxFilesCount : maxFilesCount;

            this.logFileName = fileName;
            this.logFile = new FileInfo(this.logFileName);
            this.timeProvider = timeProvider ?? new SystemTimeManager();

            // An existing log's last write time seeds the day, so a log left from an earlier day
            // rotates on the first write of a new day.
            this.lastDay = (File.Exists(this.logFile.FullName)
                ? this.timeProvider.GetFileTime(this.logFile)
                : this.timeProvider.CurrentTime).DayOfYear;

            // The stored day is written under the mutex and overwrites whatever day another
            // process stored.
            bool gotLock = mutex.WaitOne();
            try
            {
                this.timestampMap = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(MD.B(19415), bufferSize);

                using (var accessor = this.timestampMap.CreateViewAccessor(0, bufferSize))
                {
                    accessor.Write(0, this.lastDay);
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public int MaxFilesCount
        {
            get
            {
                return this.maxFilesCount;
            }
            private set
            {
                this.maxFilesCount = value;
            }
        }

        public override void Write(LogLevel level, string message)
        {
            bool gotLock = mutex.WaitOne();
            try
            {
                // A missing file is created, with its directory if needed, and the day check is
                // skipped for this call.
                if (!File.Exists(this.logFile.FullName))
                {
                    if (this.logFile.DirectoryName != null && !Directory.Exists(this.logFile.DirectoryName))
                        Directory.CreateDirectory(this.logFile.DirectoryName);

                    using (this.logFile.Create())
                    {
                    }
                }
                else
                {
                    int currentDay = this.timeProvider.CurrentTime.DayOfYear;

                    // Comparing only DayOfYear, so the first write after midnight takes this
                    // branch once per instance.
                    if (currentDay != this.lastDay)
                    {
                        lastDay = currentDay;

                        using (var accessor = this.timestampMap.CreateViewAccessor(0, 4))
                        {
                            int rh = accessor.ReadInt32(0);

                            // If another process already rotated today, the region already holds
                            // currentDay and the rename is skipped.
                            if (rh != currentDay)
                            {
                                FileManagement();

                                accessor.Write(0, this.lastDay);
                            }
                        }
                    }
                }

                // The file is opened and closed on every call, so no handle stays open between
                // writes.
                File.AppendAllText(this.logFileName, message + Environment.NewLine);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Releases the shared region and mutex. Calling Write afterwards would fail on the
        /// disposed mutex.
        /// </summary>
        public override void Close()
        {
            if (timestampMap != null)
            {
                timestampMap.Dispose();
            }

            if (mutex != null)
            {
                mutex.Dispose();
            }
        }

        /// <summary>
        /// Shifts numbered copies up by one and moves the live log to number 1. With MaxFilesCount
        /// 3: copy 3 is deleted, 2 moves to 3, 1 moves to 2, then the log moves to 1. A delete or
        /// shift that fails is ignored.
        /// </summary>
        private void FileManagement()
        {
            int suffix = MaxFilesCount;

            string dest, src = string.Format(CultureInfo.InvariantCulture, MD.B(19223), this.logFileName, suffix--);
            if (File.Exists(src))
            {
                try
                {
                    File.Delete(src);
                }
                catch
                {
                }
            }

            while (suffix > 0)
            {
                dest = src;
                src = string.Format(CultureInfo.InvariantCulture, MD.B(19223), this.logFileName, suffix--);
                if (File.Exists(src))
                {
                    try
                    {
                        File.Move(src, dest);
                    }
                    catch
                    {
                    }
                }
            }

            dest = src;
            // This final move is outside any try, so a failure here propagates out of Write while
            // the mutex is still released by its finally.
            File.Move(this.logFileName, dest);
        }
    }
}
