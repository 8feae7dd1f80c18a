/*
 * Answers a GET for a viewing session's attachments with a JSON list, and lets a too-many-pages
 * error in the source document pass without failing the session. ProcessRequest looks the session
 * up by the exact id from the route match, checks it, fetches the list with the request's prefix
 * header, rewrites each attachment's session id, and writes the result uncached; EndUserExceptions
 * become an error response, and any other method throws.
 */
using System.Linq;
using System;
using System.Net;
using System.Text.RegularExpressions;
using Ninject;
using Ninject.Parameters;
using NLog;
using MySystem.Web;
using CommonCode;
using Newtonsoft.Json;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Supports.Lists;
using Service.Domain;


#pragma warning disable IDE1006 // Disable warning for naming styles

/// <summary>
/// HTTP Handler for getting the attachments of a viewing session
/// </summary>
internal class HttpAttachments : PccHandler
{
  private static Logger logger = LogManager.GetCurrentClassLogger();

  override public void ProcessRequest(HttpContextBase context, Match match)
  {
    // The using block disposes the timer on every exit, including the early returns and the
    // InvalidOperationException thrown below.
    using (var timer = Kernel.Get<IStatisticsTimer>())
    {
      timer.Begin("Time|Http|GetAttachments");
      if (context.Request.HttpMethod == HttpMethods.GET)
      {
        // This first value only feeds the log label; the exact value is used for the session
        // lookup and for each attachment's id.
        var viewingSessionIdWithoutExternalId = GetStringFromUrl(context, match, "ViewingSessionId");
        var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
        var prefix = context.Request.Headers[HttpHeaders.DrarivanPlbPrefix]; 
        var viewingSessionEntry = String.Format("ViewingSessionId='{0}', prefix = '{1}'", 
                                viewingSessionIdWithoutExternalId, prefix);
        timer.LabelAsExternalTask("GET Attachments", viewingSessionEntry, 
                          ApiV1.ConstructHttpMetricName(context, "viewingSession_id_attachments"));

        try
        {
          var viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(viewingSessionId);
          timer.AssociateWithViewingSession(viewingSession);

          // A true result ends the request here, before any attachment list is fetched or written.
          if (VerifySessionIsValid(logger, viewingSession, context))
          {
            return;
          }

          var attachmentsList = Kernel.Get<IAttachmentService>().GetAttachments(viewingSession, prefix);

          foreach (Attachment attachment in attachmentsList.attachments)
          {
            attachment.viewingSessionId = CreateExternalId(viewingSessionId, attachment.viewingSessionId);
          }
          string responseText = JsonConvert.SerializeObject(attachmentsList);
          context.Response.Write(responseText);
          context.Response.ContentType = "application/json;charset=utf-8";
          context.Response.StatusCode = (int)HttpStatusCode.OK;
          context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
          return;
        }
        catch (EndUserException e)
        {
          RespondWithEndUserException(logger, context, e, logEndJobFailWithError: true);
          return;
        }
      }
      // Reached only for methods other than GET; ApiV1.ProcessRequest logs it as an error and
      // counts it under status 500 before rethrowing.
      throw new InvalidOperationException("Must use GET");
    }
  }

  /// <summary>
  /// It is OK to receive an exception resulting from too many pages in the source document.
  /// </summary>
  override public bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
  {
    if (!base.ShouldThrowSessionError(sessionAbortProperties))
    {
      return false;
    }
    // Returns true only when the base check wants the error thrown and the too-many-pages code is
    // not set; a base true with that code set yields false.
    return !sessionAbortProperties.IsErrorSet(TooManyPagesInSourceDocumentException.ErrorCode);
  }
}
