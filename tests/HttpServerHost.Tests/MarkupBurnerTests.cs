/*
 * xUnit builds a new instance for each test, so every test gets a fresh session with "burn me"
 * uploaded, while all tests share one server. The tests check the burner's fixed process id in
 * three places: the answer to a POST, a GET by that id, and the file served as the burned
 * document.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// The markup burner jobs through the running server: the licence is refused, so the session's markupBurnersDisabled
// restriction has the code answer through its own CannedMarkupBurner (one fixed process, the unlicensed PDF).
public class MarkupBurnerTests : IClassFixture<Server>
{
    /// <summary>
    /// Canned is compared verbatim with the process id the server answers. It is also used to build
    /// the burner URLs and the expected file name.
    /// </summary>
    const string V1 = "/PCCIS/V1", Canned = "5rGUUh3Qxhf6VXm8RkBPfA";
    readonly Server server;
    readonly string id;

    public MarkupBurnerTests(Server server)
    {
        this.server = server;
        id = server.NewSession();
        // The upload must succeed before a burner can be asked for on this session.
        using (var response = server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceFile?FileExtension=txt", Encoding.ASCII.GetBytes("burn me")))
            Assert.Equal(200, (int)response.StatusCode);
    }

    [Fact]
    public void PostingMarkupStartsTheCannedBurner()
    {
        var burner = server.Json("POST", V1 + "/ViewingSession/u" + id + "/MarkupBurner", "{\"marks\":[]}");
        // The three fields are joined into one string so that a single assertion compares them
        // all. Concatenating a JValue gives its bare value, with no quotes.
        Assert.Equal(Canned + " processing 0", burner["processId"] + " " + burner["state"] + " " + burner["percentComplete"]);
    }

    [Fact]
    public void TheCannedBurnerIsCompleteAndNoOtherExists()
    {
        // No burner was posted on this fresh session, yet a GET by the canned id still answers
        // complete at 100.
        var burner = server.Json("GET", V1 + "/ViewingSession/u" + id + "/MarkupBurner/" + Canned);
        Assert.Equal(Canned + " complete 100", burner["processId"] + " " + burner["state"] + " " + burner["percentComplete"]);
        using (var response = server.Get(V1 + "/ViewingSession/u" + id + "/MarkupBurner/other"))
            Assert.Equal(404, (int)response.StatusCode);
    }

    [Fact]
    public void TheBurnedDocumentIsTheUnlicensedPdf()
    {
        byte[] unlicensed;
        // The session's source file, as the server serves it, is taken as the bytes the burned
        // document must equal.
        using (var response = server.Get(V1 + "/ViewingSession/u" + id + "/SourceFile"))
            unlicensed = Server.Bytes(response);
        using (var response = server.Get(V1 + "/ViewingSession/u" + id + "/MarkupBurner/" + Canned + "/Document"))
        {
            Assert.Equal("application/pdf", response.ContentType);
            // The download name is built from the process id: "file-" + Canned + ".pdf".
            Assert.Contains("file-" + Canned + ".pdf", response.Headers["Content-Disposition"]);
            Assert.Equal(unlicensed, Server.Bytes(response));
        }
    }
}
