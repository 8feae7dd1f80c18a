/*
 * Times one unit of work from Begin until Dispose, then records the elapsed milliseconds in the
 * statistics repository. The sample goes under the main id, under a failed or succeeded variant of
 * the failable id, and optionally to a named timer metric and a viewing session's effort total.
 * The timer also reports its start, its labelling and its end to the task repositories, and
 * external tasks join and leave the current-task list. All mutable fields are read and written
 * under one mutex, which is initialized before the constructor body runs even though it is
 * declared last.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using NLog;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

internal class StatisticsTimer : IDisposable, IStatisticsTimer
{
  private static Logger logger = LogManager.GetCurrentClassLogger();

  private readonly IStatisticsRepository statisticsRepository;
  private readonly ITaskRepository taskRepository;
  private readonly ICurrentTaskRepository currentTaskRepository;
  private string id;
  private string failableId;
  private bool failed;
  private Stopwatch stopwatch;
  private string taskName;
  private string taskParameters;
  private string metricName;
  private bool isExternalTask;
  private ViewingSession associatedViewingSession;

  public StatisticsTimer(IStatisticsRepository statisticsRepository, ITaskRepository taskRepository, ICurrentTaskRepository currentTaskRepository)
  {
    this.statisticsRepository = statisticsRepository;
    this.taskRepository = taskRepository;
    this.currentTaskRepository = currentTaskRepository;
  }

  public string Id
  {
    get { lock (mutex) { return this.id; } }
    set { lock (mutex) { this.id = value; } }
  }

  public string FailableId
  {
    get { lock (mutex) { return this.failableId; } }
    set { lock (mutex) { this.failableId = value; } }
  }

  public string TaskName
  {
    get { lock (mutex) { return this.taskName; } }
    set { lock (mutex) { this.taskName = value; } }
  }

  public string MetricName
  {
    get { lock (mutex) { return this.metricName; } }
    set { lock (mutex) { this.metricName = value; } }
  }

  public string TaskParameters
  {
    get { lock (mutex) { return this.taskParameters; } }
    set { lock (mutex) { this.taskParameters = value; } }
  }

  public void Begin(string id)
  {
    var newStopwatch = new Stopwatch();
    lock (mutex)
    {
      this.id = id;
      this.stopwatch = newStopwatch;
      this.stopwatch.Start();
      this.taskRepository.TaskHasStarted(this);
    }
  }

  public void Begin(string id, string failableId)
  {
    var newStopwatch = new Stopwatch();
    lock (mutex)
    {
      this.id = id;
      this.failableId = failableId;
      // With a failable id the outcome starts as failed, so the work counts as succeeded only if
      // LabelAsSuccessful is called before Dispose.
      this.failed = true;
      this.stopwatch = newStopwatch;
      this.stopwatch.Start();
      this.taskRepository.TaskHasStarted(this);
    }
  }

  /// <summary>
  /// Appends the suffix to both ids, for example "Time|Render" with "|Png" becomes
  /// "Time|Render|Png"; it does nothing when no id has been set by Begin.
  /// </summary>
  public void RefineId(string idSuffix)
  {
    lock (mutex)
    {
      if (!String.IsNullOrEmpty(id))
      {
        id += idSuffix;
        if (!String.IsNullOrEmpty(failableId)) failableId += idSuffix;
      }
    }
  }

  public void Dispose()
  {
    lock (mutex)
    {
      if (isExternalTask) currentTaskRepository.Remove(this);
      // Samples are added only if Begin started the stopwatch and it is still running, so a second
      // Dispose adds no duplicate samples, although it still reports the task ended again.
      if (this.stopwatch != null && stopwatch.IsRunning)
      {
        this.stopwatch.Stop();
        this.statisticsRepository.AddSample(id, this.stopwatch.ElapsedMilliseconds);
        if (!String.IsNullOrEmpty(failableId))
        {
          if (failed) this.statisticsRepository.AddSample("Time|Failed|" + failableId, this.stopwatch.ElapsedMilliseconds);
          else this.statisticsRepository.AddSample("Time|Succeeded|" + failableId, this.stopwatch.ElapsedMilliseconds);
        }
        if (!String.IsNullOrEmpty(metricName)) this.statisticsRepository.SendTimer(metricName, (int)this.stopwatch.ElapsedMilliseconds);
        if (associatedViewingSession != null) associatedViewingSession.AccumulateEffort(this.stopwatch.ElapsedMilliseconds);
      }
      this.taskRepository.TaskHasEnded(this);
    }
  }

  public void LabelAsExternalTask(String taskName, string taskParameters, String metricName)
  {
    lock (mutex)
    {
      this.taskName = taskName;
      this.taskParameters = taskParameters;
      this.isExternalTask = true;
      // An empty metric name leaves any earlier metric name unchanged; otherwise the stored name
      // gets the "Task." prefix, which is later sent as a timer on Dispose.
      if (!String.IsNullOrEmpty(metricName)) this.metricName = "Task." + metricName;
      taskRepository.MarkTaskAsExternal(this);
      // Registered as a current task here and removed again in Dispose through the isExternalTask
      // flag.
      currentTaskRepository.Add(this);
    }
  }

  public void LabelAsInternalTask(String taskName, string taskParameters, String metricName)
  {
    lock (mutex)
    {
      this.taskName = taskName;
      this.taskParameters = taskParameters;
      if (!String.IsNullOrEmpty(metricName)) this.metricName = "Task." + metricName;
      taskRepository.MarkTaskAsInternal(this);
    }
  }

  public void LabelAsSuccessful()
  {
    lock (mutex)
    {
      this.failed = false;
    }
  }

  public void AssociateWithViewingSession(ViewingSession viewingSession)
  {
    logger.Info("Session: {0}", viewingSession.Id);
    lock (mutex)
    {
      associatedViewingSession = viewingSession;
    }
  }

  public double GetElapsedSeconds()
  {
    lock (mutex)
    {
      // Returns elapsed time while timing is in progress, for example 1500 ms gives 1.5 seconds,
      // and returns 0 once Dispose has stopped the stopwatch.
      if (stopwatch.IsRunning) return 0.001 * stopwatch.ElapsedMilliseconds;
      return 0.0;
    }
  }

  private object mutex = new object();
}
