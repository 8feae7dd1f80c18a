/*
 * Wraps one Excel worksheet for conversion. ApplyOptions is the main path: it may switch the
 * sheet's window out of page layout view, then either skips a hidden sheet or unhides content. It
 * then auto-fits columns and rows and rewrites the page setup (margins, gridlines, print area,
 * headers and footers, page size or single-page fit) before passing control to the base sheet. A
 * failure in most of these steps is logged as a warning and the next step still runs. Every Range
 * taken from the sheet is released in a finally block.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;

namespace A
{
    internal class ExcelWorksheet : MsOfficeConverter.A.ExcelSheet, MsOfficeConverter.Interfaces.IExcelWorksheet
    {
        /// <summary>
        /// Typed as Worksheet so that members such as Visible, UsedRange and ProtectContents can be
        /// reached directly.
        /// </summary>
        private readonly Worksheet worksheet;

        internal ExcelWorksheet(Worksheet worksheet) : base(worksheet, worksheet.Index, worksheet.Name)
        {
            this.worksheet = worksheet;
        }

        public override bool IsVisible
        {
            get
            {
                DisposedThrow();
                // Both hidden and very hidden sheets report false.
                return this.worksheet.Visible == XlSheetVisibility.xlSheetVisible;
            }
        }

        public bool IsEmpty
        {
            get
            {
                DisposedThrow();
                Range usedRange = (Range)this.worksheet.UsedRange;
                try
                {
                    // More than one used cell always counts as content. For a single cell, only a
                    // non-empty string value counts, so a lone number or date reads as empty.
                    bool hasContent = (usedRange.Count > 1 || !string.IsNullOrEmpty(usedRange.get_Value(Type.Missing) as string));
                    return !hasContent;
                }
                finally
                {
                    Marshal.FinalReleaseComObject(usedRange);
                }
            }
        }

        public override IExcelHyperlinks GetHyperlinks()
        {
            DisposedThrow();
            return new ExcelHyperlinksProxy(this.worksheet.Hyperlinks);
        }

        public override IExcelShapes GetShapes()
        {
            DisposedThrow();
            return new ExcelShapes(this.worksheet.Shapes);
        }

        /// <summary>
        /// Returns 0 when a hidden sheet is skipped. Otherwise it returns whatever base
        /// ApplyOptions returns after the page setup changes.
        /// </summary>
        public override int ApplyOptions(RenderOptions options, bool isCsv, Logger log)
        {
            DisposedThrow();
            int idx = this.worksheet.Index;
            // CSV output only gets a column auto-fit here, and none of the window handling below
            // runs.
            if (isCsv)
            {
                AutoFitColumns();
            }
            else if (options.ExcelPagination)
            {
                // Very hidden sheets are left out of window handling even when hidden content is
                // rendered. Activation is only tried for sheets that will be rendered.
                bool veryHidden = this.worksheet.Visible == XlSheetVisibility.xlSheetVeryHidden;
                if (options.ExcelRenderHiddenContent || IsVisible)
                {
                    if (!veryHidden)
                    {
                        try
                        {
                            // The sheet is activated first so that the workbook's first window
                            // shows it. If that window is in page layout view, it is switched to
                            // normal view, and the log records the old and new view.
                            this.worksheet.Activate();
                            Windows windows = this.worksheet.Parent.Windows;
                            Window window;
                            try
                            {
                                window = windows[1];
                            }
                            finally
                            {
                                Marshal.FinalReleaseComObject(windows);
                            }
                            string view = window.View.ToString();
                            if (window.View == XlWindowView.xlPageLayoutView)
                            {
                                try
                                {
                                    window.View = XlWindowView.xlNormalView;
                                    view += MD.B(12255) + window.View;
                                }
                                finally
                                {
                                    Marshal.FinalReleaseComObject(window);
                                }
                            }
                            log.Debug(MD.B(12280), idx, view);
                        }
                        catch (Exception ex)
                        {
                            log.Warn(MD.B(12339), idx, ex.Message);
                        }
                    }
                }
            }
            // When hidden content is not rendered, an invisible sheet stops here with 0 and gets
            // none of the changes below. When it is rendered, unhiding is attempted, and a failure
            // only logs a warning.
            if (!options.ExcelRenderHiddenContent)
            {
                if (!IsVisible)
                {
                    log.Debug(MD.B(12430), idx);
                    return 0;
                }
            }
            else
            {
                try
                {
                    UnhideContent();
                }
                catch (Exception ex)
                {
                    log.Warn(MD.B(12519), ex.Message);
                }
            }
            if (!isCsv)
            {
                if (options.ExcelAutoFitColumns)
                {
                    // Auto-fit is skipped on sheets with protected contents. The elapsed
                    // milliseconds are logged for each fit that runs.
                    if (this.worksheet.ProtectContents)
                    {
                        log.Debug(MD.B(12598), idx);
                    }
                    else
                    {
                        try
                        {
                            Stopwatch stopwatch = Stopwatch.StartNew();
                            AutoFitColumns();
                            log.Debug(MD.B(12715), idx, stopwatch.ElapsedMilliseconds);
                        }
                        catch (Exception ex)
                        {
                            log.Warn(MD.B(12820), idx, ex.Message);
                        }
                    }
                }
                if (options.ExcelAutoFitRows)
                {
                    if (this.worksheet.ProtectContents)
                    {
                        log.Debug(MD.B(12929), idx);
                    }
                    else
                    {
                        try
                        {
                            Stopwatch stopwatch = Stopwatch.StartNew();
                            AutoFitRows();
                            log.Debug(MD.B(13040), idx, stopwatch.ElapsedMilliseconds);
                        }
                        catch (Exception ex)
                        {
                            log.Warn(MD.B(13139), idx, ex.Message);
                        }
                    }
                }
            }
            // Records whether an existing print area was removed, so it can be cleared again after
            // the paper size is changed and reported in the log.
            bool printAreaCleared = false;
            PageSetup pageSetup = GetPageSetup();
            // Any exception here skips the remaining page setup steps and is logged as a warning,
            // and base ApplyOptions still runs.
            try
            {
                if (options.ExcelRemoveMargins)
                {
                    pageSetup.LeftMargin = 0.0;
                    pageSetup.RightMargin = 0.0;
                    pageSetup.TopMargin = 0.0;
                    pageSetup.BottomMargin = 0.0;
                }
                // Only Render and Hide change PrintGridlines. Any other mode keeps the sheet's own
                // setting.
                switch (options.ExcelRenderGridlines)
                {
                    case RenderOptions.ExcelGridlinesRenderMode.Render:
                        pageSetup.PrintGridlines = true;
                        break;
                    case RenderOptions.ExcelGridlinesRenderMode.Hide:
                        pageSetup.PrintGridlines = false;
                        break;
                }
                if (!options.ExcelRenderOnlyPrintArea && !string.IsNullOrEmpty(pageSetup.PrintArea))
                {
                    pageSetup.PrintArea = null;
                    printAreaCleared = true;
                }
                if (!options.ExcelRenderHeadersAndFooters)
                {
                    pageSetup.LeftHeader = null;
                    pageSetup.CenterHeader = null;
                    pageSetup.RightHeader = null;
                    pageSetup.LeftFooter = null;
                    pageSetup.CenterFooter = null;
                    pageSetup.RightFooter = null;
                }
                // Without pagination, the sheet is fitted onto one page. With overridden
                // dimensions, the estimator picks a paper size and orientation within the
                // configured minimum and maximum, and a null estimate keeps the current ones.
                if (!options.ExcelPagination)
                {
                    FitToSinglePage(pageSetup);
                }
                else if (options.ExcelOverrideDimensions)
                {
                    PaperSizeEstimate paper = ExcelPaperSizeEstimator.Calculate(
                        this.worksheet,
                        options.ExcelPageWidthMin,
                        options.ExcelPageHeightMin,
                        options.ExcelPageWidthMax,
                        options.ExcelPageHeightMax,
                        log
                    );
                    if (paper != null)
                    {
                        pageSetup.PaperSize = paper.Size;
                        pageSetup.Orientation = paper.Orientation;
                    }
                }
                else
                {
                    // The opposite orientation is written and then the original is written back,
                    // so the final orientation equals the one that was read. The paper size and
                    // orientation are then logged.
                    XlPageOrientation orientation = pageSetup.Orientation;
                    pageSetup.Orientation = (orientation == XlPageOrientation.xlPortrait) ? XlPageOrientation.xlLandscape : XlPageOrientation.xlPortrait;
                    pageSetup.Orientation = orientation;
                    log.Info(MD.B(13242), idx, pageSetup.PaperSize, pageSetup.Orientation);
                }
                if (printAreaCleared)
                {
                    pageSetup.PrintArea = null;
                }
                log.Debug(
                    MD.B(13347),
                    idx,
                    pageSetup.Orientation == XlPageOrientation.xlLandscape 
                        ? MD.B(13548) 
                        : MD.B(13531),
                    printAreaCleared,
                    this.worksheet.DisplayPageBreaks
                );
                // Page breaks are turned on only after their previous state has been logged.
                this.worksheet.DisplayPageBreaks = true;
            }
            catch (Exception ex)
            {
                log.Warn(MD.B(13567), idx, ex.Message);
            }
            return base.ApplyOptions(options, isCsv, log);
        }

        /// <summary>
        /// The same number is passed as From and To, so exactly one page of this sheet is exported.
        /// </summary>
        public override void ExportToPdf(string dstFile, int sheetPageNumber, bool useIso, bool includeStructureTags)
        {
            DisposedThrow();
            ((_Worksheet)this.worksheet).ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, dstFile, Type.Missing, Type.Missing, Type.Missing, sheetPageNumber, sheetPageNumber, Type.Missing, Type.Missing);
        }

        public override int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode)
        {
            // Gridline hiding runs outside the try, so a failure there propagates; only the cell
            // lookup and write are caught. A successful write returns the sheet's Index, which
            // Excel counts from 1. Any failure returns -1, which ExcelWorkbook.MakeExportable
            // treats as not exportable.
            DisposedThrow();
            switch (gridlinesMode)
            {
                case RenderOptions.ExcelGridlinesRenderMode.Hide:
                    PageSetup pageSetup = GetPageSetup();
                    pageSetup.PrintGridlines = false;
                    break;
            }
            Range cell = null;
            try
            {
                cell = this.worksheet.get_Range(MD.B(13658));
                cell.set_Value(Type.Missing, MD.B(11524));
                return Index;
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (cell != null)
                {
                    Marshal.FinalReleaseComObject(cell);
                }
            }
        }

        protected override PageSetup PageSetup()
        {
            DisposedThrow();
            return this.worksheet.PageSetup;
        }

        private static void FitToSinglePage(PageSetup pageSetup)
        {
            // Zoom must be false for FitToPagesTall and FitToPagesWide to apply. With both set to
            // 1, the whole print range is scaled onto a single page.
            pageSetup.Zoom = false;
            pageSetup.FitToPagesTall = 1;
            pageSetup.FitToPagesWide = 1;
        }

        private static void UnhideColumnsAndRows(Range range)
        {
            // Columns and Rows each return a separate Range, and each is released on its own so
            // that no COM reference outlives the call.
            Range columns = range.Columns;
            try
            {
                columns.Hidden = false;
            }
            finally
            {
                Marshal.FinalReleaseComObject(columns);
            }
            Range rows = range.Rows;
            try
            {
                rows.Hidden = false;
            }
            finally
            {
                Marshal.FinalReleaseComObject(rows);
            }
        }

        private void UnhideContent()
        {
            // If the sheet cannot be made visible, the method returns quietly. Protected sheets
            // are made visible but keep their hidden rows and columns. Unhiding only touches the
            // used range.
            try
            {
                this.worksheet.Visible = XlSheetVisibility.xlSheetVisible;
            }
            catch (Exception)
            {
                return;
            }
            if (this.worksheet.ProtectContents)
            {
                return;
            }
            Range usedRange = (Range)this.worksheet.UsedRange;
            try
            {
                UnhideColumnsAndRows(usedRange);
            }
            finally
            {
                Marshal.FinalReleaseComObject(usedRange);
            }
        }

        private void AutoFitColumns()
        {
            // Only the used range is fitted, so the work is limited to cells that hold data or
            // formatting. Both Ranges are released even if AutoFit throws.
            Range usedRange = (Range)this.worksheet.UsedRange;
            Range columns = usedRange.Columns;
            try
            {
                columns.AutoFit();
            }
            finally
            {
                Marshal.FinalReleaseComObject(columns);
                Marshal.FinalReleaseComObject(usedRange);
            }
        }

        private void AutoFitRows()
        {
            // Fits the rows of the used range in the same way, releasing both Ranges even when
            // AutoFit fails.
            Range usedRange = (Range)this.worksheet.UsedRange;
            Range rows = usedRange.Rows;
            try
            {
                object result = rows.AutoFit();
            }
            finally
            {
                Marshal.FinalReleaseComObject(rows);
                Marshal.FinalReleaseComObject(usedRange);
            }
        }
    }
}
