/*
 * Writes the HTTP server's log to the console. Each method passes its level to Write, which drops
 * messages below the configured level and prints the rest with a timestamp and the level name.
 */
using System;

using HttpServer.Infrastructure;

namespace HttpServerHost
{
    // Writes the HTTP server's log lines to the console; the names of Level are the config's logLevel values.
    class ConsoleLogger : ILogger
    {
        public enum Level
        {
            Debug,
            Info,
            Warning,
            Error,
            Failure
        }

        readonly Level level;
        readonly object sync = new object();

        public ConsoleLogger(Level level)
        {
            this.level = level;
        }

        public void Debug(string format, params object[] arg) { Write(Level.Debug, format, arg); }

        public void Info(string format, params object[] arg) { Write(Level.Info, format, arg); }

        public void Warning(string format, params object[] arg) { Write(Level.Warning, format, arg); }

        public void Error(string format, params object[] arg) { Write(Level.Error, format, arg); }

        public void Failure(string format, params object[] arg) { Write(Level.Failure, format, arg); }

        void Write(Level messageLevel, string format, object[] arg)
        {
            // Compares enum order, so with Warning configured, Debug and Info are dropped while
            // Warning, Error and Failure print.
            if (messageLevel < level)
            {
                return;
            }
            // Without arguments the format is printed as it is, so braces in plain text do not
            // make string.Format throw.
            string message = arg == null || arg.Length == 0 ? format : string.Format(format, arg);
            lock (sync)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, messageLevel, message);
            }
        }
    }
}
