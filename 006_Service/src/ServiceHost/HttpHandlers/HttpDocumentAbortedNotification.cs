/*
 * Handles the client's notices that a viewing session has stopped or errored, with two
 * near-identical handlers that differ in default messages, timer and metric names, and the
 * repository call they make. Each reads the whole request body as JSON abort parameters, fills an
 * empty body or blank messages with fixed defaults, and labels the timer with the session id and
 * those parameters. It then looks the session up by its exact id before stopping or erroring it
 * under the other id form; EndUserExceptions become an error response, while success writes no
 * body and sets no status.
 */
using System.Linq;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Ninject;
using Ninject.Parameters;
using NLog;
using MySystem.Web;
using CommonCode;
using Newtonsoft.Json;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;

#pragma warning disable IDE1006 // Disable warning for naming styles

/// <summary>
/// HTTP Handler for the client's notification that a viewing session is stopped
/// </summary>
internal class HttpDocumentAbortedNotification : PccHandler
{
  private static Logger logger = LogManager.GetCurrentClassLogger();

  override public void ProcessRequest(HttpContextBase context, Match match)
  {
    using (var timer = Kernel.Get<IStatisticsTimer>())
    {
      timer.Begin("Time|Http|DocumentAbortedNotification");

      var viewingSessionIdWithoutExternalId = GetStringFromUrl(context, match, "ViewingSessionId");
      var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
      // The body is read to its end before parsing; no HTTP method check is made, so any method
      // routed here is handled the same way.
      var requestText = new StreamReader(context.Request.InputStream).ReadToEnd();
      logger.ReqInput(requestText);

      // Json.NET returns null for an empty body or a literal null, which the next check replaces
      // with defaults; malformed JSON throws outside the try below and so is not turned into an
      // end-user response.
      var sessionAbortProperties = JsonConvert.DeserializeObject<DocumentAbortedNotificationParameters>(requestText);
      if (sessionAbortProperties == null)
      {
        sessionAbortProperties = new DocumentAbortedNotificationParameters
        {
          endUserMessage = "Session is stopped",
          serverLogMessage = "The viewing session is stopped on request from the client"
        };
      }

      // Defaults are applied per field, so a body that sets only one message keeps it and gets the
      // default for the other.
      if (String.IsNullOrEmpty(sessionAbortProperties.endUserMessage))
      {
        sessionAbortProperties.endUserMessage = "Session is stopped";
      }

      if (String.IsNullOrEmpty(sessionAbortProperties.serverLogMessage))
      {
        sessionAbortProperties.serverLogMessage = "The viewing session is stopped on request from the client";
      }

      var viewingSessionEntry = String.Format("viewingSessionId='{0}', HttpStatus={1}, EndUserMessage={2}, ServerLogMessage={3}",
        viewingSessionIdWithoutExternalId, sessionAbortProperties.httpStatus, sessionAbortProperties.endUserMessage,
        sessionAbortProperties.serverLogMessage);
      timer.LabelAsExternalTask("PUT Document", viewingSessionEntry, 
        ApiV1.ConstructHttpMetricName(context, "viewingsession_id_notification_sessionstopped"));

      try
      {
        var viewingSessionRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
        // The lookup result is discarded; the call comes first so that, if it throws,
        // StopViewingSession is never reached.
        viewingSessionRepository.GetViewingSessionFromPublicId(viewingSessionId);
        // The stop uses the other id form, not the exact one used for the lookup.
        viewingSessionRepository.StopViewingSession(viewingSessionIdWithoutExternalId, sessionAbortProperties);
        return;
      }
      catch (EndUserException e)
      {
        RespondWithEndUserException(logger, context, e, logEndJobFailWithError: true);
        return;
      }
    }
  }
}

/// <summary>
/// HTTP Handler for the client's notification that a viewing session has errored
/// </summary>
internal class HttpDocumentErroredNotification : PccHandler
{
  private static Logger logger = LogManager.GetCurrentClassLogger();

  /// <summary>
  /// Same flow as the stopped handler, with errored defaults and ErrorViewingSession as the final
  /// step.
  /// </summary>
  override public void ProcessRequest(HttpContextBase context, Match match)
  {
    using (var timer = Kernel.Get<IStatisticsTimer>())
    {
      timer.Begin("Time|Http|DocumentErroredNotification");

      var viewingSessionIdWithoutExternalId = GetStringFromUrl(context, match, "ViewingSessionId");
      var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
      var requestText = new StreamReader(context.Request.InputStream).ReadToEnd();
      logger.ReqInput(requestText);

      var sessionAbortProperties = JsonConvert.DeserializeObject<DocumentAbortedNotificationParameters>(requestText);
      if (sessionAbortProperties == null)
      {
        sessionAbortProperties = new DocumentAbortedNotificationParameters
        {
          endUserMessage = "Session is errored",
          serverLogMessage = "The viewing session is errored on request from the client"
        };
      }

      if (String.IsNullOrEmpty(sessionAbortProperties.endUserMessage))
      {
        sessionAbortProperties.endUserMessage = "Session is errored";
      }

      if (String.IsNullOrEmpty(sessionAbortProperties.serverLogMessage))
      {
        sessionAbortProperties.serverLogMessage = "The viewing session is errored on request from the client";
      }

      var viewingSessionEntry = String.Format("viewingSessionId='{0}', HttpStatus={1}, EndUserMessage={2}, ServerLogMessage={3}",
        viewingSessionIdWithoutExternalId, sessionAbortProperties.httpStatus, sessionAbortProperties.endUserMessage,
        sessionAbortProperties.serverLogMessage);
      timer.LabelAsExternalTask("PUT Document", viewingSessionEntry, 
        ApiV1.ConstructHttpMetricName(context, "viewingsession_id_notification_sessionerrored"));

      try
      {
        var viewingSessionRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
        // As in the stopped handler, a throwing lookup keeps ErrorViewingSession from running.
        viewingSessionRepository.GetViewingSessionFromPublicId(viewingSessionId);
        viewingSessionRepository.ErrorViewingSession(viewingSessionIdWithoutExternalId, sessionAbortProperties);
        return;
      }
      catch (EndUserException e)
      {
        RespondWithEndUserException(logger, context, e, logEndJobFailWithError: true);
        return;
      }
    }
  }
}
