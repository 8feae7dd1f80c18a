/*
 * Runs the service's periodic housekeeping on a shared schedule, using a notional clock in seconds
 * built from the current UTC time plus a random per-instance offset. Each call to
 * TestAndPerformMaintenance divides that clock by each operation's period and runs the operation
 * when the quotient (its bucket) changes. Each operation resolves its repository or service from
 * PccHandler.Kernel and is wrapped in an IStatisticsTimer so that its duration is sampled. The
 * bucket fields and the re-entrance counter are static, so they are shared by every instance in
 * the process, while the clock offset belongs to each instance.
 */
using CommonCode;
using NLog;
using Ninject;
using ServiceHost.HttpHandlers.MiveNia;
using Service.Domain;
using System;
using System.Net;
using System.Threading;

/// <summary>
/// Callers are expected to invoke TestAndPerformMaintenance repeatedly; how often it runs only
/// bounds how late an operation can be, because operations fire on bucket changes rather than on
/// elapsed time since the last call.
/// </summary>
public class PeriodicMaintenance
{
  private static Logger logger = LogManager.GetCurrentClassLogger();

  /// <summary>
  /// Periods in seconds, one per operation. For example, with period 300 a clock value of 1,000,190
  /// falls in bucket 3333 and 1,000,210 in bucket 3334, so a call at the second value runs the
  /// statistics pass.
  /// </summary>
  private const int secondsPerStatisticsOperation = 300;
  private const int secondsPerRecentDocumentOperation = 899;
  private const int secondsPerHistoricalLogItemsOperation = 898;
  private const int secondsPerHistoricalTaskOperation = 300;
  private const int secondsPerHeartbeatOperation = 59;
  private const int secondsPerExpireViewingSessionsOperation = 118;
  private const int secondsPerExpireDocumentsOperation = 296;
  private const int secondsPerCacheCleanupOperation = 294;
  private const int secondsPerFullCacheCleanupOperation = 86099;
  private const int secondsPerLicenseServiceValidation = 86100;
  private const int secondsPerEnvironmentLogOperation = 43199;
  private const int secondsPerProcessStatusLogOperation = 113;

  /// <summary>
  /// Last bucket seen for each operation; -1 means no bucket has been recorded yet, which most
  /// operations use to skip running on the very first call.
  /// </summary>
  private static int statisticsTimeStamp = -1;
  private static int recentDocumentTimeStamp = -1;
  private static int historicalLogItemsTimeStamp = -1;
  private static int historicalTasksTimeStamp = -1;
  private static int heartbeatTimeStamp = -1;
  private static int expireViewingSessionsTimeStamp = -1;
  private static int expireDocumentsTimeStamp = -1;
  private static int cacheCleanupTimeStamp = -1;
  private static int fullCacheCleanupTimeStamp = -1;
  private static int environmentLogTimeStamp = -1;
  private static int processStatusLogTimeStamp = -1;
  private static int licenseValidationServiceTimeStamp = -1;

  /// <summary>
  /// Count of callers currently inside TestAndPerformMaintenance, changed only through Interlocked
  /// so that overlapping calls are detected across threads.
  /// </summary>
  private static int concurrentEntrances = 0;
  /// <summary>
  /// Cleared only after the start-up license check and start counters succeed, so an exception
  /// there makes the next call try again.
  /// </summary>
  private static bool applicationIsStarting = true;


  /// <summary>
  /// Added to the notional clock so that bucket boundaries for this instance are shifted by up to
  /// 604799 seconds.
  /// </summary>
  private int randomTimeOffset;


  public event EventHandler ProcessStatusLogged = (a, b) => { };

  public PeriodicMaintenance()
  {
    var random = new Random();
    // Random.Next() is never negative, so the remainder is in the range 0 to 604799.
    randomTimeOffset = random.Next() % 604800;
  }

