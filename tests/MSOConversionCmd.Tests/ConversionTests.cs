/*
 * Runs MSOConversionCmd in-process by invoking its assembly entry point with command-line arrays
 * and capturing what it prints. Each test gets a fresh temp folder. The fixtures build two-page
 * Word, Excel and PowerPoint files with the Open XML SDK. AssertConverts then reads the resulting
 * PDFs with PdfPig and checks only the last word of each page. Parallel test runs are switched off
 * for the whole assembly, because RunMain swaps the process-wide Console.Out and the busy test
 * sets a process environment variable.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using MSOConversionCmd;
using UglyToad.PdfPig;
using Xunit;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSOConversionCmd.Tests
{
    // Runs MSOConversionCmd's Main on documents made here; Office is the stand-in (stubs/MSOStandIn).
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every test instance works in its
        /// own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mso-" + Guid.NewGuid().ToString("N"));

        public ConversionTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Clearing the variable on every teardown keeps the busy setting from reaching later
            // tests, even when the busy test fails midway.
            Environment.SetEnvironmentVariable("MSO_STANDIN_BUSY", null);
            // The recursive delete also removes the PDFs the tests wrote.
            Directory.Delete(dir, true);
        }

        private static string RunMain(params string[] args)
        {
            // Console.Out is restored in finally, so an exception thrown by Main does not leave
            // later output captured in a dead writer.
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // Main is static, so the target is null. The string array is wrapped in an object
                // array because it is Main's single parameter, not the list of parameters.
                // Exceptions from Main arrive wrapped in TargetInvocationException.
                typeof(MSOConverter).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        private static string[] PdfPages(string path)
        {
            using (PdfDocument pdf = PdfDocument.Open(path))
            {
                return pdf.GetPages().Select(page => page.Text).ToArray();
            }
        }

        // Converts the whole file, then page 2 alone; the source's two pages say "<word> one" and "<word> two".
        private void AssertConverts(string source)
        {
            // Both outputs go in the test's folder, so the later checks read only what this run
            // wrote.
            string whole = Path.Combine(dir, "whole.pdf"), second = Path.Combine(dir, "second.pdf");
            Assert.Contains("Copied to '" + whole + "'.", RunMain(source, whole));
            // Comparing only the last word lets the Word, Excel and PowerPoint fixtures differ in
            // their first word. For example, "Word one" and "Word two" reduce to "one" and "two".
            Assert.Equal(new[] { "one", "two" }, PdfPages(whole).Select(text => text.Split(' ').Last()));
            // Following the usage order, the extra arguments are MaxTimeOutSeconds 30, MaxRetries
            // 2 and PageNumber 2, so only the second page should be written.
            Assert.Contains("Copied to '" + second + "'.", RunMain(source, second, "30", "2", "2"));
            Assert.Equal(new[] { "two" }, PdfPages(second).Select(text => text.Split(' ').Last()));
        }

        private string MakeDocx()
        {
            string path = Path.Combine(dir, "source.docx");
            using (WordprocessingDocument doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                // The page break opens the second paragraph, which pushes "Word two" onto page 2.
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                    new W.Paragraph(new W.Run(new W.Text("Word one"))),
                    new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page }, new W.Text("Word two")))));
            }
            return path;
        }

        [Fact]
        public void WordDocumentConverts()
        {
            AssertConverts(MakeDocx());
        }

        [Fact]
        public void ExcelWorkbookConvertsBySheet()
        {
            string path = Path.Combine(dir, "source.xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = doc.AddWorkbookPart();
                // Shared string index 0 holds "Sheet". Each sheet's first cell points at it with
                // CellValue "0", and its second cell holds the sheet name inline, so each sheet
                // reads "Sheet one" or "Sheet two".
                workbook.AddNewPart<SharedStringTablePart>().SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text("Sheet")));
                var sheets = new S.Sheets();
                foreach (string name in new[] { "one", "two" })
                {
                    var part = workbook.AddNewPart<WorksheetPart>();
                    part.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
                        new S.Cell { DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") },
                        new S.Cell { DataType = S.CellValues.String, CellValue = new S.CellValue(name) })));
                    // The SheetId comes from the count before appending, giving 1 for "one" and 2
                    // for "two".
                    sheets.Append(new S.Sheet { Id = workbook.GetIdOfPart(part), SheetId = (uint)sheets.Count() + 1, Name = name });
                }
                workbook.Workbook = new S.Workbook(sheets);
            }
            AssertConverts(path);
        }

        [Fact]
        public void PowerPointPresentationConvertsBySlide()
        {
            string path = Path.Combine(dir, "source.pptx");
            using (PresentationDocument doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
            {
                PresentationPart presentation = doc.AddPresentationPart();
                var slides = new P.SlideIdList();
                foreach (string text in new[] { "Slide one", "Slide two" })
                {
                    var part = presentation.AddNewPart<SlidePart>();
                    part.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(new P.TextBody(
                        new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text(text))))))));
                    // Slide ids start at 256 because PresentationML requires slide ids of at least
                    // 256. This gives 256 and 257.
                    slides.Append(new P.SlideId { Id = (uint)slides.Count() + 256, RelationshipId = presentation.GetIdOfPart(part) });
                }
                presentation.Presentation = new P.Presentation(slides);
            }
            AssertConverts(path);
        }

        [Fact]
        public void BusyOfficeIsRetriedWhileMaxRetriesAllows()
        {
            string source = MakeDocx(), target = Path.Combine(dir, "target.pdf");
            // With the busy setting on, a run allowed 2 retries still produces both pages, while a
            // run allowed 1 retry reports the busy failure and writes no file.
            Environment.SetEnvironmentVariable("MSO_STANDIN_BUSY", "1");
            Assert.Contains("Copied to", RunMain(source, target, "30", "2"));
            Assert.Equal(2, PdfPages(target).Length);
            // The first run's output is removed, so the File.Exists check below reflects only the
            // second run.
            File.Delete(target);
            string output = RunMain(source, target, "30", "1");
            Assert.Contains("Conversion failed. The application is busy.", output);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void UnknownExtensionOrTooFewArgumentsDoNothing()
        {
            string source = Path.Combine(dir, "source.abc"), target = Path.Combine(dir, "target.pdf");
            File.WriteAllText(source, "text");
            // The unknown ".abc" extension produces no copy message and no target file.
            Assert.DoesNotContain("Copied", RunMain(source, target));
            Assert.False(File.Exists(target));
            // With only one argument, the whole output is exactly the usage line.
            Assert.Equal("Usage: MSOConversionCmd.exe <SourceFile> <TargetFile> [MaxTimeOutSeconds] [MaxRetries] [PageNumber]" + Environment.NewLine, RunMain(source));
        }
    }
}
