/*
 * Collects named integer counters and periodically ships them to the license service. Callers add
 * to the counters under a lock. A timer fires every ReportingResolutionPeriod. Each tick snapshots
 * the current counters into a report, starts a new window and sends all queued reports as one JSON
 * envelope. Reports that fail to send stay queued and go out with the next tick.
 */
using Service.Domain;
using NLog;
using Newtonsoft.Json;
using MiveNia;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace Service.Infrastructure
{
    internal class ReportAggregator : IReportAggregator
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The JSON names set here are what the license service receives for each report.
        /// </summary>
        protected class Report
        {
            [JsonPropertyAttribute(PropertyName = "id")] public string Id { set; get; }
            [JsonPropertyAttribute(PropertyName = "count")] public Dictionary<string, int> Count { set; get; }
            [JsonPropertyAttribute(PropertyName = "duration")] public string Duration;
            [JsonPropertyAttribute(PropertyName = "period")] public string Period;
        }
        
        private ILicenseService licenseService;
        private readonly IApplicationConfig appConfig;
        /// <summary>
        /// Running totals for the current window; replaced, not cleared, when a report takes them.
        /// </summary>
        protected Dictionary<string, int> metrics = new Dictionary<string, int>();
        /// <summary>
        /// Reports waiting to be sent; they stay here until one send succeeds.
        /// </summary>
        protected List<Report> reportsForSync = new List<Report>();
        /// <summary>
        /// UTC start of the current window, written into the next report as its Period.
        /// </summary>
        private DateTime period = DateTime.UtcNow;
        private System.Timers.Timer syncTimer = new System.Timers.Timer();
        private object mutex = new object();
        /// <summary>
        /// Set to 1 while a sync runs so that overlapping timer ticks skip rather than queue up.
        /// </summary>
        private int lockCount = 0;

        public ReportAggregator(IApplicationConfig appConfig, ILicenseService licenseService)
        {
            this.licenseService = licenseService;
            this.appConfig = appConfig;

            // The timer interval is in milliseconds; the same value divided by 1000 gives the
            // report's duration in seconds.
            syncTimer.Interval = appConfig.ReportingResolutionPeriod;
            syncTimer.Elapsed += SyncMetrics;
            syncTimer.Start();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so a tick can arrive while
        /// the previous one is still sending.
        /// </summary>
        protected virtual void SyncMetrics(object sender, ElapsedEventArgs e)
        {
            // Exchange sets the flag and returns the old value in one step; only the caller that
            // saw 0 runs the sync.
            if (Interlocked.Exchange(ref lockCount, 1) == 0)
            {
                lock (mutex)
                {
                    if (metrics.Count > 0)
                    {
                        // The report keeps the live dictionary itself, so the field is pointed at
                        // a fresh one below instead of being cleared. For example, a 60000 ms
                        // interval gives Duration.Format(60).
                        var report = new Report
                        {
                            Id = Guid.NewGuid().ToString(),
                            Count = metrics,
                            Duration = Duration.Format(appConfig.ReportingResolutionPeriod / 1000),
                            Period = period.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'")
                        };

                        reportsForSync.Add(report);

                        metrics = new Dictionary<string, int>();
                    }
                }

                // The next window starts now, whether or not anything was recorded in this one.
                period = DateTime.UtcNow;

                if (reportsForSync.Count > 0)
                {
                    try
                    {
                        var json = JsonConvert.SerializeObject(new DataEnvelope<List<Report>> (reportsForSync));
                        logger.Trace("Reporting metrics: " + json);
                        licenseService.ReportData(json);
                        // The queue is cleared only after ReportData returns. On an exception the
                        // reports remain and are resent with later ones.
                        reportsForSync.Clear();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }
                else
                {
                    logger.Info("No metrics to report");
                }

                // Releases the guard so the next tick can run.
                Interlocked.Exchange(ref lockCount, 0);
            }
            else
            {
                logger.Warn("Skipping synchronization because previous one is still in progress");
            }
        }

        /// <summary>
        /// Drops all pending counts and queued reports and restarts the window, under the same lock
        /// that AddValueToTotal uses.
        /// </summary>
        protected void Reset()
        {
            lock (mutex)
            {
                metrics = new Dictionary<string, int>();
                period = DateTime.UtcNow;
                reportsForSync = new List<Report>();
            }
        }

        /// <summary>
        /// Adds value to the named counter, creating it at 0 first. For example, adding 2 then 3 to
        /// "pages" leaves 5.
        /// </summary>
        public void AddValueToTotal(string metricName, int value)
        {
            // Only the empty string is rejected here; a null name fails in the dictionary lookup
            // instead.
            if (metricName == "")
            {
                throw new ArgumentOutOfRangeException("metricName", "metricName should be non-empty.");
            }

            if (value < 0)
            {
                throw new ArgumentOutOfRangeException("value", "value should be a non-negative number.");
            }

            lock (mutex)
            {
                if (!metrics.ContainsKey(metricName))
                {
                    metrics.Add(metricName, 0);
                }
                metrics[metricName] += value;
            }
        }
    }
}