  public void TestAndPerformMaintenance()
  {
    try
    {
      // Only the first concurrent caller proceeds; any other caller logs and returns, and the
      // finally block still decrements for it, so the counter returns to its previous value either
      // way.
      if (Interlocked.Increment(ref concurrentEntrances) > 1)
      {
        logger.Warn("Execution of periodic maintenance has overlapped");
        return;
      }

      // Runs once per process, before any scheduled work, on the first call that is not
      // overlapping.
      if (applicationIsStarting)
      {
        PerformLicenseValidation();
        var statisticsRepository = PccHandler.Kernel.Get<IStatisticsRepository>();
        statisticsRepository.AddSample("Counter|ServiceStarted", 1);
        statisticsRepository.SendCounter("Start", 1);
        applicationIsStarting = false;
      }

      // First compute the periodic operation timestamps

      var notionalClock = (int)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalSeconds + randomTimeOffset;

      // The notional clock is whole seconds since a fixed epoch plus randomTimeOffset. Unlike the
      // later checks, the environment log, process status log and heartbeat have no -1 guard, so
      // they run on the very first call as well. The checks run in a fixed order, and an exception
      // in one skips every later check and leaves its own bucket unchanged, so it is attempted
      // again on the next call.
      var newEnvironmentLogTimeStamp = notionalClock / secondsPerEnvironmentLogOperation;
      if (newEnvironmentLogTimeStamp != environmentLogTimeStamp)
      {
        LogEnvironment();
        environmentLogTimeStamp = newEnvironmentLogTimeStamp;
      }

      var newProcessStatusLogTimeStamp = notionalClock / secondsPerProcessStatusLogOperation;
      if (newProcessStatusLogTimeStamp != processStatusLogTimeStamp)
      {
        LogProcessStatus();
        processStatusLogTimeStamp = newProcessStatusLogTimeStamp;
      }

      var newHeartbeatTimeStamp = notionalClock / secondsPerHeartbeatOperation;
      if (newHeartbeatTimeStamp != heartbeatTimeStamp)
      {
        GenerateHeartbeat();
        heartbeatTimeStamp = newHeartbeatTimeStamp;
      }

      var newStatisticsTimeStamp = notionalClock / secondsPerStatisticsOperation;
      if (newStatisticsTimeStamp != statisticsTimeStamp)
      {
        // On the first call the bucket is only recorded, so the first statistics pass happens at
        // the next boundary, at most 300 seconds later, rather than at start-up.
        if (statisticsTimeStamp != -1) PerformStatisticsMaintenance();
        statisticsTimeStamp = newStatisticsTimeStamp;
      }

      var newRecentDocumentTimeStamp = notionalClock / secondsPerRecentDocumentOperation;
      if (newRecentDocumentTimeStamp != recentDocumentTimeStamp)
      {
        if (recentDocumentTimeStamp != -1) PerformRecentDocumentsMaintenance();
        recentDocumentTimeStamp = newRecentDocumentTimeStamp;
      }

      var newHistoricalLogItemsTimeStamp = notionalClock / secondsPerHistoricalLogItemsOperation;
      if (newHistoricalLogItemsTimeStamp != historicalLogItemsTimeStamp)
      {
        if (historicalLogItemsTimeStamp != -1) PerformHistoricalLogItemsMaintenance();
        historicalLogItemsTimeStamp = newHistoricalLogItemsTimeStamp;
      }

      var newHistoricalTasksTimeStamp = notionalClock / secondsPerHistoricalTaskOperation;
      if (newHistoricalTasksTimeStamp != historicalTasksTimeStamp)
      {
        if (historicalTasksTimeStamp != -1) PerformHistoricalTasksMaintenance();
        historicalTasksTimeStamp = newHistoricalTasksTimeStamp;
      }

      var newExpireViewingSessionsTimeStamp = notionalClock / secondsPerExpireViewingSessionsOperation;
      if (newExpireViewingSessionsTimeStamp != expireViewingSessionsTimeStamp)
      {
        if (expireViewingSessionsTimeStamp != -1) PerformExpireViewingSessionsMaintenance();
        expireViewingSessionsTimeStamp = newExpireViewingSessionsTimeStamp;
      }

      var newExpireDocumentsTimeStamp = notionalClock / secondsPerExpireDocumentsOperation;
      if (newExpireDocumentsTimeStamp != expireDocumentsTimeStamp)
      {
        if (expireDocumentsTimeStamp != -1) PerformExpireDocumentsMaintenance();
        expireDocumentsTimeStamp = newExpireDocumentsTimeStamp;
      }

      var newCacheCleanupTimeStamp = notionalClock / secondsPerCacheCleanupOperation;
      if (newCacheCleanupTimeStamp != cacheCleanupTimeStamp)
      {
        if (cacheCleanupTimeStamp != -1) PerformCacheCleanupMaintenance();
        cacheCleanupTimeStamp = newCacheCleanupTimeStamp;
      }

      var newFullCacheCleanupTimeStamp = notionalClock / secondsPerFullCacheCleanupOperation;
      if (newFullCacheCleanupTimeStamp != fullCacheCleanupTimeStamp)
      {
        if (fullCacheCleanupTimeStamp != -1) PerformFullCacheCleanupMaintenance();
        fullCacheCleanupTimeStamp = newFullCacheCleanupTimeStamp;
      }

      var newLicenseValidationServiceTimeStamp = notionalClock / secondsPerLicenseServiceValidation;
      if (newLicenseValidationServiceTimeStamp != licenseValidationServiceTimeStamp)
      {
        // The license is already validated at start-up, so the -1 guard keeps the first scheduled
        // check from repeating it immediately.
        if (licenseValidationServiceTimeStamp != -1) PerformLicenseValidation();
        licenseValidationServiceTimeStamp = newLicenseValidationServiceTimeStamp;
      }
    }
    catch (Exception e)
    {
      // Any failure is logged and swallowed, so the caller's loop keeps running; the operations
      // not yet reached in this call wait for a later call.
      logger.Error(e, "Periodic maintenance failed");
    }
    finally
    {
      // Runs for both the overlapping return and normal completion, balancing the increment made
      // on entry.
      Interlocked.Decrement(ref concurrentEntrances);
    }
  }

