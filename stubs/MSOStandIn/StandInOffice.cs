// Stands in for Office's PDF export (see Seam.cs): writes the chosen pages' text (stubs/OfficeStandIn/StandInPdf.cs), one PDF page
// per document page, and answers busy while StandInOffice.BusyCalls lasts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MSOStandIn
{
    internal static class StandInOffice
    {
        internal static int BusyCalls;

        /// <summary>Writes pages from..to (1-based, inclusive) of the document to a PDF.</summary>
        internal static void ExportPdf(string path, List<List<string>> pages, int from, int to)
        {
            if (BusyCalls > 0)
            {
                BusyCalls--;
                throw new COMException("The application is busy.", unchecked((int)0x8001010A));
            }
            List<IList<string>> chosen = pages.Skip(from - 1).Take(to - from + 1).ToList<IList<string>>();
            if (from < 1 || chosen.Count == 0)
            {
                throw new COMException("The page range is outside the document.", unchecked((int)0x80070057));
            }
            OfficeStandIn.StandInPdf.Write(path, chosen);
        }
    }
}
