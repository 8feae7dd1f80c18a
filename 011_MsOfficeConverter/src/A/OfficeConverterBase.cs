/*
 * Drives an Office application through COM, one document at a time. OpenDocument closes any
 * current document, may copy the source to a temporary file, and opens it with retries. Page
 * counting, sheet listing, conversion, revision reading, save-as and shape export then run against
 * the open document through abstract hooks that each subclass supplies. Opening, start-up, page
 * counting, conversion and comparison share one retry loop: errors accepted by RequiresRestart
 * quit and restart the application and reopen the remembered file, errors accepted by IsRetryable
 * wait with a doubling delay, and other errors propagate. Shutdown and CloseDocument reset the
 * shared state (open path and password, temp-file flag, cached page count, hyperlink and EMF
 * flags, process id), and Dispose and the finalizer also reach Shutdown.
 */
using System.IO;
using MsOfficeConverter;
using MsOfficeConverter.Data;
using MsOfficeConverter.Interfaces;

namespace A
{
    internal abstract class OfficeConverterBase : MsOfficeConverter.Disposable, IOfficeConverter, System.IDisposable
    {
        public const string PageOutOfRangeMessage = "Page is out of range";
        public const string UnsupportedShapesSourceFormatError = "UnsupportedShapesExtractionSourceFileFormat";
        public const string UnsupportedShapesDestinationFormatError = "UnsupportedShapesExtractionDestinationFileFormat";
        public const string NoSuchSheetError = "NoSuchSheet";
        public const string ShapeExtractionFailureMessage = "Document shape extraction failure";
        public const string InvalidCredentialsMessage = "Username or password is invalid";
        /// <summary>
        /// HRESULT values compared against COMException.ErrorCode; RequiresRestart and IsRetryable
        /// sort them into a restart group and a plain-retry group, and the two groups share no
        /// value.
        /// </summary>
        public const int ErrorFail = -2147467259;
        internal const int ErrorExcelException = -2146827284;
        internal const int ErrorServerCallRetryLater = -2147417846;
        internal const int ErrorServerFault = -2147417851;
        protected const string XpsPrinterName = "Microsoft XPS Document Writer";
        private const int WordError4585 = -2146823191;
        private const int WordError4600 = -2146823176;
        private const int WordError5469 = -2146822307;
        private const int WordError5503 = -2146822273;
        private const int ErrorServerUnavailable = -2147023174;
        private const int ErrorCallFailed = -2147023170;
        private const int ErrorServerExecFailure = -2146959355;
        private const string ComFailureMessage = "Error HRESULT E_FAIL has been returned from a call to a COM component.";
        private const string ExportFailedMessage = "The export failed due to an unexpected error.";
        private const string PowerPointSaveErrorMessage = "An error occurred while PowerPoint was saving the file.";
        private const string InvalidPageRangeMessage = "This is not a valid page range.";
        /// <summary>
        /// Base delay for WaitBeforeRetry; the wait doubles with each attempt.
        /// </summary>
        private const int RetryDelayMilliseconds = 500;
        /// <summary>
        /// The constructor reads RetryCount first, which initialises the static fields, so this
        /// value is captured from the culture in effect before the constructor replaces the thread
        /// culture.
        /// </summary>
        internal static readonly string ListSeparator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        /// <summary>
        /// True only while openedFilePath names a temporary copy that CloseDocument must delete.
        /// </summary>
        private bool usesTempFile;
        /// <summary>
        /// Kept after a successful open so a restart or SaveAsDocument can reopen the same file;
        /// CloseDocument sets both back to null.
        /// </summary>
        private string openedFilePath;
        private string openedPassword;
        /// <summary>
        /// Set once DisableExternalHyperlinks has run on the current document. Shutdown and
        /// SaveAsDocument clear it because the reopened document needs the call again.
        /// </summary>
        private bool externalHyperlinksDisabled;
        /// <summary>
        /// Cached result of GetPageCount, where 0 means not counted yet. Shutdown resets it
        /// whenever it closes a document.
        /// </summary>
        private int pageCount;
        private RenderOptions renderOptions;
        private int processId;
        /// <summary>
        /// Static, so every instance and every retry loop uses the same attempt budget. It is read
        /// once when the type is initialised.
        /// </summary>
        private static int retryCount = global::A.A.RetryCount;
        private MsOfficeConverter.Logging.Logger log;
        private bool isCsv;
        private bool containsEmfImage;
        private bool skipEmfImageCheck;

        protected OfficeConverterBase(MsOfficeConverter.Logging.Logger logger)
        {
            if (logger == null)
            {
                throw new System.ArgumentNullException(MD.B(6689));
            }
            Log = logger;
            Log.Debug(MD.B(6696), RetryCount, global::A.A.TryRepair, global::A.A.UseTempFile);
            // Replaces the culture of the calling thread only, so later work on that thread uses
            // this fixed culture whatever the machine's settings are.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(MD.B(6807));
        }

