/*
 * Builds small Word, Excel and PowerPoint files with the Open XML SDK for the MsOfficeConverter
 * tests, and reads converted PDFs back as text. Every builder writes into a folder the caller
 * supplies, normally one from NewFolder. Xlsx and Pptx always use the names book.xlsx and
 * deck.pptx, so repeated calls in one folder target the same path. Docx takes a name so that two
 * documents can sit side by side. PdfText turns each page into one bracketed group, which the
 * tests compare whole.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace MsOfficeConverter.Tests
{
    /// <summary>Small Office documents made for the tests, in a folder of their own.</summary>
    internal static class Samples
    {
        internal static string NewFolder()
        {
            // The GUID keeps each test's folder separate under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), "msoc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Two pages; the second holds one tracked insertion.</summary>
        internal static string Docx(string folder, string name = "sample.docx", string secondPage = "Second page")
        {
            string path = Path.Combine(folder, name);
            using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                // The second paragraph starts with a page break, so it and the next paragraph fall
                // on page 2. Space is preserved on "Kept " so its trailing space survives, and the
                // inserted run reads as the separate word "added".
                document.AddMainDocumentPart().Document = new W.Document(new W.Body(
                    new W.Paragraph(new W.Run(new W.Text("First page"))),
                    new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page }), new W.Run(new W.Text(secondPage))),
                    new W.Paragraph(new W.Run(new W.Text("Kept ") { Space = SpaceProcessingModeValues.Preserve }),
                        new W.InsertedRun(new W.Run(new W.Text("added"))) { Id = "1", Author = "Tester", Date = new DateTime(2024, 1, 2) })));
            }
            return path;
        }

        /// <summary>A worksheet and a chart sheet (a 360 x 216 pt chart titled Sales).</summary>
        internal static string Xlsx(string folder)
        {
            string path = Path.Combine(folder, "book.xlsx");
            using (var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = document.AddWorkbookPart();
                workbook.Workbook = new S.Workbook();
                var worksheet = workbook.AddNewPart<WorksheetPart>();
                // The row has A1 as the inline string "Quarter" and B1 as the number 42.
                worksheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
                    new S.Cell { CellReference = "A1", DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text("Quarter")) },
                    new S.Cell { CellReference = "B1", CellValue = new S.CellValue("42") }) { RowIndex = 1 }));
                // The chart sheet reaches its chart through a DrawingsPart, and the Chartsheet
                // element points at that drawing by relationship id.
                var chartsheet = workbook.AddNewPart<ChartsheetPart>();
                var drawing = chartsheet.AddNewPart<DrawingsPart>();
                var chart = drawing.AddNewPart<ChartPart>();
                chart.ChartSpace = new C.ChartSpace(new C.Chart(new C.Title(new C.ChartText(new C.RichText(
                    new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text("Sales"))))))));
                // The extent is in EMUs at 12700 per point: 4572000 / 12700 = 360 and 2743200 /
                // 12700 = 216.
                drawing.WorksheetDrawing = new Xdr.WorksheetDrawing(new Xdr.AbsoluteAnchor(
                    new Xdr.Position { X = 0, Y = 0 }, new Xdr.Extent { Cx = 4572000, Cy = 2743200 }, new Xdr.ClientData()));
                chartsheet.Chartsheet = new S.Chartsheet(new S.Drawing { Id = chartsheet.GetIdOfPart(drawing) });
                // Sheet1 is listed before Chart1, which is why their firstPageIndex values come
                // back as 0 and 1.
                workbook.Workbook.AppendChild(new S.Sheets(
                    new S.Sheet { Name = "Sheet1", SheetId = 1, Id = workbook.GetIdOfPart(worksheet) },
                    new S.Sheet { Name = "Chart1", SheetId = 2, Id = workbook.GetIdOfPart(chartsheet) }));
            }
            return path;
        }

        /// <summary>Three slides "Slide 1".."Slide 3"; the one numbered hidden (if any) is hidden.</summary>
        internal static string Pptx(string folder, int hidden = 0)
        {
            string path = Path.Combine(folder, "deck.pptx");
            using (var document = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
            {
                PresentationPart presentation = document.AddPresentationPart();
                var ids = new P.SlideIdList();
                for (int i = 1; i <= 3; i++)
                {
                    var slide = presentation.AddNewPart<SlidePart>();
                    slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(new P.TextBody(
                        new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text("Slide " + i))))))));
                    if (i == hidden)
                    {
                        // The default hidden = 0 matches no slide, so all three slides stay
                        // visible.
                        slide.Slide.Show = false;
                    }
                    // The ids 256, 257 and 258 meet the PresentationML minimum of 256.
                    ids.AppendChild(new P.SlideId { Id = (uint)(255 + i), RelationshipId = presentation.GetIdOfPart(slide) });
                }
                presentation.Presentation = new P.Presentation(ids);
            }
            return path;
        }

        internal static string PdfText(string path)
        {
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(path))
            {
                var text = new System.Text.StringBuilder();
                foreach (var page in pdf.GetPages())
                {
                    // The words are joined with spaces inside one bracket pair per page. For
                    // example, the Docx sample gives "[First page][Second page Kept added]".
                    text.Append('[').Append(string.Join(" ", page.GetWords())).Append(']');
                }
                return text.ToString();
            }
        }
    }
}
