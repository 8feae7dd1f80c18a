using System;

namespace MsOfficeConverter
{
    /// <summary>
    /// Base of the project's disposable wrappers: tracks the disposed state for DisposedThrow.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private bool disposed;

        protected bool Disposed
        {
            get { return disposed; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void DisposedThrow()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            disposed = true;
        }
    }
}
