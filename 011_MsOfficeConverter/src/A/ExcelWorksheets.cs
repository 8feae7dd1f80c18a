/*
 * Narrows the sheet-collection proxy to worksheets, yielding each item as a new ExcelWorksheet
 * through a re-declared enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using MsOfficeConverter.Interfaces;

namespace A
{
    internal class ExcelWorksheets : ExcelSheetsProxy, MsOfficeConverter.Interfaces.IExcelWorksheets
    {
        internal ExcelWorksheets(Sheets sheets) : base(sheets) { }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The new modifier hides the base enumerator. The foreach cast expects every item in
        /// Sheets to be a Worksheet, as in the Worksheets collection passed in by ExcelWorkbook.
        /// </summary>
        public new IEnumerator<IExcelWorksheet> GetEnumerator()
        {
            DisposedThrow();
            Sheets sheets = Sheets;
            if (sheets != null)
            {
                foreach (Worksheet worksheet in sheets)
                {
                    yield return new ExcelWorksheet(worksheet);
                }
            }
        }
    }
}
