/*
 * Runs the Windows service under mono-service through ServiceTree and checks its event log. A
 * start runs three node commands in order: config-normalizer with the logs folder, product-runner
 * start, and watchdog.js start. A stop must run the watchdog stop before the product-runner stop.
 * When the runner exits with 3, the start fails with Error entries and the watchdog never runs.
 * Each output line's entry type follows its marker, so [warn] gives a Warning and [info] or
 * [error] give Information or Error.
 */
using System.Linq;
using Xunit;

public class PrizmWindowsServiceTests
{
    /// <summary>
    /// This module path under Root holds config-normalizer and prv-product-runner.
    /// </summary>
    const string Modules = "/services/prizmdoc-core/node_modules/";

    [Fact]
    public void StartRunsNormalizerRunnerWatchdogAndTermStopsWatchdogThenRunner()
    {
        using (var t = new ServiceTree(typeof(PrizmWindowsService.PrizmWindowsService)))
        {
            t.Start();
            var log = t.WaitFor("Watchdog start: exit code=0");
            // Every command is expected to run node from node.js/22 under Root.
            var node = $"Run Command: {t.Root}/node.js/22/node.exe";
            var runs = log.Where(e => e.Message.Contains("Run Command:")).Select(e => e.Message).ToList();
            // Entries are in file-number order, so runs[0] to runs[2] follow the order in which
            // the commands were started.
            Assert.Equal(3, runs.Count);
            Assert.Contains($"Working Directory: {t.Root}{Modules}config-normalizer/\r\n\t{node} \"app.js\" \"{t.Root}/logs\"", runs[0]);
            Assert.Contains($"Working Directory: {t.Root}{Modules}prv-product-runner/\r\n\t{node} \"app.js\" start --dir", runs[1]);
            Assert.Contains($"Working Directory: {t.Root}/PCCIS/Watchdog/\r\n\t{node} \"watchdog.js\" start", runs[2]);
            Assert.Contains(log, e => e.Message == "config-normalizer: exit code=0");
            Assert.Contains(log, e => e.Message == "product-runner start: exit code=0");
            // output lines go by their marker: [warn] on stderr is a Warning, [info] on stdout an Information
            Assert.Contains(log, e => e.Type == 2 && e.Message.StartsWith("config-normalizer: stderr=[warn] log folder"));
            Assert.Contains(log, e => e.Type == 4 && e.Message.StartsWith("Watchdog start: stdout=[info]"));

            Assert.Equal(0, t.Stop());
            var stops = t.Entries().Select(e => e.Message).ToList();
            // An IndexOf of -1 for the watchdog stop fails the first check. A missing runner stop
            // gives -1 on the right side and fails the second, so both entries must exist with the
            // watchdog stop first.
            Assert.True(stops.IndexOf("Watchdog stop: exit code=0") >= 0
                && stops.IndexOf("Watchdog stop: exit code=0") < stops.IndexOf("product-runner stop: exit code=0"));
        }
    }

    [Fact]
    public void NonZeroExitOfTheRunnerFailsTheStartWithAnErrorEntryAndNoWatchdog()
    {
        using (var t = new ServiceTree(typeof(PrizmWindowsService.PrizmWindowsService)))
        {
            // The runner's exit code is set to 3 through this variable, so the start fails after
            // config-normalizer but before the watchdog.
            t.Start("STANDIN_EXIT_RUNNER=3");
            Assert.NotEqual(0, t.Exit());
            var log = t.Entries();
            Assert.Contains(log, e => e.Message == "product-runner start: exit code=3");
            Assert.Contains(log, e => e.Type == 1 && e.Message.StartsWith(
                "product-runner start: Error stopping service: System.Exception: product-runner start: failed with exit code 3"));
            // [error] on stdout is an Error
            Assert.Contains(log, e => e.Type == 1 && e.Message == "product-runner start: stdout=[error] product-runner start failed with exit code 3");
            Assert.DoesNotContain(log, e => e.Message.StartsWith("Watchdog"));
        }
    }
}
