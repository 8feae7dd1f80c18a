/*
 * Watches one process and closes windows that appear after watching starts whose class name
 * matches none of the allowed Office window classes. The constructor records every window on the
 * process's threads as known, then arms a one-shot five-second timer. Each tick re-enumerates the
 * windows, closes unknown windows with a disallowed class, and rearms the timer unless a window
 * was closed. The caller's WatchState is the shared result: its Closed flag, set from the timer
 * thread, reports a closed window and stops further ticks.
 */
namespace A {
    using MsOfficeConverter.Logging;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Timers;

    internal class WindowWatcher : MsOfficeConverter.Disposable {
        private readonly Logger log;
        private readonly int processId;
        private readonly Timer timer;

        private delegate bool EnumWindowsCallback(IntPtr hwnd, IntPtr lparam);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int threadId, EnumWindowsCallback callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int SendMessage(int hWnd, uint msg, int wParam, int lParam);

        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern long GetClassName(int hWnd, StringBuilder className, long maxCount);
        public WindowWatcher(int processId, WatchState state, Logger log) {
            this.processId = processId;
            this.log = log;
            // Because the handler rearms the timer itself only after it finishes, two ticks never
            // run at once, even when one takes longer than 5000 ms.
            this.timer = new Timer(5000);
            this.timer.AutoReset = false; // fire the event only once
            this.StartWatching(state);
        }

        protected override void Dispose(bool disposing) {
            try {
                if (this.Disposed) {
                    return;
                }

                if (disposing) {
                    this.timer.Enabled = false;
                    this.timer.Dispose();
                }
            } finally {
                // destruct the base object
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Asks the window to close as if its close command had been chosen; SendMessage waits
        /// until the window has handled the message.
        /// </summary>
        private static void CloseWindow(int hwnd) {
            const uint WM_SYSCOMMAND = 0x0112;
            const int SC_CLOSE = 0xF060;
            SendMessage(hwnd, WM_SYSCOMMAND, SC_CLOSE, 0);
        }

        /// <summary>
        /// Returns an empty string if the call throws; an empty class name contains no non-empty
        /// allowed entry, so such a window is closed.
        /// </summary>
        private static string GetWindowClassName(int hwnd) {
            try {
                StringBuilder className = new StringBuilder(1029);
                GetClassName(hwnd, className, 1026);
                return className.ToString().Trim();
            } catch (Exception) {
                return string.Empty;
            }
        }

        private void StartWatching(WatchState state) {
            Stopwatch stopwatch = Stopwatch.StartNew();
            var knownWindows = new HashSet<int>(); // initialize list of the process windows

            Process process;
            try {
                process = Process.GetProcessById(this.processId);
            } catch (ArgumentException ex) {
                this.log.Warn(MD.B(20812), this.processId, ex.Message);
                throw new System.Runtime.InteropServices.COMException(ex.Message, -2147417851);
            }

            EnumWindowsCallback callback = (hwnd, lparam) => {
                knownWindows.Add(hwnd.ToInt32());
                return true;
            };
            foreach (ProcessThread thread in process.Threads) {
                EnumThreadWindows(thread.Id, callback, IntPtr.Zero);
            }

            this.log.Debug(MD.B(20899), knownWindows.Count, this.processId, stopwatch.ElapsedMilliseconds);
            // Runs on a thread-pool thread. If the process has exited, GetProcessById in
            // CloseNewWindows throws, the warning is logged and the timer is not restarted, so
            // watching ends.
            this.timer.Elapsed += (object sender, ElapsedEventArgs e) => {
                try {
                    this.CloseNewWindows(knownWindows, state);
                    if (!state.Closed) {
                        this.timer.Start();
                    }
                } catch (Exception ex) {
                    this.log.Warn(MD.B(34663), this.processId, ex.Message);
                }
            };

            this.timer.Start();
        }

        private void CloseNewWindows(HashSet<int> knownWindows, WatchState state) {
            Stopwatch stopwatch = Stopwatch.StartNew();

            // enumerate the threads and collect the window handles into the new list
            List<int> windows = new List<int>(10);

            // search the threads for new windows
            EnumWindowsCallback callback = (hwnd, lparam) => {
                windows.Add(hwnd.ToInt32());
                return true;
            };
            foreach (ProcessThread thread in Process.GetProcessById(this.processId).Threads) {
                EnumThreadWindows(thread.Id, callback, IntPtr.Zero);
            }

            // for each new window, check if it's class is one of the classes we are searching for
            int closedCount = 0;
            foreach (int hwnd in windows) {
                // knownWindows is never extended, so an allowed new window is checked again on
                // every tick.
                if (knownWindows.Contains(hwnd)) {
                    continue;
                }

                string className = GetWindowClassName(hwnd);
                // A class is allowed when it contains any allowed entry as a case-insensitive
                // substring; FirstOrDefault yields null only when no entry matches.
                bool notAllowed = global::A.A.AllowedMsoWindowClasses.FirstOrDefault(allowed => className.IndexOf(allowed, StringComparison.OrdinalIgnoreCase) != -1) == null;
                if (notAllowed) {
                    // new window whose class is not in the list - close it
                    state.Closed = true;
                    CloseWindow(hwnd);
                    closedCount++;
                    this.log.Warn(MD.B(21020), hwnd, className);
                } else {
                    this.log.Debug(MD.B(21087), hwnd, className);
                }
            }

            this.log.Debug(MD.B(21168), closedCount, this.processId, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Shared between the caller and the timer thread; only code in this assembly can set
        /// Closed.
        /// </summary>
        internal class WatchState {
            private bool closed;

            public WatchState() {
            }

            public bool Closed {get { return closed; } internal set { closed = value; }
            }
        }
    }
}
