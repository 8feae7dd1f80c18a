/*
 * Serves a page thumbnail image for a viewing session named in the URL. The page number and the
 * maximum width and height come from regex groups of the matched route, and the image format comes
 * from the ContentType query value. The session is looked up by its public id and checked, then
 * the image stream from ViewingWorkflowManager is copied to the response, with timing and
 * byte-count statistics recorded around the work. EndUserException is turned into a response by
 * RespondWithEndUserException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using CommonCode;
using MySystem.Web;
using Ninject;
using NLog;
using System.IO;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

internal class HttpGetThumbnail : PccHandler
{
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|Http|Html5|GetThumbnail", "Http|Html5|GetThumbnail");
            logger.ReqInput(context.Request.QueryString);
            // docId only feeds the metric label below; the session lookup uses the exact string
            // read on the next line.
            var docId = this.GetStringFromUrl(context, match, "DocumentID");
            var publicIdFromUrl = GetExactStringFromUrl(context, match, "DocumentID");
            int pageNumber;
            // A missing or non-numeric group falls back to a default: page 0 here, and 32 pixels
            // for width and height below, so a route without size groups asks for a 32 by 32
            // thumbnail.
            if (!Int32.TryParse(match.Groups["PageNumber"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pageNumber))
            {
                pageNumber = 0;
            }
            int maxWidth;
            if (!Int32.TryParse(match.Groups["MaxWidth"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxWidth))
            {
                maxWidth = 32;
            }
            int maxHeight;
            if (!Int32.TryParse(match.Groups["MaxHeight"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxHeight))
            {
                maxHeight = 32;
            }
            // The format is used both for rendering and, prefixed with "image/", as the response
            // content type, e.g. "png" gives "image/png".
            string saveFormat = context.Request.QueryString["ContentType"];
            if (String.IsNullOrEmpty(saveFormat))
            {
                saveFormat = "png";
            }
            var requestBodyObject = string.Format("DocumentID='{0}', PageNumber={1}, MaxWidth={2}, MaxHeight={3}, ContentType={4}", docId, pageNumber, maxWidth, maxHeight, saveFormat);
            timer.LabelAsExternalTask("GET Thumbnail", requestBodyObject, ApiV1.ConstructHttpMetricName(context, "page_id_pageid_size"));
            
            try
            {
                var viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(publicIdFromUrl);
                timer.AssociateWithViewingSession(viewingSession);
                // A true result ends the request here: no image is written and the timer is never
                // labelled successful.
                if(VerifySessionIsValid(logger, viewingSession, context))
                {
                    return;
                }

                VerifyServerContentEnabled(viewingSession);
                using (Stream stream = ViewingWorkflowManager.GetThumbnail(viewingSession, pageNumber, maxWidth, maxHeight, saveFormat))
                {
                    stream.CopyTo(context.Response.OutputStream);
                    // Length is read after the copy and recorded as the thumbnail's size in bytes.
                    Kernel.Get<IStatisticsRepository>().AddSample("Bytes|Html5|PageThumbnail", stream.Length);
                }

                // Only successful thumbnails reach this point and may be cached publicly for 14
                // days; error paths leave caching as it was.
                context.Response.Cache.SetCacheability(HttpCacheability.Public);
                context.Response.Cache.SetMaxAge(TimeSpan.FromDays(14));
                context.Response.ContentType = "image/" + saveFormat;
                timer.LabelAsSuccessful();
            }
            catch (EndUserException euex)
            {
                RespondWithEndUserException(logger, context, euex, true);
            }
        }
    }
}
