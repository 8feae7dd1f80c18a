/*
 * Returns, as JSON, the restriction settings of a viewing session identified in a version-2 URL,
 * and accepts GET only. The session is fetched by its URL id and validated, then its
 * RestrictionProperties are serialized, with the remaining delay filled in first when delay is
 * enabled. A statistics timer wraps the whole request, and EndUserException is converted to a
 * response.
 */
using System;
using System.Text.RegularExpressions;
using MySystem.Web;
using Newtonsoft.Json;
using Ninject;
using NLog;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

internal class HttpGetViewingSessionRestrictions : PccHandler
{
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            if (context.Request.HttpMethod == "GET")
            {
                timer.Begin("Time|Http|GetViewingSessionRestrictions|Get", "Http|GetViewingSessionRestrictions|Get");
                var urlViewingSessionId = GetExactViewingSessionIdFromV2Url(match);
                // The internal id is used only in the metric label; the lookup below uses the id
                // as written in the URL.
                var viewingSessionId = GetInternalViewingSessionId(urlViewingSessionId);
                string requestBodyObject = string.Format("ViewingSessionId='{0}'", viewingSessionId);
                timer.LabelAsExternalTask("Get ViewingSession Restrictions", requestBodyObject, ApiV1.ConstructHttpMetricName(context, "viewingsession_id_restrictions"));


                try
                {
                    var viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicIdV2(urlViewingSessionId);
                    timer.AssociateWithViewingSession(viewingSession);

                    if (VerifySessionIsValid(logger, viewingSession, context))
                    {
                        return;
                    }
                    
                    RestrictionProperties properties = viewingSession.GetRestrictionProperties();
                    // A session without stored restrictions still gets an answer, built from a
                    // fresh RestrictionProperties with its default values.
                    if(properties == null)
                    {
                        logger.Warn("Failed to obtain restriction properties, will return defaults");
                        properties = new RestrictionProperties();
                    }
                    if(properties.delayEnabled)
                    {
                        // Converts the remaining delay from milliseconds to seconds by dividing by
                        // 1000, e.g. 5000 ms becomes 5.
                        properties.delaySecondsRemaining = viewingSession.GetDelayRemainingMilliseconds() / 1000;
                    }
                    string xml = JsonConvert.SerializeObject(properties);
                    context.Response.Write(xml);
                    context.Response.ContentType = "application/json;charset=utf-8";
                    context.Response.StatusCode = 200;
                    // Caching is turned off because the remaining delay changes from one call to
                    // the next, so a stored reply would go stale.
                    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    timer.LabelAsSuccessful();
                }
                catch (EndUserException euex)
                {
                    RespondWithEndUserException(logger, context, euex, true);
                }
            }
            else
            {
                // Thrown outside the try, so it is not turned into an end-user error response; the
                // timer is still disposed by the using block.
                throw new System.InvalidOperationException("Must use only GET");
            }
        }
    }
}
