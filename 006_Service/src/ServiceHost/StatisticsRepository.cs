/*
 * Keeps per-minute statistics for string IDs and can also forward metrics to a StatsD server.
 * AddSample folds each value into an accumulator for the current UTC minute, and when the minute
 * changes RotateSamples pushes that minute's dictionary into a 30-slot history.
 * GetCurrentAndRecentHistory merges the history entries whose start time falls in a requested
 * window and adds roll-up groups built from '|'-separated ID prefixes. It then turns each
 * accumulator into a sorted Metric, and LogStatistics writes the last aligned 15-minute window
 * through NLog once per window. The instance lock guards the per-minute state, while the StatsD
 * client is static and set up by the constructor.
 */
using NLog;
using Service.Domain;
using StatsdClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

internal class StatisticsRepository : IStatisticsRepository
{
    /// <summary>
    /// Guards accumulators, the start times, the history arrays and lastLoggedStartTime; AddSample,
    /// RotateSamples, LogStatistics and GetCurrentAndRecentHistory all take it.
    /// </summary>
    private object mutex = new object();
    /// <summary>
    /// Accumulators for the minute that is still open, keyed by sample ID (for example
    /// "Time|SourceDocument|Store").
    /// </summary>
    private Dictionary<string, StatisticsAccumulator> accumulators = new Dictionary<string, StatisticsAccumulator>();
    private DateTime accumulatorStartTime;

    /// <summary>
    /// Lower window bound of the last interval LogStatistics wrote, in round-trip format, used to
    /// skip writing the same window twice.
    /// </summary>
    private string lastLoggedStartTime = "";

    /// <summary>
    /// History of closed minutes with slot 0 the newest; it runs in parallel with
    /// accumulatorStartTimes, and slots stay null until enough rotations have happened. With only
    /// 30 slots, a window longer than 30 minutes cannot be fully filled.
    /// </summary>
    private Dictionary<string, StatisticsAccumulator>[] accumulatorHistory = new Dictionary<string, StatisticsAccumulator>[30];
    private DateTime[] accumulatorStartTimes = new DateTime[30];
    /// <summary>
    /// Minute of day (0..1439) the open accumulators belong to; -1 matches no real minute, so the
    /// first sample always triggers a rotation.
    /// </summary>
    private int accumulatorMinuteOfDay = -1;

    // These members are for StatsD
    static private string _statsdPrefix;
    /// <summary>
    /// Static, so every instance shares one client and each construction with a host set replaces
    /// it; null means StatsD sending is off and every Send method returns without doing anything.
    /// </summary>
    static private IStatsd _statsD = null;

    public StatisticsRepository()
    {
        // With the host variable unset or empty, no prefix or client is created and StatsD stays
        // disabled.
        var hostName = Environment.GetEnvironmentVariable("DRARIVAN_STATSD_HOST");
        if (!string.IsNullOrEmpty(hostName))
        {
            // Figure out what the 'instanceId' is - it's a number, starting at 1, that 
            // is appended to the container name. Default to 'unknown_instance'.
            var instanceId = "unknown_instance";
            var containerName = Directory.GetCurrentDirectory();
            // Takes the trailing digits of the working directory path, so a path ending in
            // "worker3" gives instance ID "3"; a path with no trailing digits keeps the default.
            var foundSomething = new Regex("([0-9]+)$").Match(containerName);
            if (foundSomething.Success)
            {
                instanceId = foundSomething.Groups[1].Value;
            }

            // Prefix our stats to be app (service) and the number we figured out above.
            _statsdPrefix = string.Format("Service.pccis_{0}.", instanceId);


            var portNumberStr = Environment.GetEnvironmentVariable("DRARIVAN_STATSD_PORT");
            var portNumber = 8125;
            // TryParse fails on a null or non-numeric value, so the port stays 8125 unless the
            // variable holds a valid integer.
            if (Int32.TryParse(portNumberStr, out var portNumberVal))
            {
                portNumber = portNumberVal;
            }

            // Configure our StatsD connection
            try
            {
                // Each UDP packet is capped at 512 bytes.
                var udp = new StatsdUDP(hostName, portNumber, udpMaxPacketSize: 512);

                _statsD = new Statsd(new Statsd.Configuration { Udp = udp });
            }
            catch (Exception ex)
            {
                // On failure _statsD stays null, so the service keeps running with StatsD sends
                // silently skipped.
                Console.WriteLine("Unable to configure StatsD: {0}", ex.ToString());
            }
        }
    }

