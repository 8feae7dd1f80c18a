/*
 * Drives a Word automation application through the IWord* wrappers to open, prepare, export,
 * compare and page through the revisions of word-processing documents, filling in the hooks of
 * OfficeConverterBase. Three fields hold the shared state: the live application, the single open
 * document, and a revisions cursor that is fetched lazily. StartApplication must run before
 * OpenDocumentCore or CompareFiles, because both call into the application without a null check.
 * CloseOfficeDocument releases the revisions cursor before the document, and QuitApplication
 * releases the application. CompareFiles leaves the saved comparison result as the open document
 * by closing it and reopening it.
 */
namespace A
{
    using MsOfficeConverter;
    using MsOfficeConverter.Data;
    using MsOfficeConverter.Factories;
    using MsOfficeConverter.Interfaces;
    using MsOfficeConverter.Logging;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Keeps at most one document open. Every document-level override dereferences the document
    /// field directly, so a document must be open before any of them is called.
    /// </summary>
    internal class WordConverter : OfficeConverterBase
    {
        private IWordApplication application;
        private IWordDocument document;
        /// <summary>
        /// Obtained on the first ReadRevisions call and reused by later calls, so paging can
        /// continue from the cursor's position. It is cleared only in CloseOfficeDocument.
        /// </summary>
        private IWordRevisions revisions;

