using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// The viewing-session jobs through the running server and the back-end stand-ins; the licence is refused,
// so every session is an evaluation session.
public class ViewingSessionTests : IClassFixture<Server>
{
    const string V1 = "/PCCIS/V1";
    readonly Server server;

    public ViewingSessionTests(Server server) { this.server = server; }

    string Upload(string id, byte[] contents, string extension)
    {
        using (var response = server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceFile?FileExtension=" + extension, contents))
            Assert.Equal(200, (int)response.StatusCode);
        // Asks the host which work file holds the session's source.
        return (string)server.Json("POST", V1 + "/Private/getWorkFileId", "{\"data\":{\"viewingSessionId\":\"" + id + "\"}}")["data"]["workfileId"];
    }

    byte[] WorkFile(string fileId)
    {
        using (var response = server.Call("GET", "http://127.0.0.1:" + server.BackendsPort + "/PCCIS/V1/WorkFile/" + fileId))
            return Server.Bytes(response);
    }

    static void AssertStatus(int status, string errorCode, System.Net.HttpWebResponse response)
    {
        // Disposes the response it was given, even when an assertion fails.
        using (response)
        {
            Assert.Equal(status, (int)response.StatusCode);
            if (errorCode != null)
                Assert.Equal(errorCode, (string)JObject.Parse(Server.Body(response))["errorCode"]);
        }
    }

    [Fact]
    public void ASessionIsCreatedAsAnEvaluationSessionAndReadBack()
    {
        var id = server.NewSession("{\"documentSource\":\"api\",\"externalId\":\"mine\"}");
        var properties = server.Json("GET", V1 + "/ViewingSession/u" + id);
        Assert.Equal("mine", (string)properties["externalId"]);
        Assert.Equal("full", (string)properties["serverCaching"]);
        // An evaluation session always gets this two-line watermark.
        Assert.Equal("EVALUATION\nMODE", (string)properties["watermarks"].Single()["text"]);

        var restrictions = server.Json("GET", V1 + "/viewingSessions/" + id + "/restrictions");
        foreach (var name in new[] { "delayEnabled", "downloadDisabled", "markupBurnersDisabled", "formInfoDisabled", "clientFileRetrievalDisabled" })
            Assert.True((bool)restrictions[name], name);
        // Evaluation sessions are delayed by between 1 and 10 seconds.
        Assert.InRange((int)restrictions["delaySecondsRemaining"], 1, 10);
    }

    [Fact]
    public void BadSessionPropertiesAnswerTheCodesErrors()
    {
        using (var response = server.Call("POST", V1 + "/ViewingSession", "{\"documentSource\":\"ftp\"}"))
        {
            // This error comes back as 500, with the message in the reason phrase and no JSON
            // error code.
            Assert.Equal(500, (int)response.StatusCode);
            Assert.Equal("ViewingSessionProperties.documentSource does not pass test criterion.", response.StatusDescription);
        }
        AssertStatus(480, "InvalidInput", server.Call("POST", V1 + "/ViewingSession", "{\"serverSideSearch\":\"maybe\"}"));
        // minSecondsAvailable is refused because serverCaching defaults to full.
        AssertStatus(480, "InputNotSupportedWithServerCachingEnabled", server.Call("POST", V1 + "/ViewingSession", "{\"minSecondsAvailable\":60}"));
        using (var response = server.Call("POST", V1 + "/ViewingSession", "{\"watermarks\":[{\"type\":\"Text\",\"text\":\"x\",\"src\":\"a.png\"}]}"))
            Assert.Equal("Unsupported property 'src' when 'type' equals 'text'", response.StatusDescription);
        // A watermark without a type is accepted.
        Assert.NotNull(server.NewSession("{\"watermarks\":[{\"text\":\"x\"}]}"));
    }

    [Fact]
    public void ThePublicIdIsChecked()
    {
        var id = server.NewSession();
        // Dropping the first character of the id gives 403, not 404.
        using (var response = server.Get(V1 + "/ViewingSession/u" + id.Substring(1)))
            Assert.Equal(403, (int)response.StatusCode);
        using (var response = server.Get(V1 + "/ViewingSession/u" + id))
            Assert.Equal(200, (int)response.StatusCode);
    }

    [Fact]
    public void TheSourceFileIsStoredButTheEvaluationDownloadIsTheUnlicensedPdf()
    {
        var id = server.NewSession();
        var contents = Encoding.ASCII.GetBytes("the source of " + id);
        var fileId = Upload(id, contents, "txt");
        // The stored work file holds the bytes exactly as uploaded.
        Assert.Equal(contents, WorkFile(fileId));

        // With no licence, the download is a PDF called SourceFile.pdf instead of the uploaded
        // text.
        using (var response = server.Get(V1 + "/ViewingSession/u" + id + "/SourceFile"))
        {
            Assert.Equal("application/pdf", response.ContentType);
            Assert.Contains("SourceFile.pdf", response.Headers["Content-Disposition"]);
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Server.Bytes(response)));
        }
        // The licence is refused, so asking for the file id fails with this code.
        AssertStatus(480, "LicenseCouldNotBeVerified", server.Get(V1 + "/ViewingSession/u" + id + "/FileId"));
    }

    [Fact]
    public void TheClientFileIsEachSessionsOwnAndServesRanges()
    {
        var first = server.NewSession("{\"documentSource\":\"api\",\"allowedClientFileFormats\":[\"pdf\"]}");
        var second = server.NewSession("{\"documentSource\":\"api\",\"allowedClientFileFormats\":[\"pdf\"]}");
        Upload(first, Encoding.ASCII.GetBytes("%PDF-first"), "pdf");
        Upload(second, Encoding.ASCII.GetBytes("%PDF-the second"), "pdf");

        using (var response = server.Get(V1 + "/viewingSessions/" + first + "/clientFile?accept=pdf"))
            Assert.Equal("%PDF-first", Server.Body(response));
        // The range is inclusive: "%PDF-the second" is 15 bytes, and bytes 5 to 7 are "the".
        using (var response = server.Call("GET", V1 + "/viewingSessions/" + second + "/clientFile?accept=pdf", (byte[])null, new[] { 5, 7 }))
        {
            Assert.Equal(206, (int)response.StatusCode);
            Assert.Equal("bytes 5-7/15", response.Headers["Content-Range"]);
            Assert.Equal("the", Server.Body(response));
        }
        // Without accept, the client file cannot be chosen, so MissingInput comes back.
        AssertStatus(480, "MissingInput", server.Get(V1 + "/viewingSessions/" + first + "/clientFile"));
    }

    [Fact]
    public void AnHttpSourceIsFetchedThroughThePublicRequestService()
    {
        var source = server.NewSession();
        var fileId = Upload(source, Encoding.ASCII.GetBytes("fetched over http"), "txt");
        var url = "http://127.0.0.1:" + server.BackendsPort + "/PCCIS/V1/WorkFile/" + fileId;

        var id = server.NewSession("{\"documentSource\":\"http\",\"externalId\":\"" + url + "\",\"documentExtension\":\"txt\"}");
        var copy = "";
        // The fetch runs in the background. Polling allows up to 50 * 200 ms = 10 s for a work
        // file id to appear.
        for (int i = 0; i < 50 && copy == ""; i++, System.Threading.Thread.Sleep(200))
            using (var response = server.Call("POST", V1 + "/Private/getWorkFileId", "{\"data\":{\"viewingSessionId\":\"" + id + "\"}}"))
                copy = (string)JObject.Parse(Server.Body(response))["data"]["workfileId"];
        // The fetched source is stored as a new work file, not the one behind the URL.
        Assert.NotEqual(fileId, copy);
        Assert.Equal("fetched over http", Encoding.ASCII.GetString(WorkFile(copy)));

        // Appending "0" makes the URL name a work file that does not exist. After the 2 s wait,
        // the download has failed.
        var missing = server.NewSession("{\"documentSource\":\"http\",\"externalId\":\"" + url + "0\",\"documentExtension\":\"txt\"}");
        System.Threading.Thread.Sleep(2000);
        using (var response = server.Get(V1 + "/ViewingSession/u" + missing + "/Attachments"))
        {
            Assert.Equal(580, (int)response.StatusCode);
            Assert.Equal("Document download failed", response.StatusDescription);
        }
    }

    [Fact]
    public void ASourceRefAttachesAnExistingWorkFile()
    {
        var fileId = Upload(server.NewSession(), Encoding.ASCII.GetBytes("shared"), "txt");
        var id = server.NewSession();
        using (var response = server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceRef", "{\"refType\":\"workFile\",\"fileId\":\"" + fileId + "\"}"))
            Assert.Equal(200, (int)response.StatusCode);
        Assert.Equal(fileId, (string)server.Json("POST", V1 + "/Private/getWorkFileId", "{\"data\":{\"viewingSessionId\":\"" + id + "\"}}")["data"]["workfileId"]);
    }

    [Fact]
    public void AReplacementStopsTheOldSession()
    {
        var old = server.NewSession();
        Upload(old, Encoding.ASCII.GetBytes("to replace"), "txt");
        var replacement = (string)server.Json("POST", V1 + "/ViewingSession/u" + old + "/Replacement", "{\"password\":\"secret\"}")["viewingSessionId"];
        Assert.NotEqual(old, replacement);
        Assert.Equal("secret", (string)server.Json("GET", V1 + "/ViewingSession/u" + replacement)["password"]);
        // The replaced session now answers 480.
        using (var response = server.Get(V1 + "/ViewingSession/u" + old + "/Attachments"))
            Assert.Equal(480, (int)response.StatusCode);
    }

    [Fact]
    public void StoppedAndErroredSessionsAnswerWithTheirNotification()
    {
        var stopped = server.NewSession();
        server.Call("POST", V1 + "/ViewingSession/u" + stopped + "/Notification/SessionStopped", "{\"endUserMessage\":\"stopped by me\"}").Close();
        var errored = server.NewSession();
        server.Call("POST", V1 + "/ViewingSession/u" + errored + "/Notification/SessionErrored", "{\"endUserMessage\":\"it broke\",\"httpStatus\":580}").Close();

        using (var response = server.Get(V1 + "/ViewingSession/u" + stopped + "/SourceFile"))
            Assert.Equal("480 stopped by me", (int)response.StatusCode + " " + response.StatusDescription);
        using (var response = server.Get(V1 + "/ViewingSession/u" + errored + "/Attachments"))
            Assert.Equal("580 it broke", (int)response.StatusCode + " " + response.StatusDescription);
    }

    [Fact]
    public void OnlyAnUncachedSessionCanBeDeleted()
    {
        var uncached = server.NewSession("{\"documentSource\":\"api\",\"serverCaching\":\"none\"}");
        using (var response = server.Call("DELETE", V1 + "/ViewingSession/u" + uncached))
            Assert.Equal(204, (int)response.StatusCode);
        using (var response = server.Get(V1 + "/ViewingSession/u" + uncached))
            Assert.Equal(403, (int)response.StatusCode);
        // A new session caches fully by default, so deleting it gives this 580.
        using (var response = server.Call("DELETE", V1 + "/ViewingSession/u" + server.NewSession()))
            Assert.Equal("580 CannotDeleteCachedViewingSession", (int)response.StatusCode + " " + response.StatusDescription);
    }

    [Fact]
    public void TheClientViewerLicenceIsTheRefusal()
    {
        // p is given empty, and the answer is still a refusal.
        using (var response = server.Get(V1 + "/License/ClientViewer?v=1.2&iv=1a-2b-3c-4d&p="))
        {
            Assert.Equal("text/plain", response.ContentType);
            Assert.False((bool)JObject.Parse(Server.Body(response))["data"]["isValid"]);
        }
    }

    [Fact]
    public void ADocumentWithoutAttachmentsListsNone()
    {
        var id = server.NewSession();
        Upload(id, Encoding.ASCII.GetBytes("plain"), "txt");
        var attachments = server.Json("GET", V1 + "/ViewingSession/u" + id + "/Attachments");
        Assert.Empty((JArray)attachments["attachments"]);
        Assert.Equal("complete", (string)attachments["status"]);
    }
}
