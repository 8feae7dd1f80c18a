using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using CommonCode;
using MySystem.Web;
using NLog;
using Ninject;
using Ninject.Parameters;
using MiveNia;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Diagnostics;
using ServiceHost.HttpHandlers.MiveNia;
using Service.Domain;

#pragma warning disable IDE1006 // Disable warning for naming styles

/// <summary>
/// REST-ful HTTP handler to all MiveNia, versioned as V1
/// </summary>
public class ApiV1 : IHttpHandler
{
  private static Logger logger = LogManager.GetCurrentClassLogger();
  /// <summary>
  /// Resolved once, when the class is first used, and shared by every request and thread.
  /// </summary>
  private static IApplicationConfig appConfig = PccHandler.Kernel.Get<IApplicationConfig>();

  /* Thread-local deadlines, in milliseconds since 2013-01-01 UTC, that time-box
   * the work done for the current request.
   */

  /* When to give up on displaying a page interactively. */
  [ThreadStatic]
  internal static long PageInteractiveTimeoutAlarm;

  /* When to give up on a document interactively. */
  [ThreadStatic]
  internal static long DocumentInteractiveTimeoutAlarm;

  /* When to give up on obtaining a document. */
  [ThreadStatic]
  internal static long DocumentAcquisitionTimeoutAlarm;

  /* When to give up on a minor, internal operation (not obtaining the document). */
  [ThreadStatic]
  internal static long InternalOperationTimeoutAlarm;

  public ApiV1() { }

  /* HTTP Service functions */
  public void ProcessRequest(HttpContextBase context)
  {
    var serverRequestMethod = context.Request.HttpMethod;
    var requestPath = context.Request.Path;
    int serverRequestPort = context.Request.Url.Port;
    long taskid = 0L;
    // TryParse leaves 0 when the header is absent or not a number, so logging still gets a value.
    Int64.TryParse(context.Request.Headers["Drarivan-Parent-Taskid"], out taskid);
    int pid = 0;
    Int32.TryParse(context.Request.Headers["Drarivan-Parent-Pid"], out pid);
    var parentName = context.Request.Headers["Drarivan-Parent-Name"];
    var transactionId = context.Request.Headers["Drarivan-Gid"];
    logger.BeginTask(LogLevel.Info, "ProcessRequest", taskid, pid, parentName, transactionId, serverRequestMethod, requestPath, serverRequestPort);
    Stopwatch timer = new Stopwatch();
    // These stay as 404 unless a route matches or an exception sets them. The finally block always
    // reports them.
    string statusCode = "404";
    string statusDescription = "Not Found";
    string statusNumber = String.Empty;
    try
    {
      timer.Start();

      var accessKey = context.Request.Headers["Drarivan-Key"];

      // Check the URL path to see if it contains /V1/.  If it does, then depending
      // on IIS and ASP.NET settings it may be removed.  The handler's regex expressions already
      // account for no /V1/ in the URL, so strip it out if it exists.
      // Check the URL path to see if it contains /v2/, respect it if exists.
      int v1StartPos = requestPath.IndexOf("/V1/");
      // Both searches are case-sensitive. A path holding "/v1/" or "/V2/" falls through to
      // PathInfo.
      int v2StartPos = requestPath.IndexOf("/v2/");
      if (v1StartPos >= 0)
      {
        // Adding 3 keeps the slash that follows the version, so "/x/V1/Page/a/1" becomes
        // "/Page/a/1", which is the form the route patterns expect.
        requestPath = requestPath.Substring(v1StartPos + 3);
      }
      else if (v2StartPos >= 0)
      {
        requestPath = requestPath.Substring(v2StartPos + 3);
      }
      else
      {
        // With no version segment, only the part after the handler's own path is routed.
        requestPath = context.Request.PathInfo;
      }
      // Routes are tried in array order and the first match wins. A new pattern that overlaps an
      // existing one must be placed with that in mind.
      foreach (KeyValuePair<Regex, PccHandler> entry in _routes)
      {
        Match match = entry.Key.Match(requestPath);
        if (match.Success)
        {
          // The deadlines are thread-static, so they are reset for each matched request before its
          // handler runs. Otherwise the handler would see values left by an earlier request on the
          // same thread.
          InitializeGlobalTimers();
          entry.Value.ProcessRequest(context, match);
          // The status is captured here for the statistics in the finally block.
          statusCode = context.Response.StatusCode.ToString();
          statusDescription = context.Response.StatusDescription;
          statusNumber = context.Response.Headers["Drarivan-Status-Number"];
          // Returning still runs the finally block, so matched requests are counted and timed too.
          return;
        }
      }

      // The catch-all does a 404 error, unlike the routes hash above
      context.Response.StatusCode = (int)HttpStatusCode.NotFound;
      context.Response.StatusDescription = "Not Found";
      logger.Warn("End: Failed with unrecognized path (path='" + requestPath + "')");
      // The unmatched path closes its own log task.
      logger.ResSent();
      logger.EndTask();
      return;

    }
    catch (EndUserException e)
    {
      logger.Info(e, "Unable to process request");
      statusCode = e.HttpStatus.ToString();
      statusNumber = e.DrarivanErrorNumber.ToString();
      // The status is recorded before rethrowing, so the finally block counts the failure under
      // its own code.
      throw;
    }
    catch (Exception e)
    {
      logger.Error(e, "Unable to process request");
      statusCode = "500";
      throw;
    }
    finally
    {
      // This runs for matched, unmatched and failing requests alike.
      var statisticsRepository = PccHandler.Kernel.Get<IStatisticsRepository>();
      string statusKey = statusCode;
      if (!String.IsNullOrEmpty(statusNumber))
      {
        // For example, status "400" with number "12" gives the key "Counter|HttpStatus|400|12".
        // With no number it stays "Counter|HttpStatus|400".
        statusKey = statusKey + "|" + statusNumber;
      }
      statisticsRepository.AddSample(String.Format("Counter|HttpStatus|{0}", statusKey), 1d);
      if (statisticsRepository.SendingIsEnabled)
      {
        statisticsRepository.SendCounter(String.Format("HttpStatusCode.{0}", statusCode), 1);
        if (!String.IsNullOrEmpty(statusDescription))
        {
          // Each run of other characters becomes one underscore, so "Not Found" gives
          // "HttpStatusMessage.Not_Found".
          string sanitizedDescription = new Regex("[^-_a-zA-Z0-9]+").Replace(statusDescription, "_");
          statisticsRepository.SendCounter("HttpStatusMessage." + sanitizedDescription, 1);
        }
      }
      timer.Stop();
      // Added on every path, including error paths, before the exception leaves this method.
      context.Response.Headers.Add("X-Server-Chain", System.Environment.MachineName);
      context.Response.Headers.Add("X-Server-Response-Time", timer.ElapsedMilliseconds.ToString());
    }
  }

