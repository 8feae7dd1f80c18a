/*
 * Serves a viewing session's source document as a downloadable client file, streaming the bytes
 * fetched from the document service back to the caller. ProcessRequest enforces GET, resolves the
 * session from the v2 URL and exits early if it is invalid or downloads are disabled. It then asks
 * the service for a possibly partial document using the caller's Range header.
 * ValidateSourceFileExtension checks that extension against the ?accept= list and the session's
 * allowed formats before any body is written. Timeouts become a 480 "DocumentNotProvidedYet"
 * error, and EndUserExceptions from any step are turned into error responses.
 */
using CommonCode;
using Newtonsoft.Json;
using NLog;
using System;
using MiveNia;
using Service.Domain;
using System.Collections.Generic;
using System.Linq;
using Service.Infrastructure;
using ServiceHost.HttpHandlers.MiveNia;
using System.Threading;
using MySystem.Web;

namespace ServiceHost.HttpHandlers 
{
    class HttpGetClientFile : PccHandler 
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only as the "Expected" flags in the missing-accept error; the formats actually
        /// allowed come from the session's creation properties.
        /// </summary>
        private static readonly string[] supportedClientFileFormats = new[] { "pdf" };
        
        public override void ProcessRequest(HttpContextBase context, System.Text.RegularExpressions.Match match) 
        {
            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {
                // This exception is thrown before the try block, so it is not turned into an
                // end-user error response here.
                if (context.Request.HttpMethod != "GET") {
                    throw new InvalidOperationException( "Must use GET" );
                }

                // statTimer defaults to using path with IDs; typical default for ViewingSessionId operations
                statTimer.Begin("Time|Http|Html5|ClientFile", "Http|Html5|ClientFile|Get");

                // Declared outside the try block so both catch blocks share one scope with it; it
                // stays null if the lookup throws.
                ViewingSession viewingSession = null; // will get assigned below
                logger.ReqInput(context.Request.QueryString);
                
                string externalViewingSessionId = GetExactViewingSessionIdFromV2Url(match); // API v2
                // The internal id only feeds the description string below; the session lookup uses
                // the external id.
                string viewingSessionId = GetInternalViewingSessionId(externalViewingSessionId);
                // Only used to label the statistics task; ValidateSourceFileExtension reads the
                // accept parameter again for its own check.
                string fileFormats = context.Request.QueryString["accept"];

                string descr = string.Format("ViewingSessionId='{0}', FileFormats={1}, FullQuery={2}",
                                             viewingSessionId, fileFormats, context.Request.Path);

                statTimer.LabelAsExternalTask("GET Client File", descr,
                    ApiV1.ConstructHttpMetricName(context, "client_file") );
                
                // Assigned by the using statement below, which disposes it even when extension
                // validation throws inside the block.
                IStreamedHttpResponse streamedFromCloudsmithResponse = null;
                try {
                    IApplicationConfig appConfig = Kernel.Get<IApplicationConfig>();
                    
                    viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                    statTimer.AssociateWithViewingSession(viewingSession);

                    // A true result means the session failed validation and the error response is
                    // already written, so nothing else may touch the response.
                    if (VerifySessionIsValid(logger, viewingSession, context)) {
                        return; // session is invalid and response has already been setup
                    }

                    // Downloads can be switched off for the whole application, which yields a bare
                    // 403 with no body.
                    if (!appConfig.CanDownloadDocument) {
                        logger.Warn("An attempt was made to download the client document for viewing session ({0})", viewingSession.Id);
                        context.Response.StatusCode = 403;
                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        return;
                    }

                    // The Range header is passed through as is, so the service can answer
                    // byte-range requests; it may be null when the client sent none.
                    string rangeHeader = context.Request.Headers.Get("Range");
                    using (streamedFromCloudsmithResponse = Kernel.Get<IViewingSessionService>().GetPartialDocument(viewingSession, rangeHeader))
                    {

                        // This runs after the document request has started, so a rejected
                        // extension throws while the upstream response is still open and the using
                        // block disposes it.
                        string extension = ValidateSourceFileExtension(context, viewingSession);

                        // A positive remaining delay blocks this request thread for that many
                        // milliseconds before any headers or body are sent.
                        int delayRemainingMilliseconds = viewingSession.GetDelayRemainingMilliseconds();
                        if (delayRemainingMilliseconds > 0) 
                        {
                            //getting contents of document can be async, so we should wait out this amount before serving it in the response
                            Thread.Sleep(delayRemainingMilliseconds);
                        }

                        // The stored creation time is read as UTC in the invariant culture, so a
                        // value without a zone marker is not shifted by the server's local time
                        // zone.
                        DateTime lastCreationTimeInUtc = DateTime.Parse(viewingSession.GetCreationProperties().creationTime,
                                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                                 System.Globalization.DateTimeStyles.AdjustToUniversal |
                                                                 System.Globalization.DateTimeStyles.AssumeUniversal);
                        TimeSpan sinceLastUse = DateTime.UtcNow.Subtract(lastCreationTimeInUtc);
                        // Client caching is capped at the session's remaining lifetime. Example: a
                        // 1200-second timeout and a session created 300 seconds ago give max-age
                        // 900; a session older than the timeout gives 0, never a negative value.
                        int remainingCacheSeconds = Math.Max(0, appConfig.ViewingSessionTimeoutSeconds - (int)sinceLastUse.TotalSeconds);

                        // The suggested download name is always "ClientFile." plus the document's
                        // own extension, such as "ClientFile.pdf".
                        string contentDisposition = "ClientFile." + extension;

                        // Only these range-related headers are copied from the upstream response.
                        // The match in Contains is case-sensitive, so an upstream key in different
                        // casing is dropped.
                        var transferHeaders = new[] { "Content-Range", "Content-Length", "Accept-Ranges" };

                        // The upstream status is copied as is, so a partial-content reply for a
                        // range request reaches the client unchanged.
                        context.Response.StatusCode = streamedFromCloudsmithResponse.StatusCode;
                        foreach (var header in streamedFromCloudsmithResponse.Headers)
                        {
                            if (transferHeaders.Contains(header.Key))
                            {
                                context.Response.AppendHeader(header.Key, header.Value);
                            }
                        }
                        
                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        context.Response.Cache.SetMaxAge(new TimeSpan(0, 0, remainingCacheSeconds));

                        context.Response.ContentType = MimeTypeMappings.GetMimeType(extension);
                        context.Response.AddHeader("Content-Disposition", GetContentDisposition(contentDisposition));
                        // Output is no longer buffered, so every status and header change must
                        // come before the copy below starts writing the body.
                        context.Response.BufferOutput = false;

                        streamedFromCloudsmithResponse.Response.CopyTo(context.Response.OutputStream); 
                        // Reached only after the whole body has been copied, so a failed or
                        // cut-off copy is never labelled successful.
                        statTimer.LabelAsSuccessful();
                    }

                } catch (TimeoutException tex) {
                    logger.Warn(tex, "Get client file timeout");
                    // A timeout is reported to the client as a 480 status with a
                    // "DocumentNotProvidedYet" code rather than as a server error.
                    var teex = new EndUserException(480, new Error {ErrorCode = "DocumentNotProvidedYet"});
                    RespondWithEndUserException(logger, context, teex, true);
                } catch (EndUserException eex) {
                    RespondWithEndUserException(logger, context, eex, true);
                }
            }
        }
        
