/*
 * Wraps an Excel Sheets collection, turning each item into a worksheet, chart or unknown-sheet
 * proxy by its runtime COM type. Items are reached by one-based index or by lazy enumeration, and
 * every returned proxy holds its own COM reference. NewWorksheet appends a worksheet after the
 * current last sheet. Disposing releases the collection itself; proxies already handed out are not
 * touched.
 */
namespace A
{
    #region using ...

    using System;
    using System.Collections;
    using System.Reflection;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using MsOfficeConverter;
    using MsOfficeConverter.Interfaces;
    using ExcelIOP = Microsoft.Office.Interop.Excel;

    #endregion

    /// <summary />
    internal class ExcelSheetsProxy : Disposable, IExcelSheets, IEnumerable<IExcelSheet>, IEnumerable, IDisposable
    {
        #region "Attributes"

        ExcelIOP.Sheets sheets;

        #endregion

        #region "Constructor"

        internal ExcelSheetsProxy(ExcelIOP.Sheets sheets)
        {
            this.Sheets = sheets;
        }

        #endregion

        #region "Public properties"

        /// <summary />
        public int Count
        {
            get
            {
                this.DisposedThrow();
                if (this.Sheets == null)
                    return 0;
                return this.Sheets.Count;
            }
        }

        /// <summary />
        protected ExcelIOP.Sheets Sheets
        {
            get
            {
                return this.sheets;
            }
            private set
            {
                this.sheets = value;
            }
        }

        /// <summary>
        /// Indexing is one-based as in Excel; with three sheets, 1 to 3 are valid and 0 or 4 throw
        /// ArgumentException.
        /// </summary>
        public IExcelSheet this[int index]
        {
            get
            {
                DisposedThrow();
                if (index > 0 && index <= Count)
                {
                    return WrapSheet(this.Sheets[index]);
                }
                else
                {
                    throw new ArgumentException("Array out of bounds");
                }
            }
        }
        #endregion

        #region "Interface implementation"

        /// <summary />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)this.GetEnumerator();
        }

        /// <summary />
        public IEnumerator<IExcelSheet> GetEnumerator()
        {
            this.DisposedThrow();
            if (this.Sheets != null)
            {
                IEnumerator enumerator = this.Sheets.GetEnumerator();
                try
                {
                    // The same WrapSheet choice is used here, so indexing and enumeration yield
                    // the same proxy types.
                    while (enumerator.MoveNext())
                        yield return ExcelSheetsProxy.WrapSheet(enumerator.Current);
                }
                finally
                {
                    (enumerator as IDisposable)?.Dispose();
                }
            }
        }

        #endregion

        #region "Public methodes"

        /// <summary />
        public IExcelWorksheet NewWorksheet()
        {
            DisposedThrow();
            // Excel indexes sheets from 1, so Count points to the last sheet, which becomes the
            // anchor for Add.
            object obj = this.Sheets[this.Sheets.Count];
            IExcelWorksheet performPagination1;
            try
            {
                // Passing the last sheet as the After argument puts the new worksheet at the end
                // of the workbook.
                performPagination1 = (IExcelWorksheet)new ExcelWorksheet((ExcelIOP.Worksheet)this.Sheets.Add(Missing.Value, obj, Missing.Value, ExcelIOP.XlSheetType.xlWorksheet));
            }
            finally
            {
                // The anchor sheet reference is released even if Add throws; only the new
                // worksheet stays referenced.
                Marshal.FinalReleaseComObject(obj);
            }
            return performPagination1;
        }

        /// <summary />
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Disposed stays false until the base call, so this guard stops a repeated Dispose
                // from releasing twice.
                if (!this.Disposed && this.Sheets != null)
                {
                    Marshal.FinalReleaseComObject((object)this.Sheets);
                    this.Sheets = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        #region "Private methodes"

        /// <summary />
        private static IExcelSheet WrapSheet(object sheet)
        {
            // Worksheets are tested first, then charts; anything else, such as an old-style macro
            // or dialog sheet, gets the unknown-sheet proxy.
            ExcelIOP.Worksheet worksheet = sheet as ExcelIOP.Worksheet;
            if (worksheet != null)
                return (IExcelSheet)new ExcelWorksheet(worksheet);
            ExcelIOP.Chart chart = sheet as ExcelIOP.Chart;
            if (chart != null)
                return (IExcelSheet)new ExcelChartProxy(chart);
            return (IExcelSheet)new ExcelUnknownSheetProxy(sheet);
        }

        #endregion
    }
}
