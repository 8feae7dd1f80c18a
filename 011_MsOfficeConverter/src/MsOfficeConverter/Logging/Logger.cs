/*
 * Routes log messages through a level filter to every attached writer. Create builds a logger from
 * application settings with a rotating file writer and, in console mode, a colored console writer.
 * Formatting and dispatch happen under a lock on the writer list, so lines from concurrent threads
 * are not interleaved and the list cannot change mid-write. Disposing the logger disposes its
 * writers.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Security.Principal;

namespace MsOfficeConverter.Logging
{
    public class Logger : Disposable
    {
        private readonly List<ILogWriter> _writers = new List<ILogWriter>(2);

        string _name;
        LogLevel _level;

        public Logger(string name, LogLevel level)
        {
            Name = name;
            Level = level;
        }

        /// <summary>
        /// With no level given, the logger starts at Debug.
        /// </summary>
        public Logger(string name)
            : this(name, LogLevel.Debug)
        {
        }

        ~Logger()
        {
            Dispose(false);
        }

        public string Name
        {
            get
            {
                return this._name;
            }
            private set
            {
                this._name = value;
            }
        }

        public LogLevel Level
        {
            get
            {
                return this._level;
            }
            set
            {
                this._level = value;
            }
        }

        /// <summary>
        /// A caller value above zero for maxLogsCount wins. Otherwise the setting is used, and a
        /// missing, invalid or negative setting gives 0, which FileManager turns into 7: with 0
        /// passed and setting "5" the result is 5. An unparseable level setting falls back to
        /// Debug. An empty file name becomes the name plus a fixed suffix in the configured
        /// directory, or in A.A.TempFilePath.
        /// </summary>
        public static Logger Create(string name, string logFileName, int maxLogsCount, bool isConsoleMode, ISystemTimeManager systemTimeProvider = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(global::A.MD.B(19498), global::A.MD.B(19539));
            }

            string level = GetSetting(global::A.MD.B(19548));

            if (!Enum.TryParse(level, true, out LogLevel logLevel))
            {
                logLevel = LogLevel.Debug;
            }

            string maxLogsCountS = GetSetting(global::A.MD.B(19565));
            if (maxLogsCount <= 0)
            {
                if (!int.TryParse(maxLogsCountS, out maxLogsCount) || maxLogsCount < 0)
                    maxLogsCount = 0;
            }

            if (string.IsNullOrEmpty(logFileName))
            {
                string logFilesDir = GetSetting(global::A.MD.B(19592)) ?? global::A.A.TempFilePath;
                logFileName = Path.Combine(logFilesDir, name + global::A.MD.B(19625));
            }

            Logger result = new Logger(name, logLevel);
            result.Append(new global::A.FileManager(logFileName, maxLogsCount, systemTimeProvider));
            if (isConsoleMode)
            {
                result.Append(new global::A.ConsoleLogWriter());
            }

            return result;
        }

        public void Append(ILogWriter writer)
        {
            lock (_writers)
            {
                this._writers.Add(writer);
            }
        }

        /// <summary>
        /// Always writes at Info, bypassing the level filter.
        /// </summary>
        public void Print(string format, params object[] args)
        {
            Write(LogLevel.Info, null, format, args);
        }

        public void Debug(string format, params object[] args)
        {
            WriteIf(LogLevel.Debug, null, format, args);
        }

        public void Info(string format, params object[] args)
        {
            WriteIf(LogLevel.Info, null, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            WriteIf(LogLevel.Warning, null, format, args);
        }

        public void Error(string format, params object[] args)
        {
            WriteIf(LogLevel.Error, null, format, args);
        }

        public void Error(Exception ex, string format, params object[] args)
        {
            WriteIf(LogLevel.Error, ex, format, args);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (disposing)
                    {
                        if (this._writers != null)
                        {
                            lock (this._writers)
                            {
                                // Writers are disposed and removed while the lock is held, so no
                                // Write can reach a closed writer. A finalizer call skips this.
                                this._writers.ForEach(CloseWriter);
                                this._writers.Clear();
                            }
                        }
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Missing and empty settings both give null, and environment variables in a value such as
        /// %TEMP% are expanded.
        /// </summary>
        static string GetSetting(string name)
        {
            string value = ConfigurationManager.AppSettings[name];
            if (!string.IsNullOrEmpty(value))
            {
                return Environment.ExpandEnvironmentVariables(value);
            }
            return null;
        }

        static string GetPrefix(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Error:
                    return global::A.MD.B(19634);

                case LogLevel.Warning:
                    return global::A.MD.B(19645);

                case LogLevel.Debug:
                    return global::A.MD.B(19656);

                case LogLevel.Info:
                    return global::A.MD.B(19667);

                default:
                    return global::A.MD.B(19678);
            }
        }

        /// <summary>
        /// A message passes when the logger's Level is at or above the message's level in the
        /// enum's order.
        /// </summary>
        bool CanLog(LogLevel level)
        {
            return this.Level >= level;
        }

        void WriteIf(LogLevel level, Exception exception, string format, params object[] args)
        {
            if (!CanLog(level))
            {
                return;
            }

            Write(level, exception, format, args);
        }

        void Write(LogLevel level, Exception exception, string format, params object[] args)
        {
            string message;
            lock (this._writers)
            {
                message = CreateMessage(level, exception, format, args);
                // A writer that throws stops the loop, so later writers miss that message.
                foreach (ILogWriter w in this._writers)
                {
                    w.Write(level, message);
                }
            }
        }

        string CreateMessage(LogLevel level, Exception exception, string format, params object[] args)
        {
            string str;
            try
            {
                // On a format error the text becomes a fallback holding the raw format string and
                // the joined arguments instead, so logging never fails on a bad format.
                str = string.Format(format, args);
            }
            catch (System.FormatException)
            {
                str = global::A.MD.B(19689) + format + global::A.MD.B(19734);
                if (args != null)
                {
                    str += global::A.MD.B(19739) + string.Join(global::A.MD.B(8262), args);
                }
            }

            if (exception != null)
            {
                // Concatenating calls the exception's ToString, which adds its type, message and
                // stack trace.
                str = str + global::A.MD.B(11524) + exception;
            }

            DateTime now = DateTime.UtcNow;
            // The time is UTC, and milliseconds are passed as a separate argument next to the
            // time.
            return string.Format(CultureInfo.InvariantCulture, global::A.MD.B(19754), now, now.Millisecond, Name, GetPrefix(level), str);
        }

        static void CloseWriter(ILogWriter writer)
        {
            // For a LogWriter, Dispose calls Close the first time only.
            writer.Dispose();
        }
    }
}
