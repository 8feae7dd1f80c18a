/*
 * Presents a Sheets collection as a sequence of chart proxies, reusing the base collection for
 * count, indexing and disposal. Its own enumerator casts every item straight to a chart, so it
 * expects a collection made only of chart sheets; any other item throws InvalidCastException.
 */
namespace A
{
    #region using ...

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using MsOfficeConverter.Interfaces;
    using ExcelIOP = Microsoft.Office.Interop.Excel;

    #endregion

    internal class ExcelChartsProxy : ExcelSheetsProxy, IExcelCharts, IEnumerable<IExcelChart>, IExcelSheets, IEnumerable<IExcelSheet>, IEnumerable, IDisposable
    {
        #region "Constructor"

        internal ExcelChartsProxy(ExcelIOP.Sheets sheets)
            : base(sheets)
        {
        }

        #endregion

        #region "Interface implementation"

        /// <summary />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)this.GetEnumerator();
        }

        /// <summary />
        public new IEnumerator<IExcelChart> GetEnumerator()
        {
            // The iterator is lazy, so this disposal check and the COM enumeration only start on
            // the first MoveNext.
            this.DisposedThrow();
            if (this.Sheets != null)
            {
                IEnumerator enumerator = this.Sheets.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ExcelIOP.Chart current = (ExcelIOP.Chart)enumerator.Current;
                        // Each proxy wraps a live chart reference, so callers should dispose what
                        // they receive.
                        yield return (IExcelChart)new ExcelChartProxy(current);
                    }
                }
                finally
                {
                    (enumerator as IDisposable)?.Dispose();
                }
            }
        }

        #endregion
    }
}