        /// <summary>
        /// Validates the source file extension against the ?accept= query string parameter and the
        /// client file formats allowed for the viewing session. Throws an EndUserException if it is not allowed.
        /// </summary>
        string ValidateSourceFileExtension(HttpContextBase context, ViewingSession viewingSession)
        {
            // Strict validation requires ?accept= parameter
            string acceptQueryStringParam = context.Request.QueryString["accept"];
            // Both a missing and an empty accept parameter fail here, before the session's allowed
            // formats are consulted.
            if (string.IsNullOrEmpty(acceptQueryStringParam)) {
                viewingSession.ReportError("MissingInputAcceptQueryString", 100);

                var missingInputException = new EndUserException(480, new Error {
                    ErrorCode = "MissingInput",
                    ErrorDetails = new ErrorDetails {
                        In = Parts.QueryString,
                        At = "accept",
                        Expected = new ErrorExpected() { Flags = supportedClientFileFormats }
                    }
                });

                throw missingInputException;
            }

            // Check for malicious value for accept=
			// only written for value setting this parameter as value for ?accept=, and not other queryStrings
			var acceptQueryStringFormatRequest = new List<string> (acceptQueryStringParam.Split (new[]{ "," }, StringSplitOptions.RemoveEmptyEntries));
			// The document's extension is compared without a leading dot, for example "pdf".
			string documenttExtension = viewingSession.GetSourceDocumentExtension (); // will have file extension at end and not start
			// server config settings
			List<string> supportedExtensions = viewingSession.GetCreationProperties().allowedClientFileFormats;
			// Intersect uses ordinal, case-sensitive string equality and drops duplicates. For
			// example, accept "pdf,pdf,docx" with allowed ["pdf"] gives ["pdf"], while accept
			// "PDF" with allowed ["pdf"] gives an empty list.
			List<string> commonExtensions = acceptQueryStringFormatRequest.Intersect (supportedExtensions).ToList ();
            if (commonExtensions.Count == 0) { // 0 element list, none of the ?accept= parameter values are allowed
                viewingSession.ReportError("DocumentFormatNotAllowed", 100);

				throw new EndUserException(480, new Error {
					ErrorCode = "DocumentFormatNotAllowed"
				});
            }

			// Unlike the intersection, this comparison ignores case. Example: common ["pdf"] with
			// document extension "PDF" passes, and the method returns "PDF" as stored on the
			// session.
			bool isExtensionAllowed = commonExtensions.FindIndex (delegate (string s) { 
				return s.Equals (documenttExtension, StringComparison.OrdinalIgnoreCase); 
			}) != -1;

			if (!isExtensionAllowed) {
				viewingSession.ReportError ("DocumentUnavailable", 100);

				throw new EndUserException (480, new Error {
					ErrorCode = "DocumentUnavailable"
				});
			}

            // The caller builds both the MIME type and the download filename from the extension
            // returned here.
            return documenttExtension;
        }
    }
}
