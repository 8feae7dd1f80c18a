/*
 * Builds a throwaway service tree and runs a service assembly in it. The constructor requires node
 * on PATH, runs layout.sh to fill Root, and copies the service assembly into Root/bin. Start
 * launches mono-service with a lock file and extra NAME=VALUE environment pairs. Stop signals the
 * pid read from the lock, and Exit waits up to 30 seconds for the exit code. Entries turns each
 * numbered .log file into a (type, message) pair, WaitFor polls those entries until one matches,
 * and Dispose kills a host that is still running and removes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// A temp stand-in tree (stubs/NodeApps/layout.sh) with a service exe in its bin folder, run there under
// mono-service as a user would, and the "Prizm" event log it writes (MONO_EVENTLOG_TYPE=local:<Root>/eventlog).
sealed class ServiceTree : IDisposable
{
    /// <summary>
    /// Each instance gets its own GUID folder; it is public so tests can build the paths they
    /// expect in messages.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
    readonly string exe;
    Process host;

    public ServiceTree(Type service)
    {
        // "command -v" exits nonzero when node is not found, so the assertion fails with that
        // reason before any layout work.
        Assert.True(Run("sh", "-c \"command -v node >/dev/null\"") == 0, "node is not on PATH");
        Assert.Equal(0, Run("sh", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NodeApps", "layout.sh")}\" {Root}"));
        exe = Path.Combine(Root, "bin", Path.GetFileName(service.Assembly.Location));
        File.Copy(service.Assembly.Location, exe);
    }

    public void Start(params string[] env)
    {
        var psi = new ProcessStartInfo("mono-service", $"--debug -l:{Root}/lock -d:{Root}/bin {exe}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes and any letter
        // case, against the Unix file system.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = $"local:{Root}/eventlog";
        // Each argument is split at '=', so "STANDIN_EXIT_RUNNER=3" sets STANDIN_EXIT_RUNNER to
        // "3".
        foreach (var kv in env.Select(e => e.Split('=')))
            psi.EnvironmentVariables[kv[0]] = kv[1];
        host = Process.Start(psi);
        // Both redirected streams are read in the background so the pipes keep draining while the
        // service runs.
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
    }

    // kill -TERM $(cat lock): mono-service runs OnStop and exits
    public int Stop()
    {
        // mono-service writes its pid to the lock file given by -l:, and Trim drops the trailing
        // newline before it is passed to kill.
        Run("kill", "-TERM " + File.ReadAllText(Root + "/lock").Trim());
        return Exit();
    }

    public int Exit()
    {
        Assert.True(host.WaitForExit(30000), "mono-service did not exit");
        return host.ExitCode;
    }

    // The entries as (EntryType, message): 1 Error, 2 Warning, 4 Information.
    public List<(int Type, string Message)> Entries()
    {
        var dir = Path.Combine(Root, "eventlog", "Prizm");
        if (!Directory.Exists(dir)) return new List<(int, string)>();
        // Files are sorted by their number, so 10.log comes after 9.log rather than before it as
        // it would in a string sort. Trailing NUL characters are trimmed, the type comes from
        // "EntryType: n", and the message is everything after the line that holds
        // "ReplacementStrings:".
        return Directory.GetFiles(dir, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
            .Select(f => File.ReadAllText(f).TrimEnd('\0'))
            .Select(t => (int.Parse(Regex.Match(t, @"EntryType: (\d+)").Groups[1].Value),
                          t.Substring(t.IndexOf('\n', t.IndexOf("ReplacementStrings:")) + 1)))
            .ToList();
    }

    public List<(int Type, string Message)> WaitFor(string message)
    {
        // 300 tries with a 100 ms sleep give about 30 seconds.
        for (var i = 0; i < 300; i++, Thread.Sleep(100))
        {
            // HasExited is read before the log, so entries written just before the host exits
            // still get one last read before the loop breaks.
            var exited = host.HasExited;
            try { var log = Entries(); if (log.Any(e => e.Message == message)) return log; }
            catch (Exception e) when (e is IOException || e is FormatException) { } // an entry being written
            if (exited) break;
        }
        throw new Exception($"no entry \"{message}\" in {Root}/eventlog");
    }

    static int Run(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    public void Dispose()
    {
        if (host != null && !host.HasExited) host.Kill();
        Directory.Delete(Root, true);
    }
}