        public WordConverter(Logger logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Read only by ResolveOutputFormat. The comparer ignores case, so the letter case of the
        /// extension does not change the lookup.
        /// </summary>
        private static readonly Dictionary<string, OutputFileFormat> saveAsFormats = new Dictionary<string, OutputFileFormat>(1, StringComparer.OrdinalIgnoreCase)
        {
            { MD.B(20398), OutputFileFormat.Docx },
        };

        public override OfficeFileFormat ConverterType
        {
            get { return OfficeFileFormat.Word; }
        }

        public override bool IsInitialized
        {
            get { return this.application != null; }
        }

        public override bool HasOpenDocument
        {
            get { return this.document != null; }
        }

        public override bool DocumentHasPassword
        {
            // The short-circuit returns false when no document is open instead of throwing.
            get { return this.document != null && this.document.HasPassword; }
        }

        protected override IOfficeDocument Document
        {
            get { return this.document; }
        }

        protected override int PrepareDocument()
        {
            // Passes the count from InvalidateSignatures back to the base class unchanged.
            return this.document.InvalidateSignatures();
        }

        protected override void DisableExternalHyperlinks()
        {
            // Failures are logged as a warning and swallowed, so a hyperlink problem does not
            // abort the operation that called this.
            try
            {
                int deletedCount;
                int failedCount;
                this.document.DeleteHyperlinks(out deletedCount, out failedCount);

                Log.Debug(MD.B(6818), deletedCount, failedCount);
            }
            catch (Exception ex)
            {
                Log.Warn(MD.B(6895) + ex.Message);
            }
        }

        protected override OutputFileFormat ResolveOutputFormat(string extension, OfficeFeature feature)
        {
            OutputFileFormat format;
            // Both conditions must hold. Any feature other than SaveAs, or SaveAs with an
            // extension missing from the map, returns Unsupported.
            if ((feature == OfficeFeature.SaveAs) &&
                saveAsFormats.TryGetValue(extension, out format))
            {
                return format;
            }

            return OutputFileFormat.Unsupported;
        }

        protected override void SaveDocumentAs(string fileName, OutputFileFormat format)
        {
            this.document.SaveAs(fileName, format);
        }

        protected override WorkbookShapes ExtractShapes(string fileName, OutputFileFormat format, string sheetName)
        {
            // Always throws, because this converter does not expose shapes.
            throw new NotSupportedException(MD.B(21382));
        }

        protected override void CloseOfficeDocument()
        {
            // The revisions cursor is released before the document it came from. Each finally
            // block nulls its field even if Dispose throws, so a repeated close does not dispose
            // the same object twice.
            if (this.revisions != null)
            {
                try
                {
                    this.revisions.Dispose();
                }
                finally
                {
                    this.revisions = null;
                }
            }

            if (this.document != null)
            {
                try
                {
                    this.document.Dispose();
                }
                finally
                {
                    this.document = null;
                }
            }
        }

        protected override int CountPages()
        {
            return this.document.CalcPageCount();
        }

        protected override List<SheetInfo> ReadSheets()
        {
            // Returns null rather than an empty list, so callers must handle null.
            return null;
        }

        protected override void ExportDocument(string fileName, int pageCount, ConvertOptions options)
        {
            // The base export runs first, then Word writes the PDF.
            base.ExportDocument(fileName, pageCount, options);

            this.document.ExportToPdf(fileName, pageCount, options);
        }

        protected override CompareResult CompareFiles(
            string originalFile, string originalPassword, string revisedFile, string revisedPassword, string resultFile, bool readOnly)
        {
            // A null or empty password is replaced with the MD.B(31242) value, the same
            // substitution OpenDocumentCore makes.
            if (string.IsNullOrEmpty(originalPassword))
            {
                originalPassword = MD.B(31242);
            }

            if (string.IsNullOrEmpty(revisedPassword))
            {
                revisedPassword = MD.B(31242);
            }

            var result = new CompareResult();
            Stopwatch stopwatch;

            // The documents collection is scoped to opening and comparing. The comparison result
            // stored in the document field outlives this block.
            using (IWordDocuments documents = this.application.GetDocuments())
            {
                stopwatch = Stopwatch.StartNew();

                IWordDocument original = null;
                IWordDocument revised = null;

                try
                {
                    original = documents.Open(originalFile, originalPassword, readOnly, false);
                    result.OriginalDocumentHasPassword = original.HasPassword;
                    Log.Debug(MD.B(31273), stopwatch.ElapsedMilliseconds);

                    stopwatch.Restart();

                    // A positive count means revisions were accepted: the document is disposed and
                    // reopened with the last Open argument set to true, the flag OpenDocumentCore
                    // passes as preserveRevisions. A negative count is logged as its absolute
                    // value, and zero keeps the document as opened.
                    int originalAccepted = original.AcceptAllRevisions();

                    if (originalAccepted > 0)
                    {
                        Log.Debug(MD.B(31354), originalAccepted, stopwatch.ElapsedMilliseconds);

                        stopwatch.Restart();
                        original.Dispose();

                        original = documents.Open(originalFile, originalPassword, readOnly, true);
                        Log.Debug(MD.B(31481), stopwatch.ElapsedMilliseconds);
                    }
                    else if (originalAccepted < 0)
                    {
                        Log.Debug(MD.B(31568), -originalAccepted);
                    }

                    stopwatch.Restart();
                    revised = documents.Open(revisedFile, revisedPassword, readOnly, false);
                    result.RevisedDocumentHasPassword = revised.HasPassword;
                    Log.Debug(MD.B(31726), stopwatch.ElapsedMilliseconds);

                    stopwatch.Restart();

                    // The same accept, dispose and reopen sequence as for the original, applied to
                    // the revised file.
                    int revisedAccepted = revised.AcceptAllRevisions();

                    if (revisedAccepted > 0)
                    {
                        Log.Debug(MD.B(31805), revisedAccepted, stopwatch.ElapsedMilliseconds);

                        stopwatch.Restart();
                        revised.Dispose();

                        revised = documents.Open(revisedFile, revisedPassword, readOnly, true);
                        Log.Debug(MD.B(31935), stopwatch.ElapsedMilliseconds);
                    }
                    else if (revisedAccepted < 0)
                    {
                        Log.Debug(MD.B(32020), -revisedAccepted);
                    }

                    stopwatch.Restart();
                    // The comparison becomes the converter's open document, while both inputs are
                    // disposed in the finally block even if Compare throws.
                    this.document = this.application.Compare(original, revised);
                    Log.Debug(MD.B(32180), stopwatch.ElapsedMilliseconds);
                }
                finally
                {
                    if (revised != null)
                    {
                        revised.Dispose();
                    }

                    if (original != null)
                    {
                        original.Dispose();
                    }
                }
            }

            Log.Debug(MD.B(32249));

            stopwatch.Restart();
            this.document.SaveAs(resultFile, OutputFileFormat.Docx);

            // The file size is read back from disk only for the log entry.
            long fileSize = new FileInfo(resultFile).Length;

            Log.Debug(
                MD.B(32312),
                resultFile, stopwatch.ElapsedMilliseconds, fileSize);

            // If CloseDocument reports failure, the converter is initialized again before the
            // result file is reopened with a fresh RenderOptions.
            if (!CloseDocument())
            {
                InitializeConverter();
            }

            OpenDocument(resultFile, new RenderOptions());
            return result;
        }

        protected override DocumentRevisions ReadRevisions(int start, int count)
        {
            // The cursor is fetched only once, and later calls reuse it.
            if (this.revisions == null)
            {
                this.revisions = this.document.GetRevisions();
            }
            else
            {
                Log.Debug(MD.B(32446), start, count);
            }

            int totalCount = this.revisions.Count;

            // Clamps start to the total, so a start past the end yields an empty page.
            if (start >= totalCount)
            {
                start = totalCount;
            }

            // The cursor only moves forward. If it is already at or past start it is rewound;
            // otherwise iteration continues from where it stopped.
            if (this.revisions.CurrentIndex >= start)
            {
                this.revisions.Reset();
            }

            int expectedCount = count;
            // The sum is computed in long so a count near int.MaxValue cannot overflow. Example:
            // with a total of 10, start 8 and count 5, end is 13, which exceeds 10, so
            // expectedCount becomes 2.
            long end = ((long)start) + ((long)count);

            if (end > this.revisions.Count)
            {
                expectedCount = this.revisions.Count - start;
            }

            Log.Debug(
                MD.B(32519),
                totalCount);

            // Limits count to the range from zero to the total minus start; in the example above,
            // min(5, 2) gives 2.
            count = Math.Max(0, Math.Min(count, totalCount - start));

            var result = new DocumentRevisions();
            result.TotalRevisionCount = totalCount;
            result.Revisions = new List<Revision>(count);

            int lastPageNumber = 0;

            Log.Debug(
                MD.B(32580),
                this.revisions.CurrentIndex);

            // Advances the cursor past entries below start and stops once count items are
            // collected or MoveNext reports the end.
            while ((count > 0) && this.revisions.MoveNext())
            {
                if (this.revisions.CurrentIndex >= start)
                {
                    IWordRevision wordRevision = this.revisions.Current;
                    Revision revision = wordRevision.GetDetails(result, Log);
                    // The revision's Id is its cursor index, so ids stay stable across pages.
                    revision.Id = this.revisions.CurrentIndex;
                    lastPageNumber = revision.PageNumber;
                    result.Revisions.Add(revision);
                    --count;
                }
            }

            // If the cursor ended before expectedCount items were collected, placeholders pad the
            // page. For example, if 3 were expected and 1 was read, 2 placeholders get Ids
            // starting at the cursor's current index and reuse the last real page number.
            int missingCount = expectedCount - result.Revisions.Count;

            if (missingCount > 0)
            {
                int nextId = this.revisions.CurrentIndex;
                int remaining = missingCount;

                while (remaining-- > 0)
                {
                    var placeholder = new Revision();
                    placeholder.Id = nextId++;
                    placeholder.PageNumber = lastPageNumber;
                    placeholder.Type = MD.B(32645);
                    result.Revisions.Add(placeholder);
                }
                Log.Debug(MD.B(32662), missingCount);
            }

            Log.Debug(
                MD.B(32747),
                result.Revisions.Count,
                start);

            return result;
        }

        protected override void QuitApplication()
        {
            // Does nothing when the application was never started. The finally block nulls the
            // field even if Dispose throws.
            if (this.application == null)
            {
                return;
            }

            try
            {
                this.application.Dispose();
            }
            finally
            {
                this.application = null;
            }
        }

        protected override void OpenDocumentCore(string fileName, string password, bool readOnly)
        {
            // Runs the base class logic first, then the Word-specific steps.
            base.OpenDocumentCore(fileName, password, readOnly);

            Log.Debug(MD.B(32850), readOnly);

            if (string.IsNullOrEmpty(password))
            {
                password = MD.B(31242);
            }

            using (IWordDocuments documents = this.application.GetDocuments())
            {
                // Revisions are preserved at open only in Preserve mode and only when neither
                // ContainsEmfImage nor WordFitInlineImages is set. For example, Preserve combined
                // with WordFitInlineImages opens with false.
                bool preserveRevisions = (!(ContainsEmfImage || (Options.WordFitInlineImages)) &&
                    (this.Options.WordTrackedChanges == RenderOptions.WordTrackedChangesMode.Preserve));
                this.document = documents.Open(fileName, password, readOnly, preserveRevisions);

                string mode = preserveRevisions
                    ? MD.B(32956)
                    : MD.B(32935);

                Log.Debug(MD.B(32975), mode);
            }

            this.application.SetActivePrinter(MD.B(8052));

            this.document.SetMarkupMode(Options.WordRenderComments);
            this.document.HideFieldCodes();

            int revisionCount = 0;

            // Only AcceptAll and RejectAll change the document. Other modes leave revisionCount at
            // 0, so nothing is logged below.
            switch (Options.WordTrackedChanges)
            {
                case RenderOptions.WordTrackedChangesMode.AcceptAll:
                    revisionCount = this.document.AcceptAllRevisions();
                    break;

                case RenderOptions.WordTrackedChangesMode.RejectAll:
                    revisionCount = this.document.RejectAllRevisions();
                    break;
            }

            if (revisionCount > 0)
            {
                Log.Debug(MD.B(33042), Options.WordTrackedChanges, revisionCount);
            }
            else if (revisionCount < 0)
            {
                Log.Debug(
                    MD.B(33111),
                    -revisionCount);
            }

            // Field locking is skipped for protected documents.
            if (this.document.IsProtected)
            {
                Log.Info(
                    MD.B(33267));
            }
            else
            {
                Log.Debug(MD.B(33348));

                int failedCount;
                // Returns the number of locked fields, with the number of failures in the out
                // parameter.
                int lockedCount = this.document.LockFields(out failedCount);

                Log.Debug(
                    MD.B(33383),
                    lockedCount, failedCount);
            }

            if (Options.WordHeader != null)
            {
                Log.Debug(MD.B(33446));
                // Needs the application as well as the document, which is why this runs after
                // StartApplication has set it.
                this.document.InsertHeader(this.application, Options.WordHeader);
                Log.Debug(MD.B(33495));
            }

            if (Options.WordFitInlineImages)
            {
                Log.Debug(MD.B(33538));
                this.document.FitImages();
                Log.Debug(MD.B(33587));
            }
        }

        protected override void StartApplication()
        {
            // Returns early when already started, so repeated calls are harmless.
            if (this.application != null)
            {
                return;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();

            Log.Debug(MD.B(33624));

            // Loops until exactly one new process appears after CreateApplication. The named mutex
            // serializes the snapshot, create and snapshot steps across processes, so processes
            // started by others are not counted as new.
            while (true)
            {
                using (var mutex = new Mutex(false, MD.B(33689)))
                {
                    try
                    {
                        mutex.WaitOne();

                        List<int> existingIds = Process.GetProcessesByName(MD.B(33764))
                            .Select(process => process.Id).ToList();

                        Log.Debug(
                            MD.B(33779),
                            string.Join(MD.B(8262), existingIds));

                        this.CreateApplication();

                        List<int> currentIds = Process.GetProcessesByName(MD.B(33764))
                            .Select(process => process.Id).ToList();
                        List<int> newIds = currentIds.Except(existingIds).ToList();

                        // Exactly one new id is taken as this application's process. The break
                        // still runs the finally block, which releases the mutex.
                        if (newIds.Count == 1)
                        {
                            ProcessId = newIds[0];
                            break;
                        }

                        Log.Warn(MD.B(33850),
                            string.Join(MD.B(8262), newIds));

                        // With zero or several new ids, each one is made to exit and the next pass
                        // creates the application again.
                        foreach (int processId in newIds)
                        {
                            EnsureProcessExited(processId);
                        }
                    }
                    catch (AbandonedMutexException ex)
                    {
                        Log.Warn(ex.Message);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            Log.Debug(MD.B(34014),
                this.application.Version, this.application.Build, ProcessId,
                stopwatch.ElapsedMilliseconds);
        }

        private void CreateApplication()
        {
            // The application is created by the factory and then given the logger.
            // StartApplication's process snapshots bracket this call.
            this.application = WordFactory.CreateWordApplication();
            this.application.Init(Log);
        }
    }
}
