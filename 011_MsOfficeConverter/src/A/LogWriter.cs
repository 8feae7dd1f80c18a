/*
 * Base for log writers: subclasses supply Write and Close, and Dispose calls Close at most once,
 * only on an explicit Dispose(true) path; later calls do nothing.
 */
using System;
using MsOfficeConverter.Logging;

namespace A
{
    internal abstract class LogWriter : MsOfficeConverter.Logging.ILogWriter, IDisposable
    {
        public abstract void Write(LogLevel level, string message);

        public abstract void Close();

        bool disposed;

        protected LogWriter()
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Close();
                }

                this.disposed = true;
            }
        }
    }
}
