/*
 * Streams the burned output document of a markup burner as a file download for a viewing session.
 * After enforcing GET and validating the session, it asks the session's burner service for the
 * burned document stream and its output type. It sets a cache lifetime bounded by the session
 * timeout and a Content-Disposition filename. The body is then copied without buffering. A finally
 * block closes the stream on every path after it was obtained, including error responses.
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

namespace ServiceHost.HttpHandlers
{
    class HttpGetMarkupBurnerDocument : PccHandler 
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(MySystem.Web.HttpContextBase context, System.Text.RegularExpressions.Match match) 
        {
           using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {

               statTimer.Begin("Time|Http|GetMarkupBurnerDocument");

                // A method other than GET throws outside the try block, so it is not turned into
                // an end-user error response.
                if (context.Request.HttpMethod != "GET") {
                    throw new InvalidOperationException( "Must use GET" );
                }

                logger.ReqInput(context.Request.QueryString);
                
                string viewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                string markupBurnerId = GetExactStringWithNoPrefixFromUrl(context, match, "MarkupBurnerId");
                string externalViewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId"); // all V1 routes

                // An optional caller-chosen download name; the surrounding quotes are stripped
                // only in the statistics description below, not in the filename actually sent.
                string cdFilenameParam = context.Request.QueryString["ContentDispositionFilename"];

                string descr = string.Format("ViewingSessionId='{0}', MarkupBurnerId='{1}', ContentDispositionFilename='{2}'",
                                             viewingSessionId, markupBurnerId, 
                                             ( string.IsNullOrEmpty(cdFilenameParam) ? "" : cdFilenameParam.Trim('"') ) );

                statTimer.LabelAsExternalTask("GET MarkupBurnerDocument", descr,
                    ApiV1.ConstructHttpMetricName(context, "viewingsession_id_markupburner_id_document") );

                // Declared before the try block so the finally block can close it; it stays null
                // if an error occurs before the burned document is obtained.
                Stream response = null;
                try {
										IApplicationConfig appConfig = Kernel.Get<IApplicationConfig>();

										ViewingSession viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                    statTimer.AssociateWithViewingSession(viewingSession);
				
                    // A true result means the session failed validation and the error response is
                    // already written; the finally block still runs, with a null stream.
                    if (VerifySessionIsValid(logger, viewingSession, context)) {
                        return; // session is invalid and response has already been setup
                    }

                    string outputContentType;
                    // The output type comes back through the out parameter and drives both the
                    // file extension and the MIME type below.
                    response = MarkupBurnerUtil.GetMarkupBurnerServiceForViewingSession(viewingSession)
                               .GetBurnedDocument(viewingSession, markupBurnerId, string.Empty,
                                                  out outputContentType);

					// The creation time is parsed as UTC, and the remaining session lifetime sets
					// the cache duration, floored at 0 for expired sessions. Example: a
					// 1200-second timeout and a session created 1500 seconds ago give max-age 0.
					DateTime lastCreationTimeInUtc = DateTime.Parse(viewingSession.GetCreationProperties().creationTime,
																											CultureInfo.InvariantCulture, 
																											DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					TimeSpan sinceLastUse = DateTime.UtcNow.Subtract(lastCreationTimeInUtc);
					int remainingCacheSeconds = Math.Max(0, appConfig.ViewingSessionTimeoutSeconds - (int)sinceLastUse.TotalSeconds);

                    // Example: burner id "abc" with output type "pdf" gives "file-abc.pdf"; with
                    // ContentDispositionFilename "report" it gives "report.pdf", because the
                    // extension is always appended.
                    string filename = "file-" + markupBurnerId;
                    if (!string.IsNullOrEmpty(cdFilenameParam)) {
                        filename = cdFilenameParam;
                    }
                    filename += ("."+outputContentType);

                    context.Response.StatusCode = 200;
                                                      
                    context.Response.Cache.SetCacheability(HttpCacheability.Public);
					context.Response.Cache.SetMaxAge(new TimeSpan(0, 0, remainingCacheSeconds));
					context.Response.ContentType = MimeTypeMappings.GetMimeType(outputContentType);
                    context.Response.AddHeader("Content-Disposition", GetContentDisposition(filename));
                    // Output is unbuffered from here, so all headers are set before the copy
                    // starts writing the body.
                    context.Response.BufferOutput = false;
                    
                    response.CopyTo(context.Response.OutputStream);
                    statTimer.LabelAsSuccessful();
								}
								catch (EndUserException eex) {
                    RespondWithEndUserException(logger, context, eex, true);
                } finally {
                    if (response != null) {
                        // Closing in finally releases the burned document stream whether the copy
                        // succeeded, failed or was interrupted by an EndUserException.
                        response.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A session that was aborted only because its source document has too many pages is still
        /// valid for this resource, so no session error is thrown in that case.
        /// </summary>
        public override bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
        {
            // Only ever turns a base "throw" into "don't throw", never the reverse.
            if (!base.ShouldThrowSessionError(sessionAbortProperties))
                return false;

            // The too-many-pages abort is treated as a state in which the burned document may
            // still be fetched.
            if (sessionAbortProperties.IsErrorSet(TooManyPagesInSourceDocumentException.ErrorCode)) {
                return false; // this is a valid operation for GETs of this resource
            }

            return true;
        }
    }
}
