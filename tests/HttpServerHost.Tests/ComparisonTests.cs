using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// The comparison jobs through the running server: they rest on the licence's MsOfficeConversion feature, which the
// refused licence lacks, so the code answers its licence error (480 FeatureNotLicensed); revision data has no such
// check and answers a viewing session's (empty) changes.
public class ComparisonTests : IClassFixture<Server>
{
    const string V1 = "/PCCIS/V1";
    readonly Server server;
    readonly string id;

    public ComparisonTests(Server server)
    {
        this.server = server;
        id = server.NewSession();
    }

    static void AssertNotLicensed(HttpWebResponse response)
    {
        using (response)
        {
            Assert.Equal(480, (int)response.StatusCode);
            Assert.Equal("FeatureNotLicensed", (string)JObject.Parse(Server.Body(response))["errorCode"]);
        }
    }

    [Theory]
    [InlineData("original")]
    [InlineData("revised")]
    public void TheComparisonSourceFilesAreNotLicensed(string which)
    {
        AssertNotLicensed(server.Call("PUT", V1 + "/viewingSessions/" + id + "/sourceFile/" + which + "?FileExtension=docx", Encoding.ASCII.GetBytes(which)));
        AssertNotLicensed(server.Get(V1 + "/viewingSessions/" + id + "/sourceFile/" + which));
    }

    [Fact]
    public void AComparisonSourceRefIsNotLicensed()
    {
        AssertNotLicensed(server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceRef",
            "{\"refType\":\"comparison\",\"original\":{\"refType\":\"workFile\",\"fileId\":\"a\"},\"revised\":{\"refType\":\"workFile\",\"fileId\":\"b\"}}"));
    }

    [Fact]
    public void AViewingSessionHasNoRevisionData()
    {
        using (var response = server.Call("PUT", V1 + "/ViewingSession/u" + id + "/SourceFile?FileExtension=txt", Encoding.ASCII.GetBytes("no revisions")))
            Assert.Equal(200, (int)response.StatusCode);
        Assert.Equal("{\"changes\":[]}", server.Json("GET", V1 + "/viewingSessions/" + id + "/revisionData").ToString(Newtonsoft.Json.Formatting.None));
    }
}
