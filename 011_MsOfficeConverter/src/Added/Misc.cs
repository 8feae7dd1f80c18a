/*
 * Reads a picture from the Win32 clipboard into a PNG file, with retry loops, and holds three
 * fixed error texts for workbooks. Clearing and reading go through Attempt, which opens the
 * clipboard, runs one step and closes it again in a finally block. Only a failure to open the
 * clipboard is retried there. The shape copy is retried on its own, by exception, without the
 * clipboard being opened.
 */
using System;
using System.Drawing.Imaging;
using System.Threading;
using MsOfficeConverter.Logging;

namespace MsOfficeConverter.Misc
{
    internal static class Resources
    {
        public static string Error_PageNumberOutOfRange { get { return "Page is out of range"; } }

        public static string Error_FallbackRetry { get { return "The workbook has no printable content: retry the conversion."; } }

        public static string Error_DoesNotSupport { get { return "The operation is not supported for workbooks."; } }
    }

    /// <summary>
    /// Reads the picture that Excel copies to the clipboard (an enhanced metafile) into an image file, with retries.
    /// </summary>
    internal class ExcelClipboardReader : Disposable
    {
        private const uint CF_ENHMETAFILE = 14;
        private readonly int retryCount;
        private readonly Logger log;

        public ExcelClipboardReader(int retryCount, Logger log)
        {
            // Clamps the count to at least one. A value of 0 or a negative value still gives one
            // attempt, so every retry loop below runs its body at least once.
            this.retryCount = Math.Max(1, retryCount);
            this.log = log;
        }

        public void AttempClearClipboard()
        {
            Attempt("clear", () =>
            {
                if (!NativeMethods.EmptyClipboard())
                {
                    throw new InvalidOperationException("EmptyClipboard failed.");
                }
                return true;
            });
        }

        /// <summary>
        /// Retries the copy on any exception, waiting 100 ms times the attempt number. With
        /// retryCount 3 it waits 100 ms, then 200 ms, and then rethrows the third exception with
        /// `throw;`, which keeps its original stack trace.
        /// </summary>
        public void AttempInvokeShapeCopy(Action copyAction)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    copyAction();
                    return;
                }
                catch (Exception ex)
                {
                    log.Warn("Copying the shape, attempt {0} failed: {1}", attempt, ex.Message);
                    if (attempt >= retryCount)
                    {
                        throw;
                    }
                    Thread.Sleep(100 * attempt);
                }
            }
        }

        public bool AttempImageToFile(string path)
        {
            return Attempt("read", () =>
            {
                // When no enhanced metafile is on the clipboard, the method returns false at once
                // and does not retry.
                if (!NativeMethods.IsClipboardFormatAvailable(CF_ENHMETAFILE))
                {
                    return false;
                }
                IntPtr handle = NativeMethods.GetClipboardData(CF_ENHMETAFILE);
                if (handle == IntPtr.Zero)
                {
                    return false;
                }
                // Passing false for deleteEmf leaves the handle owned by the clipboard. The PNG
                // has to be saved here, while the clipboard is still open, because the handle is
                // only valid until CloseClipboard.
                using (var metafile = new Metafile(handle, false))
                {
                    metafile.Save(path, ImageFormat.Png);
                }
                return true;
            });
        }

        /// <summary>
        /// Exceptions thrown by action are not caught here. They leave the method after the finally
        /// block has closed the clipboard. After retryCount failed opens the method returns false,
        /// and AttempClearClipboard ignores that result.
        /// </summary>
        private bool Attempt(string what, Func<bool> action)
        {
            for (int attempt = 1; ; attempt++)
            {
                bool opened = NativeMethods.OpenClipboard(IntPtr.Zero);
                try
                {
                    if (opened)
                    {
                        return action();
                    }
                }
                finally
                {
                    if (opened)
                    {
                        NativeMethods.CloseClipboard();
                    }
                }
                log.Debug("Clipboard {0}: attempt {1} could not open the clipboard", what, attempt);
                if (attempt >= retryCount)
                {
                    return false;
                }
                Thread.Sleep(100 * attempt);
            }
        }
    }
}