    // Statistics collection members and methods
    public void AddSample(string id, double sample)
    {
        lock (mutex)
        {
            var now = DateTime.UtcNow;

            // Are we in a new minute?  
            int nowMinuteOfDay = now.Hour * 60 + now.Minute;
            // Comparing only the minute of day means a change of minute, hour or day is detected
            // on the next sample; rotation happens only when a sample arrives, so idle minutes
            // leave no history slot.
            if (nowMinuteOfDay != accumulatorMinuteOfDay)
            {
                // Must run before accumulatorStartTime is overwritten, because RotateSamples
                // archives the closing dictionary together with its own start time.
                RotateSamples();
                // Truncates to the start of the minute, e.g. 10:37:42.5 becomes 10:37:00 UTC.
                accumulatorStartTime = new DateTime(now.Year, now.Month, now.Day, now.Hour,
                        now.Minute, 0, DateTimeKind.Utc);
                accumulatorMinuteOfDay = nowMinuteOfDay;
            }

            StatisticsAccumulator accumulator = null;
            // Each ID gets its own accumulator on its first sample in a minute.
            if (!accumulators.TryGetValue(id, out accumulator))
            {
                accumulator = new StatisticsAccumulator();
                accumulators.Add(id, accumulator);
            }
            accumulator.AddSample(sample);
        }
    }

    /// <summary>
    /// True only when the constructor managed to create a StatsD client.
    /// </summary>
    public bool SendingIsEnabled { get { return _statsD != null; } }

    public void SendCounter(string statName, int value)
    {
        if (_statsD != null)
        {
            // Counters and timers are sent with sample rate 1.0, so every call is submitted rather
            // than sampled.
            _statsD.Send<StatsdClient.MetricTypes.Counting>(BuildFullStatsdStatName(statName), value, 1.0);
        }
    }

    public void SendTimer(string statName, int milliseconds)
    {
        if (_statsD != null)
        {
            _statsD.Send<StatsdClient.MetricTypes.Timing>(BuildFullStatsdStatName(statName), milliseconds, 1.0);
        }
    }

    public void SendGauge(string statName, double gauge)
    {
        if (_statsD != null)
        {
            _statsD.Send<StatsdClient.MetricTypes.Gauge>(BuildFullStatsdStatName(statName), gauge);
        }
    }

    public void SendHistogram(string statName, int value)
    {
        if (_statsD != null)
        {
            _statsD.Send<StatsdClient.MetricTypes.Histogram>(BuildFullStatsdStatName(statName), value);
        }
    }

    /// <summary>
    /// Prepends the per-instance prefix, e.g. "Requests" becomes "&lt;prefix&gt;Requests"; reached
    /// only when _statsD is set, so the prefix has been built by then.
    /// </summary>
    private static string BuildFullStatsdStatName(string statName)
    {
        return _statsdPrefix + statName;
    }


