using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

// Viewing Office documents through the running server: the document conversion stand-in writes each page as a
// one-page PDF of its text, which the PDF conversion stand-in turns into the page served. Made here: a .txt of three
// pages (100 lines, 48 a page), a .docx with a page break and an .xlsx with two sheets.
public class OfficeDocumentTests : IClassFixture<Server>
{
    const string V1 = "/PCCIS/V1";
    readonly Server server;
    /// <summary>
    /// These are static so they outlive the per-test instances. The ids belong to the server that
    /// was passed to the first constructor.
    /// </summary>
    static string txt, docx, xlsx; // the sessions, opened once for this class's server

    public OfficeDocumentTests(Server server)
    {
        this.server = server;
        if (txt != null)
            return;
        txt = server.Open(Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(1, 100).Select(n => "line " + n + "\n"))), "txt");
        docx = server.Open(Package(stream =>
        {
            // Disposing the package writes it into the stream. This must happen before Package
            // calls ToArray.
            using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                document.AddMainDocumentPart().Document = new W.Document(new W.Body(
                    new W.Paragraph(new W.Run(new W.Text("first page words"))),
                    new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page }, new W.Text("second page words")))));
        }), "docx");
        xlsx = server.Open(Package(stream =>
        {
            using (var document = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var workbook = document.AddWorkbookPart();
                workbook.Workbook = new S.Workbook(new S.Sheets());
                foreach (var name in new[] { "Budget", "Notes" })
                {
                    var sheet = workbook.AddNewPart<WorksheetPart>();
                    // An inline string keeps each cell's text inside its worksheet part, so no
                    // shared-strings part is needed. Sheet "Budget" holds "Budget cell".
                    sheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(new S.Cell { DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(name + " cell")) })));
                    // SheetId is the number of sheets already appended plus one, giving 1 and then
                    // 2. Id ties the sheet entry to its worksheet part.
                    workbook.Workbook.Sheets.Append(new S.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = (uint)workbook.Workbook.Sheets.Count() + 1, Name = name });
                }
            }
        }), "xlsx");
    }

    /// <summary>
    /// The write delegate must finish and dispose its package before returning, because the bytes
    /// are copied from the stream right after.
    /// </summary>
    static byte[] Package(System.Action<Stream> write)
    {
        var stream = new MemoryStream();
        write(stream);
        return stream.ToArray();
    }

    // The words on a page, as its SVG places them.
    string Words(string id, int page)
    {
        using (var response = server.Get(V1 + "/Page/u" + id + "/" + page + "?ContentType=svg"))
        {
            Assert.Equal("image/svg+xml", response.ContentType);
            // Each capture is the text of one text element. For example, page 0 of the docx gives
            // "first page words".
            return string.Join(" ", Regex.Matches(Server.Body(response), ">([^<]+)</text>").Cast<Match>().Select(m => m.Groups[1].Value));
        }
    }

    [Fact]
    public void TheDocumentAttributesCountThePages()
    {
        Assert.Equal(3, (int)server.Json("GET", V1 + "/Document/u" + txt + "/Attributes")["pageCount"]);
        Assert.Equal(2, (int)server.Json("GET", V1 + "/Document/u" + docx + "/Attributes")["pageCount"]);
        var workbook = server.Json("GET", V1 + "/Document/u" + xlsx + "/Attributes");
        // Each sheet is one page, so the expected string is "2 Budget@0 Notes@1": two pages, with
        // the sheets starting at indexes 0 and 1.
        Assert.Equal("2 Budget@0 Notes@1", workbook["pageCount"] + " " + string.Join(" ", workbook["sheets"].Select(s => s["name"] + "@" + s["firstPageIndex"])));
    }

    [Fact]
    public void EachPageHoldsItsText()
    {
        Assert.Equal(Enumerable.Range(49, 48).Select(n => "line " + n), Regex.Matches(Words(txt, 1), @"line \d+").Cast<Match>().Select(m => m.Value));
        Assert.Contains("line 100", Words(txt, 2));
        Assert.StartsWith("first page words", Words(docx, 0));
        Assert.StartsWith("second page words", Words(docx, 1));
        Assert.StartsWith("Budget cell", Words(xlsx, 0));
        Assert.StartsWith("Notes cell", Words(xlsx, 1));
    }

    [Fact]
    public void PageAttributesAreTheOnePagePdfsSize()
    {
        var attributes = server.Json("GET", V1 + "/Page/u" + docx + "/1/Attributes");
        // 595x842 is A4 in points, the size of each one-page PDF that is converted.
        Assert.Equal("595x842", attributes["imageWidth"] + "x" + attributes["imageHeight"]);
    }
}
