/*
 * Stands in for a sheet whose COM type is neither a worksheet nor a chart, so callers can treat
 * every sheet alike. It reports itself hidden, gives empty hyperlink and shape collections, skips
 * option processing and writes nothing on PDF export.
 */
namespace A
{
    #region using ...

    using MsOfficeConverter;
    using MsOfficeConverter.Interfaces;
    using MsOfficeConverter.Logging;
    using ExcelIOP = Microsoft.Office.Interop.Excel;

    #endregion

    internal class ExcelUnknownSheetProxy : MsOfficeConverter.A.ExcelSheet
    {
        #region "Constructor"

        /// <summary>
        /// No index or name is read from the unknown object, so zero and an empty string are used.
        /// </summary>
        internal ExcelUnknownSheetProxy(object sheet)
            : base(sheet, 0, string.Empty)
        {
        }

        #endregion

        #region "Public properties"

        public override bool IsVisible
        {
            get
            {
                DisposedThrow();
                // Reported hidden, so code that only renders visible sheets passes over it.
                return false;
            }
        }

        #endregion

        #region "Public methodes"

        public override IExcelHyperlinks GetHyperlinks()
        {
            DisposedThrow();
            // A null collection makes Count zero and enumeration empty.
            return new ExcelHyperlinksProxy(null);
        }

        public override IExcelShapes GetShapes()
        {
            DisposedThrow();
            return new ExcelShapes(null);
        }

        public override int ApplyOptions(RenderOptions options, bool isCsv, Logger log)
        {
            DisposedThrow();
            log.Debug("Don't process chart with unknown type", new object[0]);
            // Returns zero without calling the base logic, after logging that the sheet was
            // skipped.
            return 0;
        }

        public override void ExportToPdf(string dstFile, int sheetPageNumber, bool useIso, bool includeStructureTags)
        {
            // Nothing is exported, so no PDF file is written for this sheet.
            DisposedThrow();
        }

        protected override ExcelIOP.PageSetup PageSetup()
        {
            DisposedThrow();
            // Callers get null and must check for it before using the page setup.
            return null;
        }

        #endregion
    }
}