    /// <summary>
    /// Shifts the history one slot older and archives the open minute; the entry in the last slot
    /// is dropped.
    /// </summary>
    private void RotateSamples()
    {
        // Callers such as AddSample already hold this lock, and C# locks are re-entrant, so taking
        // it again does not block.
        lock (mutex)
        {
            // Walks from the back so each slot is copied before it is overwritten; walking forward
            // would copy slot 0 into every slot.
            for (int i = accumulatorHistory.Length - 2; i >= 0; --i)
            {
                accumulatorHistory[i + 1] = accumulatorHistory[i];
                accumulatorStartTimes[i + 1] = accumulatorStartTimes[i];
            }
            accumulatorHistory[0] = accumulators;
            accumulatorStartTimes[0] = accumulatorStartTime;
            // A new dictionary is used so that the archived one is no longer written by AddSample.
            accumulators = new Dictionary<string, StatisticsAccumulator>();
        }
    }

    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public void LogStatistics()
    {
        // Asks for the last complete aligned 15-minute window (current minute excluded) with
        // roll-up groups included.
        Metrics stats = GetCurrentAndRecentHistory(15, true, false, true);

        // remove dup log entries
        lock (mutex)
        {
            // A call later in the same window returns the same lower bound, so it writes nothing.
            if (stats.startTime == lastLoggedStartTime) return;
            lastLoggedStartTime = stats.startTime;
        }

        // write the interval into the log file
        // FORMAT: unit|id,count,avg,stddev,min,max,sum,sumOfSquares
        var loggedData = new List<string>();
        foreach (var metric in stats.metrics)
        {
            // E.g. key "Time|SourceDocument|Store" becomes
            // "ms|SourceDocument|Store,count,avg,stddev,min,max,sum,sumOfSquares".
            loggedData.Add(metric.unit + "|" + metric.id + "," +
                metric.count + "," + metric.average + "," +
                metric.standardDeviation + "," + metric.min + "," +
                metric.max + "," + metric.sum + "," + metric.sumOfSquares);
        }

        foreach (var loggedDatum in loggedData)
        {
            logger.Info(loggedDatum);
        }
    }


    /// <summary>
    /// Collects the minutes whose start time lies in [endTime, startTime), where endTime is the
    /// earlier bound despite its name, merges them per ID, optionally adds prefix groupings and
    /// returns them as Metrics sorted by unit and ID. The lower bound is reported as the result's
    /// startTime and the upper as its endTime.
    /// </summary>
    public Metrics GetCurrentAndRecentHistory(int minutes, bool aligned,
        bool includeCurrent, bool createGroupings)
    {
        var collectedSamples = new Dictionary<string, StatisticsAccumulator>();

        DateTime endTime;
        DateTime startTime;

        lock (mutex)
        {
            startTime = this.accumulatorStartTime;

            if (aligned)
            {
                // The reference point falls at midnight and a day holds a whole number of
                // 15-minute blocks, so with minutes = 15 and an open minute of 10:37 the remainder
                // is 7 and startTime moves back to 10:30.
                TimeSpan span = startTime - new DateTime(2013, 1, 1);
                int timeSinceAligned = (int)span.TotalMinutes % minutes;
                startTime = startTime.AddMinutes(-timeSinceAligned);
            }
            // The lower bound is minutes earlier than the upper bound; in the example above it is
            // 10:15, so the window covers 10:15 through 10:29.
            endTime = startTime.Subtract(new TimeSpan(0, minutes, 0));

            if (includeCurrent)
            {
                // Including the open minute moves the upper bound one minute past it, so closed
                // minutes after an aligned boundary are included as well.
                startTime = this.accumulatorStartTime.AddMinutes(1);

                AddSamplesToCollection(collectedSamples, this.accumulators);
            }

            // Slots are filtered by their stored start time rather than by index, because minutes
            // without samples leave no slot and the indices do not map to fixed times.
            for (int i = 0; i < this.accumulatorHistory.Length; ++i)
            {
                var samples = this.accumulatorHistory[i];
                if (samples != null)
                {
                    var sampleTime = this.accumulatorStartTimes[i];
                    if (sampleTime >= endTime && sampleTime < startTime)
                    {
                        AddSamplesToCollection(collectedSamples, samples);
                    }
                }
            }
        }

        // Runs outside the lock because collectedSamples holds only accumulators created in this
        // call.
        if (createGroupings)
        {
            var groupingSamples = new Dictionary<string, StatisticsAccumulator>();
            // Groupings go into a separate dictionary first so that collectedSamples is not
            // modified while AddGroupingsToCollection enumerates it.
            AddGroupingsToCollection(groupingSamples, collectedSamples);
            AddSamplesToCollection(collectedSamples, groupingSamples);
        }

        var returnedStatistics = new Metrics();
        returnedStatistics.metrics = new List<Metric>();
        returnedStatistics.startTime = endTime.ToString("o", CultureInfo.InvariantCulture);
        returnedStatistics.endTime = startTime.ToString("o", CultureInfo.InvariantCulture);

        foreach (var sample in collectedSamples)
        {
            var metric = new Metric();
            // Text before the first '|' is the unit and the rest is the ID; a key with no '|',
            // such as a roll-up "Time", becomes unit "time" with an empty ID.
            int pipeIndex = sample.Key.IndexOf('|');
            if (pipeIndex > -1)
            {
                metric.unit = sample.Key.Substring(0, pipeIndex);
                metric.id = sample.Key.Substring(pipeIndex + 1);
            }
            else
            {
                metric.unit = sample.Key;
                metric.id = "";
            }
            // Units are lower-cased before renaming, so "Time" and "time" both become "ms" and
            // "PageCount" becomes "pages".
            metric.unit = metric.unit.ToLowerInvariant();
            if (metric.unit == "time")
            {
                metric.unit = "ms";
            }
            else if (metric.unit == "pagecount")
            {
                metric.unit = "pages";
            }
            metric.count = sample.Value.CountOfSamples;
            metric.average = sample.Value.ComputeMean();
            metric.standardDeviation = sample.Value.ComputeStandardDeviation();
            metric.min = sample.Value.MinimumSample;
            metric.max = sample.Value.MaximumSample;
            metric.sum = sample.Value.SumOfSamples;
            metric.sumOfSquares = sample.Value.SumOfSquaredSamples;

            returnedStatistics.metrics.Add(metric);
        }

        // sort metrics
        returnedStatistics.metrics.Sort(MetricComparer);

        return returnedStatistics;
    }

