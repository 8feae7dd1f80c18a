/*
 * Drives Excel through wrapper interfaces to open a workbook, paginate its sheets, export it to
 * PDF, save it in another format, or extract its charts and shapes as image files.
 * StartApplication creates the application object and OpenDocumentCore opens a workbook into it;
 * the other overrides then read or change that open workbook. Pagination is the shared state:
 * CountPages and ApplyOptionsToSelectedPages apply options sheet by sheet, record each sheet's
 * page count in sheetsPageCount, and cache totals in workbookSheetsCount and slideShowPageCount,
 * which ReadSheets and ExportDocument then read. CloseOfficeDocument drops the workbook and resets
 * those caches, and QuitApplication releases the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MsOfficeConverter.Logging;
using MsOfficeConverter.Data;
using MsOfficeConverter.Factories;
using MsOfficeConverter.Interfaces;

namespace MsOfficeConverter.Converters
{
  using MsOfficeConverter.Misc;

  internal class ExcelConverter : global::A.OfficeConverterBase
    {
        /// <summary>
        /// COM error code that ExportDocument treats as recoverable; any other COMException from
        /// the export is rethrown unchanged.
        /// </summary>
        const int HrCellOverflowReduceFont = unchecked((int)0x800A03EC);

        const string PivotIdInChart = "66684f3cbabf4cc387c8d65a5f2d4c0a";

        public override OfficeFileFormat ConverterType
        {
            get { return OfficeFileFormat.Excel; }
        }

        public override bool IsInitialized
        {
            get { return excelApplication != null; }
        }

        public override bool HasOpenDocument
        {
            get { return excelWorkbook != null; }
        }

        public override bool DocumentHasPassword
        {
            get { return excelWorkbook != null ? excelWorkbook.HasPassword : false; }
        }

        protected override IOfficeDocument Document
        {
            get { return excelWorkbook; }
        }

        /// <summary>
        /// Created by StartApplication and released by QuitApplication; null means no application,
        /// which IsInitialized reports.
        /// </summary>
        IExcelApplication excelApplication;

        /// <summary>
        /// Set by OpenDocumentCore and cleared by CloseOfficeDocument; the document operations
        /// below use it directly, so they need a document to be open first.
        /// </summary>
        IExcelWorkbook excelWorkbook;

        // Workbook sheet count - using cached value
        int workbookSheetsCount = -1;
        
        // How many output PDF pages are in the workbook page - using cached value
        int slideShowPageCount = -1;
        
        // Page count per each sheet
        readonly List<SheetPageInfo> sheetsPageCount = new List<SheetPageInfo>();
        
        /// <summary>
        /// Extension lookups ignore case, so "XLSX" resolves to Xlsx; keys carry no leading dot, so
        /// ".xlsx" does not match and resolves to Unsupported.
        /// </summary>
        static readonly Dictionary<string, OutputFileFormat> SaveAsFormats = new Dictionary<string, OutputFileFormat>(1, StringComparer.OrdinalIgnoreCase)
                                                                             {
                                                                                 { "xlsx", OutputFileFormat.Xlsx }
                                                                             };

        static readonly Dictionary<string, OutputFileFormat> ShapeFormats = new Dictionary<string, OutputFileFormat>(1, StringComparer.OrdinalIgnoreCase)
                                                                            {
                                                                                { "png", OutputFileFormat.Png }
                                                                            };

        public ExcelConverter(Logger log)
            : base(log)
        {
        }

        /// <returns>Number of changed settings</returns>
        protected override int PrepareDocument()
        {
            // Needs an open workbook; the count returned is exactly what InvalidateSignatures
            // reports.
            return excelWorkbook.InvalidateSignatures();
        }

        protected override void DisableExternalHyperlinks()
        {
            // Both counters are passed by reference into every worksheet's Disable call, so they
            // accumulate totals over the whole workbook for the single log line below.
            int disabledCount = 0;
            int failedCount = 0;

            // Any exception, even one thrown partway through the worksheets, is logged as a
            // warning and swallowed, so a hyperlink failure never stops the conversion.
            try
            {
                using (IExcelWorksheets worksheets = excelWorkbook.GetWorksheets())
                {
                    foreach (IExcelWorksheet worksheet in worksheets)
                    {
                        // Each enumerated worksheet is disposed here, as well as the collection
                        // and each hyperlinks object.
                        using (worksheet)
                        {
                            using (IExcelHyperlinks hyperlinks = worksheet.GetHyperlinks())
                            {
                                hyperlinks.Disable(ref disabledCount, ref failedCount);
                            }
                        }
                    }
                }

                Log.Debug("Hyperlinks disabled: {0}, failed: {1}", disabledCount, failedCount);
            }
            catch (Exception ex)
            {
                Log.Warn("Document sheet configuration did not complete: " + ex.Message);
            }
        }

        protected override OutputFileFormat ResolveOutputFormat(string fileExt, OfficeFeature feature)
        {
            OutputFileFormat format;
            bool found;

            // Only SaveAs and ExportShapes have format tables; any other feature resolves to
            // Unsupported. Example: ("PNG", ExportShapes) gives Png, while ("png", SaveAs) gives
            // Unsupported because the SaveAs table holds only xlsx.
            switch (feature)
            {
                case OfficeFeature.SaveAs:
                    found = SaveAsFormats.TryGetValue(fileExt, out format);
                    break;
                case OfficeFeature.ExportShapes:
                    found = ShapeFormats.TryGetValue(fileExt, out format);
                    break;
                default:
                    format = OutputFileFormat.Unsupported;
                    found = false;
                    break;
            }

            // TryGetValue leaves format at its default on a miss, so the found flag, not format,
            // decides the result.
            return !found ? OutputFileFormat.Unsupported : format;
        }

        protected override void SaveDocumentAs(string outputFilename, OutputFileFormat format)
        {
            excelWorkbook.SaveAs(outputFilename, format);
        }

        protected override WorkbookShapes ExtractShapes(string outFolder, OutputFileFormat fileFormat,
          string sheetFilter)
        {
            // A null or empty filter means every sheet; otherwise only the sheet whose name is
            // exactly equal, including case, is processed.
            bool isSheetFilter = !string.IsNullOrEmpty(sheetFilter);
            bool isSheetFiltered = false;
            // The enum name lowercased, e.g. Png becomes "png"; it is used both in output file
            // names and as the format passed to the export helpers.
            string format = fileFormat.ToString().ToLowerInvariant();
            WorkbookShapes result = new WorkbookShapes() { Shapes = new List<WorkbookShape>() };
            // Maps an exported file's byte length to the first shape written with that length; the
            // export helpers use it to log later shapes of equal length as likely duplicates,
            // while still keeping them in the result.
            Dictionary<long, WorkbookShape> sizes = new Dictionary<long, WorkbookShape>();

            Stopwatch sw = Stopwatch.StartNew();
            using (IExcelSheets sheets = excelWorkbook.GetSheets())
            {
                foreach (IExcelSheet sheet in sheets)
                {
                    using (sheet)
                    {
                        if (isSheetFilter)
                        {
                            if (sheetFilter != sheet.Name)
                            {
                                continue;
                            }
                            isSheetFiltered = true;
                        }

                        // Chart sheets are exported as one whole chart with Id 0, taking GetSize's
                        // four values in the order X, Y, Width, Height; their shapes are then
                        // still enumerated below like those of any other sheet.
                        IExcelChart chart = sheet as IExcelChart;
                        if (chart != null)
                        {
                            double[] size = chart.GetSize();
                            var workbookChart = new WorkbookShape()
                            {
                                SheetName = sheet.Name,
                                Id = 0,
                                Name = chart.Name,
                                Type = "Chart",
                                X = size[0],
                                Y = size[1],
                                Width = size[2],
                                Height = size[3],
                            };

                            ExportWorkbookChartToImage(outFolder, workbookChart, chart, workbookChart.Id, format, sizes);
                            result.Shapes.Add(workbookChart);
                        }

                        using (IExcelShapes shapes = sheet.GetShapes())
                        {
                            foreach (IExcelShape shape in shapes)
                            {
                                using (shape)
                                {
                                    WorkbookShape workbookShape = new WorkbookShape()
                                    {
                                        SheetName = sheet.Name,
                                        Id = shape.Id,
                                        Name = shape.Name,
                                        Type = shape.Type,
                                        X = shape.X,
                                        Y = shape.Y,
                                        Width = shape.Width,
                                        Height = shape.Height,
                                    };

                                    // Shape export goes through the clipboard via the shape's
                                    // CopyToClipboard action; failures are recorded on
                                    // workbookShape rather than thrown, so the shape is added to
                                    // the result either way.
                                    this.ExportWorkbookShapeToImage(
                                        outFolder,
                                        workbookShape,
                                        sheet,
                                        shape.Id,
                                        shape.CopyToClipboard,
                                        format,
                                        sizes);
                                    result.Shapes.Add(workbookShape);
                                }
                            }
                        }

                        // With a filter, the matching sheet is the only one needed, so the loop
                        // stops after it.
                        if (isSheetFiltered)
                        {
                            break;
                        }
                    }
                }
            }

            // Reached only when a filter was given and no sheet name matched it.
            if (isSheetFilter && !isSheetFiltered)
            {
                throw new ArgumentException("Specified worksheet does not exist");
            }

            Log.Debug("Identified {0} drawings/images/charts, all exported to image elapsed {1} [ms]", result.Shapes.Count, sw.ElapsedMilliseconds);

            return result;
        }
        
        protected override void CloseOfficeDocument()
        {
            // Does nothing when no workbook is open.
            if (excelWorkbook == null) return;

            // The finally block resets the workbook reference and all pagination caches even if
            // Dispose throws, so the next document starts with no stale page counts.
            try
            {
                excelWorkbook.Dispose();
            }
            finally
            {
                excelWorkbook = null;
                workbookSheetsCount = -1;
                sheetsPageCount.Clear();
                // Clear comes first because a List's Capacity may not be set below its Count.
                sheetsPageCount.Capacity = 1;
                slideShowPageCount = -1;
            }
        }
        
        protected override int CountPages()
        {
            // -1 means not yet counted; any cached total, including 0, is returned without
            // touching the workbook again.
            if (slideShowPageCount != -1)
            {
                return slideShowPageCount;
            }

            int newCount = 0;
            
            using (IExcelSheets sheets = excelWorkbook.GetSheets())
            {
                // Records the sheet total so ExportDocument can tell whether every sheet has been
                // paginated.
                sheetsPageCount.Capacity = workbookSheetsCount = sheets.Count;
                
                Log.Debug("Workbook sheet count = {0}", workbookSheetsCount);

                int i = -1;
                foreach (var sheet in sheets)
                {
                    i++;

                    using (sheet)
                    {
                        // Sheets already paginated by an earlier pass keep their stored count;
                        // options are not applied to them a second time.
                        SheetPageInfo sheetPages = i < sheetsPageCount.Count ? sheetsPageCount[i] : null;
                        
                        if (sheetPages != null)
                        {
                            newCount += sheetPages.PageCount;
                            continue;
                        }

                        // Pads the list with null slots up to and including index i so the slot
                        // can be assigned by index. Example: i = 2 with 0 entries gives toAdd = 2,
                        // the loop runs for 2, 1 and 0, adding three nulls, and slot 2 is filled
                        // below.
                        int toAdd = i - sheetsPageCount.Count;

                        while (toAdd-- >= 0)
                        {
                            sheetsPageCount.Add(null);
                        }

                        // ApplyOptions sets up the sheet for output and returns its page count; it
                        // runs for hidden sheets too, whose count is then discarded.
                        int pagesInSheet = sheet.ApplyOptions(Options, IsCsv, Log);

                        sheetPages = new SheetPageInfo(i + 1, sheet.Name);
                        sheetsPageCount[i] = sheetPages;

                        // Hidden sheets keep PageCount 0, so they add nothing to the total and
                        // ReadSheets leaves them out.
                        if (sheet.IsVisible)
                        {
                            newCount += pagesInSheet;
                            sheetPages.PageCount = pagesInSheet;
                            Log.Debug("Sheet index = {1}, Page count in sheet = {0}", pagesInSheet, i + 1);
                        }
                    }
                }
            }

            // With no printable page at all, the workbook is given a visible sheet through the
            // gridlines setting and counted as one page; if that fails, the 0 stands and is
            // cached.
            if (newCount == 0)
            {
                // No visible pages
                if (this.TryEnableGridlinesFromSettings())
                {
                    newCount = 1;
                }
            }

            this.slideShowPageCount = newCount;
            return newCount;
        }
        
        protected override List<SheetInfo> ReadSheets()
        {
            // Built only from the pagination cache, so it reflects what CountPages or
            // ApplyOptionsToSelectedPages have recorded. Page indexes are zero-based and
            // contiguous over sheets with pages: counts 2, 0 and 3 give FirstPageIndex 0 for the
            // first sheet and 2 for the third, and the empty sheet is skipped.
            var res = new List<SheetInfo>(sheetsPageCount.Count);
            int nextIndex = 0;
            
            foreach (var wsi in sheetsPageCount)
            {
                if(wsi.PageCount < 1) continue;

                SheetInfo info = new SheetInfo();
                info.Name = wsi.Name;
                info.FirstPageIndex = nextIndex;
                info.PageCount = wsi.PageCount;
                SheetInfo temp = info;
                res.Add(temp);
                
                nextIndex += wsi.PageCount;
            }

            return res;
        }
        
        protected override void ExportDocument(string outputFilename, int pageType, ConvertOptions cvOpts)
        {
            // Pagination is incomplete when no pass has read the sheet count yet, or when fewer
            // sheets than the workbook holds have been recorded; only then are options applied,
            // and only as far as the requested page.
            if (workbookSheetsCount == -1 || sheetsPageCount.Count < workbookSheetsCount)
            {
                // Pagination has not happened, need to apply options
                Log.Debug("Applying options before page-count, already found {0} sheets", sheetsPageCount.Count);
                
                var sw = Stopwatch.StartNew();
                
                this.ApplyOptionsToSelectedPages(pageType);
                
                Log.Debug("Applied options on {0} out of {1} sheets, final pagination round elapsed {2} [ms]", this.sheetsPageCount.Count, this.workbookSheetsCount, sw.ElapsedMilliseconds);
            }

            // The export writes to a temporary file next to the target, which replaces the target
            // only after a successful export.
            string tempFile = outputFilename + ".tempexc.pdf";
            bool retryOriginal = true;
            int lastPageCount = 0;
            
            // Runs at most twice: only the first recoverable failure can trigger a retry, because
            // lastPageCount is set then.
            while (retryOriginal)
            {
                try
                {
                    // Cleared first so a successful export leaves the loop; only the catch below
                    // sets it again.
                    retryOriginal = false;

                    var sw = Stopwatch.StartNew();

                    this.excelWorkbook.ExportToPdf(tempFile, pageType, cvOpts);

                    Log.Debug("Export to PDF, elapsed {0} [ms]", sw.ElapsedMilliseconds);
                }
                catch (COMException ce)
                {
                    if (ce.ErrorCode != HrCellOverflowReduceFont)
                    {
                        throw;
                    }

                    // On the first recoverable failure, a full page count applies options to any
                    // sheets not yet paginated (unless a total is already cached), and the export
                    // is retried.
                    if (lastPageCount == 0)
                    {
                        lastPageCount = this.CountPages();

                        // A requested page beyond the workbook total is rejected: pageType 5 with
                        // 3 pages throws ArgumentException instead of retrying.
                        if (pageType > 0 && lastPageCount > 0 && pageType > lastPageCount)
                        {
                            throw new System.ArgumentException(Resources.Error_PageNumberOutOfRange);
                        }

                        if (lastPageCount > 0)
                        {
                            retryOriginal = true;
                            continue;
                        }
                    }

                    // A second failure, or a workbook with no pages, ends here: if some worksheet
                    // has content, the COM error is rethrown; otherwise a fallback-retry error is
                    // raised.
                    if ( ! this.TryMakeVisibleWorkbook())
                    {
                        throw;
                    }
                    
                    throw new Exception(Resources.Error_FallbackRetry);
                }
            }

            // File.Delete does not fail when the target is missing, so a first-time output simply
            // moves in; on any failure the temporary file is removed before rethrowing.
            try
            {
                File.Delete(outputFilename);
                File.Move(tempFile, outputFilename);
            }
            catch
            {
                File.Delete(tempFile);
                throw;
            }
        }
        
        protected override CompareResult CompareFiles(
            string originalDoc,
            string originalDocExt,
            string changedDoc,
            string changedDocExt,
            string authorName,
            bool showZeroRevisions)
        {
            // Revision comparison and revision reading are not available for workbooks; both throw
            // NotSupportedException.
            throw new NotSupportedException(Resources.Error_DoesNotSupport);
        }
        
        protected override DocumentRevisions ReadRevisions(int startIndex, int length)
        {
            throw new NotSupportedException(Resources.Error_DoesNotSupport);
        }
        
        protected override void QuitApplication()
        {
            // The finally block clears the reference even if Dispose throws, so StartApplication
            // creates a fresh application next time.
            if (this.excelApplication == null) return;

            try
            {
                this.excelApplication.Dispose();
            }
            finally
            {
                this.excelApplication = null;
            }
        }
        
        protected override void OpenDocumentCore(string inputFilename, string password, bool isTemplate)
        {
            Log.Debug("Configuring", isTemplate);

            // A null password becomes an empty string before it is passed to Open.
            if (string.IsNullOrEmpty(password))
            {
                password = "";
            }
            
            // Net effect: with ExcelPagination off, AutoScalePaperSize ends up false; with it on,
            // it takes the value of ExcelOverrideDimensions.
            this.excelApplication.AutoScalePaperSize = !this.Options.ExcelPagination 
                ? this.excelApplication.AutoScalePaperSize = false 
                : this.Options.ExcelOverrideDimensions;

            Log.Debug("Application configured, autoScalePaperSize = {0}", 
                this.excelApplication.AutoScalePaperSize ? "true" : "false");

            // Only the workbooks collection is disposed here; the opened workbook is kept in
            // excelWorkbook until CloseOfficeDocument.
            using (IExcelWorkbooks workbooks = this.excelApplication.GetWorkbooks())
            {
                this.excelWorkbook = workbooks.Open(inputFilename, password, isTemplate);
                Log.Debug("Sample opened with no exception");
            }

            // The active printer is set through the application object after the workbook has been
            // opened.
            this.excelApplication.SetActivePrinter("PDF");
        }
        
        protected override void StartApplication()
        {
            // Does nothing if an application already exists, so repeated calls reuse it.
            if (this.excelApplication != null) return;

            var sw = Stopwatch.StartNew();
            Log.Debug("Excel open - start");

            // The IDs of EXCEL processes running before creation are only logged, for comparison
            // with the new process ID logged below.
            var before = Process.GetProcessesByName("EXCEL").Select(x => x.Id).ToList();
            Log.Debug("Excel Before [{0}]", string.Join(" ", before));

            this.RecreateExcelApplication();
            
            // The new application's process ID is stored on the base class through ProcessId.
            this.ProcessId = this.excelApplication.ProcessId;
            
            Log.Debug("Excel version = {0}, build = {1}, PID={2}, elapsed {3} [ms]", 
              this.excelApplication.Version, this.excelApplication.Build, this.ProcessId, sw.ElapsedMilliseconds);
        }

        void RecreateExcelApplication()
        {
            // Init follows creation directly and hands the logger to the application before any
            // other use.
            this.excelApplication = ExcelFactory.CreateExcelApplication();
            this.excelApplication.Init(Log);
        }

        void ApplyOptionsToSelectedPages(int forWhatPageNo)
        {
            // First checks the cache: walking the leading recorded sheets, it returns at once if
            // their summed page counts already reach the requested page. Example: cached counts 2
            // and 3 with page 4 requested give totals 2, then 5, and 4 ≤ 5 returns.
            if (forWhatPageNo > 0)
            {
                int currentPageCount = 0;

                foreach (var sheetPages in sheetsPageCount)
                {
                    if (sheetPages == null)
                    {
                        break;
                    }

                    currentPageCount += sheetPages.PageCount; // aggregation of each sheet identified page count
                    if (forWhatPageNo <= currentPageCount) // requested page is found
                    {
                        return;
                    }
                }
            }
            else
            {
                // Zero or a negative number means every sheet; with int.MaxValue the early-break
                // tests below never succeed.
                forWhatPageNo = int.MaxValue;
            }

            using (var sheets = this.excelWorkbook.GetSheets())
            {
                sheetsPageCount.Capacity = workbookSheetsCount = sheets.Count;

                Log.Debug("Workbook sheet count = {0}", workbookSheetsCount);

                // Becomes true once a worksheet's header or footer is found to use page codes;
                // from then on no early break happens, because page numbering in headers and
                // footers needs every sheet paginated.
                bool parseHeaderFooter = false;

                int i = -1;
                int pageCount = 0;

                foreach (var sheet in sheets)
                {
                    i++;

                    using (sheet)
                    {
                        // The check runs on worksheets only, and only while no page code has been
                        // found and the options ask for headers and footers; a failing check is
                        // logged and leaves the flag false.
                        if (!parseHeaderFooter && sheet is IExcelWorksheet)
                        {
                            if (this.Options.ExcelRenderHeadersAndFooters)
                            {
                                try
                                {
                                    parseHeaderFooter = sheet.CheckPagesCodeInHeaderAndFooter();
                                }
                                catch (Exception e)
                                {
                                    Log.Warn("Page.Count(&P) will not be rendered since: {0}", e.Message);
                                }
                            }
                        }

                        SheetPageInfo sheetPages = i < sheetsPageCount.Count ? sheetsPageCount[i] : null;

                        // Cached sheets still add to the running total, so the break test counts
                        // pages from the start of the workbook.
                        if (sheetPages != null)
                        {
                            pageCount += sheetPages.PageCount;

                            // need to parse all pages in order to adjust any possible &P and &N page markers inside page headers and footers  
                            if (!parseHeaderFooter && forWhatPageNo <= pageCount)
                            {
                                break;
                            }

                            continue;
                        }

                        // Same padding as in CountPages: slots up to index i are added as null so
                        // the sheet can be stored by index.
                        int toAdd = i - sheetsPageCount.Count;

                        while (toAdd-- >= 0)
                        {
                            sheetsPageCount.Add(null);
                        }

                        int pagesInSheet = sheet.ApplyOptions(Options, IsCsv, Log);

                        sheetPages = new SheetPageInfo(i + 1, sheet.Name);
                        sheetsPageCount[i] = sheetPages;

                        // Example: counts 2, 3 and 4 with page 4 requested and no page codes stop
                        // after the second sheet at a total of 5, leaving the third sheet
                        // unrecorded for a later pass.
                        if (sheet.IsVisible)
                        {
                            pageCount += pagesInSheet;
                            sheetPages.PageCount = pagesInSheet;
                            Log.Debug("Sheet index = {1}, Page count in sheet = {0}", pagesInSheet, i + 1);

                            // need to parse all pages in order to adjust any possible &P and &N page markers inside page headers and footers!
                            if (!parseHeaderFooter && forWhatPageNo <= pageCount)
                            {
                                break;
                            }
                        }
                    }
                }

                // Only when page codes forced a pass over all sheets is the total complete enough
                // to cache as the workbook page count.
                if (parseHeaderFooter)
                {
                    // Cache complete information
                    this.slideShowPageCount = pageCount;
                }
            }
        }

        /// <summary>
        /// Makes the workbook exportable using the configured gridlines mode.
        /// </summary>
        /// <returns>True if the workbook got a visible sheet</returns>
        bool TryEnableGridlinesFromSettings()
        {
            Log.Warn("Detected gridlines as 'not printed'");

            // MakeExportable returns the one-based number of the sheet it made visible, or a value
            // of 0 or less when it found none, which yields false.
            var visSheet = this.excelWorkbook.MakeExportable(this.Options.ExcelRenderGridlines);
            
            if (visSheet > 0)
            {
                Log.Debug("Workbook now has a 1st visible sheet = {0}", visSheet);
                
                // A sheet beyond the recorded ones has no cache slot, so options are applied to
                // all unrecorded sheets with gridlines forced to Hide; the caller's gridlines mode
                // is restored in finally even if that pass throws.
                if (visSheet > this.sheetsPageCount.Count)
                {
                    Log.Debug("All sheets have been applied with hide gridlines mode(error might occur and can be disregarded), so a full re-pagination is needed, sheetCount = {0}", visSheet);
                    
                    // All sheets will be applied with hide gridlines mode, so a full re-pagination
                    var mode = this.Options.ExcelRenderGridlines;
                    try
                    {
                        this.Options.ExcelRenderGridlines = RenderOptions.ExcelGridlinesRenderMode.Hide;
                        this.ApplyOptionsToSelectedPages(-1);
                    }
                    finally
                    {
                        this.Options.ExcelRenderGridlines = mode;
                    }
                }
                else
                {
                    // Otherwise the recorded count of the sheet made visible is set to one page,
                    // so ReadSheets lists it.
                    this.sheetsPageCount[visSheet - 1].PageCount = 1;
                }

                return true;
            }
            
            Log.Warn("Did NOT enable gridlines, nothing available");
            return false;
        }
        
        /// <summary>
        /// Checks whether the workbook has no worksheets or only empty ones.
        /// </summary>
        /// <returns>True if no worksheet has content</returns>
        bool TryMakeVisibleWorkbook()
        {
            // Empty worksheet only counts when all of the worksheets are empty
            using (var worksheets = this.excelWorkbook.GetWorksheets())
            {
                // Returns false at the first worksheet with content and disposes each worksheet as
                // it is checked; it only reads IsEmpty and changes nothing in the workbook.
                if (worksheets.Count > 0)
                {
                    foreach (var worksheet in worksheets)
                    {
                        using (worksheet)
                        {
                            if (!worksheet.IsEmpty)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        
            // No worksheets or all of them are empty
            return true;
        }

        void ExportWorkbookShapeToImage(string outFolder, WorkbookShape workbookShape, IExcelSheet excelSheet,
          int shapeId, Action copyAction, string format, Dictionary<long, WorkbookShape> sizes)
        {
            // The shape's "j" string form is used only to identify it in log and error text.
            string json = workbookShape.ToString("j");
            Log.Debug("Attempting to copy workbook shape {0}", json);
            // File names combine the sheet index, shape id and format, with the format also used
            // as the extension: sheet 2, shape 7 and png give "2_7_png.png".
            string outFile = Path.Combine(outFolder,
              string.Format("{0}_{1}_{2}.{2}", excelSheet.Index, shapeId, format));
            // Clearing the clipboard before the copy keeps an earlier clipboard image from being
            // read as this shape's; the reader is disposed after each shape.
            using (ExcelClipboardReader clipboardReader = new ExcelClipboardReader(RetryCount, Log))
            {
                try
                {
                    clipboardReader.AttempClearClipboard();
                    clipboardReader.AttempInvokeShapeCopy(copyAction);

                    // An equal file length with an earlier shape is only a hint of a duplicate:
                    // the later shape keeps its own OutputFile and stays in the result, and only a
                    // warning is logged.
                    if (clipboardReader.AttempImageToFile(outFile))
                    {
                        workbookShape.OutputFile = outFile;
                        long length = new FileInfo(outFile).Length;
                        WorkbookShape other;
                        if (!sizes.TryGetValue(length, out other))
                        {
                            sizes.Add(length, workbookShape);
                            Log.Debug("Copied shape {0} to {1} of length {2}", json, outFile, length);
                        }
                        else
                        {
                            Log.Warn("File {2} of size {3} already exists for shape {0}, at file {1}, so shape is a duplicate of {4} at {5}.",
                              json, outFile, length, other.ToString("j"), other.OutputFile);
                        }
                    }
                    else
                    {
                        workbookShape.Error = "WmfReadError";
                        workbookShape.ErrorDetails = string.Format("Could not read {0} image from clipboard", json);
                        Log.Warn(workbookShape.ErrorDetails);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one from the clipboard reader, is stored on the
                    // shape, so extraction continues with the next shape.
                    Log.Warn("Copying workbook shape {0} failed with {1}", json, ex.Message);
                    workbookShape.Error = @"WmfReadError";
                    workbookShape.ErrorDetails = ex.Message;
                }
            }
        }

        void ExportWorkbookChartToImage(string outFolder, WorkbookShape workbookShape, IExcelChart excelChart,
          int shapeId, string format, Dictionary<long, WorkbookShape> sizes)
        {
            string json = workbookShape.ToString("j");
            Log.Debug("Attempting to export chart {0}", json);
            // Same naming scheme as for shapes; for chart sheets shapeId is 0, giving e.g.
            // "3_0_png.png".
            string outFile = Path.Combine(outFolder,
              string.Format("{0}_{1}_{2}.{2}", excelChart.Index, shapeId, format));

            try
            {
              // Charts are written directly by ExportToImage, not through the clipboard; a false
              // return is recorded on the shape with the same error code as a clipboard failure.
              if ( excelChart.ExportToImage ( outFile, format ))
                {    
                    workbookShape.OutputFile = outFile;
                    long length = new FileInfo(outFile).Length;
                    WorkbookShape other;
                    if (!sizes.TryGetValue(length, out other))
                    {
                        sizes.Add(length, workbookShape);
                        Log.Debug("Exported chart {0} to {1} of length {2}", json, outFile, length);
                    }
                    else
                    {
                        Log.Warn("File {2} of size {3} already exists for chart {0}, at file {1}, so chart is a duplicate of {4} at {5}.",
                          json, outFile, length, other.ToString("j"), other.OutputFile);
                    }
                }
                else
                {
                    workbookShape.Error = "WmfReadError";
                    workbookShape.ErrorDetails = string.Format("Could not read {0} image from clipboard", json);
                    Log.Warn(workbookShape.ErrorDetails);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Copying workbook chart {0} failed with {1}", json, ex.Message);
                workbookShape.Error = @"WmfReadError";
                workbookShape.ErrorDetails = ex.Message;
            }
        }

        /// <summary>
        /// Pagination record for one sheet, stored at the sheet's zero-based position in
        /// sheetsPageCount, while Index holds the one-based position.
        /// </summary>
        class SheetPageInfo
        {
            public SheetPageInfo(int index, string name)
            {
                Index = index;
                Name = name;
            }

            public int Index { get; private set; }

            public string Name { get; private set; }

            /// <summary>
            /// Stays 0 for hidden sheets; it is set to the sheet's page count when the sheet is
            /// visible, or to 1 by TryEnableGridlinesFromSettings.
            /// </summary>
            public int PageCount { get; set; }
        }

  }
}