        ~OfficeConverterBase()
        {
            // The finalizer path also runs Shutdown(true) through Dispose, so an application
            // started by this converter is quit even if the caller never disposes it.
            Dispose(false);
        }

        public abstract OfficeFileFormat ConverterType { get; }
        public abstract bool IsInitialized { get; }
        public abstract bool HasOpenDocument { get; }
        public abstract bool DocumentHasPassword { get; }
        /// <summary>
        /// Assigned in OpenDocument before the open attempts, so the open hooks already see the
        /// options for the document being opened.
        /// </summary>
        public RenderOptions Options
        {
            get
            {
                return renderOptions;
            }
            private set
            {
                renderOptions = value;
            }
        }
        /// <summary>
        /// Zero means no tracked process. Shutdown resets it to zero after making sure the process
        /// has exited, and InitializeConverter publishes it to the shared pid manager.
        /// </summary>
        public int ProcessId
        {
            get
            {
                return processId;
            }
            protected set
            {
                processId = value;
            }
        }
        /// <summary>
        /// When true, Shutdown leaves the process alone instead of waiting for it to exit or
        /// killing it.
        /// </summary>
        public virtual bool IsCommonProcess { get { return false; } }
        protected abstract IOfficeDocument Document { get; }
        protected static int RetryCount
        {
            get
            {
                return retryCount;
            }
            private set
            {
                retryCount = value;
            }
        }
        protected MsOfficeConverter.Logging.Logger Log
        {
            get
            {
                return log;
            }
            private set
            {
                log = value;
            }
        }
        protected bool IsCsv
        {
            get
            {
                return isCsv;
            }
            private set
            {
                isCsv = value;
            }
        }
        protected bool ContainsEmfImage
        {
            get
            {
                return containsEmfImage;
            }
            private set
            {
                containsEmfImage = value;
            }
        }
        protected bool SkipEmfImageCheck
        {
            get
            {
                return skipEmfImageCheck;
            }
            private set
            {
                skipEmfImageCheck = value;
            }
        }

        public void OpenDocument(string filename, RenderOptions options)
        {
            OpenDocument(filename, string.Empty, options);
        }

        public void OpenDocument(string filename, string password, RenderOptions options)
        {
            // The path is made absolute before the existence check, so a relative name resolves
            // against the current directory and later restarts reopen the same absolute path.
            filename = Path.GetFullPath(filename);
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
            if (!fileInfo.Exists)
            {
                throw new System.ArgumentException(MD.B(1061) + filename + MD.B(1088), MD.B(1125));
            }
            if (options == null)
            {
                throw new System.ArgumentNullException(MD.B(1142), MD.B(1157));
            }
            // The arguments are validated before the disposed check, so a missing file reports an
            // argument error even on a disposed converter.
            DisposedThrow();
            // CloseDocument returns false only when Shutdown had to quit the application, and in
            // that case the application is started again here.
            if (!CloseDocument())
            {
                InitializeConverter();
            }
            Log.Info(MD.B(1222), filename, fileInfo.Length);
            // A temporary copy is used when the global setting asks for one, or for Word documents
            // that need a header or inline-image fitting applied.
            bool useTempFile = global::A.A.UseTempFile || ConverterType == OfficeFileFormat.Word && (options.WordHeader != null || options.WordFitInlineImages);
            if (useTempFile)
            {
                bool csv;
                filename = CopyToTempFile(filename, out csv);
                IsCsv = csv;
                Log.Debug(MD.B(1317), filename);
            }
            // Options is set before the open, so it holds the new options even if the open fails.
            Options = options;
            try
            {
                // The open state is recorded only after OpenWithRetry succeeds, so a failed open
                // leaves no path for CloseDocument to reopen or delete.
                OpenWithRetry(filename, password);
                openedFilePath = filename;
                openedPassword = password;
                usesTempFile = useTempFile;
            }
            catch
            {
                // After a failed open the temporary copy would otherwise be left on disk, because
                // usesTempFile was never set.
                if (useTempFile)
                {
                    DeleteTempFile(filename);
                }
                throw;
            }
        }

