/*
 * The two-page PDF is built once with PdfPig and opened once into a static session that all the
 * tests share. The protected and portfolio variants are derived from it with PDFsharp. Each of
 * those gets its own session. Tests check page count and size, where text lands in the SVG, PNG
 * sizes at different scales, password handling, embedded-file child sessions and the licence error
 * for form data. Size and position expectations follow from A4 (595x842) and Letter (612x792) page
 * sizes in points.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// Viewing PDF documents through the running server and the PDF conversion and processing stand-ins: a 2-page PDF
// (A4 with "alpha bravo", Letter with "charlie delta") made here, the same protected by a password, and a portfolio
// embedding it.
public class PdfTests : IClassFixture<Server>
{
    const string V1 = "/PCCIS/V1";
    readonly Server server;
    /// <summary>
    /// Built once and reused both for the shared session and as the input to every Changed variant.
    /// </summary>
    static readonly byte[] twoPages = TwoPages();
    static string pdf; // the session, opened once for this class's server

    public PdfTests(Server server)
    {
        this.server = server;
        if (pdf == null)
            pdf = server.Open(twoPages, "pdf");
    }

    static byte[] TwoPages()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // PDF coordinates start at the bottom left. Text at y 700 on an 842-point A4 page
        // therefore appears in the SVG at y = 842 - 700 = 142.
        builder.AddPage(PageSize.A4).AddText("alpha bravo", 24, new PdfPoint(72, 700), font);
        // The Letter page is 612x792 points, which is what the attributes test expects for page
        // index 1.
        builder.AddPage(PageSize.Letter).AddText("charlie delta", 12, new PdfPoint(100, 100), font);
        return builder.Build();
    }

    // The 2-page PDF, changed by PDFsharp (protected, or with an embedded file).
    static byte[] Changed(Action<PdfSharp.Pdf.PdfDocument> change)
    {
        // The document is opened in Modify mode so that the change and Save produce a rewritten
        // PDF with the new settings.
        var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(twoPages), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        change(document);
        var bytes = new MemoryStream();
        document.Save(bytes);
        return bytes.ToArray();
    }

    string Svg(string id, int page)
    {
        using (var response = server.Get(V1 + "/Page/u" + id + "/" + page + "?ContentType=svg"))
        {
            Assert.Equal("image/svg+xml", response.ContentType);
            return Server.Body(response);
        }
    }

    /// <summary>
    /// The PNG is decoded so that its real pixel size is compared, not a size the server reports.
    /// </summary>
    Size PngSize(string path)
    {
        using (var response = server.Get(V1 + path))
        using (var image = new Bitmap(new MemoryStream(Server.Bytes(response))))
        {
            Assert.Equal("image/png", response.ContentType);
            return image.Size;
        }
    }

    [Fact]
    public void TheAttributesFollowThePdf()
    {
        Assert.Equal(2, (int)server.Json("GET", V1 + "/Document/u" + pdf + "/Attributes")["pageCount"]);
        var letter = server.Json("GET", V1 + "/Page/u" + pdf + "/1/Attributes");
        Assert.Equal(612, (int)letter["imageWidth"]);
        Assert.Equal(792, (int)letter["imageHeight"]);
    }

    [Fact]
    public void AnSvgPageHoldsItsTextWhereItStands()
    {
        var first = Svg(pdf, 0);
        // The SVG canvas takes the A4 page's size in points, 595 by 842.
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"595\" height=\"842\"", first);
        Assert.Contains("<text x=\"72\" y=\"142\" font-size=\"24\" font-family=\"Helvetica\">alpha</text>", first);
        // The licence is refused, so each page carries the evaluation watermark text.
        Assert.Contains("EVALUATION MODE", first);
        var second = Svg(pdf, 1);
        Assert.Contains(">charlie</text>", second);
        Assert.DoesNotContain(">alpha</text>", second);
    }

    [Fact]
    public void PngPagesTilesAndThumbnailsFollowThePageSize()
    {
        // Page index 1 is Letter, 612x792, so at Scale=0.5 the image is 306x396.
        Assert.Equal(new Size(306, 396), PngSize("/Page/u" + pdf + "/1?ContentType=png&Scale=0.5"));
        // A 100x50 tile at the corner lies wholly inside the page, so it keeps its requested size.
        Assert.Equal(new Size(100, 50), PngSize("/Page/u" + pdf + "/0/Tile/0/0/100/50?ContentType=png&Scale=1"));
        // A4 scaled into a 120x120 box is limited by its height: 595 × 120 / 842 ≈ 84.8, which
        // gives 85x120.
        Assert.Equal(new Size(85, 120), PngSize("/Page/u" + pdf + "/0/120x120?ContentType=png"));
    }

    [Fact]
    public void AProtectedPdfOpensOnlyWithItsPassword()
    {
        var protectedPdf = Changed(document => document.SecuritySettings.UserPassword = "secret");
        using (var response = server.Get(V1 + "/Document/u" + server.Open(protectedPdf, "pdf") + "/Attributes"))
        {
            // Without a password the attributes request fails with status 480 and this
            // description, together with a custom status number header of 4001.
            Assert.Equal("480 Document requires a password", (int)response.StatusCode + " " + response.StatusDescription);
            Assert.Equal("4001", response.Headers["Drarivan-Status-Number"]);
        }

        // The password goes in the session properties when the session is created, before the
        // protected file is uploaded.
        var id = server.NewSession("{\"documentSource\":\"api\",\"password\":\"secret\"}");
        server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceFile?FileExtension=pdf", protectedPdf).Close();
        server.Call("POST", V1 + "/ViewingSession/u" + id + "/Notification/SessionStarted", "{\"viewer\":\"html5\"}").Close();
        Assert.Equal(2, (int)server.Json("GET", V1 + "/Document/u" + id + "/Attributes")["pageCount"]);
        Assert.Contains(">delta</text>", Svg(id, 1));
    }

    [Fact]
    public void APortfolioHasAChildSessionPerEmbeddedFile()
    {
        // The two-page PDF is embedded in a copy of itself as "inner.pdf", which makes a portfolio
        // with one embedded file.
        var portfolio = server.Open(Changed(document => document.AddEmbeddedFile("inner.pdf", new MemoryStream(twoPages))), "pdf");
        var attachments = server.Json("GET", V1 + "/ViewingSession/u" + portfolio + "/Attachments");
        // This uses the same polling as the email test: the list is re-read until status is
        // complete, about 10 s at most, after which Assert.Single decides.
        for (int i = 0; i < 50 && (string)attachments["status"] != "complete"; i++, Thread.Sleep(200))
            attachments = server.Json("GET", V1 + "/ViewingSession/u" + portfolio + "/Attachments");
        var attachment = (JObject)Assert.Single((JArray)attachments["attachments"]);
        Assert.Equal("inner.pdf", (string)attachment["displayName"]);

        var child = (string)attachment["viewingSessionId"];
        server.Call("POST", V1 + "/ViewingSession/u" + child + "/Notification/SessionStarted", "{\"viewer\":\"html5\"}").Close();
        // The child session views the embedded copy, whose first page holds "bravo".
        Assert.Contains(">bravo</text>", Svg(child, 0));
    }

    [Fact]
    public void FormInfoIsNotLicensed()
    {
        // Json parses the body even on an error status, because Call returns error responses
        // instead of throwing.
        Assert.Equal("FeatureNotLicensed", (string)server.Json("GET", V1 + "/ViewingSession/u" + pdf + "/FormInfo")["errorCode"]);
    }
}
