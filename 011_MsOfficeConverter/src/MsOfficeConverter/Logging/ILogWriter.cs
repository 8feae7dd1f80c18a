/*
 * Receives each log message with its level and must be disposed.
 */
using System;

namespace MsOfficeConverter.Logging
{
    public interface ILogWriter : IDisposable
    {
        void Write(LogLevel level, string message);
    }
}