  /// <summary>
  /// Writes one log line per runtime, host and configuration value; the version, runtime and
  /// operating system strings come from the same record the heartbeat sends.
  /// </summary>
  private void LogEnvironment()
  {
    var heartbeatInfo = CreateHeartbeatInfo();
    logger.Info("PCCIS version: {0}", heartbeatInfo.pccisVersion);
    logger.Info("PCCIS file system location: {0}", MiveNia.ApplicationConfig.AppPath);
    logger.Info(".NET runtime version: {0}", heartbeatInfo.runtimeVersion);
    logger.Info("Operating system version: {0}", heartbeatInfo.operatingSystem);
    logger.Info("Operating system platform: {0}", (int)System.Environment.OSVersion.Platform);
    logger.Info("Machine name: {0}", Environment.MachineName);
    logger.Info("Processor count: {0}", Environment.ProcessorCount);

    // Only the minimum counts are needed here; they are logged next to the maximum counts as
    // minimum/maximum pairs for worker and I/O completion threads.
    int dummy1, dummyMinIocpThreads;
    ThreadPool.GetMinThreads(out dummy1, out dummyMinIocpThreads);

    int threadPoolMaxThreads, threadPoolMaxIocpThreads;
    ThreadPool.GetMaxThreads(out threadPoolMaxThreads, out threadPoolMaxIocpThreads);

    logger.Info("Thread pool size: ({0}/{1}, {2}/{3})", dummy1, dummyMinIocpThreads, threadPoolMaxThreads, threadPoolMaxIocpThreads);

    var applicationConfig = PccHandler.Kernel.Get<MiveNia.IApplicationConfig>();
    logger.Info("PCCIS Encrypt Page Content: {0}", applicationConfig.EncryptPageContent.ToString());
    logger.Info("PCC working temp folder: {0}", applicationConfig.WorkingTempFolder);
    logger.Info("PCC PDF Conversion Service URI: {0}", applicationConfig.PdfConversionServicerUri);
    logger.Info("PCC PDF Conversion Service temp folder: {0}", applicationConfig.ConversionServiceTempFolder);
    logger.Info("PCC Vector Conversion Service URI: {0}", applicationConfig.VectorConversionServicerUri);
    logger.Info("PCC Vector Conversion Service temp folder: {0}", applicationConfig.ConversionServiceTempFolder);
    logger.Info("PCC Raster Imaging Conversion Service URI: {0}", applicationConfig.RasterConversionServicerUri);
    logger.Info("PCC Raster Imaging Conversion Service temp folder: {0}", applicationConfig.ConversionServiceTempFolder);
    logger.Info("PCC Work File Service URI: {0}", applicationConfig.WorkFileServicerUri);
    logger.Info("PCCIS source document folder: {0}", applicationConfig.SourceDocumentFolder);
    logger.Info("PCCIS group state folder: {0}", applicationConfig.GroupStateFolder);
    logger.Info("PCCIS user document folder: {0}", applicationConfig.UserDocumentFolder);
    logger.Info("PCCIS Cache Expiration Period: {0} seconds", applicationConfig.CacheExpirationPeriodSeconds);
    logger.Info("PCCIS Viewing Session Timeout: {0} seconds", applicationConfig.ViewingSessionTimeoutSeconds);
    logger.Info("PCCIS Page Interactive Timeout: {0} milliseconds", applicationConfig.PageInteractiveTimeout);
    logger.Info("PCCIS Document Interactive Timeout: {0} milliseconds", applicationConfig.DocumentInteractiveTimeout);
    logger.Info("PCCIS Document Acquisition Timeout: {0} milliseconds", applicationConfig.DocumentAcquisitionTimeout);
    logger.Info("PCCIS Internal Operation Timeout: {0} milliseconds", applicationConfig.InternalOperationTimeout);
    logger.Info("PCCIS Enable Source Document Download: {0}", applicationConfig.CanDownloadDocument);
    if (applicationConfig.ServerIsStandAlone) logger.Info("PCCIS is running in {0} mode, with {1} sessions", applicationConfig.ServerIsStandAlone ? "stand-alone" : "group", applicationConfig.ResourcesAreStoredInRam ? "transient" : "persistent");
    // Logged as a warning only when the process-wide outgoing connection limit is below 100.
    if (ServicePointManager.DefaultConnectionLimit < 100) logger.Warn("Outgoing http connection limit: {0} connections", ServicePointManager.DefaultConnectionLimit);
  }

