/*
 * Abstract base for sheet wrappers that own a COM sheet object together with its index and name.
 * Subclasses supply visibility, hyperlinks, shapes, PDF export and the PageSetup object.
 * GetPageSetup fetches that object lazily and caches it, and the page count and header/footer
 * check both read from the cache. Dispose releases the cached PageSetup first, then the sheet.
 */
using System;
using System.Runtime.InteropServices;
using A;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;
using MsOfficeConverter;
using MsOfficeConverter.Logging;
using MsOfficeConverter.Exceptions;
using MsOfficeConverter.Utils;

namespace MsOfficeConverter.A {
    /// <summary>
    /// Provides sheet specific services.
    /// </summary>
    internal abstract class ExcelSheet:Disposable,
          IExcelSheet {
        /// <summary>
        /// This wrapper owns the object and releases it in Dispose.
        /// </summary>
        private Object __sheet = null; // Great COM means: Worksheet or Chartsheet.

        /// <summary>
        /// Null until the first GetPageSetup call. If the subclass returns null, it stays null and
        /// is asked for again on each call.
        /// </summary>
        private PageSetup pageSetup = null;

        /// <summary>
        /// <see cref="IExcelSheet.IsVisible">See for details.</see>
        /// </summary>
        public abstract Boolean IsVisible {
            get;
        }

        protected ExcelSheet(Object sheet, int index, string name) {
            __sheet = sheet;
            Index = index;
            Name = name;
        }
        /// <summary>
        /// See <see cref="Microsoft.Office.Interop.Excel.Worksheet.Index"/> and
        /// <see cref="Microsoft.Office.Interop.Excel.Chart.Index"/>.
        /// </summary>
        public int Index {
            get; private set;
        }

        /// <summary>
        /// See <see cref="Microsoft.Office.Interop.Excel.Worksheet.Name"/> and
        /// <see cref="Microsoft.Office.Interop.Excel.Chart.Name"/>.
        /// </summary>
        public String Name {
            get; private set;
        }

        /// <summary>
        /// <see cref="IExcelSheet.ApplyOptions"/> for details.
        /// </summary>
        public virtual int ApplyOptions(RenderOptions options, Boolean isCsv, Logger log) {
            // Visible sheets report their page count; virtual so subclasses can apply options
            // before counting.
            DisposedThrow();

            if(!IsVisible) {
                return 0; // Do not count and do not log invisible sheets.
            }

            int pages = GetPageCount();
            return pages;
        }

        /// <summary>
        /// <see cref="IExcelSheet.GetPageCount"/> for details. 
        /// </summary>
        public int GetPageCount() {
            // Returns 0 when no PageSetup is available. The Pages collection is released right
            // after Count is read, even if reading it throws.
            PageSetup page = GetPageSetup();
            if(page == null) {
                return 0;
            }
            Pages pages = page.Pages;
            try {
                return pages.Count; // Implicit call Excel.Pages.Count
            } finally {
                Marshal.FinalReleaseComObject(pages);
            }
        }
	    /// <summary>
	    /// Returns true when the headers or footers hold Excel's page-number code &amp;P, and false
	    /// when there is no PageSetup.
	    /// </summary>
	    public bool CheckPagesCodeInHeaderAndFooter() {
            PageSetup page = GetPageSetup();
            return page != null && page.ContainsCode("&P");
        }

        public PageSetup GetPageSetup() {
            DisposedThrow();
            if(pageSetup == null) {
                pageSetup = PageSetup();
            }
            return pageSetup; // Implicit call to Excel.Worksheet.PageSetup    or
                              // Implicit call to Excel.Chartsheet.PageSetup .
        }

        /// <summary>
        /// <see cref="IExcelSheet.MakeExportable"/> for details.
        /// </summary>
        public virtual int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode) {
            // The base version only checks disposal and returns -1; subclasses override it.
            DisposedThrow();
            return -1;
        }

        protected override void Dispose(Boolean disposing) {
            try {
                if(Disposed) {
                    // Nop.
                } else {
                    // The cached PageSetup is released before the sheet it came from, and both
                    // fields are cleared so a second Dispose call does nothing.
                    if(pageSetup != null) {
                        Marshal.FinalReleaseComObject(pageSetup);
                        pageSetup = null;
                    }
                    if(__sheet != null) {
                        Marshal.FinalReleaseComObject(__sheet);
                        __sheet = null;
                    }
                }
            } finally {
                base.Dispose(disposing);
            }
        }

        public abstract IExcelHyperlinks GetHyperlinks();
        public abstract IExcelShapes GetShapes();
        public abstract void ExportToPdf(String dstFile, int sheetPageNumber, Boolean useIso, Boolean includeStructureTags);
        protected abstract PageSetup PageSetup();
    }
}
