/*
 * Each test builds a document in memory, opens it on the shared server with Server.Open, and then
 * reads either its page count and first page as SVG or its list of attachments. Text assertions
 * match a single word between ">" and "</text>", so they depend on the SVG putting each word in
 * its own text element. The attachment test polls the session until its attachment list reports
 * complete. It then starts the child session before asking for that child's page attributes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// Viewing HTML, email and CAD documents, made here, through the running server and the HTML, email and vector
// conversion stand-ins (then the PDF conversion stand-in for HTML and email).
public class DocumentTests : IClassFixture<Server>
{
    const string V1 = "/PCCIS/V1";
    readonly Server server;

    // A message with one attachment, a 30x20 PNG.
    static readonly byte[] eml = Encoding.ASCII.GetBytes("From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: Quarterly figures\r\n" +
        "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
        "--b1\r\nContent-Type: text/plain\r\n\r\nThe numbers are attached.\r\n" +
        "--b1\r\nContent-Type: image/png\r\nContent-Disposition: attachment; filename=\"chart.png\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
        Convert.ToBase64String(Png(30, 20)) + "\r\n--b1--\r\n");

    /// <summary>
    /// A blank bitmap is enough here, because only the image's size is checked later: 30x20 in the
    /// attachment test.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        using (var bitmap = new System.Drawing.Bitmap(width, height))
        using (var bytes = new MemoryStream())
        {
            bitmap.Save(bytes, System.Drawing.Imaging.ImageFormat.Png);
            return bytes.ToArray();
        }
    }

    public DocumentTests(Server server) { this.server = server; }

    // The document's page count and its first page as SVG.
    Tuple<int, string> View(byte[] document, string extension)
    {
        // Open uploads the document and sends the session-started notification, so attributes and
        // pages can be asked for straight away. Only page 0 is fetched, as SVG.
        var id = server.Open(document, extension);
        var pageCount = (int)server.Json("GET", V1 + "/Document/u" + id + "/Attributes")["pageCount"];
        using (var response = server.Get(V1 + "/Page/u" + id + "/0?ContentType=svg"))
            return Tuple.Create(pageCount, Server.Body(response));
    }

    [Fact]
    public void AnHtmlPageShowsItsTextWithoutTags()
    {
        // The style rule must not reach the page, which the "color" check proves. "Fish &amp;
        // chips" is decoded to "Fish & chips", and the lone "&" comes back in the SVG escaped as
        // its own word "&amp;".
        var page = View(Encoding.UTF8.GetBytes("<html><head><style>p { color: red }</style></head><body><h1>Hello web</h1><p>Fish &amp; chips</p></body></html>"), "html");
        Assert.Equal(1, page.Item1);
        Assert.Contains(">Hello</text>", page.Item2);
        Assert.Contains(">&amp;</text>", page.Item2);
        Assert.DoesNotContain("color", page.Item2);
    }

    [Fact]
    public void AnEmlShowsItsHeadersAndBody()
    {
        // "Quarterly" comes from the Subject header and "numbers" from the plain-text body part,
        // so both headers and body must be rendered.
        var page = View(eml, "eml");
        Assert.Contains(">Quarterly</text>", page.Item2);
        Assert.Contains(">numbers</text>", page.Item2);
    }

    [Fact]
    public void AMsgShowsItsHeadersAndBody()
    {
        var bytes = new MemoryStream();
        using (var email = new MsgKit.Email(new MsgKit.Sender("ann@example.com", "Ann"), "Minutes of Monday"))
        {
            email.Recipients.AddTo("bob@example.com", "Bob");
            email.BodyText = "Agreed on everything.";
            email.Save(bytes);
        }
        var page = View(bytes.ToArray(), "msg");
        Assert.Contains(">Minutes</text>", page.Item2);
        Assert.Contains(">Agreed</text>", page.Item2);
    }

    [Fact]
    public void ADrawingHasOnePageNamingItsFileAndSize()
    {
        // A minimal DXF file with an empty ENTITIES section is 36 bytes long. The page must
        // therefore end with ".dxf (36 bytes)". The name before ".dxf" is not checked.
        var dxf = Encoding.ASCII.GetBytes("0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
        var page = View(dxf, "dxf");
        Assert.Equal(1, page.Item1);
        Assert.Contains(".dxf (" + dxf.Length + " bytes)</text>", page.Item2);
    }

    [Fact]
    public void AnEmlHasAChildSessionPerAttachment()
    {
        var id = server.Open(eml, "eml");
        var attachments = server.Json("GET", V1 + "/ViewingSession/u" + id + "/Attachments");
        // If the first read is not complete, the server is asked again immediately, then up to 49
        // more times with a 200 ms sleep before each (about 10 s). If it never completes, the loop
        // just ends and Assert.Single below fails.
        for (int i = 0; i < 50 && (string)attachments["status"] != "complete"; i++, Thread.Sleep(200))
            attachments = server.Json("GET", V1 + "/ViewingSession/u" + id + "/Attachments");
        var attachment = (JObject)Assert.Single((JArray)attachments["attachments"]);
        Assert.Equal("chart.png", (string)attachment["displayName"]);

        var child = (string)attachment["viewingSessionId"];
        // The child session has to be started the same way Open starts a session before its page
        // is served.
        server.Call("POST", V1 + "/ViewingSession/u" + child + "/Notification/SessionStarted", "{\"viewer\":\"html5\"}").Close();
        var page = server.Json("GET", V1 + "/Page/u" + child + "/0/Attributes");
        // 30 and 20 are the dimensions of the PNG that Png(30, 20) embedded in the message.
        Assert.Equal(30, (int)page["imageWidth"]);
        Assert.Equal(20, (int)page["imageHeight"]);
    }
}