  /// <summary>
  /// Logs each line of a text file, replacing tabs with spaces and removing stray carriage returns
  /// and newlines. Any error, such as a missing file, is swallowed so that process status logging
  /// continues.
  /// </summary>
  private void LogFileContent(string fileName)
  {
    try
    {
      using (System.IO.TextReader procStatusFile = new System.IO.StreamReader(fileName))
      {
        string line = procStatusFile.ReadLine();
        while (line != null)
        {
          logger.Info("{0}", line.Replace("\r", "").Replace("\n", "").Replace("\t", " "));
          line = procStatusFile.ReadLine();
        }
      }
    }
    catch (Exception) { /* best efforts */ }
  }

  /// <summary>
  /// Dumps the process's own proc entries line by line, then the currently available thread pool
  /// threads.
  /// </summary>
  private void LogProcessStatusOnLinux()
  {
    LogFileContent("/proc/self/status");
    LogFileContent("/proc/self/stat");

    int availableWorkerThreads, availableIocpThreads;
    ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableIocpThreads);

    logger.Info("Thread pool, available threads : ({0}/{1})", availableWorkerThreads, availableIocpThreads);
  }

  /// <summary>
  /// Only thread pool availability is logged here, because the proc files read on other platforms
  /// are not used on this path.
  /// </summary>
  private void LogProcessStatusOnWindows()
  {
    int availableWorkerThreads, availableIocpThreads;
    ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableIocpThreads);
    logger.Info("Thread pool, available threads : ({0}/{1})", availableWorkerThreads, availableIocpThreads);
  }

  private void LogProcessStatus()
  {
    // Treats Unix, MacOSX or the raw platform value 128 as the proc-file path; every other
    // platform takes the thread-pool-only path.
    var isLinuxOs = System.Environment.OSVersion.Platform == PlatformID.Unix || System.Environment.OSVersion.Platform == PlatformID.MacOSX || (int)System.Environment.OSVersion.Platform == 128;
    try
    {
      logger.BeginTask(LogLevel.Info, "Log process status");
      if (isLinuxOs)
        LogProcessStatusOnLinux();
      else
        LogProcessStatusOnWindows();
    }
    catch (Exception e)
    {
      logger.Error(e, "Unable to read process status");
    }
    // Placed after the try/catch so that the task opened by BeginTask is closed even when reading
    // fails.
    logger.EndTask();
  }

  /// <summary>
  /// Runs the statistics and recent-document passes immediately, bypassing the bucket schedule and
  /// without the overlap guard.
  /// </summary>
  public void PerformAllMaintenance()
  {
    PerformStatisticsMaintenance();
    PerformRecentDocumentsMaintenance();
  }

  /// <summary>
  /// Resolves the repository on each call and writes a fresh instance record for this machine,
  /// timed under its own metric id.
  /// </summary>
  public void GenerateHeartbeat()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|Heartbeat");
      var info = CreateHeartbeatInfo();
      var pccisInfoRepository = PccHandler.Kernel.Get<IPccisInfoRepository>();
      pccisInfoRepository.WriteHeartbeat(info);
    }
  }

  /// <summary>
  /// Describes this process by machine name, operating system string, the version of this assembly
  /// and the runtime version.
  /// </summary>
  private PccisInstanceInfoInternal CreateHeartbeatInfo()
  {
    var info = new PccisInstanceInfoInternal
    {
      instanceId = Environment.MachineName,
      operatingSystem = Environment.OSVersion.ToString(),
      pccisVersion = this.GetType().Assembly.GetName().Version.ToString(),
      runtimeVersion = Environment.Version.ToString()
    };
    return info;
  }

  public void PerformStatisticsMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|Statistics");
      logger.BeginTask(LogLevel.Info, "Report Statistics");
      var statisticsRepository = PccHandler.Kernel.Get<IStatisticsRepository>();
      statisticsRepository.LogStatistics();
      logger.EndTask();
    }
  }

  public void PerformRecentDocumentsMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|HistoricalViewingSessions");
      var recentDocumentRepository = PccHandler.Kernel.Get<IRecentDocumentRepository>();
      // Removes recent-document entries older than three hours before now (UTC).
      recentDocumentRepository.RemoveOldDocuments(DateTime.UtcNow - new TimeSpan(3, 0, 0));
    }
  }

  public void PerformHistoricalLogItemsMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|HistoricalErrors");
      var historicalLogItemRepository = PccHandler.Kernel.Get<IHistoricalLogItemRepository>();
      // Keeps only the last twenty minutes of historical log items.
      historicalLogItemRepository.DeleteOldLogItems(DateTime.UtcNow - new TimeSpan(0, 20, 0));
    }
  }

  public void PerformHistoricalTasksMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|HistoricalTasks");
      var historicalTaskRepository = PccHandler.Kernel.Get<IHistoricalTaskRepository>();
      // Keeps only the last five minutes of historical tasks.
      historicalTaskRepository.DeleteOldItems(DateTime.UtcNow - new TimeSpan(0, 5, 0));
    }
  }

  private void PerformExpireViewingSessionsMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|ExpireViewingSessions");
      logger.BeginTask(LogLevel.Info, "Expire Old Viewing Sessions");
      var viewingSessionService = PccHandler.Kernel.Get<IViewingSessionService>();
      viewingSessionService.ExpireOldSessions();
      logger.EndTask();
    }
  }

  private void PerformExpireDocumentsMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|ExpireDocuments");
      logger.BeginTask(LogLevel.Info, "Expire Old Documents");
      var documentService = PccHandler.Kernel.Get<IDocumentService>();
      documentService.ExpireOldDocuments();
      logger.EndTask();
    }
  }

  private void PerformCacheCleanupMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|DeleteViewingSessions");
      logger.BeginTask(LogLevel.Info, "Delete Old Viewing Sessions");
      var viewingSessionService = PccHandler.Kernel.Get<IViewingSessionService>();
      // Runs every 294 seconds and deletes sessions that are already expired, while the pass at
      // 374 every 118 seconds marks old sessions as expired.
      viewingSessionService.DeleteOldExpiredSessions();
      logger.EndTask();
    }
  }

  private void PerformFullCacheCleanupMaintenance()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|CleanUpCache");
      logger.BeginTask(LogLevel.Info, "Cache Cleanup");
      var viewingSessionService = PccHandler.Kernel.Get<IViewingSessionService>();
      // Runs on the 86099-second period, the longest cache pass, and asks the viewing session
      // service to remove old temporary files.
      viewingSessionService.DeleteOldTempFiles();
      logger.EndTask();
    }
  }

  private bool PerformLicenseValidation()
  {
    using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
    {
      statisticsTimer.Begin("Time|Maintenance|LicenseValidation");
      logger.BeginTask(LogLevel.Info, "Check License Server");
      // Passes true to the verification call; the result is returned to the caller and the elapsed
      // time is sampled under the license validation metric.
      var operationResult = PccHandler.PccLicenseVerification.VerifyLicenseIsValid(true);
      logger.EndTask();
      return operationResult;
    }
  }
}
