/*
 * Checks the JSON contract of the MsOfficeConverter.Data requests and responses. For each request
 * kind, Deserialize and DetectType must recognise it and Serialize must round-trip it. JSON names
 * must map to the right properties and option objects, and each response kind must serialize under
 * its own key. Round trips compare the second serialization with the first rather than with the
 * input, so field order and added defaults do not matter. Responses are read back with
 * DataContractJsonSerializer directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using MsOfficeConverter.Data;
using Xunit;

namespace MsOfficeConverter.Tests
{
    public class RequestJsonTests
    {
        [Theory]
        [InlineData("{\"load\":{\"src\":\"C:\\\\in\\\\a.docx\",\"password\":\"pw\",\"excelPagination\":false,\"wordTrackedChanges\":\"AcceptAll\",\"header\":{\"lines\":[[\"Year\",\"1994\"]],\"fontSize\":\"17pt\"}}}", RootRequest.RequestType.Load)]
        [InlineData("{\"documentAttributes\":{\"pageCount\":true}}", RootRequest.RequestType.DocumentAttributes)]
        [InlineData("{\"convert\":{\"dst\":\"out.pdf\",\"pageNumber\":2,\"disableExternalHyperlinks\":true}}", RootRequest.RequestType.Convert)]
        [InlineData("{\"close\":{}}", RootRequest.RequestType.Close)]
        [InlineData("{\"compare\":{\"originalDoc\":{\"src\":\"a.docx\",\"password\":\"x\"},\"revisedDoc\":{\"src\":\"b.docx\"},\"dst\":\"c.docx\"}}", RootRequest.RequestType.Compare)]
        [InlineData("{\"documentRevisions\":{\"startIndex\":1,\"count\":5}}", RootRequest.RequestType.DocumentRevisions)]
        [InlineData("{\"saveAs\":{\"dst\":\"b.xlsx\",\"destFormat\":\"xlsx\"}}", RootRequest.RequestType.SaveAs)]
        [InlineData("{\"exportShapes\":{\"dst\":\"shapes\",\"destFormat\":\"png\",\"sheetName\":\"Sheet1\"}}", RootRequest.RequestType.ExportShapes)]
        public void EachRequestKindIsDetectedAndSurvivesARoundTrip(string json, RootRequest.RequestType type)
        {
            RootRequest request = RootRequest.Deserialize(json);
            Assert.Equal(type, request.DetectType());

            // The input JSON is not compared directly: serialize, deserialize and serialize again
            // must give the same text.
            string again = request.Serialize();
            RootRequest copy = RootRequest.Deserialize(again);
            Assert.Equal(type, copy.DetectType());
            Assert.Equal(again, copy.Serialize());
        }

        [Fact]
        public void RequestFieldsAreReadUnderTheirJsonNames()
        {
            RootRequest load = RootRequest.Deserialize("{\"load\":{\"src\":\"a.docx\",\"password\":\"pw\",\"excelPagination\":false,\"wordTrackedChanges\":\"RejectAll\",\"wordRenderComments\":\"Hide\",\"excelRenderGridlines\":\"Preserve\"}}");
            // RenderOptions built from the load request turns the JSON strings into its enum
            // values.
            var options = new RenderOptions(load.LoadRequest);
            Assert.Equal("a.docx", load.LoadRequest.Source);
            Assert.Equal("pw", load.LoadRequest.Password);
            Assert.False(options.ExcelPagination);
            Assert.Equal(RenderOptions.WordTrackedChangesMode.RejectAll, options.WordTrackedChanges);
            Assert.Equal(RenderOptions.WordRenderCommentsMode.Hide, options.WordRenderComments);
            Assert.Equal(RenderOptions.ExcelGridlinesRenderMode.Preserve, options.ExcelRenderGridlines);

            ConvertRequest convert = RootRequest.Deserialize("{\"convert\":{\"dst\":\"o.pdf\",\"pageNumber\":-1,\"disableExternalHyperlinks\":true}}").ConvertRequest;
            // A negative page number is kept exactly as given.
            Assert.Equal(-1, convert.PageNumber);
            Assert.True(new ConvertOptions(convert).IsDisableExternalHyperlinks);

            CompareRequest compare = RootRequest.Deserialize("{\"compare\":{\"originalDoc\":{\"src\":\"a.docx\"},\"revisedDoc\":{\"src\":\"b.docx\",\"password\":\"p\"},\"dst\":\"c.docx\"}}").CompareRequest;
            Assert.Equal("b.docx", compare.RevisedDoc.Source);
            Assert.Equal("p", compare.RevisedDoc.Password);
            Assert.Equal("c.docx", compare.OutputFile);
        }

        [Theory]
        [InlineData("{}", "None of the requests")]
        [InlineData("{\"close\":{},\"convert\":{\"dst\":\"o.pdf\",\"pageNumber\":1}}", "More than 1")]
        public void ARequestWithoutOrWithTwoKindsIsRefused(string json, string message)
        {
            // Assert.Throws matches the exact type, so DetectType must throw plain
            // System.Exception both for no request kind and for two.
            var error = Assert.Throws<System.Exception>(() => RootRequest.Deserialize(json).DetectType());
            Assert.Contains(message, error.Message);
        }

        public static IEnumerable<object[]> Responses()
        {
            var sheets = new List<SheetInfo> { new SheetInfo { Name = "Sheet1", FirstPageIndex = 0, PageCount = 2 } };
            // PageNumber is written as "pageIndex", and the list and count as "changes" and
            // "totalChangeCount". X and Y are unset and appear as 0.
            var revisions = new DocumentRevisions { TotalRevisionCount = 1, Revisions = new List<Revision> { new Revision { Id = 0, PageNumber = 1, Type = "insert" } } };
            // Only Width is set here. Id, x, y and height are written as 0, and the unset
            // OutputFile is omitted from the JSON.
            var shapes = new WorkbookShapes { Shapes = new List<WorkbookShape> { new WorkbookShape { SheetName = "Chart1", Name = "Chart 1", Type = "Chart", Width = 10 } } };
            yield return new object[] { new RootResponse(new LoadResponse(true)), "{\"OK\":{\"load\":{\"passwordProtected\":true}}}" };
            yield return new object[] { new RootResponse(new DocumentAttributesResponse(3, sheets)), "{\"OK\":{\"documentAttributes\":{\"pageCount\":3,\"sheets\":[{\"name\":\"Sheet1\",\"firstPageIndex\":0,\"pageCount\":2}]}}}" };
            yield return new object[] { new RootResponse(new ConvertResponse()), "{\"OK\":{\"convert\":{}}}" };
            yield return new object[] { new RootResponse(new CloseResponse()), "{\"OK\":{\"close\":{}}}" };
            yield return new object[] { new RootResponse(new CompareResponse(true, false)), "{\"OK\":{\"compare\":{\"originalPasswordProtected\":true,\"revisedPasswordProtected\":false}}}" };
            yield return new object[] { new RootResponse(new DocumentRevisionsResponse(revisions)), "{\"OK\":{\"documentRevisions\":{\"changes\":[{\"id\":0,\"pageIndex\":1,\"x\":0,\"y\":0,\"type\":\"insert\"}],\"totalChangeCount\":1}}}" };
            yield return new object[] { new RootResponse(new SaveAsResponse()), "{\"OK\":{\"saveAs\":{}}}" };
            yield return new object[] { new RootResponse(new ExportShapesResponse(shapes)), "{\"OK\":{\"exportShapes\":{\"shapes\":[{\"sheetName\":\"Chart1\",\"id\":0,\"name\":\"Chart 1\",\"type\":\"Chart\",\"x\":0,\"y\":0,\"width\":10,\"height\":0}]}}}" };
            yield return new object[] { new RootResponse(new ErrorResponse("bad\u0007", "at X\u0007Y")), "{\"error\":{\"msg\":\"bad\\u0007\",\"stackTrace\":\"at X Y\"}}" };
        }

        [Theory]
        [MemberData(nameof(Responses))]
        public void EachResponseKindIsWrittenUnderItsKeyAndReadsBack(RootResponse response, string expected)
        {
            string json = response.Serialize();
            Assert.Equal(expected, json);

            var serializer = new DataContractJsonSerializer(typeof(RootResponse));
            var copy = (RootResponse)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            Assert.Equal(json, copy.Serialize());
        }
    }
}
