/*
 * Runs the demo service under mono-service through ServiceTree and checks the Prizm event log
 * entries it writes. On start, the service runs node "app.js" start in Samples/express, which
 * leaves demo.running behind. A TERM signal runs "app.js" stop, which removes that file, and no
 * Error (type 1) entry may appear. When the start command exits with 3, the service logs an Error
 * entry, exits nonzero and never runs the stop command.
 */
using System.IO;
using Xunit;

public class PrizmDemoServiceTests
{
    [Fact]
    public void StartRunsTheDemoAppStartAndTermRunsItsStop()
    {
        using (var t = new ServiceTree(typeof(PrizmDemoService.PrizmDemoService)))
        {
            t.Start();
            var log = t.WaitFor("Demo start: exit code=0");
            // Messages use forward slashes under Root and a "\r\n" between the working directory
            // and the command line.
            Assert.Contains(log, e => e.Message.Contains($"Working Directory: {t.Root}/Samples/express\r\n")
                && e.Message.EndsWith($"Run Command: {t.Root}/modules/node.js/bin/node.exe \"app.js\" start"));
            Assert.True(File.Exists($"{t.Root}/Samples/express/demo.running"));

            Assert.Equal(0, t.Stop());
            log = t.Entries();
            Assert.Contains(log, e => e.Message.EndsWith("\"app.js\" stop"));
            Assert.Contains(log, e => e.Message == "Demo stop: exit code=0");
            Assert.False(File.Exists($"{t.Root}/Samples/express/demo.running"));
            Assert.DoesNotContain(log, e => e.Type == 1);
        }
    }

    [Fact]
    public void NonZeroExitOfTheStartFailsTheStartWithAnErrorEntry()
    {
        using (var t = new ServiceTree(typeof(PrizmDemoService.PrizmDemoService)))
        {
            // STANDIN_EXIT_DEMO=3 is passed as an environment variable to the service process, and
            // the test expects the start command to report exit code 3.
            t.Start("STANDIN_EXIT_DEMO=3");
            Assert.NotEqual(0, t.Exit());
            var log = t.Entries();
            Assert.Contains(log, e => e.Message == "Demo start: exit code=3");
            Assert.Contains(log, e => e.Type == 1 && e.Message.StartsWith(
                "Demo start: Error stopping service: System.Exception: Demo start: failed with exit code 3"));
            Assert.DoesNotContain(log, e => e.Message.StartsWith("Demo stop"));
        }
    }
}