  public void OnExecutionTimeout()
  {
    // This flags the whole service, not just the request that timed out.
    PccHandler.Kernel.Get<IServiceState>().ServiceIsUnhealthy = true;
    logger.Error("This service has been marked as unhealthy due to HTTP handler execution timeout.");
  }

  /* Implementation details */
  static public void InitializeGlobalTimers()
  {
    // The epoch is 2013-01-01, matching the doc of the alarm fields. Every deadline compared
    // against these alarms must use the same epoch.
    long currentTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
    // Each alarm is an absolute deadline: now plus the configured timeout. For example, now=1000
    // and a timeout of 30000 gives 31000.
    PageInteractiveTimeoutAlarm = (long)(currentTime + appConfig.PageInteractiveTimeout);
    DocumentInteractiveTimeoutAlarm = (long)(currentTime + appConfig.DocumentInteractiveTimeout);
    DocumentAcquisitionTimeoutAlarm = (long)(currentTime + appConfig.DocumentAcquisitionTimeout);
    InternalOperationTimeoutAlarm = (long)(currentTime + appConfig.InternalOperationTimeout);
  }
  static public void AdjustGlobalTimersIfNeeded(long delayMilliseconds)
  {
    // A zero delay leaves the current deadlines exactly as they are.
    if (delayMilliseconds == 0L)
      return;

    // Deadlines are rebuilt from the current time, not extended from their old values. For
    // example, a timeout of 30000 and a delay of 5000 gives now+35000.
    long currentTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
    PageInteractiveTimeoutAlarm = (long)(currentTime + appConfig.PageInteractiveTimeout + delayMilliseconds);
    DocumentInteractiveTimeoutAlarm = (long)(currentTime + appConfig.DocumentInteractiveTimeout + delayMilliseconds);
    DocumentAcquisitionTimeoutAlarm = (long)(currentTime + appConfig.DocumentAcquisitionTimeout + delayMilliseconds);
    InternalOperationTimeoutAlarm = (long)(currentTime + appConfig.InternalOperationTimeout + delayMilliseconds);
  }

  static public string ConstructHttpMetricName(HttpContextBase context, string metricName)
  {
    // Methods not listed below keep the "Http.Unknown." prefix.
    string metricPrefix = "Http.Unknown.";
    switch (context.Request.HttpMethod)
    {
      case HttpMethods.GET:
        metricPrefix = "Http.Get.";
        break;
      case HttpMethods.PUT:
        metricPrefix = "Http.Put.";
        break;
      case HttpMethods.POST:
        metricPrefix = "Http.Post.";
        break;
      case HttpMethods.DELETE:
        metricPrefix = "Http.Delete.";
        break;
    }
    // Any path without "/V1/" is counted as v2, including paths routed from PathInfo. For example,
    // a GET on "/V1/..." with "x" gives "Http.Get.pccis_v1_x".
    string apiPrefix = context.Request.Path.IndexOf("/V1/") >= 0 ? "pccis_v1_" : "pccis_v2_";
    return metricPrefix + apiPrefix + metricName;
  }
  /* IHttpHandler interface */
  public bool IsReusable { get { return false; } }

