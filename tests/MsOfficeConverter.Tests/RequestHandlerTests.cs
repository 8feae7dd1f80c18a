/*
 * Feeds JSON request strings straight to A.RequestHandler.Handle and compares the JSON replies,
 * with no pipe in between. Each test creates a logger and a handler with a unique pipe-style name,
 * and calls Initialize before the first request. Dispose releases the handler while its logger is
 * still open, then the logger, then the folder. The first test walks load, documentAttributes,
 * convert, saveAs and close on one document, because the loaded document is state kept between
 * calls.
 */
using System;
using System.IO;
using MsOfficeConverter.Logging;
using Xunit;

namespace MsOfficeConverter.Tests
{
    /// <summary>The requests of the convert job, handled as the pipe server hands them to RequestHandler.</summary>
    public class RequestHandlerTests : IDisposable
    {
        private readonly string folder = Samples.NewFolder();
        private readonly Logger logger;
        private readonly global::A.RequestHandler handler;

        public RequestHandlerTests()
        {
            logger = Logger.Create("handler", Path.Combine(folder, "handler.log"), 0, false);
            handler = new global::A.RequestHandler("msoc-" + Guid.NewGuid().ToString("N"), logger);
            handler.Initialize();
        }

        public void Dispose()
        {
            handler.Dispose();
            logger.Dispose();
            Directory.Delete(folder, true);
        }

        private static string Json(string path)
        {
            // Backslashes are doubled so that Windows paths are valid inside JSON string literals.
            // For example, C:\t\a.docx becomes C:\\t\\a.docx.
            return path.Replace("\\", "\\\\");
        }

        [Fact]
        public void LoadAttributesConvertSaveAsAndClose()
        {
            string docx = Samples.Docx(folder);
            Assert.Equal("{\"OK\":{\"load\":{\"passwordProtected\":false}}}", handler.Handle("{\"load\":{\"src\":\"" + Json(docx) + "\",\"wordTrackedChanges\":\"RejectAll\"}}"));
            // After a load, the shared PidManager flag is false and a Word process id is recorded.
            Assert.False(global::A.RequestHandler.PidManager.GetFlag());
            Assert.NotEqual(0, global::A.RequestHandler.PidManager.GetProcessId(OfficeFileFormat.Word));

            Assert.Equal("{\"OK\":{\"documentAttributes\":{\"pageCount\":2}}}", handler.Handle("{\"documentAttributes\":{\"pageCount\":true}}"));

            string pdf = Path.Combine(folder, "pages", "2.pdf");
            // The destination sits in a "pages" subfolder that does not exist yet.
            Assert.Equal("{\"OK\":{\"convert\":{}}}", handler.Handle("{\"convert\":{\"dst\":\"" + Json(pdf) + "\",\"pageNumber\":2}}"));
            // The RejectAll given at load removes the tracked insertion, so page 2 reads "Second
            // page Kept" without "added".
            Assert.Equal("[Second page Kept]", Samples.PdfText(pdf));

            string copy = Path.Combine(folder, "copy.docx");
            Assert.Equal("{\"OK\":{\"saveAs\":{}}}", handler.Handle("{\"saveAs\":{\"dst\":\"" + Json(copy) + "\",\"destFormat\":\"docx\"}}"));
            Assert.True(File.Exists(copy));

            Assert.Equal("{\"OK\":{\"close\":{}}}", handler.Handle("{\"close\":{}}"));
            // After close, a request that needs a document fails again.
            Assert.Contains("No document is loaded.", handler.Handle("{\"documentAttributes\":{\"pageCount\":true}}"));
        }

        [Fact]
        public void AWorkbookAnswersItsSheets()
        {
            handler.Handle("{\"load\":{\"src\":\"" + Json(Samples.Xlsx(folder)) + "\"}}");
            // Each sheet is one page, so the firstPageIndex values run 0 and 1, and the total is
            // 2.
            Assert.Equal("{\"OK\":{\"documentAttributes\":{\"pageCount\":2,\"sheets\":[{\"name\":\"Sheet1\",\"firstPageIndex\":0,\"pageCount\":1},{\"name\":\"Chart1\",\"firstPageIndex\":1,\"pageCount\":1}]}}}",
                handler.Handle("{\"documentAttributes\":{\"pageCount\":true}}"));
        }

        [Theory]
        [InlineData("{\"convert\":{\"dst\":\"o.pdf\",\"pageNumber\":1}}", "No document is loaded.")]
        [InlineData("{\"load\":{}}", "src")]
        [InlineData("{\"compare\":{\"originalDoc\":{\"src\":\"a.xlsx\"},\"revisedDoc\":{\"src\":\"b.docx\"},\"dst\":\"c.docx\"}}", "Only Word documents are compared.")]
        [InlineData("{\"load\":{\"src\":\"notes.xyz\"}}", "The file format is not supported.")]
        public void AFailedRequestAnswersTheError(string request, string message)
        {
            string response = handler.Handle(request);
            // Every failure has the same shape: an "error" object whose "msg" contains the
            // message.
            Assert.StartsWith("{\"error\":{\"msg\":\"", response);
            Assert.Contains(message, response);
        }
    }
}
