/*
 * Handles a POST that burns markup into a viewing session's document. It resolves the session from
 * the public id in the URL and stops with an error reply if the session is not valid. Otherwise it
 * hands the request body and Content-Type to the session's markup burner service and returns the
 * created burner as JSON. End-user errors become a reply with their own status, and a non-POST
 * request throws.
 */
using System;
using CommonCode;
using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

namespace ServiceHost.HttpHandlers
{
    /// <summary>
    /// POST /ViewingSession/{id}/MarkupBurner: burns the posted markup (XML or JSON) into the session's document.
    /// </summary>
    class HttpPostMarkupBurner : PccHandler
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(MySystem.Web.HttpContextBase context, System.Text.RegularExpressions.Match match)
        {
            // Disposing the timer closes the measurement on every exit, including the early
            // return.
            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {
                statTimer.Begin("Time|Http|PostMarkupBurner");

                if (context.Request.HttpMethod == "POST")
                {
                    // Both strip a leading "u" and unescape the id. The first also tries to
                    // decrypt it to the internal id, falling back to the public one, and is used
                    // only to label the metric; the session lookup uses the public id.
                    string viewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                    string externalViewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");

                    statTimer.LabelAsExternalTask("POST MarkupBurner", string.Format("ViewingSessionId='{0}'", viewingSessionId),
                        ApiV1.ConstructHttpMetricName(context, "viewingsession_id_markupburner"));

                    try
                    {
                        var viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                        statTimer.AssociateWithViewingSession(viewingSession);

                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return; // session is invalid and response has already been setup
                        }

                        var markupBurner = MarkupBurnerUtil.GetMarkupBurnerServiceForViewingSession(viewingSession)
                            .CreateMarkupBurner(viewingSession, context.Request.Headers["Content-Type"], context.Request.InputStream, null, null);

                        context.Response.Write(JsonConvert.SerializeObject(markupBurner));
                        context.Response.ContentType = "application/json;charset=utf-8";
                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        statTimer.LabelAsSuccessful();
                    }
                    catch (EndUserException eex)
                    {
                        // Passing true logs the end-user error at error level; the status, headers
                        // and any JSON error body come from the exception.
                        RespondWithEndUserException(logger, context, eex, true);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Must use POST");
                }
            }
        }
    }
}
