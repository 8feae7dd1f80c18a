// Stands in for Office's PDF export, in both stand-in Offices (011's here, 005's in stubs/MSOStandIn), and for the PDFs of
// the document, HTML and email conversion stand-ins (stubs/Backends): writes each page's lines of text with PdfPig's builder.
using System.Collections.Generic;
using System.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace OfficeStandIn
{
    internal static class StandInPdf
    {
        /// <summary>Writes a PDF with one page per entry holding its lines of text.</summary>
        internal static void Write(string path, IEnumerable<IList<string>> pages)
        {
            var builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (IList<string> lines in pages)
            {
                PdfPageBuilder page = builder.AddPage(PageSize.A4);
                double y = 800;
                foreach (string line in lines)
                {
                    if (line.Length > 0 && y > 40)
                    {
                        page.AddText(Printable(line), 11, new UglyToad.PdfPig.Core.PdfPoint(40, y), font);
                    }
                    y -= 16;
                }
            }
            File.WriteAllBytes(path, builder.Build());
        }

        private static string Printable(string text)
        {
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < ' ' || chars[i] > '~')
                {
                    chars[i] = ' ';
                }
            }
            return new string(chars);
        }
    }
}
