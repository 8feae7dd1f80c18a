// Reads an Office document's pages as lines of text with DocumentFormat.OpenXml, for the stand-in Office here (Word.cs,
// Excel.cs, PowerPoint.cs) and the document conversion stand-in (stubs/Backends): a .docx has a page per explicit page
// break, a page its paragraphs; an .xlsx a page per sheet, a line per row; a .pptx a page per slide, a line per paragraph.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace MSOStandIn
{
    internal static class OpenXmlPages
    {
        internal static List<List<string>> Word(string path)
        {
            var pages = new List<List<string>> { new List<string>() };
            using (WordprocessingDocument document = WordprocessingDocument.Open(path, false))
            {
                foreach (W.Paragraph paragraph in document.MainDocumentPart.Document.Body.Descendants<W.Paragraph>())
                {
                    var line = new StringBuilder();
                    foreach (OpenXmlElement element in paragraph.Descendants())
                    {
                        // Only explicit page breaks end a page here, while Word also starts a new
                        // page where text overflows and at a next-page section break.
                        if (element is W.Break && ((W.Break)element).Type != null && ((W.Break)element).Type.Value == W.BreakValues.Page)
                        {
                            pages.Last().Add(line.ToString());
                            line.Clear();
                            pages.Add(new List<string>());
                        }
                        else if (element is W.Text)
                        {
                            line.Append(((W.Text)element).Text);
                        }
                    }
                    pages.Last().Add(line.ToString());
                }
            }
            return pages;
        }

        /// <summary>A page per sheet; the sheets' names are added to <paramref name="sheetNames"/>.</summary>
        internal static List<List<string>> Excel(string path, List<string> sheetNames)
        {
            var pages = new List<List<string>>();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart workbook = document.WorkbookPart;
                S.SharedStringTable strings = workbook.SharedStringTablePart?.SharedStringTable;
                foreach (S.Sheet sheet in workbook.Workbook.Sheets.Elements<S.Sheet>())
                {
                    var worksheet = workbook.GetPartById(sheet.Id) as WorksheetPart;
                    sheetNames.Add(sheet.Name);
                    pages.Add(worksheet == null ? new List<string>() : worksheet.Worksheet.Descendants<S.Row>()
                        .Select(row => string.Join(" ", row.Elements<S.Cell>().Select(cell => Value(cell, strings)))).ToList());
                }
            }
            return pages;
        }

        private static string Value(S.Cell cell, S.SharedStringTable strings)
        {
            if (cell.DataType != null && cell.DataType.Value == S.CellValues.SharedString)
            {
                return strings.ElementAt(int.Parse(cell.CellValue.Text)).InnerText;
            }
            // Numbers, dates and booleans give their stored text, such as a date's serial number
            // or 1 for TRUE, not what Excel shows through the cell's number format.
            return cell.DataType != null && cell.DataType.Value == S.CellValues.InlineString ? cell.InnerText : cell.CellValue?.Text ?? "";
        }

        internal static List<List<string>> PowerPoint(string path)
        {
            var pages = new List<List<string>>();
            using (PresentationDocument document = PresentationDocument.Open(path, false))
            {
                PresentationPart presentation = document.PresentationPart;
                foreach (P.SlideId id in presentation.Presentation.SlideIdList.Elements<P.SlideId>())
                {
                    var slide = (SlidePart)presentation.GetPartById(id.RelationshipId);
                    pages.Add(slide.Slide.Descendants<D.Paragraph>().Select(paragraph => paragraph.InnerText).ToList());
                }
            }
            return pages;
        }
    }
}
