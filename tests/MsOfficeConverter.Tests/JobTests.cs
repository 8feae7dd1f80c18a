/*
 * Runs the one-shot commands of Program.Main through CommandLineTests.RunMain on documents made by
 * Samples, checking exit codes and printed lines. A bare file path prints the page count and
 * password state. copyandconvert, saveas, info, compare, exportshapes and windows7hangfix each get
 * their own tests. The failing cases are expected to exit with code 2. Each test owns a fresh
 * folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MsOfficeConverter.Tests
{
    /// <summary>The one-shot jobs of Program.Main on the stand-in Office.</summary>
    public class JobTests : IDisposable
    {
        private readonly string folder = Samples.NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The output is passed as the assertion message, so a wrong exit code shows what Main
        /// printed.
        /// </summary>
        private static string Run(int expectedExitCode, params string[] args)
        {
            string output;
            int exitCode = CommandLineTests.RunMain(out output, args);
            Assert.True(expectedExitCode == exitCode, output);
            return output;
        }

        [Fact]
        public void CountsThePagesOfADocument()
        {
            string output = Run(0, Samples.Docx(folder));
            // A Word document prints its page count and password line but no sheet count.
            Assert.Contains("Pages: 2" + Environment.NewLine + "Password: none", output);
            Assert.DoesNotContain("Sheets:", output);
        }

        [Fact]
        public void CountsThePagesAndSheetsOfAWorkbook()
        {
            string output = Run(0, Samples.Xlsx(folder));
            Assert.Contains("Pages: 2" + Environment.NewLine + "Sheets: 2", output);
        }

        [Fact]
        public void CountsTheSlidesOfAPresentation()
        {
            Assert.Contains("Pages: 3", Run(0, Samples.Pptx(folder)));
        }

        [Fact]
        public void CopyAndConvertWritesThePdfOfOnePageBesideTheFile()
        {
            string docx = Samples.Docx(folder);
            string output = Run(0, "copyandconvert", "2", docx);
            // The page file is named after the source plus "_temp", the page number and ".jpg".
            // Despite that extension, the next line reads it as a PDF.
            Assert.Contains("Result: " + docx + "_temp2.jpg", output);
            // Without a tracked-changes setting, the insertion "added" is still present on page 2.
            // Compare the RejectAll load in RequestHandlerTests, which drops it.
            Assert.Equal("[Second page Kept added]", Samples.PdfText(docx + "_temp2.jpg"));
        }

        [Fact]
        public void CopyAndConvertOfPage0WritesEveryPageToItsOwnFile()
        {
            // With slide 2 hidden, page 0 writes one file per visible slide, numbered
            // consecutively. Slide 3 therefore lands in _temp2, and no _temp3 exists.
            string pptx = Samples.Pptx(folder, hidden: 2);
            Run(0, "copyandconvert", "0", pptx);
            Assert.Equal("[Slide 1]", Samples.PdfText(pptx + "_temp1.jpg"));
            Assert.Equal("[Slide 3]", Samples.PdfText(pptx + "_temp2.jpg"));
            Assert.False(File.Exists(pptx + "_temp3.jpg"));
        }

        [Fact]
        public void CopyAndConvertOfAPageOutOfRangeFails()
        {
            // Page 3 of a two-page document exits with 2.
            Assert.Contains("Error: Page is out of range", Run(2, "copyandconvert", "3", Samples.Docx(folder)));
        }

        [Fact]
        public void SaveAsWritesTheWorkbookInTheFormatOfTheDestination()
        {
            string copy = Path.Combine(folder, "copy.xlsx");
            Run(0, "saveas", Samples.Xlsx(folder), copy);
            // The saved copy is opened again as a bare path and still reports 2 pages.
            Assert.Contains("Pages: 2", Run(0, copy));
        }

        [Fact]
        public void SaveAsToAnUnsupportedFormatFails()
        {
            Assert.Contains("The destination format is not defined.", Run(2, "saveas", Samples.Docx(folder), Path.Combine(folder, "copy.pdf")));
        }

        [Fact]
        public void InfoLogsTheTrackedChanges()
        {
            // The single insertion is reported with pageIndex 1, that is, on the second page. Here
            // the keys are "Revisions" and "TotalRevisionCount", unlike the "changes" and
            // "totalChangeCount" of the pipe response in RequestJsonTests.
            Assert.Contains("Revisions: {\"Revisions\":[{\"id\":0,\"pageIndex\":1,\"x\":0,\"y\":0,\"type\":\"insert\"}],\"TotalRevisionCount\":1}", Run(0, "info", Samples.Docx(folder)));
        }

        [Fact]
        public void CompareWritesTheResultAndPrintsItsPageCount()
        {
            // The "out" subfolder does not exist beforehand, so compare has to create it.
            string result = Path.Combine(folder, "out", "result.docx");
            string output = Run(0, "compare", Samples.Docx(folder), Samples.Docx(folder, "revised.docx", "Changed page"), result);
            Assert.Contains("Result: " + result + Environment.NewLine + "Pages: 2", output);
            Run(0, "copyandconvert", "2", result);
            // The compared result carries the revised document's text, with the tracked insertion
            // still present.
            Assert.Equal("[Changed page Kept added]", Samples.PdfText(result + "_temp2.jpg"));
        }

        [Fact]
        public void ExportShapesWritesTheChartAsAnImageAndTheResultJson()
        {
            string outdir = Path.Combine(folder, "shapes");
            Assert.Contains("Shapes: " + outdir + Environment.NewLine, Run(0, "exportshapes", Samples.Xlsx(folder), outdir, "png"));
            string json = File.ReadAllText(Path.Combine(outdir, "result.json"));
            string image = Path.Combine(outdir, "2_0_png.png");
            // The JSON writer escapes each forward slash in the image path as \/, so the expected
            // string applies the same replacement.
            Assert.Equal("{\"OK\":{\"exportShapes\":{\"shapes\":[{\"outputFile\":\"" + image.Replace("/", "\\/") + "\",\"sheetName\":\"Chart1\",\"id\":0,\"name\":\"Chart1\",\"type\":\"Chart\",\"x\":0,\"y\":0,\"width\":360,\"height\":216}]}}}", json);
            using (var bitmap = new System.Drawing.Bitmap(image))
            {
                // The exported image is 360 by 216 pixels, the same figures as the chart's size in
                // points.
                Assert.Equal(360, bitmap.Width);
                Assert.Equal(216, bitmap.Height);
            }

            string bmpdir = Path.Combine(folder, "bmp");
            Assert.Contains("Error: The destination format is not defined.", Run(2, "exportshapes", Samples.Xlsx(folder), bmpdir, "bmp"));
            // An unsupported image format fails before the output folder is created.
            Assert.False(Directory.Exists(bmpdir));
        }

        [Fact]
        public void Windows7HangFixStartsWordAndQuitsIt()
        {
            Run(0, "windows7hangfix", "-logdir", folder, "-loglevel", "2");
            // Main runs inside the test process, so the log file carries this process's id.
            string log = File.ReadAllText(Path.Combine(folder, "hang-fix-" + Process.GetCurrentProcess().Id + ".log"));
            Assert.Contains("INFO  Word PID: ", log);
            // Log level 2 keeps INFO lines and leaves DEBUG lines out.
            Assert.DoesNotContain("DEBUG", log);
            // No WINWORD process may remain after the command finishes.
            Assert.Empty(Process.GetProcessesByName("WINWORD"));
        }

        [Fact]
        public void AMissingFileFails()
        {
            string missing = Path.Combine(folder, "missing.docx");
            Assert.Contains("Error: Source file '" + missing + "' does not exist.", Run(2, missing));
        }

        [Fact]
        public void AnUnsupportedExtensionFails()
        {
            string path = Path.Combine(folder, "notes.xyz");
            File.WriteAllText(path, "text");
            Assert.Contains("Error: The file format is not supported.", Run(2, path));
        }
    }
}
