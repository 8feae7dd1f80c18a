using System;
using System.Globalization;
using CommonCode;
using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;
using System.Text.RegularExpressions;

namespace ServiceHost.HttpHandlers
{
    /// <summary>
    /// Returns page-count attributes as JSON for a viewing session. Responses are publicly cached
    /// for 14 days.
    /// </summary>
    class HttpGetDocumentAttributes : PccHandler
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match)
        {

            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {
                statTimer.Begin("Time|Http|Html5|DocumentAttributes", "Http|Html5|DocumentAttributes");

                ViewingSession viewingSession = null; // will be assigned below
                try
                {

                    logger.ReqInput(context.Request.QueryString);

                    int desiredPageCountConfidence;
                    // A missing or non-numeric value falls back to 100.
                    if (!int.TryParse(context.Request.QueryString["DesiredPageCountConfidence"], NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out desiredPageCountConfidence))
                    {
                        desiredPageCountConfidence = 100; // Use highest confidence value for GIs w/ preflight
                    }

                    string documentId = GetStringFromUrl(context, match, "DocumentID");
                    // The exact form is used for the session lookup; documentId only feeds the log
                    // description.
                    string externalViewingSessionId = GetExactStringFromUrl(context, match, "DocumentID"); // same thing in this route

                    string descr = string.Format("DocumentID='{0}', DesiredPageCountConfidence={1}",
                                                 documentId, desiredPageCountConfidence);

                    statTimer.LabelAsExternalTask("GET Document Attributes", descr,
                        ApiV1.ConstructHttpMetricName(context, "document_id_attributes") );

                    try
                    {
                        viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                        statTimer.AssociateWithViewingSession(viewingSession);

                        // The finally block below still runs on this early return.
                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return; // session is invalid and response has already been setup
                        }

                        // GI uses /docs/<docId>/attributes which can trigger preflight code which is not allowed
                        // Note that we won't know how many pages the document has (if the value is known at all) until preflight works its
                        // magic in the background! 
                        VerifyServerContentEnabled(viewingSession);

                        // Add a delay to ViewingSession if necessary
                        ApiV1.AdjustGlobalTimersIfNeeded( viewingSession.GetDelayRemainingMilliseconds() );
                        
                        string output = ViewingWorkflowManager.GetDocumentAttributes_PageCount(viewingSession, desiredPageCountConfidence);

                        context.Response.ContentType = "application/json;charset=utf-8";
                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        context.Response.Cache.SetMaxAge(TimeSpan.FromDays(14));
                        context.Response.Write(output);
                        
                        statTimer.LabelAsSuccessful();

                    }
                    catch (EndUserException eex)
                    {
                        RespondWithEndUserException(logger, context, eex, true);
                    }
                }
                finally
                {
                    // This runs on every exit, including early returns and uncaught exceptions, so
                    // each request gets an id suffix.
                    if (viewingSession != null && viewingSession.SourceDocumentExtensionIsKnown() )
                    {
                        // statTimer defaults to using path with IDs; typical default for ViewingSessionId operations
                        // This statistics timer usage causes us to append the file extension (if we can get it) to our statistics tracking
                        // Really only done for this endpoint as its a natural route when file extensions are relevant
                        statTimer.RefineId("|" + viewingSession.GetSourceDocumentExtension().ToLowerInvariant() );
                    }
                    else // viewingSession is unassigned
                    { 
                        // Also reached when the session exists but its source extension is not
                        // known.
                        statTimer.RefineId("|unknown");
                    } 
                }
            }
        }
    }
}
