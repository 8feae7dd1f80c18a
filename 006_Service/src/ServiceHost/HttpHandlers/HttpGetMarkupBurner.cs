/*
 * Returns a single markup burner of a viewing session as JSON, looked up by the session and burner
 * ids taken from the v1 route. Only GET is accepted. After the session lookup and validity check,
 * the burner service chosen for that session supplies the object, which is serialized with
 * Json.NET. ShouldThrowSessionError relaxes session validation so that a session aborted only for
 * having too many source pages can still be read here.
 */
using System;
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
    class HttpGetMarkupBurner : PccHandler
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(MySystem.Web.HttpContextBase context, System.Text.RegularExpressions.Match match)
        {
            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {

                statTimer.Begin("Time|Http|GetMarkupBurner");

                // A method other than GET throws InvalidOperationException outside the try block,
                // so it never becomes an end-user error response.
                if (context.Request.HttpMethod == "GET")
                {
                    string viewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                    // The burner id is taken as is, without the prefix handling applied to the
                    // session id.
                    string markupBurnerId = GetExactStringWithNoPrefixFromUrl(context, match, "MarkupBurnerId");
                    string externalViewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId"); // all V1 routes

                    string descr = string.Format("ViewingSessionId='{0}', MarkupBurnerId='{1}'",
                                                 viewingSessionId, markupBurnerId);


                    statTimer.LabelAsExternalTask("GET MarkupBurner", descr,
                        ApiV1.ConstructHttpMetricName(context, "viewingsession_id_markupburner_id") );

                    try
                    {
                        var viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                        statTimer.AssociateWithViewingSession(viewingSession);

                        // A true result means the session failed validation and the error response
                        // is already written.
                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return; // session is invalid and response has already been setup
                        }
                            
                            // The service is picked per session, so different sessions may be
                            // served by different burner services.
                            string output = JsonConvert.SerializeObject(MarkupBurnerUtil.GetMarkupBurnerServiceForViewingSession(viewingSession).GetMarkupBurner(viewingSession, markupBurnerId));

                        context.Response.Write(output);
                        context.Response.ContentType = "application/json;charset=utf-8";
                        context.Response.StatusCode = 200;
                        // No-cache because a burner's state can change between requests.
                        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    }
                    catch (EndUserException eex)
                    {
                        RespondWithEndUserException(logger, context, eex, true);
                    }
                }
                else
                {
                    throw new InvalidOperationException( "Must use GET" );
                }
            }
        }

        /// <summary>
        /// A session that was aborted only because its source document has too many pages is still
        /// valid for this resource, so no session error is thrown in that case.
        /// </summary>
        public override bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
        {
            // Relaxes the base check and never tightens it: if the base says no error, the answer
            // stays false.
            if (!base.ShouldThrowSessionError(sessionAbortProperties))
                return false;

            // Example: a session aborted with the too-many-pages error code returns false here,
            // while any other abort the base would raise still returns true.
            if (sessionAbortProperties.IsErrorSet(TooManyPagesInSourceDocumentException.ErrorCode)) {
                return false; // this is a valid operation for GETs of this resource
            }

            return true;
        }
    }
}
