/*
 * Writes each log message to the console on its own line, colored by level: Debug white, Info
 * green, Warning cyan, Error red, and any other level in the current color.
 */
using System;
using MsOfficeConverter.Logging;

namespace A
{
    internal class ConsoleLogWriter : LogWriter
    {
        public ConsoleLogWriter()
        {
        }

        public override void Write(LogLevel level, string message)
        {
            // Saved before the switch so the finally block can restore this color even if the
            // write throws.
            ConsoleColor oldFgColor = Console.ForegroundColor;

            try
            {
                switch (level)
                {
                    case LogLevel.Debug:
                        Console.ForegroundColor = ConsoleColor.White;
                        break;

                    case LogLevel.Info:
                        Console.ForegroundColor = ConsoleColor.Green;
                        break;

                    case LogLevel.Warning:
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        break;

                    case LogLevel.Error:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;
                }

                Console.WriteLine(message);
            }
            finally
            {
                Console.ForegroundColor = oldFgColor;
            }
        }

        /// <summary>
        /// Nothing to release, because this writer opens no resources of its own.
        /// </summary>
        public override void Close()
        {
        }
    }
}
