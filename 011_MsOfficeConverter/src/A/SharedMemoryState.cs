/*
 * Keeps a 32-byte block of named shared memory that processes opening the same name share, holding
 * a process id per Office file format plus one on/off flag. CreateOrOpen lets the first instance
 * create the block and later ones attach to it. Every read and write holds a named mutex built
 * from the same name.
 */
namespace A {
    using System;
    using System.IO.MemoryMappedFiles;
    using System.Runtime.InteropServices;

    using MsOfficeConverter;

    internal class SharedMemoryState : Disposable {
        /// <summary>
        /// The block is read as eight 4-byte int slots; the flag occupies the last four bytes, at
        /// offset 28.
        /// </summary>
        private const int SlotCount = 8;
        private const int SharedMemorySize = 32;
        private const int FlagOffset = 28;
        private readonly MemoryMappedFile mappedFile;
        private readonly MemoryMappedViewAccessor accessor;
        private readonly System.Threading.Mutex mutex;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        public SharedMemoryState(string name) {
            this.mappedFile = MemoryMappedFile.CreateOrOpen(name, SharedMemorySize, MemoryMappedFileAccess.ReadWrite);
            this.accessor = this.mappedFile.CreateViewAccessor(0, SharedMemorySize, MemoryMappedFileAccess.ReadWrite);
            // The mutex starts unowned (false), so constructing an instance never leaves it held.
            this.mutex = new System.Threading.Mutex(false, name + MD.B(20799));
        }

        ~SharedMemoryState() {
            this.Dispose(false);
        }

        /// <summary>
        /// Takes a window handle as an int and returns the id of the process that owns the window;
        /// the thread id the API returns is discarded.
        /// </summary>
        public static int GetWindowProcessId(int windowHandle) {
            uint processId;
            GetWindowThreadProcessId(new IntPtr(windowHandle), out processId);
            return (int)processId;
        }

        public void SetProcessId(OfficeFileFormat format, int processId) {
            if (format == OfficeFileFormat.Unknown) {
                return;
            }

            // Each format gets 4 bytes at (format - 1) * 32 / 8: a format value of 1 maps to
            // offset 0, a value of 3 to offset 8.
            int offset = ((int)format - 1) * SharedMemorySize / SlotCount;
            this.mutex.WaitOne();
            try {
                this.accessor.Write(offset, processId);
            } finally {
                this.mutex.ReleaseMutex();
            }
        }

        public int GetProcessId(OfficeFileFormat format) {
            if (format == OfficeFileFormat.Unknown) {
                return 0;
            }

            int offset = ((int)format - 1) * SharedMemorySize / SlotCount;
            this.mutex.WaitOne();
            int processId;
            try {
                this.accessor.Read(offset, out processId);
            } finally {
                this.mutex.ReleaseMutex();
            }

            return processId;
        }

        /// <summary>
        /// Stores true as 1 and false as 0; GetFlag treats any nonzero value as true.
        /// </summary>
        public void SetFlag(bool value) {
            this.mutex.WaitOne();
            try {
                int flag = value ? 1 : 0;
                this.accessor.Write(FlagOffset, flag);
            } finally {
                this.mutex.ReleaseMutex();
            }
        }

        public bool GetFlag() {
            this.mutex.WaitOne();
            int flag;
            try {
                this.accessor.Read(FlagOffset, out flag);
            } finally {
                this.mutex.ReleaseMutex();
            }

            return flag != 0;
        }

        /// <summary>
        /// Handles are released only on explicit disposal; the finalizer passes false, so only base
        /// cleanup runs then.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                if (this.Disposed) {
                    return;
                }

                if (disposing) {
                    if (this.mutex != null) {
                        this.mutex.Dispose();
                    }

                    if (this.accessor != null) {
                        this.accessor.Dispose();
                    }

                    if (this.mappedFile != null) {
                        this.mappedFile.Dispose();
                    }
                }
            } finally {
                // destruct the base object
                base.Dispose(disposing);
            }
        }
    }
}
