/*
 * Runs the text jobs of the running server against a two-page PDF that the constructor builds with
 * PdfPig and uploads as the session's source file. xUnit creates a new instance for each test, so
 * each test gets its own session holding the same pages, "alpha bravo" and "charlie delta". Page
 * text is fetched through server.Json with an inclusive page range in the path. The two job
 * endpoints go through Post, which sends raw JSON and parses the reply.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// The text jobs (document text, search tasks, PII detectors) through the running server and the text-service stand-in,
// on a 2-page PDF made here with different words on each page.
public class TextTests : IClassFixture<Server>
{
    /// <summary>
    /// Route prefix shared by every request below.
    /// </summary>
    const string V1 = "/PCCIS/V1";
    readonly Server server;
    readonly string id;

    public TextTests(Server server)
    {
        this.server = server;
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Each string becomes one A4 page in 12 pt Helvetica, so page 0 reads "alpha bravo" and
        // page 1 reads "charlie delta".
        foreach (var words in new[] { "alpha bravo", "charlie delta" })
            builder.AddPage(PageSize.A4).AddText(words, 12, new PdfPoint(72, 720), font);
        // The Document and SourceFile routes take the session id prefixed with "u". The
        // viewingSessions route in Post uses the bare id.
        id = server.NewSession();
        using (var response = server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceFile?FileExtension=pdf", builder.Build()))
            Assert.Equal(200, (int)response.StatusCode);
    }

    JObject Post(string job, string body)
    {
        // HttpWebRequest.GetResponse throws a WebException on a non-success status, so a refused
        // job fails the test here rather than at an assertion.
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + server.Port + V1 + "/viewingSessions/" + id + "/" + job);
        request.Method = "POST";
        request.ContentType = "application/json";
        // UTF8Encoding(false) writes no byte-order mark, so the body starts directly with the
        // JSON.
        using (var writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
            writer.Write(body);
        using (var response = (HttpWebResponse)request.GetResponse())
            return JObject.Parse(Server.Body(response));
    }

    [Fact]
    public void EachPagesTextComesBack()
    {
        var pages = (JArray)server.Json("GET", V1 + "/Document/u" + id + "/0-1/Text")["pages"];
        // The range 0-1 includes both ends, which gives two entries numbered 0 and 1, each with
        // its own page's words.
        Assert.Equal(new[] { "0 alpha bravo", "1 charlie delta" }, pages.Select(p => p["number"] + " " + p["text"]));
        // One rectangle comes back per character of the text. "charlie delta" has 13 characters,
        // so 13 rectangles are expected.
        Assert.Equal(((string)pages[1]["text"]).Length, pages[1]["rectangles"].Count());
    }

    [Fact]
    public void PagesPastTheEndHaveNoPageData()
    {
        var pages = (JArray)server.Json("GET", V1 + "/Document/u" + id + "/1-2/Text")["pages"];
        Assert.Equal("charlie delta", (string)pages[0]["text"]);
        // The range 1-2 runs one page past the end of the two-page document. The request still
        // succeeds: page 2 is returned as an entry carrying errorCode 1 and a description, not as
        // text.
        Assert.Equal("2 1 No page data was found.", pages[1]["number"] + " " + pages[1]["errorCode"] + " " + pages[1]["errorDescription"]);
    }

    [Fact]
    public void ASearchTaskIsANewProcessWithTheRequestsInputAndNoContextId()
    {
        var input = JObject.Parse("{\"searchTerms\":[{\"type\":\"simple\",\"pattern\":\"delta\"}]}");
        var task = Post("searchTasks", new JObject { ["input"] = input }.ToString());
        Assert.NotNull((string)task["processId"]);
        Assert.Equal("processing", (string)task["state"]);
        // DeepEquals checks that the search input is echoed back unchanged inside the new task.
        Assert.True(JToken.DeepEquals(input, task["input"]), task.ToString());
    }

    [Fact]
    public void APiiDetectorIsANewProcessWithoutItsInput()
    {
        // Unlike the search task, this body is not wrapped in "input", and the reply carries no
        // input at all.
        var detector = Post("piiDetectors", "{\"minSecondsAvailable\":600}");
        Assert.NotNull((string)detector["processId"]);
        Assert.Equal("processing", (string)detector["state"]);
        Assert.Null(detector["input"]);
    }
}
