/*
 * Converts one Word, Excel or PowerPoint file to PDF by driving the matching Office application
 * through COM. Convert picks the application from the source extension and waits on a named system
 * semaphore that limits how many conversions run at once. It then copies the source to a uniquely
 * named temp file, has the per-application method save or export that copy to a temp target, and
 * copies the result to the requested target. ConvertWord and ConvertPowerPoint each start their
 * own Office instance and retry the write only on the RETRYLATER COM error. In finally blocks they
 * close any opened document and quit the application. Convert deletes the temp files and closes
 * the semaphore handle in a finally block, whether or not the conversion succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MSOConversionCmd
{
    public partial class MSOConverter
    {
        /// <summary>
        /// HRESULT matched by the retry loops in ConvertWord and ConvertPowerPoint; only this error
        /// causes a retry, and any other COMException is rethrown at once. The unchecked cast is
        /// needed because the hex value is above int.MaxValue.
        /// </summary>
        private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
        private const int RPC_E_SERVERCALL_NAME_NOT_FOUND = unchecked((int)0x800A03EC);
        /// <summary>
        /// Extension lists are lower case and have no dot. GetFileType checks Word first, then
        /// Excel, then PowerPoint, so an extension listed twice would go to the earlier type. Plain
        /// text such as txt goes to Word and csv goes to Excel.
        /// </summary>
        private static readonly String[] wordExts = { "txt", "text", "rtf", "doc", "dot", "docx", "dotm", "dotx" };
        private static readonly String[] excelExts = { "xls", "xlt", "csv", "xlsx", "xltm", "xltx" };
        private static readonly String[] powerPointExts = { "ppt", "pot", "pptx", "potm", "potx" };
        
        /// <summary>
        /// Result of GetFileType; Unknown makes Convert return without doing anything.
        /// </summary>
        private enum FileType : int
        {
            Unknown,
            Word,
            Excel,
            PowerPoint,
        }

        /// <summary>
        /// Incremented once for each Convert call that finishes without throwing; calls that return
        /// early for Unknown files, or that throw, are not counted.
        /// </summary>
        private int conversionCount = 0;

        /// <summary>
        /// Base name for the cross-process semaphores. CreateSemaphore appends '.' and the slot
        /// count, giving one semaphore of count 1 for PowerPoint and one of count 2 that Word and
        /// Excel share.
        /// </summary>
        private const string SEMAPHORE_NAME = "Drarivan.Prizm.OfficeUsage";

        /// <summary>
        /// The constructor replaces these defaults. A pageNumber of -1 converts the whole document;
        /// any other value exports only that page or slide.
        /// </summary>
        private int maxRetries = 1;
        private int pageNumber = -1;
        private int maxTimeoutMs = 1000;
        /// <summary>
        /// maxTimeoutSeconds is turned into milliseconds with int arithmetic, so it must stay at or
        /// below 2,147,483. maxRetries counts write attempts, not extra retries, so 1 means a
        /// single try.
        /// </summary>
        public MSOConverter(int maxTimeoutSeconds, int maxRetries, int pageNumber)
        {
            this.maxTimeoutMs = maxTimeoutSeconds * 1000;
            this.maxRetries = maxRetries;
            this.pageNumber = pageNumber;
        }

        /// <summary>
        /// All work happens on temp copies, so Office never opens or writes the caller's paths
        /// directly, and the target is replaced only after the temp output exists. Exceptions from
        /// the conversion propagate to the caller after the cleanup in finally.
        /// </summary>
        public void Convert(string source, string target)
        {
            FileType fileType = GetFileType(source);
            // Files with no recognized extension are skipped silently: no semaphore is taken,
            // nothing is written and no exception is thrown.
            if (fileType == FileType.Unknown)
            {
                return;
            }
            // PowerPoint uses a one-slot semaphore, while Word and Excel share a two-slot one.
            // Among processes opening these names, at most one PowerPoint and two Word or Excel
            // conversions hold a slot at a time.
            Semaphore semaphore = CreateSemaphore(fileType == FileType.PowerPoint ? 1 : 2);
            // acquired is false if maxTimeoutMs passes first (300,000 ms with Program's default of
            // 300 seconds). The finally block releases a slot only when this wait took one.
            bool acquired = semaphore.WaitOne(maxTimeoutMs);

            // Each temp name is the temp folder plus a new GUID plus the original extension. A
            // source ending '.docx' gives a GUID-named file ending '.docx', so Office sees the
            // same file type and parallel conversions do not collide.
            string tmpSource = System.IO.Path.GetTempPath() + Guid.NewGuid() + Path.GetExtension(source);
            string tmpTarget = System.IO.Path.GetTempPath() + Guid.NewGuid() + Path.GetExtension(target);
            try
            {
                // A missing or locked source throws here, and control goes straight to the cleanup
                // in finally.
                File.Copy(source, tmpSource, true);
                // Clears the temp target path, so any file found there afterwards was written by
                // the conversion.
                TryDeleteFile(tmpTarget);
                Console.WriteLine(Thread.CurrentThread.ManagedThreadId);

                // Each converter opens tmpSource and writes tmpTarget, using the pageNumber and
                // maxRetries fields set by the constructor.
                switch (fileType)
                {
                    case FileType.Word:
                        ConvertWord(tmpSource, tmpTarget);
                        break;
                    case FileType.Excel:
                        ConvertExcel(tmpSource, tmpTarget);
                        break;
                    case FileType.PowerPoint:
                        ConvertPowerPoint(tmpSource, tmpTarget);
                        break;
                    default:
                        return;
                }
                Console.WriteLine("Converted to '{0}'.", tmpTarget);
                // Copies with overwrite, so an existing target is replaced. If no temp output was
                // written, this throws and the target is left as it was.
                File.Copy(tmpTarget, target, true);
                Console.WriteLine("Copied to '{0}'.", target);
            }
            finally
            {
                // Release runs only when WaitOne succeeded. Releasing a slot that was never taken
                // can push the count past its maximum and throw SemaphoreFullException.
                if (acquired)
                {
                    semaphore.Release();
                }
                // Close frees this process's handle; the named semaphore itself remains while any
                // other process holds a handle to it.
                semaphore.Close();
                // Temp files are deleted even after a failure. TryDeleteFile logs instead of
                // throwing, so cleanup cannot replace the original exception.
                TryDeleteFile(tmpSource);
                TryDeleteFile(tmpTarget);
            }
            // Reached only when no exception escaped the try block.
            ++conversionCount;
        }
        /// <summary>
        /// Returns true only when the file existed and was deleted. A missing file returns false,
        /// and so does a failed delete, which is written to the console instead of thrown.
        /// </summary>
        private static bool TryDeleteFile(string file)
        {
            if (File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to delete file '{0}'. {1}", file, ex.Message);
                }
            }
            return false;
        }
        /// <summary>
        /// Classifies by the last extension only, ignoring case. 'Deck.PPTX' gives '.PPTX', then
        /// 'pptx', which matches the PowerPoint list. A name with no extension gives Unknown, as
        /// does one ending in an extension found in no list, such as 'a.docx.bak'.
        /// </summary>
        private static FileType GetFileType(string filename)
        {
            string extension = System.IO.Path.GetExtension(filename);
            if (String.IsNullOrEmpty(extension))
            {
                return FileType.Unknown;
            }
            extension = extension.TrimStart('.').ToLowerInvariant();
            if (wordExts.Contains(extension))
            {
                return FileType.Word;
            }
            if (excelExts.Contains(extension))
            {
                return FileType.Excel;
            }
            if (powerPointExts.Contains(extension))
            {
                return FileType.PowerPoint;
            }
            return FileType.Unknown;

        }
        /// <summary>
        /// Starts a COM server from the class id and casts it to the Word Application interface;
        /// the cast throws if the created object does not support that interface. The settings that
        /// follow turn off alerts, the window, screen updates, background open, proofing, link
        /// updates and several prompts, so the instance runs without waiting on user input.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Application CreateWordInstance()
        {
            Guid msoAppClsid = Guid.Parse("000209FF-0000-0000-C000-000000000046");
            Microsoft.Office.Interop.Word.Application msoApplication = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(msoAppClsid));
            msoApplication.DisplayAlerts = Microsoft.Office.Interop.Word.WdAlertLevel.wdAlertsNone;
            msoApplication.Visible = false;
            msoApplication.ScreenUpdating = false;
            msoApplication.AutoCorrect.DisplayAutoCorrectOptions = false;
            msoApplication.DisplayDocumentInformationPanel = false;
            msoApplication.DisplayRecentFiles = false;
            msoApplication.Options.BackgroundOpen = false;
            msoApplication.Options.CheckGrammarAsYouType = false;
            msoApplication.Options.CheckSpellingAsYouType = false;
            msoApplication.Options.DoNotPromptForConvert = true;
            msoApplication.Options.EnableLivePreview = false;
            msoApplication.Options.EnableSound = false;
            msoApplication.Options.PrintProperties = false;
            msoApplication.Options.SaveNormalPrompt = false;
            msoApplication.Options.ShowDevTools = false;
            msoApplication.Options.ShowFormatError = false;
            msoApplication.Options.UpdateLinksAtOpen = false;
            msoApplication.Options.UpdateLinksAtPrint = false;
            msoApplication.Options.WarnBeforeSavingPrintingSendingMarkup = false;
            msoApplication.PrintPreview = false;
            msoApplication.RestrictLinkedStyles = true;
            msoApplication.ShowStylePreviews = false;
            msoApplication.ShowVisualBasicEditor = false;
            return msoApplication;
        }
        /// <summary>
        /// Follows the same pattern as CreateWordInstance for the Excel interface: COM activation
        /// by class id, then display, alert, animation and startup settings turned off. Setting
        /// Interactive to false blocks keyboard and mouse input to the instance.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application CreateExcelInstance()
        {
            Guid msoAppClsid = Guid.Parse("00024500-0000-0000-C000-000000000046");
            Microsoft.Office.Interop.Excel.Application msoApplication = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(msoAppClsid));
            msoApplication.DisplayAlerts = false;
            msoApplication.Visible = false;
            msoApplication.ScreenUpdating = false;
            msoApplication.AutoCorrect.DisplayAutoCorrectOptions = false;
            msoApplication.DisplayDocumentInformationPanel = false;
            msoApplication.DisplayFullScreen = false;
            msoApplication.DisplayInfoWindow = false;
            msoApplication.DisplayRecentFiles = false;
            msoApplication.DisplayScrollBars = false;
            msoApplication.DisplayStatusBar = false;
            msoApplication.EnableAnimations = false;
            msoApplication.EnableLargeOperationAlert = false;
            msoApplication.Interactive = false;
            msoApplication.ShowStartupDialog = false;
            return msoApplication;
        }
        /// <summary>
        /// Creates the PowerPoint instance the same way but sets only alerts, AutoCorrect options
        /// and the document information panel. Window handling is left to the Open call in
        /// ConvertPowerPoint, which passes msoFalse for its window argument.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Application CreatePowerPointInstance()
        {
            Guid msoAppClsid = Guid.Parse("91493441-5A91-11CF-8700-00AA0060263B");
            Microsoft.Office.Interop.PowerPoint.Application msoApplication = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(msoAppClsid));
            msoApplication.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;
            msoApplication.AutoCorrect.DisplayAutoCorrectOptions = false;
            msoApplication.DisplayDocumentInformationPanel = false;
            return msoApplication;
        }
        /// <summary>
        /// Opens the temp source read-only with no conversion or encoding prompts, then writes PDF.
        /// SaveAs writes the whole document, and ExportAsFixedFormat writes a single page. The
        /// write is retried on RETRYLATER, exceptions are logged and rethrown to Convert, and
        /// finally closes any opened document and quits this Word instance.
        /// </summary>
        private void ConvertWord(string sourceTempName, string targetTempName)
        {

            Microsoft.Office.Interop.Word._Application msoApplication = MSOConverter.CreateWordInstance();
            Microsoft.Office.Interop.Word._Document currentDocument = null;
            try
            {
                // Counts write attempts. With maxRetries 2, the first attempt leaves 1; a
                // RETRYLATER failure then sleeps 100 ms, and the second attempt leaves 0, after
                // which any failure is rethrown. With 0 or less the loop never runs, but Program
                // clamps the value to at least 1.
                int retries = maxRetries;

                Object filePath = sourceTempName;
                Object confirmConversions = false;
                Object readOnly = true;
                Object addToRecentFiles = false;
                Object openAndRepair = false;
                Object noEncodingDialog = true;
                // Open takes every argument by reference, hence these Object locals; Missing.Value
                // fills the optional slots so Word uses its defaults.
                Object missing = Missing.Value;

                // Positional arguments are the file, ConfirmConversions false, ReadOnly true and
                // AddToRecentFiles false. Defaults follow, with OpenAndRepair false in the 13th
                // slot and NoEncodingDialog true in the 15th.
                currentDocument = msoApplication.Documents.Open(ref filePath, ref confirmConversions, ref readOnly,
                                    ref addToRecentFiles, ref missing, ref missing, ref missing,
                                    ref missing, ref missing, ref missing, ref missing, ref missing,
                                    ref openAndRepair, ref missing, ref noEncodingDialog, ref missing);

                Console.WriteLine("Doc opened: {0}.", currentDocument != null);
                while (retries > 0)
                {
                    // Decremented before the attempt, so retries == 0 in the catch means this was
                    // the last attempt.
                    retries--;
                    try
                    {
                        // A value of -1 writes the whole document; any other value is taken as a
                        // page number and exported alone.
                        if (pageNumber == -1)
                        {
                            Object outputFileName = targetTempName;
                            Object fileFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF;
                            Object addToRecent = false;
                            Object lockComments = Missing.Value;
                            Object password = Missing.Value;
                            Object writePassword = Missing.Value;
                            Object readOnlyRecommended = Missing.Value;
                            Object embedTrueTypeFonts = Missing.Value;
                            Object saveNativePictureFormat = Missing.Value;
                            Object saveFormsData = Missing.Value;
                            Object saveAsAOCELetter = Missing.Value;
                            Object encoding = Missing.Value;
                            Object insertLineBreaks = Missing.Value;
                            Object allowSubstitutions = Missing.Value;
                            Object lineEnding = Missing.Value;
                            Object addBiDiMarks = Missing.Value;

                            // SaveAs with wdFormatPDF writes the entire document. lockComments
                            // fills the third slot and addToRecent the fifth, which is
                            // AddToRecentFiles.
                            currentDocument.SaveAs(ref outputFileName, ref fileFormat, ref lockComments, ref password,
                                    ref addToRecent, ref writePassword, ref readOnlyRecommended, ref embedTrueTypeFonts,
                                    ref saveNativePictureFormat, ref saveFormsData, ref saveAsAOCELetter, ref encoding,
                                    ref insertLineBreaks, ref allowSubstitutions, ref lineEnding, ref addBiDiMarks);
                        }
                        else
                        {
                            Object oMissing = Missing.Value;

                            // Exports pages pageNumber through pageNumber, so 3 gives page 3
                            // alone. Output is optimized for print and is not opened afterwards;
                            // document properties are left out, IRM settings are kept and no
                            // bookmarks are made.
                            currentDocument.ExportAsFixedFormat(targetTempName,
                                                                Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF,
                                                                false,
                                                                Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                                                                Microsoft.Office.Interop.Word.WdExportRange.wdExportFromTo,
                                                                pageNumber,
                                                                pageNumber,
                                                                Microsoft.Office.Interop.Word.WdExportItem.wdExportDocumentContent,
                                                                false,
                                                                true,
                                                                Microsoft.Office.Interop.Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                                                                true, // DocStructureTags
                                                                true, // BitmapMissingFonts
                                                                false, // UseIso19005_1 
                                                                ref oMissing);
                        }
                        // Leaves the retry loop after the first successful write.
                        break;
                    }
                    catch (COMException ex)
                    {
                        // Rethrows every error other than RETRYLATER, and RETRYLATER too on the
                        // last attempt; otherwise the loop waits 100 ms before the next pass.
                        if ((ex.ErrorCode != RPC_E_SERVERCALL_RETRYLATER) || (retries == 0))
                        {
                            throw;
                        }
                        else if (ex.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message and the full exception, then rethrows, so finally still closes
                // Word and Convert still sees the failure.
                Console.WriteLine("Exception: [{0}] {1} {2}.", ex.Message, Environment.NewLine, ex);
                throw;
            }
            finally
            {
                // Saved is set to true so Close treats the document as unchanged.
                // FinalReleaseComObject then drops the runtime wrapper's references to it before
                // Word quits.
                if (currentDocument != null)
                {
                    // Close the document and release the reference.
                    currentDocument.Saved = true;
                    // All three Close arguments are left at Word's defaults.
                    Object doNotSaveChanges = Missing.Value;
                    Object originalFormat = Missing.Value;
                    Object routeDocument = Missing.Value;
                    currentDocument.Close(ref doNotSaveChanges, ref originalFormat, ref routeDocument);
                    Marshal.FinalReleaseComObject(currentDocument);
                }

                // Close the application and release the reference.
                Object withDialog = Missing.Value;
                Object saveChanges = Missing.Value;
                Object originalFormat2 = Missing.Value;
                // Quit runs even when Open failed and currentDocument is still null.
                msoApplication.Quit(ref withDialog, ref saveChanges, ref originalFormat2);
            }
        }
        /// <summary>
        /// Mirrors ConvertWord for PowerPoint. It opens the file read-only with no window, then
        /// writes the whole presentation with SaveAs or one slide with ExportAsFixedFormat. The
        /// write is retried on RETRYLATER, failures are logged and rethrown, and finally closes the
        /// presentation and quits.
        /// </summary>
        private void ConvertPowerPoint(string sourceTempName, string targetTempName)
        {
            Microsoft.Office.Interop.PowerPoint.Application msoApplication = MSOConverter.CreatePowerPointInstance();
            Microsoft.Office.Interop.PowerPoint.Presentation currentPresentation = null;
            try
            {
                int retries = maxRetries;
                // Arguments are ReadOnly msoTrue, Untitled msoFalse and WithWindow msoFalse, so
                // the presentation opens read-only under its file name with no window.
                currentPresentation = msoApplication.Presentations.Open(sourceTempName,
                                                                        Microsoft.Office.Core.MsoTriState.msoTrue,
                                                                        Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                        Microsoft.Office.Core.MsoTriState.msoFalse);
                Console.WriteLine("Presentation opened: {0}.", currentPresentation != null);
                while (retries > 0)
                {
                    retries--;
                    try
                    {
                        if (pageNumber == -1)
                        {
                            // SaveAs with ppSaveAsPDF writes every slide; the third argument is
                            // passed as msoTriStateMixed.
                            currentPresentation.SaveAs(targetTempName,
                                                       Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF,
                                                       Microsoft.Office.Core.MsoTriState.msoTriStateMixed);
                        }
                        else
                        {
                            // Adds a one-slide range to the presentation's print options, so
                            // pageNumber 4 gives slides 4 to 4. The range is passed with
                            // ppPrintSlideRange so only that slide is exported.
                            Microsoft.Office.Interop.PowerPoint.PrintRange printRange = currentPresentation.PrintOptions.Ranges.Add(pageNumber, pageNumber);
                            // Exports PDF with screen intent, no slide frames, slides as output
                            // and hidden slides off. The slide show name is empty and document
                            // properties are off; IRM settings are kept, structure tags are on,
                            // missing fonts become bitmaps, and ISO 19005-1 is off.
                            currentPresentation.ExportAsFixedFormat(targetTempName,
                                                                Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                                                                Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen,
                                                                Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                                                                Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides,
                                                                Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                printRange,
                                                                Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintSlideRange,
                                                                "",
                                                                false,
                                                                true,
                                                                true,
                                                                true,
                                                                false,
                                                                Missing.Value);
                        }
                        break;
                    }
                    catch (COMException ex)
                    {
                        // Same rule as in ConvertWord: only RETRYLATER with attempts left is
                        // retried, after 100 ms.
                        if ((ex.ErrorCode != RPC_E_SERVERCALL_RETRYLATER) || (retries == 0))
                        {
                            throw;
                        }
                        else if (ex.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: [{0}] {1} {2}.", ex.Message, Environment.NewLine, ex);
                throw;
            }
            finally
            {
                // Saved is set to msoTrue so Close treats the presentation as unchanged. Its
                // runtime references are then released before the application quits.
                if (currentPresentation != null)
                {
                    // Close the document and release the reference.
                    currentPresentation.Saved = Microsoft.Office.Core.MsoTriState.msoTrue;
                    currentPresentation.Close();
                    Marshal.FinalReleaseComObject(currentPresentation);
                }
                // Close the application and release the reference.
                msoApplication.Quit();
            }
        }

        /// <summary>
        /// Returns a handle to the named semaphore for count. It opens the semaphore if it exists;
        /// otherwise it creates one with count free slots out of count. If another process creates
        /// the same name between the failed open and the create, bCreated is false and the existing
        /// one is opened. Because the count is part of the name, semaphores made here under one
        /// name share the same maximum.
        /// </summary>
        private Semaphore CreateSemaphore(int count)
        {
            Semaphore semaphore = null;
            // For count 2 the name is SEMAPHORE_NAME followed by '.2'.
            string semaphoreName = SEMAPHORE_NAME + "." + count;

            // Try and open it.
            bool bNeedToCreate = false;
            try
            {
                semaphore = Semaphore.OpenExisting(semaphoreName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                bNeedToCreate = true;
            }

            // need to create it in the case u didn't open it.
            if (bNeedToCreate)
            {
                //try to create it
                bool bCreated;
                // Initial and maximum counts are both count, so a new semaphore starts with every
                // slot free.
                semaphore = new Semaphore(count, count, semaphoreName, out bCreated);

                // if we couldn't create it someone else created it 
                if (!bCreated)
                {
                    semaphore = Semaphore.OpenExisting(semaphoreName);
                }
            }

            return semaphore;
        }
    }
}
