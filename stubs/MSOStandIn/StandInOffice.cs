// Stands in for Office's PDF export (see Seam.cs): writes the chosen pages' text with PdfPig's builder, one PDF page
// per document page, and answers busy while StandInOffice.BusyCalls lasts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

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
            List<List<string>> chosen = pages.Skip(from - 1).Take(to - from + 1).ToList();
            if (from < 1 || chosen.Count == 0)
            {
                throw new COMException("The page range is outside the document.", unchecked((int)0x80070057));
            }
            var builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (List<string> lines in chosen)
            {
                PdfPageBuilder page = builder.AddPage(PageSize.A4);
                double y = 800;
                foreach (string line in lines.Where(line => line.Length > 0))
                {
                    page.AddText(new string(line.Select(c => c < ' ' || c > '~' ? '?' : c).ToArray()), 11, new PdfPoint(40, y), font);
                    y -= 16;
                }
            }
            File.WriteAllBytes(path, builder.Build());
        }
    }
}
