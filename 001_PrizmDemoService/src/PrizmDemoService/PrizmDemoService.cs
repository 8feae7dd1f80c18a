using System.ServiceProcess;
using System.Configuration.Install;

namespace PrizmDemoService
{
    /// <summary>
    /// The lowercased name becomes the argument passed to app.js. Only Start and Stop are used by
    /// this service.
    /// </summary>
    public enum DemoCommand { Start, Stop, Restart, Status }
    /// <summary>
    /// Windows service that runs "node app.js start" on start and "node app.js stop" on stop, and
    /// copies what the child prints into the "Prizm" event log.
    /// </summary>
    public class PrizmDemoService : ServiceBase
    {
        const string eventLogName = "Prizm";
        const string eventLogSource = "Prizm Demo Source";
        /// <summary>
        /// Both paths are relative to the service's base directory, not the current directory, and
        /// are resolved in RunDemoLauncher.
        /// </summary>
        const string pathToNodeExe = @"..\modules\node.js\bin\node.exe";
        const string pathToDemoDir = @"..\Samples\express";
        const string DemoCmd = "app.js";

        public PrizmDemoService ()
        {
            InitializeComponent();

            // make sure the Event Log exists
            if (!System.Diagnostics.EventLog.SourceExists(eventLogSource))
            {
                // Creating an event source needs administrative rights, so the first run must have
                // them.
                System.Diagnostics.EventLog.CreateEventSource(eventLogSource, eventLogName);
            }

            eventLog.Source = eventLogSource;
            eventLog.Log = eventLogName;
        }

        protected override void OnStart (string[] args)
        {
            RunDemoLauncher(DemoCommand.Start);
        }

        protected override void OnStop ()
        {
            RunDemoLauncher(DemoCommand.Stop);
        }
        
        private void RunDemoLauncher (DemoCommand command)
        {
            // Start
            // Set the RequestAdditionalTime to a longer period of time
            // This gives us 2 minutes to startup
            RequestAdditionalTime(120000);

            // grab the name of the command as a string so we can use it when logging
            string commandTag = command.ToString().ToLowerInvariant();

            using (System.Diagnostics.Process p = new System.Diagnostics.Process()) 
            {
                try 
                {
                    // resolve full paths
                    string fullNodeBin = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, pathToNodeExe));
                    string fullDemoDir = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, pathToDemoDir));

                    // build command arguments
                    string args = string.Format("\"{0}\" {1}", DemoCmd, commandTag);
                    // Logging the resolved paths before launch makes a wrong install layout
                    // visible even if node.exe cannot be started.
                    eventLog.WriteEntry(string.Format(
                        "Demo {0}: \r\n\tApp Domain Directory: {1}\r\n\tWorking Directory: {2}\r\n\tRun Command: {3} {4}",
                            commandTag,
                            System.AppDomain.CurrentDomain.BaseDirectory,
                            fullDemoDir,
                            fullNodeBin, args));

                    // setup the process we are going to run
                    p.StartInfo.Arguments = args;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.ErrorDialog = false;
                    p.StartInfo.FileName = fullNodeBin;
                    // Redirection only works with UseShellExecute set to false.
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.RedirectStandardInput = false;
                    p.StartInfo.RedirectStandardOutput= true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    p.StartInfo.WorkingDirectory = fullDemoDir;

                    // copy stdout and stderr messages so we can log them
                    p.ErrorDataReceived += (s, e) => 
                        errorDataReceived(s, e, commandTag);
                    p.OutputDataReceived += (s, e) => 
                        outputDataReceived(s, e, commandTag);

                    // launch the process
                    p.Start();
                    // These calls must come after Start. Reading the output asynchronously keeps
                    // the child from blocking on a full pipe while we wait.
                    p.BeginErrorReadLine();
                    p.BeginOutputReadLine();

                    // wait for process to finish
                    int waitTime = 115000; /* 1 minute 55 seconds */
                    // 115000 ms stays 5 seconds inside the 120000 ms requested from the service
                    // manager, so the result can be logged and thrown before that time runs out.
                    bool exitedInTime = p.WaitForExit(waitTime);
                    
                    // log the result
                    if (exitedInTime)
                    {
                        /*
                         * Process exited within the allotted time
                         */
                        int exitCode = p.ExitCode;
                        eventLog.WriteEntry(string.Format("Demo {0}: exit code={1}", commandTag, exitCode));

                        // throw if there was an exit error code
                        // stop command is supposed to ignore the exit code

                        if ((command == DemoCommand.Start) && (exitCode != 0)) 
                        {
                            throw new System.Exception(
                                string.Format("Demo {0}: failed with exit code {1}",
                                              commandTag, p.ExitCode));
                        }
                    }
                    else
                    {
                        /*
                         * Process did not exit within the allotted time
                         */
                        string errorMessage = 
                            string.Format("Demo {0}: failed to start within the given amount of time",
                                      commandTag);
                        eventLog.WriteEntry(errorMessage);

                        // throw if we didn't start in time
                        // in this case, we don't care if we failed to start, 
                        // since we are only trying to stop an application that is
                        // most likely not running

                        if (command == DemoCommand.Start) 
                        {
                            throw new System.Exception(errorMessage);
                        }
                    }
                }
                catch (System.Exception ex) 
                {
                    // log the error
                    eventLog.WriteEntry(string.Format(
                        "Demo {0}: Error stopping service: {1}",
                        commandTag,
                        ex.ToString()),
                        System.Diagnostics.EventLogEntryType.Error);
                    // Rethrowing after logging lets the service manager see the failure.
                    throw;
                }
            }
        }

        /*
         * Log stdout to the event log
         */
        void outputDataReceived (object sendingProcess, System.Diagnostics.DataReceivedEventArgs EventArgs, string commandTag)
        {
            // Null Data marks the end of the stream, and blank lines are skipped, so neither
            // produces an entry.
            if (!string.IsNullOrEmpty(EventArgs.Data))
            {
                eventLog.WriteEntry(string.Format("Demo {0}: stdout={1}", commandTag, EventArgs.Data));
            }
        }

        /*
         * Log stderr to the event log
         */
        void errorDataReceived(object sendingProcess, System.Diagnostics.DataReceivedEventArgs EventArgs, string commandTag)
        {
            if (!string.IsNullOrEmpty(EventArgs.Data))
            {
                // stderr lines are logged at Error level and stdout lines at Information level.
                eventLog.WriteEntry(string.Format("Demo {0}: stderr={1}", commandTag, EventArgs.Data),
                                    System.Diagnostics.EventLogEntryType.Error);
            }
        }

        #region Service Code
        System.ComponentModel.IContainer components = null;
        System.Diagnostics.EventLog eventLog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(eventLog)).BeginInit();
            // 
            // this
            // 
            ServiceName = "PrizmDemoService";
            ((System.ComponentModel.ISupportInitialize)(eventLog)).EndInit();

        }
        #endregion Service Code
    }

    
    
}
