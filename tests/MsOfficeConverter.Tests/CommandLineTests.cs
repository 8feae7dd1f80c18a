/*
 * xUnit tests that reach the converter's non-public entry points through reflection: Program.Main
 * with a given argument list, checking its exit code and console text, and LoadRenderOptions,
 * checking how renderopt.bin in the current folder is read. Parallel runs are turned off for the
 * whole assembly because these tests swap Console.Out and the current directory, both shared by
 * the process.
 */
using System;
using System.IO;
using System.Reflection;
using MsOfficeConverter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MsOfficeConverter.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Resolved by name from the assembly that defines RenderOptions.
        /// </summary>
        internal static readonly Type ProgramType = typeof(RenderOptions).Assembly.GetType("MsOfficeConverter.Program");

        internal static int RunMain(out string output, params string[] args)
        {
            // Console output goes to writer for the call; the original writer is restored in the
            // finally, and output is assigned there too, so it is set even when Main throws, which
            // reflection surfaces as TargetInvocationException.
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                MethodInfo main = ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                return (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
                output = writer.ToString();
            }
        }

        [Fact]
        public void NoArgumentPrintsTheUsageAndExitsWith1()
        {
            string output;
            // No arguments at all must give exit code 1 and print usage that includes the
            // copyandconvert form.
            Assert.Equal(1, RunMain(out output));
            Assert.StartsWith("Usage:", output);
            Assert.Contains("copyandconvert <page> <file>", output);
        }

        [Theory]
        [InlineData("Error: the pipe name is missing.", "convert")]
        [InlineData("Error: -logdir needs a folder.", "convert", "pipe", "-logdir")]
        [InlineData("Error: -loglevel needs a number.", "windows7hangfix", "-loglevel")]
        [InlineData("Error: info needs a file.", "INFO")]
        [InlineData("Error: copyandconvert needs a page number and a file.", "copyandconvert")]
        [InlineData("Error: copyandconvert needs a page number and a file.", "copyandconvert", "1")]
        [InlineData("Error: saveas needs a file and a destination.", "saveas")]
        [InlineData("Error: saveas needs a file and a destination.", "saveas", "a.docx")]
        [InlineData("Error: the arguments are missing.", "compare", "a.docx", "b.docx")]
        [InlineData("Error: the arguments are missing.", "exportshapes", "a.xlsx", "out")]
        public void MissingArgumentPrintsItsErrorAndTheUsageAndExitsWith1(string error, params string[] args)
        {
            string output;
            Assert.Equal(1, RunMain(out output, args));
            // The error is expected on the second output line and the usage header on the third.
            string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(error, lines[1]);
            Assert.Equal("Usage:", lines[2]);
        }

        [Fact]
        public void RenderOptionsAreReadFromRenderoptBinInTheCurrentFolder()
        {
            // A new folder with a GUID name, so no renderopt.bin exists there at first.
            string folder = Path.Combine(Path.GetTempPath(), "renderopt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string current = Environment.CurrentDirectory;
            MethodInfo load = ProgramType.GetMethod("LoadRenderOptions", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                Environment.CurrentDirectory = folder;
                // With no file, defaults apply: pagination on and maximum page width 22.
                var missing = (RenderOptions)load.Invoke(null, null);
                Assert.True(missing.ExcelPagination);
                Assert.Equal(22.0, missing.ExcelPageWidthMax);

                // JSON values override the defaults, enum settings are given as numbers, and keys
                // left out, like ExcelPageWidthMin, keep their default of 11.
                File.WriteAllText("renderopt.bin", "{\"ExcelPagination\":false,\"ExcelPageWidthMax\":30.5,\"ExcelRenderGridlines\":2,\"WordRenderComments\":1,\"PowerPointRenderHiddenSlides\":true,\"WordTrackedChanges\":1}");
                var read = (RenderOptions)load.Invoke(null, null);
                Assert.False(read.ExcelPagination);
                Assert.Equal(30.5, read.ExcelPageWidthMax);
                Assert.Equal(11.0, read.ExcelPageWidthMin);
                Assert.Equal(RenderOptions.ExcelGridlinesRenderMode.Hide, read.ExcelRenderGridlines);
                Assert.Equal(RenderOptions.WordRenderCommentsMode.Hide, read.WordRenderComments);
                Assert.True(read.PowerPointRenderHiddenSlides);
                Assert.Equal(RenderOptions.WordTrackedChangesMode.AcceptAll, read.WordTrackedChanges);

                // Content that is not valid JSON falls back to the defaults instead of throwing.
                File.WriteAllText("renderopt.bin", "not json");
                Assert.True(((RenderOptions)load.Invoke(null, null)).ExcelPagination);
            }
            finally
            {
                // The working directory is restored before the folder and its file are deleted.
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }
    }
}
