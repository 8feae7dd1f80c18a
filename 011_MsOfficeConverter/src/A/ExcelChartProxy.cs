/*
 * Wraps one Excel chart sheet behind the converter's sheet interface, forwarding visibility,
 * hyperlinks, shapes, PDF export, picture copy, image export and size queries to the COM chart
 * object. Every public member first calls DisposedThrow, so a disposed proxy rejects use before
 * touching COM. ApplyOptions can unhide the chart and then hands over to the shared base logic.
 * GetSize reads the chart area and releases that temporary COM object before returning.
 */
namespace A
{
    #region using ...

    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using MsOfficeConverter;
    using MsOfficeConverter.Interfaces;
    using MsOfficeConverter.Logging;
    using ExcelOfficeIOP = Microsoft.Office.Interop.Excel;
    using ExcelIOP = Microsoft.Office.Interop.Excel;

    #endregion

    internal class ExcelChartProxy : MsOfficeConverter.A.ExcelSheet, IExcelChart
    {
        /// <summary>
        /// Digits kept when rounding chart area coordinates in GetSize, so 12.34567 becomes 12.346.
        /// </summary>
        private const int DecimalPlaces = 3;

        #region "Attributes"
        private readonly ExcelIOP.Chart chart;
        #endregion

        #region "Constructor"

        /// <summary>
        /// The chart object doubles as the base sheet, with its own Index and Name passed as the
        /// sheet number and name.
        /// </summary>
        internal ExcelChartProxy(ExcelIOP.Chart chart)
            : base(chart, chart.Index, chart.Name)
        {
            this.chart = chart;
        }

        #endregion

        #region "Public properties"

        public override bool IsVisible
        {
            get
            {
                DisposedThrow();
                // Only xlSheetVisible counts as visible; hidden and very hidden charts both report
                // false.
                return this.chart.Visible == ExcelIOP.XlSheetVisibility.xlSheetVisible;
            }
        }

        #endregion

        #region "Public methodes"

        public override IExcelHyperlinks GetHyperlinks()
        {
            DisposedThrow();
            return new ExcelHyperlinksProxy(this.chart.Hyperlinks);
        }

        public override IExcelShapes GetShapes()
        {
            DisposedThrow();
            return new ExcelShapes(this.chart.Shapes);
        }

        public override int ApplyOptions(RenderOptions options, bool isCsv, Logger log)
        {
            DisposedThrow();
            log.Debug("Process chart n°{0}", new object[1]
      {
        (object) this.chart.Index
      });
            // This only ever makes the chart visible; when the option is off, the current
            // visibility is left as it is.
            if (options.ExcelRenderHiddenContent)
                this.chart.Visible = ExcelIOP.XlSheetVisibility.xlSheetVisible;
            return base.ApplyOptions(options, isCsv, log);
        }

        /// <summary>
        /// Both the from and to page arguments get sheetPageNumber, so exactly one page is written
        /// to the PDF.
        /// </summary>
        public override void ExportToPdf(string dstFile, int sheetPageNumber, bool useIso, bool includeStructureTags)
        {
            DisposedThrow();
            ((ExcelIOP._Chart)this.chart).ExportAsFixedFormat(ExcelOfficeIOP.XlFixedFormatType.xlTypePDF, (object)dstFile, Missing.Value, Missing.Value, Missing.Value, (object)sheetPageNumber, (object)sheetPageNumber, Missing.Value, Missing.Value);
        }

        /// <summary>
        /// Copies the chart as a picture that looks as it does on screen, sized as it would print.
        /// </summary>
        public void CopyToClipboard()
        {
            DisposedThrow();
            ((ExcelIOP._Chart)this.chart).CopyPicture(ExcelOfficeIOP.XlPictureAppearance.xlScreen, ExcelOfficeIOP.XlCopyPictureFormat.xlPicture, ExcelOfficeIOP.XlPictureAppearance.xlPrinter);
        }

        /// <summary>
        /// The result is Excel's own success flag, and format is handed to Excel unchanged as the
        /// filter name.
        /// </summary>
        public bool ExportToImage(string dstFile, string format)
        {
            DisposedThrow();
            return ((ExcelIOP._Chart)this.chart).Export((object)dstFile, (object)format, (object)false);
        }

        /// <summary>
        /// Returns Left, Top, Width and Height of the chart area in that order, each rounded to
        /// DecimalPlaces.
        /// </summary>
        public double[] GetSize()
        {
            DisposedThrow();
            ExcelOfficeIOP.ChartArea o = this.chart.ChartArea;
            try
            {
                return new double[4]
        {
          Math.Round(o.Left, DecimalPlaces),
          Math.Round(o.Top, DecimalPlaces),
          Math.Round(o.Width, DecimalPlaces),
          Math.Round(o.Height, DecimalPlaces)
        };
            }
            finally
            {
                // Runs even if a property read throws, so the chart area wrapper is never left
                // holding a COM reference.
                Marshal.FinalReleaseComObject((object)o);
            }
        }

        #endregion

        #region "Protected methodes"

        protected override ExcelIOP.PageSetup PageSetup()
        {
            DisposedThrow();
            return this.chart.PageSetup;
        }

        #endregion
    }
}
