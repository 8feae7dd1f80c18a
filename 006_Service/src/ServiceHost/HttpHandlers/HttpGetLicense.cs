/*
 * Returns a plain-text client viewer license built from the query parameters v, iv and p, with no
 * viewing session involved. The parameters are parsed, described for statistics and passed to the
 * content connect service. The result is written as an uncached 200 response, and
 * EndUserExceptions from the service become error responses.
 */
using System;
using System.Globalization;
using CommonCode;
using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using System.Text.RegularExpressions;

namespace ServiceHost.HttpHandlers 
{
    class HttpGetLicense : PccHandler
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match)
        {
            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {

                // This route has no session, so the timer is begun with only the time key and is
                // never associated with a session.
                statTimer.Begin("Time|Http|ClientLicense"); // No ViewingSessionId associated with this route

                logger.ReqInput(context.Request.QueryString);

                string version = context.Request.QueryString["v"];
                string initializationVector = context.Request.QueryString["iv"];

                int productNumber;
                // A missing or non-integer p falls back to product number 0. Example: "?p=abc" or
                // no p at all gives 0, and "?p=7" gives 7.
                if (!int.TryParse(context.Request.QueryString["p"], NumberStyles.Integer, CultureInfo.InvariantCulture, out productNumber))
                {
                    productNumber = 0;
                }

                string descr = string.Format("Version={0}, InitializationVector={1}, ProductNumber={2}",
                                             version, initializationVector, productNumber);

                statTimer.LabelAsExternalTask("GET Client License", descr, 
                    ApiV1.ConstructHttpMetricName(context, "license_clientviewer") );

                try
                {
                    // Version and initialization vector are passed through unparsed and may be
                    // null when absent from the query.
                    string license = Kernel.Get<IPrizmContentConnect>().GetLicense(version, initializationVector, productNumber);

                    context.Response.ContentType = "text/plain";
                    // No-cache keeps each license request going to the server instead of being
                    // served from a cache.
                    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    context.Response.StatusCode = 200;
                    context.Response.Write(license);
                }
                catch (EndUserException eex)
                {
                    RespondWithEndUserException(logger, context, eex, true);
                }
            }
        }
    }
}
