/*
 * Renders one rectangular tile of a page for a viewing session, plainly or encrypted. Page number,
 * scale and content type come from the route and query string with defaults. The rectangle's X, Y,
 * Width and Height are converted without fallback. After session validation and the content and iv
 * checks, the workflow manager produces the tile stream. The tile is written to the response and
 * its size is recorded, and for encrypted sessions a wrapped session key is added as a header.
 */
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
    class HttpGetPageTile : PccHandler
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        
        public override void ProcessRequest(HttpContextBase context, Match match)
        {
            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {
                statTimer.Begin("Time|Http|Html5|PageTile", "Http|Html5|PageTile");
                logger.ReqInput(context.Request.QueryString);

                string internalDocumentId = GetStringFromUrl(context, match, "DocumentID");
                string externalViewingSessionId = GetExactStringFromUrl(context, match, "DocumentID"); // DocumentID naming was wrong in this route; represents ViewingSessionId

                int pageNumber;
                // A non-numeric or missing PageNumber group falls back to page 0.
                if (!int.TryParse(match.Groups["PageNumber"].Value, NumberStyles.Integer,
                                  CultureInfo.InvariantCulture,
                                  out pageNumber))
                {
                    pageNumber = 0;
                }

                double scale;
                // A missing or unparsable Scale falls back to 1.0, read with the invariant
                // culture.
                if (!double.TryParse(context.Request.QueryString["Scale"], NumberStyles.Float,
                                     CultureInfo.InvariantCulture,
                                     out scale))
                {
                    scale = 1.0;
                }


                string contentType = context.Request.QueryString["ContentType"];
                if (string.IsNullOrEmpty(contentType))
                {
                   // Defaults to png; this type is later used verbatim in the "image/" content
                   // type.
                   contentType = "png";
				}

                //Rectangle components
                string xs = match.Groups["X"].Value;
                string ys = match.Groups["Y"].Value;
                string ws = match.Groups["Width"].Value;
                string hs = match.Groups["Height"].Value;
                
                // Unlike the page number, the rectangle values have no fallback. An empty or
                // non-numeric group makes Convert.ToInt32 throw a FormatException before the try
                // block, so no end-user error response is built.
                int x = Convert.ToInt32(xs);
                int y = Convert.ToInt32(ys);
                int width = Convert.ToInt32(ws);
                int height = Convert.ToInt32(hs);

                string iv = context.Request.QueryString["iv"];

                string descr = string.Format("DocumentID='{0}', PageNumber={1}, Rectangle=({2}, {3}, {4}, {5}), Scale={6}, ContentType={7}",
                                             internalDocumentId, pageNumber, x, y, width, height, scale, contentType);

                statTimer.LabelAsExternalTask("GET Page Tile", descr,
                    ApiV1.ConstructHttpMetricName(context, "page_id_pageid_tile_x_y_width_height") );

                try
                {
                    IApplicationConfig appConfig = Kernel.Get<IApplicationConfig>();

                    // This lookup sits inside the try, so EndUserExceptions from it become error
                    // responses.
                    ViewingSession viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                    viewingSession.GetCreationProperties(); // initialize if needed
                    statTimer.AssociateWithViewingSession(viewingSession);

                    // A true result means the session failed validation and the error response is
                    // already written.
                    if (VerifySessionIsValid(logger, viewingSession, context))
                    {
                        return; // session is invalid and response has already been setup
                    }

                    VerifyServerContentEnabled(viewingSession);

                    // This ArgumentException is not an EndUserException and is not caught here.
                    if (viewingSession.EncryptPageContent && string.IsNullOrEmpty(iv))
                    {
                        throw new ArgumentException("Invalid value", "iv");
                    }

                    // Get the Page
                    using (var tile = ViewingWorkflowManager.GetTile(viewingSession, pageNumber, scale, x, y, width, height, contentType))
                    {
                        if (viewingSession.EncryptPageContent)
                        {
                            // Encrypted tiles are written using the caller's iv and the session
                            // secret key; unencrypted tiles are copied as is with no compression
                            // step.
                            EncryptResponse(tile, iv, viewingSession.GetSecretKey(), context.Response.OutputStream);
                        }
                        else
                        {
                            tile.CopyTo(context.Response.OutputStream);
                        }

                        // The sample uses the full tile stream length, whatever was actually
                        // written.
                        Kernel.Get<IStatisticsRepository>().AddSample("Bytes|Html5|PageTile", tile.Length);
                        if ( pageNumber == 0 )
                        {
                            // Tiles of page 0 also report first-page timing, as whole-page
                            // requests do.
                            viewingSession.ReportFirstPageTime( contentType );
                        }
                    }

                    context.Response.Cache.SetCacheability(HttpCacheability.Public);
                    context.Response.Cache.SetMaxAge(TimeSpan.FromDays(14));

                    context.Response.Headers.Add("Drarivan-Data-Encrypted", viewingSession.EncryptPageContent.ToString().ToLower());

                    if (viewingSession.EncryptPageContent)
                    {
                        var encryptionKeyOut = "";
                        // The session key travels encrypted with the iv and the configured
                        // predefined key, in the Drarivan-Data-SK header.
                        encryptionKeyOut = EncryptSessionKey(viewingSession.GetSecretKey(), iv, appConfig.PredefinedKey);
                        context.Response.ContentType = "text/plain; charset=x-user-defined";
                        context.Response.Headers.Add("Drarivan-Data-SK", encryptionKeyOut);
                    }
                    else
                    {
                        // No SVG or JSON mapping happens here. For example, "svg" yields
                        // "image/svg" and "png" yields "image/png".
                        context.Response.ContentType = "image/" + contentType;
                    }

                    // This handler has no finally block, so the statistics id is never refined
                    // with a file extension.
                    statTimer.LabelAsSuccessful();
                }
                catch (EndUserException eex)
                {
                    RespondWithEndUserException(logger, context, eex, true);
                }
            }
        }
    }
}