        public int GetPageCount()
        {
            DisposedThrow();
            Log.Debug(MD.B(1384));
            if (!HasOpenDocument)
            {
                throw new System.Exception(MD.B(1427));
            }
            // A cached count skips the COM call. The cache holds until Shutdown closes the
            // document.
            if (pageCount > 0)
            {
                Log.Info(MD.B(1466), pageCount);
                return pageCount;
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool restarted = false;
            int count = 0;
            // The retry loop runs once per attempt. With RetryCount 3 the attempts are numbered 1,
            // 2 and 3 (RetryCount minus the decremented counter), and an error on attempt 3 finds
            // retries at 0 and is rethrown. With a RetryCount of 0 or less the body never runs and
            // the count stays 0.
            int retries = RetryCount;
            while (retries-- > 0)
            {
                try
                {
                    count = CountPages();
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    int attempt = RetryCount - retries;
                    Log.Warn(MD.B(1517), attempt, ex.Message);

                    if (retries == 0)
                    {
                        throw;
                    }
                    // A restart loses the open document, so the remembered path and password are
                    // reopened before the loop tries CountPages again.
                    if (RequiresRestart(ex.ErrorCode))
                    {
                        Log.Warn(MD.B(1624));
                        Shutdown(true);
                        InitializeConverter();
                        restarted = true;
                        OpenWithRetry(openedFilePath, openedPassword);
                        continue;
                    }
                    if (IsRetryable(ex.ErrorCode))
                    {
                        WaitBeforeRetry(attempt);
                        continue;
                    }
                    // If a restart happened earlier in this call, the restarted application is
                    // quit before the error propagates.
                    if (restarted)
                    {
                        Shutdown(true);
                    }
                    throw;
                }
                break;
            }
            Log.Info(MD.B(1705), count, stopwatch.ElapsedMilliseconds);
            // Caching 0 (no attempt ran) has the same effect as not caching, because a later call
            // only uses the cache when the count is greater than 0.
            pageCount = count;
            return count;
        }

        public SheetsInfo GetSheetsInfo()
        {
            DisposedThrow();
            Log.Debug(MD.B(1770));
            if (!HasOpenDocument)
            {
                throw new System.Exception(MD.B(1427));
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            SheetsInfo info = new SheetsInfo();
            // ReadSheets may return null; only the log line guards against that, and the null list
            // is returned as is.
            info.Sheets = ReadSheets();
            Log.Info(MD.B(1815), (info.Sheets != null) ? info.Sheets.Count : 0, stopwatch.ElapsedMilliseconds);
            return info;
        }

        public void ConvertDocument(string dstFile, int pageNumber, ConvertOptions options)
        {
            DisposedThrow();
            Log.Debug(MD.B(1888), dstFile, pageNumber);
            // Page 0 is rejected, while negative numbers pass every check and reach
            // ExportDocument.
            if (pageNumber == 0)
            {
                throw new System.ArgumentException(MD.B(1975));
            }
            if (!HasOpenDocument)
            {
                throw new System.Exception(MD.B(1427));
            }
            // The upper bound is checked only once GetPageCount has cached a count; otherwise an
            // out-of-range page is left to the export itself.
            if (pageNumber > 0 && pageCount > 0 && pageNumber > pageCount)
            {
                throw new System.ArgumentException(MD.B(2038));
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Hyperlinks are disabled at most once per open document, before the first export.
            EnsureExternalHyperlinksDisabled(options.IsDisableExternalHyperlinks);
            dstFile = Path.GetFullPath(dstFile);
            string directory = Path.GetDirectoryName(dstFile);
            try
            {
                // A failure to create the folder is only logged; the export itself then reports
                // any real problem.
                Directory.CreateDirectory(directory);
            }
            catch (System.Exception ex)
            {
                Log.Warn(MD.B(2079), directory, ex.Message);
            }
            bool restarted = false;
            int retries = RetryCount;
            while (retries-- > 0)
            {
                try
                {
                    // Each attempt overwrites the caller's UseIso and IncludeStructureTags with
                    // the global settings, so the values passed in are ignored and the caller sees
                    // the changed values afterwards.
                    options.UseIso = global::A.A.UseIso;
                    options.IncludeStructureTags = global::A.A.IncludeStructureTags;
                    ExportDocument(dstFile, pageNumber, options);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    int attempt = RetryCount - retries;
                    Log.Warn(MD.B(2164), attempt, ex.Message);

                    if (retries == 0)
                    {
                        throw;
                    }
                    // ErrorFail is retryable in general, but two message forms get special
                    // handling first. An exact match on one message becomes an ArgumentException.
                    if (ex.ErrorCode == ErrorFail)
                    {
                        if (MD.B(2257).Equals(ex.Message, System.StringComparison.OrdinalIgnoreCase))
                        {
                            throw new System.ArgumentException(MD.B(2038));
                        }
                        // A message containing either text marks the document as containing EMF
                        // images and retries at once, without a delay, so that ExportDocument runs
                        // AdjustImages on the next attempt. If the flag is already set when such a
                        // failure arrives, it is cleared and the error propagates.
                        if (ex.Message.IndexOf(MD.B(2320), System.StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf(MD.B(2411), System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (ContainsEmfImage)
                            {
                                ContainsEmfImage = false;
                                throw;
                            }
                            ContainsEmfImage = true;
                            continue;
                        }
                    }
                    // After a server fault the EMF scan is skipped on the next open.
                    // ErrorServerFault is also in the restart group, so the restart below follows.
                    if (ex.ErrorCode == ErrorServerFault)
                    {
                        Log.Debug(MD.B(2522));
                        SkipEmfImageCheck = true;
                    }
                    // The restart opens a new document instance, so the hyperlink state that
                    // Shutdown cleared is applied again before the export is retried.
                    if (RequiresRestart(ex.ErrorCode))
                    {
                        Log.Warn(MD.B(1624));
                        Shutdown(true);
                        InitializeConverter();
                        restarted = true;
                        OpenWithRetry(openedFilePath, openedPassword);
                        EnsureExternalHyperlinksDisabled(options.IsDisableExternalHyperlinks);
                        continue;
                    }
                    if (IsRetryable(ex.ErrorCode))
                    {
                        WaitBeforeRetry(attempt);
                        continue;
                    }
                    if (restarted)
                    {
                        Shutdown(true);
                    }
                    throw;
                }
                break;
            }
            // FileInfo.Length throws if the destination file does not exist, so a successful
            // return also requires that the export wrote the file.
            long length = new System.IO.FileInfo(dstFile).Length;
            Log.Info(MD.B(2585), dstFile, options.UseIso, stopwatch.ElapsedMilliseconds, length);
        }

        public CompareResult CompareDocuments(string filenameOrig, string passwordOrig, string filenameRev, string passwordRev, string outputFilename)
        {
            filenameOrig = Path.GetFullPath(filenameOrig);
            System.IO.FileInfo origInfo = new System.IO.FileInfo(filenameOrig);
            if (!origInfo.Exists)
            {
                throw new System.ArgumentException(MD.B(2721) + filenameOrig + MD.B(1088), MD.B(2752));
            }
            filenameRev = Path.GetFullPath(filenameRev);
            System.IO.FileInfo revInfo = new System.IO.FileInfo(filenameRev);
            if (!revInfo.Exists)
            {
                throw new System.ArgumentException(MD.B(2777) + filenameRev + MD.B(1088), MD.B(2806));
            }
            DisposedThrow();
            // Comparing closes whatever document is open, and it is not reopened afterwards, so
            // callers must call OpenDocument again before other operations.
            CloseDocument();
            outputFilename = Path.GetFullPath(outputFilename);
            string directory = Path.GetDirectoryName(outputFilename);
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (System.Exception ex)
            {
                Log.Warn(MD.B(2829), directory, ex.Message);
            }
            // Only the global setting controls temporary copies here; the Word header and image
            // options that OpenDocument also checks are not considered.
            bool useTempFile = global::A.A.UseTempFile;
            if (useTempFile)
            {
                filenameOrig = CopyToTempFile(filenameOrig);
                Log.Debug(MD.B(2912), filenameOrig, origInfo.Length);
                filenameRev = CopyToTempFile(filenameRev);
                Log.Debug(MD.B(3027), filenameRev, revInfo.Length);
            }
            CompareResult compareResult;
            try
            {
                CompareResult result = null;
                bool restarted = false;
                int retries = RetryCount;
                while (retries-- > 0)
                {
                    try
                    {
                        // CompareFiles is always called with compareFlag false from this method. A
                        // successful call leaves the loop at once.
                        result = CompareFiles(filenameOrig, passwordOrig, filenameRev, passwordRev, outputFilename, false);
                        break;
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        int attempt = RetryCount - retries;
                        Log.Warn(MD.B(3140), attempt, ex.Message);
                        if (retries == 0)
                        {
                            throw;
                        }
                        if (RequiresRestart(ex.ErrorCode))
                        {
                            Log.Warn(MD.B(1624));
                            Shutdown(true);
                            InitializeConverter();
                            restarted = true;
                            // No document is open during a compare, so a restart only brings the
                            // application back, and the next attempt reopens both files itself.
                            continue;
                        }
                        if (IsRetryable(ex.ErrorCode))
                        {
                            WaitBeforeRetry(attempt);
                            continue;
                        }
                        if (restarted)
                        {
                            Shutdown(true);
                        }
                        throw;
                    }
                }
                // If RetryCount is 0 or less no attempt runs and null is returned.
                compareResult = result;
            }
            finally
            {
                // The temporary copies are deleted whether the compare succeeded or threw.
                if (useTempFile)
                {
                    DeleteTempFile(filenameOrig);
                    DeleteTempFile(filenameRev);
                }
            }
            return compareResult;
        }

        public DocumentRevisions GetDocumentRevisions(int start, int count)
        {
            DisposedThrow();
            // Both arguments are checked before the open-document check, so negative values always
            // report an out-of-range argument.
            if (start < 0)
            {
                throw new System.ArgumentOutOfRangeException(MD.B(3233), MD.B(3244));
            }
            if (count < 0)
            {
                throw new System.ArgumentOutOfRangeException(MD.B(3293), MD.B(3304));
            }
            Log.Debug(MD.B(3341));
            if (!HasOpenDocument)
            {
                throw new System.Exception(MD.B(1427));
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            DocumentRevisions revisions = ReadRevisions(start, count);
            Log.Info(MD.B(3400), start, revisions.Revisions.Count, revisions.TotalRevisionCount, stopwatch.ElapsedMilliseconds);
            return revisions;
        }

        public void SaveAsDocument(string dstFile, string dstFormat)
        {
            DisposedThrow();
            if (string.IsNullOrEmpty(dstFormat))
            {
                throw new System.ArgumentException(MD.B(3513));
            }
            // The subclass maps the format text for the SaveAs feature; Undefined means the format
            // is not supported for saving.
            OutputFileFormat format = ResolveOutputFormat(dstFormat, OfficeFeature.SaveAs);
            if (format == OutputFileFormat.Undefined)
            {
                throw new System.ArgumentException(MD.B(3602));
            }
            Log.Debug(MD.B(3693), dstFile, dstFormat);
            if (!HasOpenDocument)
            {
                throw new System.Exception(MD.B(1427));
            }
            dstFile = Path.GetFullPath(dstFile);
            string directory = Path.GetDirectoryName(dstFile);
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (System.Exception ex)
            {
                Log.Warn(MD.B(2829), directory, ex.Message);
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // No retry loop wraps this call, so any COM error from the save goes straight to the
            // caller.
            SaveDocumentAs(dstFile, format);
            long length = new System.IO.FileInfo(dstFile).Length;
            Log.Info(MD.B(3760), dstFile, format, stopwatch.ElapsedMilliseconds, length);
            Log.Debug(MD.B(3883));
            // After saving, the converter closes the document and reopens the original source, not
            // the saved copy, so later calls still work on what OpenDocument loaded. pageCount is
            // not cleared, because Shutdown is bypassed.
            CloseOfficeDocument();
            externalHyperlinksDisabled = false;
            OpenWithRetry(openedFilePath, openedPassword);
        }

        public WorkbookShapes ExportShapes(string dstFolder, string dstFormat, string sheetName)
        {
            DisposedThrow();
            if (string.IsNullOrEmpty(dstFormat))
            {
                throw new System.ArgumentException(MD.B(3940), MD.B(4011));
            }
            OutputFileFormat format = ResolveOutputFormat(dstFormat, OfficeFeature.ExportShapes);
            if (format == OutputFileFormat.Undefined)
            {
                throw new System.ArgumentException(MD.B(4030));
            }
            if (string.IsNullOrEmpty(dstFolder))
            {
                throw new System.ArgumentException(MD.B(4127), MD.B(4182));
            }
            // Used only for the log line: a fixed label when no sheet is named, otherwise the
            // sheet name in a format string.
            string target = string.IsNullOrEmpty(sheetName) ? MD.B(4224) : string.Format(MD.B(4201), sheetName);
            Log.Debug(MD.B(4255), target, dstFolder, dstFormat);
            if (!HasOpenDocument)
            {
                throw new System.Exception(MD.B(1427));
            }
            dstFolder = Path.GetFullPath(dstFolder);
            try
            {
                Directory.CreateDirectory(dstFolder);
            }
            catch (System.Exception ex)
            {
                Log.Warn(MD.B(2829), dstFolder, ex.Message);
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Shape extraction runs once with no retry; a null sheetName is passed through for the
            // subclass to interpret.
            WorkbookShapes shapes = ExtractShapes(dstFolder, format, sheetName);
            Log.Info(MD.B(4350), shapes.Shapes.Count, dstFolder, format, stopwatch.ElapsedMilliseconds);
            return shapes;
        }

        public bool CloseDocument()
        {
            bool result;
            try
            {
                // Shutdown(false) quits the application only if closing the document failed. The
                // result is therefore true when the application is still running and false when it
                // had to be quit.
                result = !Shutdown(false);
            }
            finally
            {
                // The temp-file cleanup and state reset run even if Shutdown throws, so a failed
                // close never leaves a stale path or CSV flag behind.
                if (usesTempFile)
                {
                    DeleteTempFile(openedFilePath);
                    usesTempFile = false;
                }
                openedFilePath = null;
                openedPassword = null;
                IsCsv = false;
            }
            return result;
        }

        public void InitializeConverter()
        {
            // Starting the application is skipped when the subclass reports it is already
            // initialised, so repeated calls are cheap.
            if (IsInitialized)
            {
                return;
            }
            int retries = RetryCount;
            while (retries-- > 0)
            {
                try
                {
                    StartApplication();
                    // The process id is published to the shared pid manager, when one exists,
                    // after every successful start; Shutdown writes 0 there again.
                    SharedMemoryState pidManager = RequestHandler.PidManager;
                    if (pidManager != null)
                    {
                        pidManager.SetProcessId(ConverterType, ProcessId);
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    int attempt = RetryCount - retries;
                    Log.Warn(MD.B(4451), attempt, ex.Message);
                    // Errors in the restart group abort at once, and the last attempt always
                    // rethrows. Every other COM error, ErrorServerExecFailure included, is
                    // retried.
                    if (retries == 0 || ex.ErrorCode != ErrorServerExecFailure && RequiresRestart(ex.ErrorCode))
                    {
                        throw;
                    }
                    // Forcing a collection and waiting for finalizers lets COM wrappers left by
                    // the failed start be finalised before the next try.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    WaitBeforeRetry(attempt);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Called once after every successful open; an exception from it is only logged, and the
        /// returned number is only logged.
        /// </summary>
        protected abstract int PrepareDocument();
        protected abstract void StartApplication();
        protected abstract void CloseOfficeDocument();
        protected abstract int CountPages();
        protected abstract System.Collections.Generic.List<SheetInfo> ReadSheets();
        /// <summary>
        /// Compares the first four bytes read with a fixed four-byte signature. A shorter read
        /// counts as no match, and the stream position is left after the bytes read.
        /// </summary>
        private static bool IsZipPackage(System.IO.Stream stream)
        {
            byte[] signature = new byte[]
            {
                80,
                75,
                3,
                4
            };
            byte[] header = new byte[signature.Length];
            int read = stream.Read(header, 0, signature.Length);
            return read == signature.Length && signature[0] == header[0] && signature[1] == header[1] && signature[2] == header[2] && signature[3] == header[3];
        }

        /// <summary>
        /// Errors for which the application must be quit and started again before any retry.
        /// </summary>
        private static bool RequiresRestart(int errorCode)
        {
            return errorCode == ErrorServerFault || errorCode == ErrorServerUnavailable || errorCode == ErrorCallFailed || errorCode == WordError4600 || errorCode == WordError5469;
        }

        /// <summary>
        /// Errors that get a delayed retry without a restart. ErrorExcelException and ErrorFail may
        /// also lead to a repair-mode retry in OpenWithRetry.
        /// </summary>
        private static bool IsRetryable(int errorCode)
        {
            return errorCode == ErrorServerCallRetryLater || errorCode == WordError4585 || errorCode == ErrorExcelException || errorCode == ErrorFail;
        }

        private static void WaitBeforeRetry(int attempt)
        {
            // The shift binds after the subtraction, so the delay is 500 ms times 2 to the power
            // attempt minus 1: attempt 1 waits 500 ms, attempt 2 waits 1000 ms and attempt 3 waits
            // 2000 ms.
            System.Threading.Thread.Sleep(RetryDelayMilliseconds * (1 << attempt - 1));
        }

        /// <summary>
        /// For callers that do not need to know whether the file was treated as CSV.
        /// </summary>
        private static string CopyToTempFile(string path)
        {
            bool csv;
            return CopyToTempFile(path, out csv);
        }

        private static string CopyToTempFile(string path, out bool csv)
        {
            csv = false;
            string extension = System.IO.Path.GetExtension(path);
            string tempFolder = global::A.A.TempFilePath;
            // The copy gets a new GUID-based name in the configured temp folder. It keeps the
            // source extension, except when that extension matches a fixed CSV value: then csv is
            // set and a different suffix is appended.
            string tempPath = System.IO.Path.Combine(tempFolder, System.Guid.NewGuid().ToString(MD.B(5520)));
            if (string.Equals(extension, MD.B(5523), System.StringComparison.OrdinalIgnoreCase))
            {
                csv = true;
                tempPath += MD.B(5532);
            }
            else
            {
                tempPath += extension;
            }
            // An existing file with the same name is overwritten, and the attributes are reset to
            // Normal so that read-only or similar flags carried over from the source cannot block
            // the open or the later delete.
            System.IO.File.Copy(path, tempPath, true);
            System.IO.File.SetAttributes(tempPath, System.IO.FileAttributes.Normal);
            path = tempPath;
            return path;
        }

        /// <summary>
        /// The base version does not open anything. It only sets ContainsEmfImage by scanning the
        /// package for a part with a given content type, and it skips the scan when the
        /// Is2016OrLower setting or SkipEmfImageCheck is set. The flag is cleared first, so a
        /// skipped scan leaves it false.
        /// </summary>
        protected virtual void OpenDocumentCore(string path, string password, bool repair)
        {
            ContainsEmfImage = false;
            if (global::A.A.Is2016OrLower || SkipEmfImageCheck)
            {
                return;
            }
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Log.Debug(MD.B(4554));
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    if (IsZipPackage(stream))
                    {
                        // The signature check advanced the stream, so it is moved back to the
                        // start before the package reader reads the whole file.
                        stream.Seek(0L, System.IO.SeekOrigin.Begin);
                        using (System.IO.Packaging.Package package = System.IO.Packaging.Package.Open(stream))
                        {
                            foreach (System.IO.Packaging.PackagePart part in package.GetParts())
                            {
                                if (string.Equals(part.ContentType, MD.B(4621), System.StringComparison.OrdinalIgnoreCase))
                                {
                                    ContainsEmfImage = true;
                                    // One matching part is enough, so the scan stops at the first
                                    // match.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.Debug(MD.B(4644));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while scanning, such as an unreadable or non-package file, is only
                // logged, so the scan never prevents the document from opening.
                Log.Warn(MD.B(4713) + ex.Message);
            }
            if (ContainsEmfImage)
            {
                Log.Warn(MD.B(4792));
            }
            else
            {
                Log.Debug(MD.B(4885));
            }
            Log.Debug(MD.B(4960), stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// When the document was flagged for EMF images, the images are adjusted before the
        /// subclass exports. The flag is cleared afterwards whether or not the adjustment worked,
        /// so the adjustment is tried only once per flagging.
        /// </summary>
        protected virtual void ExportDocument(string dstFile, int pageNumber, ConvertOptions options)
        {
            if (ContainsEmfImage)
            {
                Log.Debug(MD.B(5017));
                try
                {
                    Document.AdjustImages();
                    Log.Debug(MD.B(5056));
                    SkipEmfImageCheck = false;
                }
                catch (System.Exception ex)
                {
                    // A failed adjustment is logged and the export continues, except when the
                    // server is unavailable. In that case the next open skips the scan and the
                    // error propagates so that ConvertDocument restarts.
                    Log.Warn(MD.B(5089) + ex.Message);
                    System.Runtime.InteropServices.COMException comException = ex as System.Runtime.InteropServices.COMException;
                    if (comException != null && comException.ErrorCode == ErrorServerUnavailable)
                    {
                        SkipEmfImageCheck = true;
                        throw;
                    }
                }
                finally
                {
                    ContainsEmfImage = false;
                }
            }
            else
            {
                // An export with no EMF work re-enables the scan for later opens.
                SkipEmfImageCheck = false;
            }
        }

        /// <summary>
        /// If the process cannot be found, it is treated as already gone. Otherwise it gets up to
        /// 5000 ms to exit by itself before being killed. Failures are logged and not thrown, and
        /// the process handle is always disposed.
        /// </summary>
        protected void EnsureProcessExited(int pid)
        {
            System.Diagnostics.Process process;
            try
            {
                process = System.Diagnostics.Process.GetProcessById(pid);
            }
            catch
            {
                Log.Info(MD.B(5140), ConverterType, pid);
                return;
            }
            try
            {
                if (process.HasExited)
                {
                    Log.Info(MD.B(5195), ConverterType, pid);
                    return;
                }
                Log.Warn(MD.B(5254), ConverterType, pid);
                if (process.WaitForExit(5000))
                {
                    Log.Info(MD.B(5331), pid);
                    return;
                }
                process.Kill();
                Log.Info(MD.B(5400), pid);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, MD.B(5443), ConverterType, pid, ex.Message);
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Shutdown runs only once, and base.Dispose runs even if Shutdown throws, so the disposed
        /// state is always set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    Shutdown(true);
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void OpenWithRetry(string path, string password)
        {
            // Managed memory is logged in megabytes (bytes divided by 1048576). Passing true
            // forces a collection first.
            double memory = System.GC.GetTotalMemory(true) / 1048576.0;
            Log.Debug(MD.B(5541), path, memory);
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool restarted = false;
            int retries = RetryCount;
            bool repair = false;
            while (retries-- > 0)
            {
                // A new watch state and watcher cover each attempt, so a window closed during one
                // attempt cannot affect the next.
                WindowWatcher.WatchState state = new WindowWatcher.WatchState();
                try
                {
                    using (WindowWatcher watchdog = new WindowWatcher(ProcessId, state, Log))
                    {
                        OpenDocumentCore(path, password ?? string.Empty, repair);
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // If the watcher recorded a closed window, the open is not retried and a plain
                    // Exception replaces the COM error.
                    if (state.Closed)
                    {
                        throw new System.Exception(MD.B(5644));
                    }
                    int attempt = RetryCount - retries;
                    Log.Warn(MD.B(5707), attempt, ex.Message);

                    if (retries == 0)
                    {
                        throw;
                    }
                    if (RequiresRestart(ex.ErrorCode))
                    {
                        Log.Warn(MD.B(1624));
                        // After the restart the loop opens the same path again on the next
                        // attempt; no explicit reopen is needed here.
                        Shutdown(true);
                        InitializeConverter();
                        restarted = true;
                        continue;
                    }
                    // An error counts as repairable for ErrorExcelException, for WordError5503, or
                    // for ErrorFail with one exact message. Other errors must be retryable to
                    // continue.
                    bool repairable = ex.ErrorCode == ErrorExcelException || ex.ErrorCode == WordError5503 || (ex.ErrorCode == ErrorFail && MD.B(5794).Equals(ex.Message, System.StringComparison.OrdinalIgnoreCase));
                    if (!repairable && !IsRetryable(ex.ErrorCode))
                    {
                        if (restarted)
                        {
                            Shutdown(true);
                        }
                        throw;
                    }
                    // Repair mode holds only while the current error is repairable and TryRepair
                    // is on. A later non-repairable but retryable error switches it back off.
                    repair = (global::A.A.TryRepair && repairable);
                    // Only the first failure that turns on repair mode is retried at once, with no
                    // delay. For example, with TryRepair on, a repairable error on attempt 1
                    // retries immediately in repair mode, and the same error on attempt 2 waits
                    // 1000 ms first.
                    if (!repair || attempt != 1)
                    {
                        WaitBeforeRetry(attempt);
                        continue;
                    }
                    continue;
                }
                break;
            }
            memory = System.GC.GetTotalMemory(false) / 1048576.0;
            Log.Info(MD.B(5936), path, memory, stopwatch.ElapsedMilliseconds);
            try
            {
                stopwatch.Restart();
                // The loop exits normally only after a successful open (or when no attempt ran),
                // so preparation always follows an open attempt that did not throw.
                int prepared = PrepareDocument();
                Log.Info(MD.B(6053), prepared, stopwatch.ElapsedMilliseconds);
            }
            catch (System.Exception ex)
            {
                Log.Warn(MD.B(6132), ex.Message);
            }
        }

        /// <summary>
        /// Closes the open document and, when asked or when the close fails, quits the application
        /// and makes sure its process is gone. Returns true only when the quit path was taken.
        /// </summary>
        private bool Shutdown(bool quitApplication)
        {
            if (HasOpenDocument)
            {
                Log.Debug(MD.B(6205), ConverterType);
                try
                {
                    CloseOfficeDocument();
                    Log.Info(MD.B(6268), ConverterType);
                }
                catch (System.Exception ex)
                {
                    Log.Warn(MD.B(6325), ConverterType, ex.Message);
                    // A document that cannot be closed cleanly forces a full quit, so the next
                    // open starts from a fresh application.
                    quitApplication = true;
                }
                finally
                {
                    // The per-document state is reset even if the close failed.
                    externalHyperlinksDisabled = false;
                    pageCount = 0;
                }
            }
            if (!quitApplication)
            {
                return false;
            }
            if (IsInitialized)
            {
                Log.Info(MD.B(6392), ConverterType);
                try
                {
                    QuitApplication();
                    Log.Info(MD.B(6445), ConverterType);
                }
                catch (System.Exception ex)
                {
                    Log.Warn(MD.B(6492), ConverterType, ex.Message);
                }
                finally
                {
                    // The collection runs after every quit attempt, so that finalizers release COM
                    // wrappers to the quit application.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                }
            }
            // Shared processes are left running; ProcessId is zeroed even if the exit check
            // throws.
            if (ProcessId > 0 && !IsCommonProcess)
            {
                try
                {
                    EnsureProcessExited(ProcessId);
                }
                finally
                {
                    ProcessId = 0;
                }
            }
            SharedMemoryState pidManager = RequestHandler.PidManager;
            if (pidManager != null)
            {
                // The pid manager entry is cleared on every quit, even when ProcessId was already
                // 0.
                pidManager.SetProcessId(ConverterType, 0);
            }
            return true;
        }

        private void DeleteTempFile(string path)
        {
            // The collection runs first so that finalizers can release any handles still holding
            // the file. A failed delete is only logged, so cleanup never throws.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            try
            {
                System.IO.File.Delete(path);
                Log.Debug(MD.B(6565), path);
            }
            catch (System.Exception ex)
            {
                Log.Warn(MD.B(6614), path, ex.Message);
            }
        }

        /// <summary>
        /// One-way: a false argument never re-enables hyperlinks, and the flag prevents repeated
        /// COM calls for the same document.
        /// </summary>
        private void EnsureExternalHyperlinksDisabled(bool disable)
        {
            if (disable && !externalHyperlinksDisabled)
            {
                DisableExternalHyperlinks();
                externalHyperlinksDisabled = true;
            }
        }

        /// <summary>
        /// The subclass opens and compares both files itself; from this class compareFlag is always
        /// false.
        /// </summary>
        protected abstract CompareResult CompareFiles(string filenameOrig, string passwordOrig, string filenameRev, string passwordRev, string outputFilename, bool compareFlag);
        protected abstract DocumentRevisions ReadRevisions(int start, int count);
        protected abstract void DisableExternalHyperlinks();
        /// <summary>
        /// Returns OutputFileFormat.Undefined for formats the subclass cannot produce for the given
        /// feature; both callers reject that value.
        /// </summary>
        protected abstract OutputFileFormat ResolveOutputFormat(string format, OfficeFeature feature);
        protected abstract void SaveDocumentAs(string dstFile, OutputFileFormat format);
        protected abstract WorkbookShapes ExtractShapes(string dstFolder, OutputFileFormat format, string sheetName);
        protected abstract void QuitApplication();
    }
}
