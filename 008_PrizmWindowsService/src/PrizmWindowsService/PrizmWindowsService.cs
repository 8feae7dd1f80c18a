/*
 * Runs a Windows service that starts and stops Node.js helper tools by launching node.exe as child
 * processes, with all paths resolved from the service's base directory. OnStart runs the config
 * normalizer, then the product runner with "start", then the watchdog with "start". OnStop runs
 * the watchdog with "stop", then the product runner with "stop". Each launcher logs its command
 * line, sends every stdout and stderr line to the event log, and waits in rounds that ask the
 * service manager for more time. During start, a nonzero exit or a timeout throws, so the service
 * fails to start. During stop, these are only logged, but exceptions from launching are still
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace PrizmWindowsService
{
    /// <summary>
    /// The lowercased name of the value is passed to the watchdog and the product runner as their
    /// command word. Start also decides whether a bad exit or a timeout throws.
    /// </summary>
    public enum WatchdogCommand
    {
        Start,
        Stop,
        Restart,
        Status
    };

    public partial class PrizmWindowsService : ServiceBase
    {
        /// <summary>
        /// These are applied to eventLog in the constructor, so every WriteEntry call writes to
        /// this log under this source.
        /// </summary>
        private const string eventLogName = "Prizm";
        private const string eventLogSource = "Prizm Source";
        /// <summary>
        /// These paths are relative to AppDomain.CurrentDomain.BaseDirectory and are turned into
        /// absolute paths with Path.GetFullPath just before each launch.
        /// </summary>
        private const string pathToWatchdogDir = @"..\PCCIS\Watchdog\";
        private const string watchdogCmd = "watchdog.js";

        private const string pathToNode22Exe = @"..\node.js\22\node.exe";
        /// <summary>
        /// Shared prefix for the three tool directories below, so each one sits under the same
        /// node_modules folder.
        /// </summary>
        private const string pathToServices = @"..\services\prizmdoc-core\node_modules\";
        private const string pathToProductRunnerCmd = pathToServices + @"prv-product-runner\";
        private const string productRunnerCmd = "app.js";
        private const string pathToConfigNormalizerCmd = pathToServices + @"config-normalizer\";
        private const string configNormalizerCmd = "app.js";
        private const string pathToConfigCliCmd = pathToServices + @"prv-configuration-service\";
        private const string configCliCmd = "cli.js";

        /// <summary>
        /// WaitForExit uses these two values: up to 3 rounds, each asking for 120 s of extra time
        /// and waiting 115 s, so a child may run for up to 345 s in total.
        /// </summary>
        private const int StartRetryCount = 3;
        private const int StartTimeoutSec = 120;
        /// <summary>
        /// The config normalizer receives this path as its output file argument, and the product
        /// runner receives it as --config-file, which ties the two steps together.
        /// </summary>
        private const string normalizedConfigFileRelativePath = pathToConfigCliCmd + @"normalized-central-config.yml";

        /// <summary>
        /// Each tag is matched as a plain substring anywhere in a child's output line to choose the
        /// event log severity.
        /// </summary>
        private const string infoOutputMarker = "[info]";
        private const string warningOutputMarker = "[warn]";
        private const string errorOutputMarker = "[error]";

        /// <summary>
        /// InitializeComponent creates eventLog, and Source and Log must be set before any
        /// WriteEntry call.
        /// </summary>
        public PrizmWindowsService()
        {
            InitializeComponent();

            this.eventLog.Source = eventLogSource;
            this.eventLog.Log = eventLogName;
        }

        /// <summary>
        /// The normalizer runs first because the product runner is given the normalized file. An
        /// exception in any step ends OnStart at once, so the later launchers are not run.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            ConfigNormalizerLauncher();
            ProductRunnerLauncher(WatchdogCommand.Start);
            RunWatchdogLauncher(WatchdogCommand.Start);
        }

        /// <summary>
        /// Runs in the reverse order of OnStart. If stopping the watchdog throws, the product
        /// runner stop is skipped.
        /// </summary>
        protected override void OnStop()
        {
            RunWatchdogLauncher(WatchdogCommand.Stop);
            ProductRunnerLauncher(WatchdogCommand.Stop);
        }

        /// <summary>
        /// Runs watchdog.js under node.exe with the command word, with the watchdog directory as
        /// the working directory, and turns the result into log entries or exceptions as described
        /// in the overview.
        /// </summary>
        private void RunWatchdogLauncher(WatchdogCommand command)
        {
            var commandTag = command.ToString().ToLowerInvariant();

            using (var proc = new Process())
            {
                try
                {
                    var cmdPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToNode22Exe));
                    var workingDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToWatchdogDir));
                    // For Start this gives "\"watchdog.js\" start", which the script receives as
                    // its path and then its command.
                    var cmdArgs = string.Format("\"{0}\" {1}", watchdogCmd, commandTag);

                    eventLog.WriteEntry(
                        string.Format(
                            "Watchdog {0}: \r\n\tApp Domain Directory: {1}\r\n\tWorking Directory: {2}\r\n\tRun Command: {3} {4}",
                            commandTag,
                            AppDomain.CurrentDomain.BaseDirectory,
                            workingDir,
                            cmdPath,
                            cmdArgs
                        )
                    );

                    proc.StartInfo.Arguments = cmdArgs;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.ErrorDialog = false;
                    proc.StartInfo.FileName = cmdPath;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardInput = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    // UseShellExecute must be false for standard output and standard error to be
                    // redirected.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.WorkingDirectory = workingDir;
                    // The handlers are attached before Start, and each lambda captures commandTag
                    // so every line it logs carries the command word.
                    proc.ErrorDataReceived +=
                        new DataReceivedEventHandler((s, e) => errorDataReceived(s, e, commandTag));
                    proc.OutputDataReceived +=
                        new DataReceivedEventHandler((s, e) => outputDataReceived(s, e, commandTag));

                    proc.Start();

                    // Asynchronous reading has to begin after Start. Until it begins, no
                    // DataReceived events are raised and the redirected pipes are not drained.
                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();

                    // A true result means the process has exited, so ExitCode can be read.
                    if (WaitForExit(proc))
                    {
                        var exitCode = proc.ExitCode;

                        eventLog.WriteEntry(string.Format("Watchdog {0}: exit code={1}", commandTag, exitCode));

                        // A nonzero exit only fails the Start command. For Stop the code is logged
                        // and the method returns normally.
                        if (command == WatchdogCommand.Start && exitCode != 0)
                        {
                            throw new Exception(string.Format("Watchdog {0}: failed with exit code {1}", commandTag,
                                proc.ExitCode));
                        }
                    }
                    else
                    {
                        // The child did not exit within all of the wait rounds. It fails a start,
                        // but a stop only logs it.
                        var errMsg = string.Format("Watchdog {0}: failed to start within the given amount of time",
                            commandTag);

                        eventLog.WriteEntry(errMsg);

                        if (command == WatchdogCommand.Start)
                        {
                            throw new Exception(errMsg);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This catch also receives the exceptions thrown above, so each failure is
                    // logged once with its full text as an Error entry and then rethrown to the
                    // caller.
                    eventLog.WriteEntry(string.Format("Watchdog {0}: Error stopping service: {1}", commandTag, e),
                        EventLogEntryType.Error);
                    throw;
                }
            }
        }
        /// <summary>
        /// A null Data marks the end of the stream and is skipped, along with empty lines. Other
        /// stdout lines default to Information unless they contain a severity tag.
        /// </summary>
        private void outputDataReceived(object sendingProcess, DataReceivedEventArgs e, string commandTag)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                eventLog.WriteEntry(string.Format("Watchdog {0}: stdout={1}", commandTag, e.Data),
                    getEventLogEntryTypeFromOutputMessage(e.Data, EventLogEntryType.Information));
            }
        }

        /// <summary>
        /// Stderr lines default to Error, but a tag can change this. For example, "[info] ready" on
        /// stderr is logged as Information.
        /// </summary>
        private void errorDataReceived(object sendingProcess, DataReceivedEventArgs e, string commandTag)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                eventLog.WriteEntry(string.Format("Watchdog {0}: stderr={1}", commandTag, e.Data),
                    getEventLogEntryTypeFromOutputMessage(e.Data, EventLogEntryType.Error));
            }
        }

        /// <summary>
        /// Follows the same launch, wait and throw pattern as RunWatchdogLauncher, but runs
        /// prv-product-runner's app.js with a longer argument list.
        /// </summary>
        private void ProductRunnerLauncher(WatchdogCommand command)
        {
            var commandTag = command.ToString().ToLowerInvariant();

            using (var proc = new Process())
            {
                try
                {
                    var cmdPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        pathToNode22Exe));
                    var workingDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        pathToProductRunnerCmd));
                    // Holds the full path of the normalized config file itself, not a directory.
                    var normalizedFileDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        normalizedConfigFileRelativePath));
                    // Full path to the configuration service's cli.js script, passed on as
                    // --config-cmd.
                    var configCliDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        pathToConfigCliCmd + configCliCmd));

                    // The --dir, --product-dir, --consul-dir and --config-schema values are passed
                    // as unresolved relative text. Only app.js, the cli.js path and the config
                    // file path are quoted, so spaces in those absolute paths survive argument
                    // splitting.
                    var cmdArgs = string.Format(
                        "\"{0}\" {1} {2} {3} {4} {5} {6} {7} {8} \"{9}\" {10} \"{11}\" {12} {13}",
                        productRunnerCmd, commandTag,
                        "--dir", @"..\..\..\",
                        "--product-dir", @"..\..\..\..\",
                        "--consul-dir", @".\consulStartup",
                        "--config-cmd", configCliDir,
                        "--config-file", normalizedFileDir,
                        "--config-schema", @"..\..\..\..\schemas\prizm-services-config-schema.json"
                    );
                    eventLog.WriteEntry(
                        string.Format(
                            "product-runner {0}: \r\n\tWorking Directory: {1}\r\n\tRun Command: {2} {3}",
                            commandTag,
                            workingDir,
                            cmdPath,
                            cmdArgs
                        )
                    );

                    proc.StartInfo.Arguments = cmdArgs;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.ErrorDialog = false;
                    proc.StartInfo.FileName = cmdPath;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardInput = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.WorkingDirectory = workingDir;
                    proc.ErrorDataReceived +=
                        new DataReceivedEventHandler((s, e) => errorProductRunnerDataReceived(s, e, commandTag));
                    proc.OutputDataReceived +=
                        new DataReceivedEventHandler((s, e) => outputProductRunnerDataReceived(s, e, commandTag));

                    proc.Start();

                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();

                    if (WaitForExit(proc))
                    {
                        int exitCode = proc.ExitCode;

                        eventLog.WriteEntry(string.Format("product-runner {0}: exit code={1}", commandTag, exitCode));

                        // Same rule as the watchdog: only Start treats a nonzero exit as a
                        // failure.
                        if (command == WatchdogCommand.Start && exitCode != 0)
                        {
                            throw new Exception(string.Format("product-runner {0}: failed with exit code {1}", commandTag,
                                proc.ExitCode));
                        }
                    }
                    else
                    {
                        var errMsg = string.Format("product-runner {0}: failed to start within the given amount of time",
                            commandTag);

                        eventLog.WriteEntry(errMsg);

                        if (command == WatchdogCommand.Start)
                        {
                            throw new Exception(errMsg);
                        }
                    }
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry(string.Format("product-runner {0}: Error stopping service: {1}", commandTag, e),
                        EventLogEntryType.Error);
                    throw;
                }
            }
        }
        /// <summary>
        /// Logs product runner stdout with the "product-runner" prefix and the same null, empty and
        /// tag handling as the watchdog handlers.
        /// </summary>
        private void outputProductRunnerDataReceived(object sendingProcess, DataReceivedEventArgs e, string commandTag)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                eventLog.WriteEntry(string.Format("product-runner {0}: stdout={1}", commandTag, e.Data),
                    getEventLogEntryTypeFromOutputMessage(e.Data, EventLogEntryType.Information));
            }
        }

        /// <summary>
        /// Stderr counterpart, which defaults to Error unless a tag says otherwise.
        /// </summary>
        private void errorProductRunnerDataReceived(object sendingProcess, DataReceivedEventArgs e, string commandTag)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                eventLog.WriteEntry(string.Format("product-runner {0}: stderr={1}", commandTag, e.Data),
                    getEventLogEntryTypeFromOutputMessage(e.Data, EventLogEntryType.Error));
            }
        }

        /// <summary>
        /// Runs config-normalizer's app.js once, with no command word. Every nonzero exit and every
        /// timeout throws, because it is only called from OnStart.
        /// </summary>
        private void ConfigNormalizerLauncher()
        {
            using (var proc = new Process())
            {
                try
                {
                    var cmdPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        pathToNode22Exe));
                    var workingDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        pathToConfigNormalizerCmd));
                    // The product root is the parent of the base directory. GetFullPath keeps the
                    // trailing backslash of a path ending in "..\".
                    var productRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\"));
                    var logDir = Path.Combine(productRoot, "logs");
                    var normalizedFileDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        normalizedConfigFileRelativePath));

                    // A trailing backslash is removed before quoting, because under Windows
                    // argument parsing "C:\P\" would turn \" into a literal quote. For example,
                    // base "C:\P\service\" gives "C:\P\" and then "C:\P".
                    if (productRoot[productRoot.Length - 1] == '\\')
                    {
                        productRoot = productRoot.Substring(0, productRoot.Length - 1);
                    }

                    // Passes the positional arguments script, log directory, product root and
                    // normalized output file, each one quoted.
                    var cmdArgs = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", configNormalizerCmd, 
                        logDir,
                        productRoot, 
                        normalizedFileDir);
                    eventLog.WriteEntry(
                        string.Format(
                            "config-normalizer:\r\n\tWorking Directory: {0}\r\n\tRun Command: {1} {2}",
                            workingDir,
                            cmdPath,
                            cmdArgs
                        )
                    );

                    proc.StartInfo.Arguments = cmdArgs;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.ErrorDialog = false;
                    proc.StartInfo.FileName = cmdPath;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardInput = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.WorkingDirectory = workingDir;
                    proc.ErrorDataReceived +=
                        new DataReceivedEventHandler((s, e) => errorConfigNormalizerReceived(s, e));
                    proc.OutputDataReceived +=
                        new DataReceivedEventHandler((s, e) => outputConfigNormalizerDataReceived(s, e));

                    proc.Start();

                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();

                    if (WaitForExit(proc))
                    {
                        int exitCode = proc.ExitCode;

                        eventLog.WriteEntry(string.Format("config-normalizer: exit code={0}", exitCode));

                        // Unlike the other launchers there is no command check, so any nonzero
                        // exit aborts the service start.
                        if (exitCode != 0)
                        {
                            throw new Exception(string.Format("config-normalizer: failed with exit code {0}", proc.ExitCode));
                        }
                    }
                    else
                    {
                        var errMsg = string.Format("config-normalizer: failed to start within the given amount of time");

                        eventLog.WriteEntry(errMsg);

                        throw new Exception(errMsg);
                    }
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry(string.Format("config-normalizer: Error stopping service: {0}", e.ToString() ),
                        EventLogEntryType.Error);
                    throw;
                }
            }
        }
        /// <summary>
        /// Logs normalizer stdout with the "config-normalizer" prefix. It skips null and empty
        /// lines, and its severity comes from tags or defaults to Information.
        /// </summary>
        private void outputConfigNormalizerDataReceived(object sendingProcess, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                eventLog.WriteEntry(string.Format("config-normalizer: stdout={0}", e.Data),
                    getEventLogEntryTypeFromOutputMessage(e.Data, EventLogEntryType.Information));
            }
        }

        /// <summary>
        /// Normalizer stderr defaults to Error unless a severity tag is found.
        /// </summary>
        private void errorConfigNormalizerReceived(object sendingProcess, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                eventLog.WriteEntry(string.Format("config-normalizer: stderr={0}", e.Data),
                    getEventLogEntryTypeFromOutputMessage(e.Data, EventLogEntryType.Error));
            }
        }

        /// <summary>
        /// Tags are checked in the order info, warn, error, and the first match wins. For example,
        /// "[info] retry after [error]" gives Information. The match is case-sensitive, so "[INFO]"
        /// falls back to the default.
        /// </summary>
        private EventLogEntryType getEventLogEntryTypeFromOutputMessage(string outputMessage, EventLogEntryType defaultEntryType)
        {
            if (outputMessage.Contains(infoOutputMarker))
            {
                return EventLogEntryType.Information;
            }
            if (outputMessage.Contains(warningOutputMarker))
            {
                return EventLogEntryType.Warning;
            }
            if (outputMessage.Contains(errorOutputMarker))
            {
                return EventLogEntryType.Error;
            }

            return defaultEntryType;
        }

        /// <summary>
        /// Returns true once the process exits, or false after every round has passed with it still
        /// running. The child is not ended here.
        /// </summary>
        private bool WaitForExit(Process proc)
        {
            var count = StartRetryCount;
            bool proc_completed = false;

            // Because the count is decremented after the test, a start value of 3 allows exactly 3
            // rounds.
            while (!proc_completed && (count-- > 0))
            {
                // Asks the service manager for 120000 ms more before each wait, so a slow child
                // does not make the start or stop time out.
                RequestAdditionalTime(StartTimeoutSec * 1000);

                // Waits 115000 ms, which is 5 s less than the time requested, so the next request
                // is made before the granted time runs out.
                proc_completed = proc.WaitForExit((StartTimeoutSec - 5) * 1000);
            }

            return proc_completed;
        }
    }
}