    /// <summary>
    /// Orders by unit, then by ID, with culture-sensitive string comparison; within a unit, the
    /// roll-up with an empty ID sorts first.
    /// </summary>
    private static int MetricComparer(Metric a, Metric b)
    {
        if (a.unit == b.unit)
        {
            return String.Compare(a.id, b.id);
        }

        return String.Compare(a.unit, b.unit);
    }

    private void AddGroupingsToCollection(Dictionary<string, StatisticsAccumulator> collectionToReceiveGroupings,
        Dictionary<string, StatisticsAccumulator> collection)
    {
        // An ID is made of groups separated by '|'. Each proper prefix of
        // groups forms a grouping that combines the statistics of all IDs
        // sharing that prefix.

        foreach (var sample in collection)
        {
            // parse out the sample id into groups
            var groups = sample.Key.Split('|');
            // Starts at 1 and stops before groups.Length, so the full key is never added as its
            // own group: "Time|SourceDocument|Store" gives "Time" and "Time|SourceDocument", and a
            // key with no '|' gives none.
            for (int endGroup = 1; endGroup < groups.Length; ++endGroup)
            {
                // create an ID that consists of groups zero through endGroup - 1
                string id = String.Join("|", groups, 0, endGroup);

                AddSampleToCollection(collectionToReceiveGroupings, id, sample.Value);
            }
        }
    }

    private void AddSamplesToCollection(Dictionary<string, StatisticsAccumulator> collectionToReceiveSamples,
        Dictionary<string, StatisticsAccumulator> additionalSamples)
    {
        foreach (var sample in additionalSamples)
        {
            AddSampleToCollection(collectionToReceiveSamples, sample.Key, sample.Value);
        }
    }

    /// <summary>
    /// Merges one accumulator into the target under id, creating a fresh accumulator for an ID not
    /// yet present, so the target never holds the source's own accumulator objects.
    /// </summary>
    private void AddSampleToCollection(Dictionary<string, StatisticsAccumulator> collectionToReceiveSample,
        string id, StatisticsAccumulator additionalSample)
    {
        StatisticsAccumulator accumulator = null;
        if (!collectionToReceiveSample.TryGetValue(id, out accumulator))
        {
            accumulator = new StatisticsAccumulator();
            collectionToReceiveSample.Add(id, accumulator);
        }

        accumulator.AddAccumulator(additionalSample);
    }
}
