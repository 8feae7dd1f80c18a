/*
 * Wraps an Excel interop workbook behind IExcelWorkbook for the converter; most methods first
 * check that the wrapper is not disposed, then call straight into Excel. The sheet, worksheet and
 * chart accessors each return a new proxy over the live COM collection, which the caller then
 * owns. CheckSensitiveFieldsOnProtectedSheets may swap the held workbook for a rebuilt copy, so
 * every later call acts on that copy. Dispose closes the workbook without saving and releases its
 * COM reference.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;

namespace A
{
    internal class ExcelWorkbook : Disposable, MsOfficeConverter.Interfaces.IExcelWorkbook
    {
        /// <summary>
        /// Not readonly because the preprocessor may replace it through a ref argument; set to null
        /// once Dispose has released it.
        /// </summary>
        private Workbook workbook;
        private bool hasPassword;
        private readonly Logger logger;

        internal ExcelWorkbook(Workbook workbook, Logger logger)
        {
            this.workbook = workbook;
            // Read once here, so HasPassword keeps reporting the state at wrap time even after the
            // workbook is swapped or closed.
            this.HasPassword = workbook.HasPassword;
            this.logger = logger;
        }

        public bool HasPassword
        {
            get => hasPassword;
            private set => hasPassword = value;
        }

        public int InvalidateSignatures()
        {
            DisposedThrow();
            Microsoft.Office.Core.SignatureSet signatures = this.workbook.Signatures;
            // The count is read before the SignatureSet is released, and that count is what the
            // caller gets back.
            int count = signatures.Count;
            int refCount = Marshal.FinalReleaseComObject(signatures);
            return count;
        }

        public void AdjustImages()
        {
            DisposedThrow();
        }

        public void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options)
        {
            DisposedThrow();
            // -1 means the whole workbook: From and To are both left missing. Any other value is
            // passed as both From and To, so 3 exports page 3 only.
            object page = (pageNumber == -1) ? Type.Missing : pageNumber;
            ((_Workbook)this.workbook).ExportAsFixedFormat(
                XlFixedFormatType.xlTypePDF,
                dstFile,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                page,
                page,
                Type.Missing,
                Type.Missing
            );
        }

        public void CheckSensitiveFieldsOnProtectedSheets(bool renderHeadersAndFooters)
        {
            DisposedThrow();
            // Passed by ref because ProcessWorkbook may close the current workbook and hand back a
            // rebuilt one; this field then points at the new workbook.
            MsOfficeConverter.Spreadsheets.WorkbookPreprocessor.ProcessWorkbook(ref workbook, renderHeadersAndFooters, logger);
        }

        public IExcelSheet GetSheet(int index)
        {
            DisposedThrow();
            // The proxy is disposed as this returns, while the sheet taken from it goes to the
            // caller.
            using (IExcelSheets sheets = (IExcelSheets)GetSheets())
            {
                return sheets[index];
            }
        }

        public IExcelSheets GetSheets()
        {
            DisposedThrow();
            return new ExcelSheetsProxy(workbook.Sheets);
        }

        public IExcelWorksheets GetWorksheets()
        {
            DisposedThrow();
            return new ExcelWorksheets(workbook.Worksheets);
        }

        public IExcelCharts GetCharts()
        {
            DisposedThrow();
            return new ExcelChartsProxy(workbook.Charts);
        }

        public int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode)
        {
            DisposedThrow();
            using (IExcelSheets sheets = (IExcelSheets)GetSheets())
            {
                // Visible sheets are tried in order and the first positive result is returned at
                // once; hidden sheets are skipped, and each sheet is disposed in the finally
                // whichever way the loop exits.
                foreach (IExcelSheet sheet in sheets)
                {
                    try
                    {
                        if (sheet.IsVisible)
                        {
                            int result = (int)sheet.MakeExportable(gridlinesMode);
                            if (result > 0)
                            {
                                return result;
                            }
                        }
                    }
                    finally
                    {
                        (sheet as IDisposable)?.Dispose();
                    }
                }
                // Reached only when no visible sheet gave a positive result, for example two
                // visible sheets both returning 0, or none visible; a new worksheet is added and
                // its result is returned whatever it is.
                using (IExcelSheet newSheet = sheets.NewWorksheet())
                {
                    return (int)newSheet.MakeExportable(gridlinesMode);
                }
            }
        }

        public void SaveAs(string filename, OutputFileFormat outFormat)
        {
            // Any format other than Xlsx throws before Excel is touched.
            if (outFormat != OutputFileFormat.Xlsx)
            {
                throw new NotSupportedException(MD.B(13663));
            }
            object fileFormat = XlFileFormat.xlOpenXMLWorkbook;
            ((_Workbook)this.workbook).SaveAs(
                filename,
                fileFormat,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                XlSaveAsAccessMode.xlNoChange,
                XlSaveConflictResolution.xlOtherSessionChanges,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing
            );
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && this.workbook != null)
                {
                    try
                    {
                        // Marking it saved together with SaveChanges false keeps Close from
                        // writing or asking about pending edits.
                        this.workbook.Saved = true;
                        ((_Workbook)this.workbook).Close(false, Type.Missing, false);
                    }
                    finally
                    {
                        // Inside the finally so the COM reference is released and the field
                        // cleared even when Close throws.
                        int refCount = Marshal.FinalReleaseComObject(this.workbook);
                        this.workbook = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