  // This is a list of all the handlers coupled with their regular expressions that are used
  // for routing the request.
  private static KeyValuePair<Regex, PccHandler>[] _routes = {
    //
    // Get Single Page
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Page/(?<DocumentID>[^/]+)/(?<PageNumber>\d+)$"),
                new HttpGetPage()),
    //
    // Get Page Tile
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Page/(?<DocumentID>[^/]+)/(?<PageNumber>\d+)/Tile/(?<X>\d+)/(?<Y>\d+)/(?<Width>\d+)/(?<Height>\d+)$"),
                new HttpGetPageTile()),
    //
    // Page Attributes
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Page/(?<DocumentID>[^/]+)/(?<PageNumber>\d+)/Attributes$"),
                new HttpGetPageAttributes()),
    //
    // Get Thumbnail
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Page/(?<DocumentID>[^/]+)/(?<PageNumber>\d+)/(?<MaxWidth>\d+)x(?<MaxHeight>\d+)$"),
                new HttpGetThumbnail()),
    //
    // Document Attributes
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Document/(?<DocumentID>[^/]+)/Attributes$"),
                new HttpGetDocumentAttributes()),
    //
    // Document Text
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Document/(?<DocumentID>[^/]+)/(?<PageNumberStart>\d+)-(?<PageNumberEnd>\d+)/Text$"),
                new HttpDocumentText()),
    //
    // (V1, Form 2) Create View Instance (Method POST) and (V1, Form 2) Update
    // View Instance (Method PUT)
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession$"),
                new HttpPostDocument()),
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)$"),
                new HttpViewingSession()),
    //
    // (V1, Form 2) Source File
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/SourceFile$"),
                new HttpDocumentFile()),
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/sourceFile/original$"),
                new HttpDocumentFileOriginal()),
        new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/sourceFile/revised$"),
                new HttpDocumentFileRevised()),
    //
    // (V1, Form 1.3) Submit Source Reference (Method POST)
    // (V1, Form 2) Submit Source Reference (Method POST, or GET)
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/SourceRef$"),
                new HttpDocumentSourceRef()),
    //
    // (V1, Form 2) Get fileId
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/FileId$"),
                new HttpDocumentFileId()),
    //
    // (V1, Form 2) Attachments
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/Attachments$"),
                new HttpAttachments()),
    //
    // (V1, Form 2) Markup Burn
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/MarkupBurner$"),
                new HttpPostMarkupBurner()),
    //
    // (V1, Form 2) Get Markup Burner
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/MarkupBurner/(?<MarkupBurnerId>[^/]+)$"),
                new HttpGetMarkupBurner()),
    //
    // (V1, Form 2) Get Markup Burner Document
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/MarkupBurner/(?<MarkupBurnerId>[^/]+)/Document$"),
                new HttpGetMarkupBurnerDocument()),
    //
    // (V1, Form 2) Session Started Notification
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/Notification/SessionStarted$"),
                new HttpPutViewNotification()),
    //
    // (V1, Form 2) Session Stopped and Session Errored Notifications
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/Notification/SessionStopped$"),
                new HttpDocumentAbortedNotification()),
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/Notification/SessionErrored$"),
                new HttpDocumentErroredNotification()),
    //
    // (V1) Viewing Session Replacement
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/Replacement$"),
                new HttpPostViewingSessionReplacement()),
    //
    // (V1) Document Form Info
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/ViewingSession/(?<ViewingSessionId>[^/]+)/FormInfo$"),
                new HttpDocumentFormInfo()),
    //
    // (V1) License
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/License/ClientViewer$"),
                new HttpGetLicense()),
    //
    // (V1) Search Tasks
    //
    new KeyValuePair<Regex, PccHandler>(
        new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/searchTasks$"),
        new HttpPostSearchTask()),
    //
    // (V1) Document Revision Data
    //
    new KeyValuePair<Regex, PccHandler>(
        new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/revisionData$"),
        new HttpDocumentRevisionData()),
    //
    // (V1) Viewing Session Restrictions
    //
    new KeyValuePair<Regex, PccHandler>(
        new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/restrictions$"),
        new HttpGetViewingSessionRestrictions()),
    //
    // (V1) ClientFile
    //
     new KeyValuePair<Regex, PccHandler>(
        new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/clientFile([^/]*)$"),
        new HttpGetClientFile()),
    //
    // (V1) PII Detectors
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/viewingSessions/(?<ViewingSessionId>[^/]+)/piiDetectors$"),
                new HttpPostPiiDetector()),
    //
    // (V1) Service ALB-Target-Group Health
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Service/Current/Info"),
                new HttpServiceCurrentInfo()),
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Service/Current/Health$"),
                new HttpServiceCurrentHealth()),
    //
    // Private: Get Work File Id
    //
    new KeyValuePair<Regex, PccHandler>(
                new Regex(@"^/Private/getWorkFileId$"),
                new HttpPrivateGetWorkFile()),
  };
}
