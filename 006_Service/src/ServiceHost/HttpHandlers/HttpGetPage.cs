/*
 * Renders one page of a viewing session as an image and returns it either plainly or encrypted.
 * Page number, scale and content type come from the route and query string with defaults. The page
 * is then resolved through the session and scaled by the workflow manager. Encrypted sessions
 * require an iv; the page bytes and a wrapped session key are returned with text content,
 * otherwise SVG may be gzip-compressed. In every case a finally block tags the statistics id with
 * the source file extension or "unknown".
 */
using System;
using System.Globalization;
using System.IO;
using CommonCode;
using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using Service.Domain;
using Service.Infrastructure;
using ServiceHost.HttpHandlers.MiveNia;
using System.Text.RegularExpressions;

namespace ServiceHost.HttpHandlers {
	class HttpGetPage : PccHandler {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match) {
            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {
                statTimer.Begin("Time|Http|Html5|Page", "Http|Html5|Page");
                // Declared outside the try so the finally block can use it; it stays null if the
                // lookup throws.
                ViewingSession viewingSession = null; // will be assigned below
                try
                {
                    logger.ReqInput(context.Request.QueryString);

                    string internalDocumentId = GetStringFromUrl(context, match, "DocumentID");
                    // The internal id is only used in the description; the lookup uses the
                    // external id.
                    string externalViewingSessionId = GetExactStringFromUrl(context, match, "DocumentID"); // DocumentID naming was wrong in this route; represents ViewingSessionId

                    int pageNumber;
                    // A non-numeric or missing PageNumber group falls back to page 0, the first
                    // page.
                    if (!int.TryParse(match.Groups["PageNumber"].Value, NumberStyles.Integer,
                                      CultureInfo.InvariantCulture,
                                      out pageNumber))
                    {
                        pageNumber = 0;
                    }

                    double scale;
                    // A missing or unparsable Scale falls back to 1.0. It is parsed with the
                    // invariant culture, so "1.5" is read the same whatever the server's locale.
                    if (!double.TryParse(context.Request.QueryString["Scale"], NumberStyles.Float,
                                         CultureInfo.InvariantCulture,
                                         out scale))
                    {
                        scale = 1.0;
                    }

                    string contentType = context.Request.QueryString["ContentType"];

                    // For <img> / standard HTML, we ought to request PNG in query string; svg POST req. doest not come across with ?ContentType=png and automatically defaults to SVG
                    if (string.IsNullOrEmpty(contentType))
                    {
                        contentType = "png";
                    }

                    // The initialization vector is required only when the session encrypts page
                    // content; the check comes after session validation.
                    string iv = context.Request.QueryString["iv"];
                
                    string descr = string.Format("DocumentID='{0}', PageNumber={1}, Scale={2}, ContentType={3}",
                                                 internalDocumentId, pageNumber, scale, contentType);

                    statTimer.LabelAsExternalTask("GET Page", descr, 
                        ApiV1.ConstructHttpMetricName(context, "page_id_pageid") );

                    try
                    {
                        IApplicationConfig appConfig = Kernel.Get<IApplicationConfig>();

                        viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                        viewingSession.GetCreationProperties(); // initialize if needed
                        statTimer.AssociateWithViewingSession(viewingSession);

                        // A true result means the response was already written; the finally block
                        // still refines the statistics id.
                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return; // session is invalid and response has already been setup
                        }

                        // The session must have server content enabled before any page is
                        // rendered.
                        VerifyServerContentEnabled(viewingSession);

                        // This ArgumentException is not an EndUserException, so it escapes the
                        // inner catch; only the finally block runs.
                        if (viewingSession.EncryptPageContent && string.IsNullOrEmpty(iv))
                        {
                            throw new ArgumentException("Invalid value", "iv");
                        }

                        // Any remaining session delay is passed to the shared timers rather than
                        // being slept out on this thread.
                        ApiV1.AdjustGlobalTimersIfNeeded(viewingSession.GetDelayRemainingMilliseconds() );
                        
                        ViewingSessionPage page = viewingSession.GetPage(pageNumber);

                        // Get the Page
                        using (Stream page2 = ViewingWorkflowManager.GetScaledPage(page, scale, contentType))
                        {
                            if (viewingSession.EncryptPageContent)
                            {
                                // Encrypted output uses the caller's iv and the session secret key
                                // and bypasses the SVG compression path entirely.
                                EncryptResponse(page2, iv, viewingSession.GetSecretKey(), context.Response.OutputStream);
                            }
                            else
                            {
                                string encodings = context.Request.Headers["Accept-Encoding"];
                                // Only SVG output is sent through the compressor, which is given
                                // the client's Accept-Encoding to decide; other formats are copied
                                // as is.
                                if (ContentType.ToBaseContentType(contentType) == "svg")
                                {
                                    string baseContentType = ContentType.ToBaseContentType(contentType);
                                    Kernel.Get<IGzipCompressor>().CompressIfNecessary(page2, encodings, baseContentType, context.Response);
                                }
                                else
                                {
                                    page2.CopyTo(context.Response.OutputStream);
                                }
                            }

                            // The sample records the rendered stream's full length, not the
                            // possibly compressed or encrypted size sent to the client.
                            Kernel.Get<IStatisticsRepository>().AddSample("Bytes|Html5|Page", page2.Length);
                            if (pageNumber == 0)
                            {
                                // First-page timing is reported for page 0 only, tagged with the
                                // content type requested.
                                viewingSession.ReportFirstPageTime( contentType);
                            }
                        }

                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        context.Response.Cache.SetMaxAge(TimeSpan.FromDays(14));

                        // The header value is a lowercase "true" or "false".
                        context.Response.Headers.Add("Drarivan-Data-Encrypted", viewingSession.EncryptPageContent.ToString().ToLower());

                        if (viewingSession.EncryptPageContent)
                        {
                            var encryptionKeyOut = "";
                            // The session key is sent encrypted with the caller's iv and the
                            // configured predefined key, in the Drarivan-Data-SK header.
                            encryptionKeyOut = EncryptSessionKey(viewingSession.GetSecretKey(), iv, appConfig.PredefinedKey);
                            context.Response.ContentType = "text/plain; charset=x-user-defined";
                            context.Response.Headers.Add("Drarivan-Data-SK", encryptionKeyOut);
                        }
                        else if (ViewingWorkflowManager.PageSupportsFileType(page, contentType))
                        {
                            if (ContentType.ToBaseContentType(contentType) == "svg")
                            {
                                // SVG variants map to "image/svg+xml"; other supported types map
                                // to "image/" plus the requested value, for example "png" gives
                                // "image/png".
                                context.Response.ContentType = "image/svg+xml";
                            } else {
                                context.Response.ContentType = "image/" + contentType;
                            }
                        }
                        else
                        {
                            // A content type the page cannot supply as a file is labelled JSON.
                            context.Response.ContentType = "application/json;charset=utf-8";
                        }

                        statTimer.LabelAsSuccessful();
                    }
                    catch (EndUserException eex)
                    {
                        RespondWithEndUserException(logger, context, eex, true);
                    }
                } finally {
                    // The id is refined on every exit, including early returns and exceptions, so
                    // each request is counted under an extension suffix.
                    if (viewingSession != null && viewingSession.SourceDocumentExtensionIsKnown() )
                    {
                        // statTimer defaults to using path with IDs; typical default for ViewingSessionId operations
                        // This statistics timer usage causes us to append the file extension (if we can get it) to our statistics tracking
                        statTimer.RefineId("|" + viewingSession.GetSourceDocumentExtension().ToLowerInvariant() );
                    }
                    else // viewingSession is unassigned
                    { 
                        // Also reached when the session exists but its source extension is not yet
                        // known.
                        statTimer.RefineId("|unknown");
                    } 
                }
            }
        }
    }
}
