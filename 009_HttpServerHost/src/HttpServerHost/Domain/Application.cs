/*
 * Sets up log filtering and a logging task when the application starts, then checks periodic
 * maintenance right away and again every 5 seconds on a timer. On shutdown it runs all maintenance
 * and closes the logging task. Application_Start must run before Application_End, because the task
 * that EndTask closes is the one BeginTask opened.
 */
using NLog;
using CommonCode;
using MySystem.Web;
using System.Timers;
using ServiceHost.HttpHandlers.MiveNia;

namespace HttpServerHost.Domain
{
    class Application
    {
        Logger logger = LogManager.GetCurrentClassLogger();

        PeriodicMaintenance periodicMaintenance = new PeriodicMaintenance();
        Timer periodicMaintenanceTimer = new Timer();

        public void Application_Start()
        {
            NLogHistoricalLogItemTarget.Install();

            NlogExtensions.AddToFilter(new string[] { "text", "attachments" });
            NlogExtensions.BeginTask(logger, LogLevel.Info, "ApplicationStart");

            // Runs one check right away, so the first check does not wait for the first timer
            // tick.
            periodicMaintenance.TestAndPerformMaintenance();

            // The interval is in milliseconds, so 5000 gives a check every 5 seconds;
            // System.Timers raises Elapsed on a thread-pool thread.
            periodicMaintenanceTimer.Interval = 5000;
            periodicMaintenanceTimer.Elapsed += periodicMaintenanceTimer_Elapsed;
            periodicMaintenanceTimer.Start();
        }

        void periodicMaintenanceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            periodicMaintenance.TestAndPerformMaintenance();
        }

        public void Application_End()
        {
            // Runs every maintenance step, not just the ones that are due, before the logging task
            // is closed.
            periodicMaintenance.PerformAllMaintenance();
            NlogExtensions.EndTask(logger);
        }

        public PeriodicMaintenance PeriodicMaintenance { get { return periodicMaintenance; } }
    }
}
